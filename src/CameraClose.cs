using UnityEngine;

/// <summary>
/// Close-up cinematic view: placed at a random spot near the target, held there in the target's
/// frame and turned to look at it.
/// </summary>
public class CameraClose : ICameraCustom
{
	[SerializeField, Range(0.0f, 20.0f)] private float m_distanceMin = 3.0f;
	[SerializeField, Range(0.0f, 20.0f)] private float m_distanceMax = 6.0f;
	[SerializeField, Range(0.0f, 10.0f)] private float m_heightMin = 0.5f;
	[SerializeField, Range(0.0f, 10.0f)] private float m_heightMax = 2.0f;
	[SerializeField, Range(0.0f, 100.0f)] private float m_positionSmoothing = 10.0f;
	[SerializeField, Range(0.0f, 100.0f)] private float m_rotationSmoothing = 10.0f;

	private Vector3 m_localOffset;

	protected override bool Init()
	{
		// Any side of the target, at a distance and height drawn for this activation.
		Vector3 side = Quaternion.Euler(0.0f, Random.Range(0.0f, 360.0f), 0.0f) * Vector3.forward;
		m_localOffset = side * Random.Range(m_distanceMin, m_distanceMax) + Vector3.up * Random.Range(m_heightMin, m_heightMax);

		transform.position = Target.TransformPoint(m_localOffset);
		transform.rotation = Quaternion.LookRotation(Target.position - transform.position, Target.up);
		Camera.fieldOfView = DefaultFOV;

		return true;
	}

	protected override void AutoUpdate(float dt)
	{
		if(Target != null)
		{
			transform.position = Vector3.Lerp(transform.position, Target.TransformPoint(m_localOffset), m_positionSmoothing * dt);
			Quaternion lookAt = Quaternion.LookRotation(Target.position - transform.position, Target.up);
			transform.rotation = Quaternion.Slerp(transform.rotation, lookAt, m_rotationSmoothing * dt);
		}
	}
}
