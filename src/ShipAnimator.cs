using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ShipAnimator : MonoBehaviour
{
    public delegate void OnEnergyAlarmUpdate(float ratio);

    // INSPECTOR

    [Header("Prefabs")]
    [SerializeField]
    ParticleSystem m_sparksParticleSystemPrefab;
    [SerializeField]
    ParticleSystem m_driftParticleSystemPrefab;
    [SerializeField]
    ParticleSystem m_smokeParticleSystemPrefab;
    [SerializeField]
    ShipReactor m_mainReactorPrefab;        // Reactor.
    [SerializeField]
    ShipReactor m_extraReactorPrefab;       // Optional additional reactor.

    private float m_yawRatio = 0f;
    private float m_targetYawRatio = 0f;
    private float m_pitchRatio = 0f;
    private float m_targetPitchRatio = 0f;
    private float m_rollRatio = 0f;
    private float m_targetRollRatio = 0f;

    [Header("Model")]
    [SerializeField]
    MeshRenderer m_model;                                       // Mesh (touched for coloring purpose).
    [SerializeField, Range(0, 50)]
    float m_modelEmissionMin = 0f;                              // Model's emission intensity when not thrusting.
    [SerializeField, Range(0, 50)]
    float m_modelEmissionMax = 10f;                             // Model's emission intensity when thrusting.
    [SerializeField, Range(0, 100)]
    float m_modelEmissionSmoothing = 10f;                       // Intensity smoothing applied when thrusting.

    [Header("Particle effects")]
    [SerializeField]
    List<Transform> m_mainReactorTransform;                      // Reactor attach point.
    [SerializeField]
    List<Transform> m_extraReactorTransform;                     // Extra Reactor attach point.
    [SerializeField]
    Transform m_sideTransformLeft;                               // Left side attach point.
    [SerializeField]
    Transform m_sideTransformRight;                              // Right side attach point.

    [SerializeField, Range(0f, 1f)]
    float m_gripRatioForDrift = 0.5f;                           // Grip ratio limit for drifting VFX.
    [SerializeField]
    Transform m_smokeOriginTransform;                           // Smoke attach point.
    [SerializeField, Range(0, 10)]
    float m_smokeParticleLifetimeMin = 1f;                      // Smoke particle's minimum lifetime.
    [SerializeField, Range(0, 10)]
    float m_smokeParticleLifetimeMax = 2f;                      // Smoke particle's maximum lifetime.
    [SerializeField]
    Transform m_driftOriginTransform;                           // Drift attach point.

    [Header("Animations")]
    [SerializeField, Range(0, 100)]
    float m_yawRotationSmoothing;                               // Smoothing applied to yaw roll.
    [SerializeField, Range(0, 100)]
    float m_pitchRotationSmoothing;                             // Smoothing applied to pitch roll.
    [SerializeField, Range(0, 100)]
    float m_rollRotationSmoothing;                              // Smoothing applied to body roll.
    [SerializeField, Range(0, 360)]
    float m_yawMax;                                             // Maximum yaw roll.
    [SerializeField, Range(0, 360)]
    float m_pitchMax;                                           // Maximum pitch roll.
    [SerializeField, Range(0, 360)]
    float m_rollMax;                                            // Maximum body roll.
    [SerializeField, Range(0, 100)]
    int m_collisionBlinkRate;                                   // Collision ship blink rate (Hz).
    [SerializeField, Range(0, 10)]
    float m_collisionBlinkDuration;                             // Collision ship blink duration (seconds).

    [SerializeField, Range(0f, 1f)]
    float m_energyAlarmThreshold = 0.1f;                        // Health ratio threshold to activate red alarm.
    [SerializeField, Range(0f, 10f)]
    float m_energyAlarmBeatDuration = 1f;                       // Duration of a red alarm beat.
    [SerializeField, Range(1, 5)]
    int m_energyAlarmBeatVariations = 1;                        // Number of variation in red alarm beat.

    [Header("Others")]
    [SerializeField]
    ShipWobbler m_wobbler;
    [SerializeField]
    Projector m_shadowProjector;                                // Minimap shadow projector.

    [SerializeField]
    Transform[] m_onBoardCameraTransform;                       // On board camera transform.

    // NON-INSPECTOR

    // Sparks
    private static List<CollisionSparks> m_collisionSparksPool = new List<CollisionSparks>();
    private class CollisionSparks {
        public CollisionSparks(int id, ParticleSystem ps) {
            index = id;
            particleSystem = ps;
            free = false;
        }
        public int              index;
        public ParticleSystem   particleSystem;
        public bool             free;
    }
    private ParticleSystem m_sparksLeft;
    private ParticleSystem m_sparksRight;

    // Drift
    private ParticleSystem m_drift;

    // Smoke
    private ParticleSystem m_smoke;

    // Reactors
    private List<ShipReactor> m_reactors = new List<ShipReactor>();

    // Collisions
    private List<CollisionSparks> m_collisionSparks = new List<CollisionSparks>();

    // Alarm
    private bool m_isAlarmOn = false;

    // GETTERS / SETTERS

    public static void ClearCollisionSparksPool() { m_collisionSparksPool.Clear(); }

    public float YawRatio {
        private get { return m_yawRatio; }
        set { m_targetYawRatio = value; }
    }

    public float PitchRatio {
        private get { return m_pitchRatio; }
        set { m_targetPitchRatio = value; }
    }

    public float RollRatio {
        private get { return m_rollRatio; }
        set { m_targetRollRatio = value; }
    }

    public float GripRatio { private get; set; }            // Ship's grip.
    public float ThrustRatio { private get; set; }          // Ship's thrust.
    public float SpeedRatio { private get; set; }           // Ship's speed.
    public float TurnRateRatio { private get; set; }        // Ship's turn rate ratio (drift).
    /// <summary>
    /// This reads the smoothed yaw, not the target. It stays true while the yaw is still easing
    /// back toward 0.
    /// </summary>
    public bool IsDrifting { get { return GripRatio < m_gripRatioForDrift && YawRatio != 0f; } }
    public bool IsBoosting { private get; set; }            // Ship's boosting state.
    public bool IsLeaning { private get; set; }

    public float HueRatio {
        set {
            // A ratio of 0..1 maps to a hue shift of 0..360 degrees and a value shift of 0.5..2.5.
            m_model.material.SetFloat("_HueShift", value * 360f);
            m_model.material.SetFloat("_ValShift", 0.5f + (value * 2f));
        }
    }
    public Transform[] OnBoardCameraTransform { get { return m_onBoardCameraTransform; } }
    public MeshRenderer Model { get { return m_model; } }

    public float Energy { private get; set; }               // Ship's health.
    public event OnEnergyAlarmUpdate EnergyAlarmUpdate;     // Triggered during each beat of the red alarm (beat speed dependent on Energy).

    public bool IsProjectorEnabled {
        set { m_shadowProjector.gameObject.SetActive(value); }
    }

    // UNITY MESSAGES (PUBLIC)

    private void Awake() {
        if (m_sparksParticleSystemPrefab != null) {                            // Initialize sparks at each side of the ship.
             if (m_sideTransformLeft != null) {
                m_sparksLeft = Instantiate(m_sparksParticleSystemPrefab, m_sideTransformLeft.position, m_sideTransformLeft.rotation);
                m_sparksLeft.transform.parent = m_sideTransformLeft;
            }

            if (m_sideTransformRight != null) {
                m_sparksRight = Instantiate(m_sparksParticleSystemPrefab, m_sideTransformRight.position, m_sideTransformRight.rotation);
                m_sparksRight.transform.parent = m_sideTransformRight;
            }
        }

        if (m_driftParticleSystemPrefab != null && m_driftOriginTransform != null) { // Initialize drifting VFX.
            m_drift = Instantiate(m_driftParticleSystemPrefab);
            m_drift.transform.SetParent(m_driftOriginTransform, false);
        }

        // The Count check also requires that the list exists. A null list throws here even when
        // the prefab is set.
        if (m_mainReactorPrefab != null && m_mainReactorTransform.Count > 0) foreach (Transform reactorTrans in m_mainReactorTransform) {               // Initialize reactors VFX.
            ShipReactor reactor = Instantiate(m_mainReactorPrefab, reactorTrans.position, reactorTrans.rotation);
            reactor.transform.parent = reactorTrans;
            m_reactors.Add(reactor);
        }
        if (m_extraReactorPrefab != null && m_extraReactorTransform.Count > 0) foreach (Transform reactorTrans in m_extraReactorTransform) {         // Initialize extra reactors VFX.
            ShipReactor reactor = Instantiate(m_extraReactorPrefab, reactorTrans.position, reactorTrans.rotation);
            reactor.transform.parent = reactorTrans;
            m_reactors.Add(reactor);
        }

        if (m_smokeParticleSystemPrefab != null && m_smokeOriginTransform != null) { // Initialize smoke.
            m_smoke = Instantiate(m_smokeParticleSystemPrefab, m_smokeOriginTransform.position, m_smokeOriginTransform.rotation);
            m_smoke.transform.parent = m_smokeOriginTransform;
        }

        // Starting at full energy and full grip keeps the alarm, smoke and drift off until real
        // values arrive.
        Energy = 1f;
        GripRatio = 1f;
    }

    private void Update() {
        // Sparks
        if (m_sparksLeft != null) {
            // A roll beyond ±1 can only occur when the target ratio exceeds that range. Left
            // sparks need negative roll and right sparks need positive roll.
            if (IsLeaning && RollRatio < -1) {
                if (m_sparksLeft.isStopped) {
                    m_sparksLeft.Play();
                }
            } else if (m_sparksLeft.isPlaying) {
                m_sparksLeft.Stop();
            }
        }
        if (m_sparksRight != null) {
            if (IsLeaning && RollRatio > 1) {
                if (m_sparksRight.isStopped) {
                    m_sparksRight.Play();
                }
            } else if (m_sparksRight.isPlaying) {
                m_sparksRight.Stop();
            }
        }

        // Drift
        if (m_drift != null) { // Manage drift singularity VFX.
            if (GripRatio < m_gripRatioForDrift) { // Start drift.
                if (m_drift.isStopped) {
                    m_drift.Play();
                }
                // Alpha is 1 - grip/threshold, a 0..1 ratio across the drift range: with threshold
                // 0.5, grip 0 gives 1, grip 0.25 gives 0.5, grip just under 0.5 gives about 0. A
                // threshold of 0 never reaches this branch because grip cannot be below 0 here.
                float alpha = (m_gripRatioForDrift > 0) ? (1f - GripRatio / m_gripRatioForDrift) : 1;
                m_drift.startColor = new Color(m_drift.startColor.r, m_drift.startColor.g, m_drift.startColor.b, alpha);
                m_driftOriginTransform.transform.localRotation = Quaternion.Euler(0f, alpha * TurnRateRatio * 90, 0f);
            } else if (m_drift.isPlaying) { // Stop drifting.
                m_drift.Stop();
            }
        }

        // Model emission
        if (m_model != null && m_model.material.HasProperty("_EmissiveIntensity")) {
            float targetEmissionIntensity = Mathf.Lerp(m_modelEmissionMin, m_modelEmissionMax, ThrustRatio);
            // Smoothing times deltaTime is a frame-rate dependent lerp factor. At 10 and 60 fps it
            // is about 0.17 of the remaining gap per frame, and it snaps fully once the factor
            // reaches 1.
            float emissionIntensity = Mathf.Lerp(m_model.material.GetFloat("_EmissiveIntensity"), targetEmissionIntensity, m_modelEmissionSmoothing * Time.deltaTime);
            m_model.material.SetFloat("_EmissiveIntensity", emissionIntensity);
        }

        // Reactors
        if (m_reactors.Count > 0) {
            for (int i = 0, count = m_reactors.Count; i < count; ++i) {
                ShipReactor reactor = m_reactors[i];
                reactor.IsBoosting = IsBoosting;
                reactor.ThrustRatio = ThrustRatio;
                reactor.SpeedRatio = SpeedRatio;
            }
        }

        // Model roll
        m_pitchRatio = Mathf.Lerp(m_pitchRatio, m_targetPitchRatio, m_pitchRotationSmoothing * Time.deltaTime);
        // Pitch and roll are negated so positive ratios tilt the model the opposite way from the
        // Euler axes. The final rotation overwrites any local rotation set elsewhere.
        float targetPitch = -PitchRatio * m_pitchMax;

        m_yawRatio = Mathf.Lerp(m_yawRatio, m_targetYawRatio, m_yawRotationSmoothing * Time.deltaTime);
        float targetYaw = YawRatio * m_yawMax;

        m_rollRatio = Mathf.Lerp(m_rollRatio, m_targetRollRatio, m_rollRotationSmoothing * Time.deltaTime);
        float targetRoll = -RollRatio * m_rollMax;

        transform.localRotation = Quaternion.Euler(targetPitch, targetYaw, targetRoll);

        // Energy alarm
        UpdateEnergyAlarm();

        // Smoke particle emission
        UpdateSmoke();
    }

    public void Collision(int colliderIndex, Vector3 contactPoint, Vector3 contactNormal, float speedRatio, bool blink) {
        m_wobbler.ApplyPushAtPosition(contactPoint, Vector3.up, speedRatio, Space.World);

        if (blink) {
            // Restarting makes a new hit reset the flash instead of layering two blink loops on
            // the same material property.
            StopCoroutine("DoBlink");
            StartCoroutine("DoBlink");
        }

        DisplayCollisionSparks(colliderIndex, contactPoint, contactNormal);
    }

    // PRIVATE METHODS

    private void DisplayCollisionSparks(int colliderIndex, Vector3 contactPoint, Vector3 contactNormal) {
        // There is one sparks instance per collider index, so repeated contacts with the same
        // collider move the existing effect instead of spawning another.
        CollisionSparks cs = m_collisionSparks.Find((CollisionSparks sparks) => { return sparks.index == colliderIndex; }); // retrieve collision sparks from its id.
        if (cs == null) {     // collision sparks not yet present in scene.
            // The pool is static and shared by every ship. A pooled instance is reparented to this
            // ship before reuse.
            int lastCollisionSparks = m_collisionSparksPool.Count - 1;
            if (lastCollisionSparks >= 0) { // Retrieve free collision sparks in the pool.
                cs = m_collisionSparksPool[lastCollisionSparks];
                cs.particleSystem.transform.parent = transform;
                m_collisionSparksPool.RemoveAt(lastCollisionSparks);
            } else {
                // The id is set here and again below. Both the pooled and the new path must end
                // with index, free and looping set the same way.
                cs = new CollisionSparks(colliderIndex, Instantiate(m_sparksParticleSystemPrefab));
                cs.particleSystem.transform.parent = transform;
                cs.particleSystem.name += "(CollisionSparksPool)";
            }
            cs.index = colliderIndex;
            cs.free = false;
            cs.particleSystem.loop = true;
            cs.particleSystem.Play();
            m_collisionSparks.Add(cs);
            // The coroutine is started by name, so it can be stopped by name. Each entry added to
            // m_collisionSparks has exactly one watcher.
            StartCoroutine("StopCollisionSparks", cs);
        }
        cs.particleSystem.transform.position = contactPoint;        // update position aligned with the collision.
        cs.particleSystem.transform.rotation = Quaternion.LookRotation(-contactNormal);
        cs.free = false;
    }
    /// <summary>
    /// A collision keeps the sparks alive by setting free back to false each time it is reported.
    /// The sparks stop only after one full fixed step passes with no new contact. The instance
    /// returns to the static pool only once its last particle has died, so pooled systems are
    /// always visually idle.
    /// </summary>
    private IEnumerator StopCollisionSparks(CollisionSparks collisionSparks) {
        while (!collisionSparks.free) {
            collisionSparks.free = true;    // acknowledge that collision sparks is out of use.
            yield return new WaitForFixedUpdate();
        }
        if (collisionSparks.particleSystem != null) {      // collision sparks particle effect is actually active.
            collisionSparks.particleSystem.Stop();
            while (collisionSparks.particleSystem.particleCount > 0) {
                yield return null;
            }
            collisionSparks.index = -1;     // collision sparks is free.
            m_collisionSparksPool.Add(collisionSparks);
            m_collisionSparks.Remove(collisionSparks);
        }
    }
    private IEnumerator DoBlink() {
        if (m_model != null && m_model.material.HasProperty("_WhiteFlashIntensity")) {
            m_model.material.SetFloat("_WhiteFlashIntensity", 0);
            float blinkTime = 0f;
            // A blink rate of 0 makes the beat infinite, so the inner loop never ends.
            float beat = 1f / m_collisionBlinkRate;
            while (blinkTime < m_collisionBlinkDuration) {
                float flashIntensity = 0;
                float beatTime = 0f;
                while (beatTime < beat) {
                    // Lerping from the current value rather than from 0 makes each beat ease
                    // toward 1, so the rise is not linear in time.
                    flashIntensity = Mathf.Lerp(m_model.material.GetFloat("_WhiteFlashIntensity"), 1, beatTime / beat);
                    m_model.material.SetFloat("_WhiteFlashIntensity", flashIntensity);
                    beatTime += Time.deltaTime;
                    yield return null;
                }
                m_model.material.SetFloat("_WhiteFlashIntensity", 0);
                // beatTime overshoots the beat by up to one frame, and that overshoot counts toward
                // the total duration.
                blinkTime += beatTime;
            }
        }
    }
    private void UpdateEnergyAlarm() {
        // The alarm needs strictly positive energy, so a depleted ship shows smoke but no red
        // beat.
        if (Energy <= m_energyAlarmThreshold && Energy > 0f) {        // Start red alarm.
            if (!m_isAlarmOn) {
                StartAlarm();
            }
        } else if (m_isAlarmOn) {       // Stop red alarm.
            StopAlarm();
        }
    }
    /// <summary>
    /// Without a smoke prefab or origin, Awake creates no smoke and there is nothing to update.
    /// </summary>
    private void UpdateSmoke() {
        if (m_smoke == null) {
            return;
        }
        if (Energy <= m_energyAlarmThreshold) {         // Activate smoke when alarm is on.
            if (!m_smoke.isPlaying) {
                m_smoke.Play();
            }
        } else if (m_smoke.isPlaying){
            m_smoke.Stop();
        } if (m_smoke.isPlaying) {
            // The lifetime grows as energy drops. At the threshold it is the minimum, and at zero
            // energy it is the maximum. Energy at exactly 0 still plays smoke, while the alarm is
            // off at 0.
            m_smoke.startLifetime = Mathf.Lerp(m_smokeParticleLifetimeMin, m_smokeParticleLifetimeMax, 1f - Energy / m_energyAlarmThreshold);
        }    
    }
    /// <summary>
    /// The beat speed is recomputed once per beat, so energy changes take effect at the next beat.
    /// Listeners get 0 at the start of each beat and then a rising 0..1 ratio.
    /// </summary>
    private IEnumerator DoAlarm() { // Energy alarm animation.
        while (true) {   // beat it until the alarm is stopped.
            if (EnergyAlarmUpdate != null) {
                EnergyAlarmUpdate(0);
            }
            float counter = 0;
            // Floor of 1 plus a 0..variations ramp gives an integer beat-speed step. With 3
            // variations and energy at half the threshold: floor(1 + 0.5 * 3) = 2, so each beat
            // lasts half the beat duration. At zero energy the speed reaches 1 + variations.
            float speed = Mathf.Floor(1f + (1f - Energy / m_energyAlarmThreshold) * m_energyAlarmBeatVariations);          // Alarm speed increases as the energy decreases.
            // Energy above the threshold could make speed 0 or less, and dividing by it would be
            // undefined. UpdateEnergyAlarm only starts the alarm at or below the threshold, so
            // this exit ends the coroutine but leaves m_isAlarmOn set.
            if (speed <= 0) {
                yield break;
            }
            float beat = m_energyAlarmBeatDuration / speed;
            while (counter < beat) {
                counter += Time.deltaTime;
                float ratio = counter / beat;
                if (m_model != null && m_model.material.HasProperty("_RedFlashIntensity")) {
                    m_model.material.SetFloat("_RedFlashIntensity", ratio);
                }

                if (EnergyAlarmUpdate != null) {
                    EnergyAlarmUpdate(ratio);
                }
                yield return null;
            }
        }
    }
    private void StartAlarm() {
        m_isAlarmOn = true;
        StartCoroutine("DoAlarm");
    }
    /// <summary>
    /// Reset both the material and the listeners to 0 so no partial red flash stays on screen after
    /// the coroutine is killed mid-beat.
    /// </summary>
    private void StopAlarm() {
        m_isAlarmOn = false;
        StopCoroutine("DoAlarm");
        if (m_model != null && m_model.material.HasProperty("_RedFlashIntensity")) {
            m_model.material.SetFloat("_RedFlashIntensity", 0);
        }
        if (EnergyAlarmUpdate != null) {
            EnergyAlarmUpdate(0);
        }
    }
}
