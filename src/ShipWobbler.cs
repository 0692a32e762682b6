/*
 * Adds spring-damper wobble to an object's local position and rotation in response to how its
 * world position and up vector moved since the previous physics step. Each FixedUpdate runs Solve,
 * which turns that motion into a force and torque and adds any loads queued by the Apply methods.
 * Solve then integrates velocities, moves the local transform, clears the loads and stores the new
 * world position and up. Apply calls therefore only affect the next Solve.
 */
using UnityEngine;

public class ShipWobbler : MonoBehaviour
{
    [Header("Movement")]
    [SerializeField] Vector3 m_linearAxisMultiplier;
    [SerializeField] float m_linearDamping;
    [SerializeField] float m_linearSpringConstant; // force to push object exactly on target location.

    [Header("Rotation")]
    [SerializeField] float m_pushAngleMax;
    [SerializeField] float m_angularDamping;
    [SerializeField] float m_angularSpringConstant; // force to push object exactly on target orientation.

    private Vector3 m_prevPosition;
    private Vector3 m_prevUp;
    private Vector3 m_linearVelocity;
    private Vector3 m_angularVelocity;
    private Vector3 m_force = Vector3.zero;
    private Vector3 m_torque = Vector3.zero;

    private void Start()
    {
        // The first step compares against where the model starts, not the world origin.
        m_prevPosition = transform.position;
        m_prevUp = transform.up;
    }

    private void FixedUpdate()
    {
        Solve(Time.fixedDeltaTime);
    }

    private void Solve(float dt)
    {
        // Spring terms scale by 1/dt² and damping by 1/dt, so the clamped constants act as
        // fractions per step. A spring of 1 moves the offset fully back in one step, and a damping
        // of 1 cancels all current velocity in one step.
        float invDt = 1f / dt;

        Vector3 localPrevPosition = transform.InverseTransformPoint(m_prevPosition);
        localPrevPosition = Vector3.Scale(localPrevPosition, m_linearAxisMultiplier);

        m_force += (
            -(transform.localPosition + localPrevPosition) * 
            Mathf.Clamp01(m_linearSpringConstant) *
            invDt * invDt
            -
            Mathf.Clamp01(m_linearDamping) * m_linearVelocity * invDt
        );

        // Rotation that takes the previous up, seen in the current local frame, back to local up.
        // Both Euler sets pass through ClampAngle180 so that 350 and -10 compare as the same
        // angle.
        Vector3 prevEulerAngles = ClampAngle180(Quaternion.FromToRotation(transform.InverseTransformDirection(m_prevUp), Vector3.up).eulerAngles);
        Vector3 currentEulerAngles = ClampAngle180(transform.localEulerAngles);

        m_torque += (
            -(currentEulerAngles - prevEulerAngles) * 
            Mathf.Clamp01(m_angularSpringConstant) *
            invDt * invDt
            -
            Mathf.Clamp01(m_angularDamping) * m_angularVelocity * invDt
        );

        // semi-implicit Euler
        m_linearVelocity += m_force * dt;
        m_angularVelocity += m_torque * dt;

        // Velocity is updated before position, so this step's loads already move the object.
        transform.localPosition += m_linearVelocity * dt;
        transform.localEulerAngles += m_angularVelocity * dt;

        // reset loads
        m_force = Vector3.zero;
        m_torque = Vector3.zero;

        // Stored after the move so the next step measures only the motion since this one.
        m_prevPosition = transform.position;
        m_prevUp = transform.up;   
    }

    public void ApplyForceAtPosition(Vector3 position, Vector3 force, Space space = Space.World)
    {
        if (space == Space.World)
            position = transform.InverseTransformPoint(position).normalized;

        m_torque += Vector3.Cross(position, force);
    }

    public void ApplyImpulseAtPosition(Vector3 position, Vector3 impulse, Space space = Space.World)
    {
        if (space == Space.World)
            position = transform.InverseTransformPoint(position).normalized;

        m_angularVelocity += Vector3.Cross(position, impulse);
    }

    public void ApplyPushAtPosition(Vector3 position, Vector3 direction, float ratio, Space space = Space.World)
    {
        ApplyForceAtPosition(position, direction * AngleToForce(m_pushAngleMax * ratio), space);
    }

    private float AngleToForce(float angle)
    {
        // Inverse of the spring term, using the unclamped spring constant. Example: 5 degrees with
        // dt 0.02 and constant 0.5 gives 5 / 0.0004 * 0.5 = 6250.
        return (angle / (Time.fixedDeltaTime * Time.fixedDeltaTime)) * m_angularSpringConstant;
    }

    private Vector3 ClampAngle180(Vector3 angle)
    {
        Vector3 clamped = Vector3.zero;
        // -DeltaAngle(a, 360) maps 0..360 onto -180..180, so 350 gives -10 and 10 gives 10.
        clamped.x = -Mathf.DeltaAngle(angle.x, 360.0f);
        clamped.y = -Mathf.DeltaAngle(angle.y, 360.0f);
        clamped.z = -Mathf.DeltaAngle(angle.z, 360.0f);
        return clamped;
    }
}
