/*
 * Drives a ship without player input by steering toward a point some track samples ahead, using
 * the same accelerate, brake, turn, slide, boost and respawn calls that the player controller
 * issues. Awake fills a table of tuning per difficulty, and Start picks the active entry and a
 * random lateral lane. Each frame, while the ship is not crashed, Update re-aims at the tracked
 * point and sets turn strength by comparing how soon it can turn with how soon it arrives; it
 * boosts only when nearly aligned. Once crashed, it counts up to a respawn. ObjectTracker must be
 * assigned before Start runs.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils;

[RequireComponent(typeof(ShipBehavior))]
public class ShipController_AI : IShipController
{
    [SerializeField] private EDifficulty m_difficulty = EDifficulty.Easy;
    /// <summary>
    /// Lookahead in track samples. Update blends between these two each frame, using the min when
    /// heading perpendicular to the track and the max when aligned with it.
    /// </summary>
    [SerializeField, Range(0, 100)] private int m_targetIndexOffsetMin = 15;
    [SerializeField, Range(0, 100)] private int m_targetIndexOffsetMax = 20;
    /// <summary>
    /// Dead zone in degrees. Inside it the ship drives straight and may boost; outside it the ship
    /// steers.
    /// </summary>
    [SerializeField, Range(0, 30)]  private float m_targetAngle = 1f;

    private ShipBehavior m_shipBehavior;

    public GameObjectTracker ObjectTracker { private get; set; }
    private float m_respawnTimer;

    /// <summary>
    /// Lateral position across the track that is passed to the tracker, with 0.5 as the middle.
    /// Start picks it once.
    /// </summary>
    private float m_transversalRatio = 0.5f;

    private struct SDifficultyData
    {
        /// speed up to a certain value, resulting in the boost being able to apply on toppest part
        public float speedMaxRatio;
        /// acceleration in turn can be more constant to prevent sideway
        public float accelInTurnRatio;

        /// time before respawn
        public float respawnTime;
        /// boost ratio during which AI wants to boost.
        public float boostRatio;
        /// minimum energy target for smarter boosting.
        public float energyMinTarget;
        /// max transversal offset ratio
        public float transversalRatioMax;

        public SDifficultyData(float speedMaxRatio, float accelInTurnRatio, float respawnTime, float boostRatio, float energyMinTarget, float transversalRatioMax)
        {
            this.speedMaxRatio = speedMaxRatio;
            this.accelInTurnRatio = accelInTurnRatio;

            this.respawnTime = respawnTime;
            this.boostRatio = boostRatio;
            this.energyMinTarget = energyMinTarget;
            this.transversalRatioMax = transversalRatioMax;
        }
    }

    public enum EDifficulty
    {
        RaceFinished,
        Easy,
        Medium,
        Hard
    }

    /// <summary>
    /// Write-only. Before Awake the table is empty, so only m_difficulty changes here; Start then
    /// reads the table with m_difficulty, so an early assignment still takes effect.
    /// </summary>
    public EDifficulty Difficulty
    {
        set
        {
            m_difficulty = value;
            if (m_difficultyData.ContainsKey(value))
            {
                m_currentDifficulty = m_difficultyData[m_difficulty];
            }
        }
    }

    private Dictionary<EDifficulty, SDifficultyData> m_difficultyData = new Dictionary<EDifficulty, SDifficultyData>();

    private SDifficultyData m_currentDifficulty;

    private TrackProceduralData.TrackData m_targetTrackData;
    private int m_targetIndexOffset;


    /// <summary>
    /// Editor aid that marks the current aim point and draws a line to it from the ship.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (m_targetTrackData != null)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawSphere(m_targetTrackData.TrackProjection, 0.5f);
            Gizmos.DrawLine(transform.position, m_targetTrackData.TrackProjection);
        }
    }

    private void Awake()
    {
        // Columns follow the constructor order. Easy's in-turn ratio of 0 makes throttle drop to 0
        // when heading perpendicular and reach 0.8 when aligned. Hard's 1 and 1 give full throttle
        // at every heading.
        m_difficultyData[EDifficulty.RaceFinished]  = new SDifficultyData(1f, 0.5f, 0f, 1e-05f, 0.5f, 0.5f);
        m_difficultyData[EDifficulty.Easy]          = new SDifficultyData(0.8f, 0f, 1f, 1e-06f, 0.4f, 1f);
        m_difficultyData[EDifficulty.Medium]        = new SDifficultyData(0.9f, 0.5f, 0.5f, 1e-05f, 0.2f, 0.5f);
        m_difficultyData[EDifficulty.Hard]          = new SDifficultyData(1f, 1f, 0f, 0.0001f, 0f, 0.25f);
    }

    private void Start()
    {
        if (ObjectTracker == null)
        {
            Debug.LogError("Invalid member in AI controller.");
            return;
        }
        m_shipBehavior = GetComponent<ShipBehavior>();

        m_currentDifficulty = m_difficultyData[m_difficulty];
        m_targetTrackData = new TrackProceduralData.TrackData();
        // The spread is scaled by 0.45 so the lane stays within 0.05..0.95. Easy (max 1) can land
        // anywhere in that span, Hard (max 0.25) only in 0.3875..0.6125.
        m_transversalRatio = 0.5f + Random.Range(-m_currentDifficulty.transversalRatioMax, m_currentDifficulty.transversalRatioMax) * 0.45f;
    }

    private void Update()
    {
        if (!m_shipBehavior.IsState(ShipBehavior.EShipState.Crashed))
        {
            float turningInfluence = 0f;
            // Uses the offset computed on the previous frame, which is 0 on the first frame.
            if (ObjectTracker.GetOffsetTrackingData(gameObject, m_targetIndexOffset, m_transversalRatio, out m_targetTrackData))
            {
                // Projecting both directions onto a plane halfway between the ship's up and the
                // track normal compares headings while ignoring the slope difference between ship
                // and track.
                Vector3 mix = Vector3.Lerp(transform.up, m_targetTrackData.TrackNormal, 0.5f);
                float relativeAngle = Utils.VectorHelper.SignedAngle(Vector3.ProjectOnPlane(transform.forward, mix), Vector3.ProjectOnPlane(m_targetTrackData.TrackDirection, mix), mix);
                // |cos| is 1 when heading along the track and 0 at 90 degrees, so this value
                // measures alignment.
                turningInfluence = Mathf.Abs(Mathf.Cos(relativeAngle * Mathf.Deg2Rad));

                // Example with 15 and 20: a 60 degree error gives cos 0.5, so the blend is 17.5
                // and rounds to 18.
                m_targetIndexOffset = Mathf.RoundToInt( Mathf.Lerp(m_targetIndexOffsetMin, m_targetIndexOffsetMax, turningInfluence));
            }

            Vector3 targetDirection = m_targetTrackData.TrackProjection - transform.position;
            float targetAngle =  Utils.VectorHelper.SignedAngle(transform.forward, targetDirection, transform.up);
            float targetDistance = targetDirection.magnitude;

            // Example on Medium: at alignment 0.5, Lerp(0.5, 1, 0.5) = 0.75, times 0.9 gives a
            // throttle of 0.675.
            float throttle = Mathf.Lerp(m_currentDifficulty.accelInTurnRatio, 1f, turningInfluence) * m_currentDifficulty.speedMaxRatio;
            if (Mathf.Abs(targetAngle) > m_targetAngle)
            {
                // timeToTarget is the seconds to reach the target point; timeToTurn is the
                // seconds to rotate to within m_targetAngle. 666 is a large sentinel used when the
                // ship is not moving or not rotating.
                float timeToTarget = m_shipBehavior.WorldVelocity.magnitude > 0f ? targetDistance / m_shipBehavior.WorldVelocity.magnitude : 666f;
                float timeToTurn = Mathf.Abs(m_shipBehavior.AngularVelocity) > 0f ? Mathf.Abs((Mathf.Abs(targetAngle) - m_targetAngle) / m_shipBehavior.AngularVelocity) : 666f;
                float turnValue = 0f;

                if (timeToTarget > 0)
                {
                    // Example: a target 20 away at speed 10 gives timeToTarget 2. Being 31 degrees
                    // off with a 1 degree dead zone at angular velocity 60 gives timeToTurn 0.5,
                    // so turnValue is 0.25 toward the target's side. A turn that cannot finish in
                    // time gets full lock, 1.
                    turnValue = Mathf.Clamp01(timeToTurn / timeToTarget) * Mathf.Sign(targetAngle);

                    Turn_Set(turnValue);
                    Slide_Set(turnValue);
                }

                // Brakes only when the turn cannot finish before arrival and the ship already
                // turns at least as hard as the alignment value. Releasing acceleration and
                // starting to brake happen on separate frames.
                if (timeToTurn > timeToTarget && Mathf.Abs(m_shipBehavior.TurnRatio) >= turningInfluence)
                {
                    if (IsAccelerating)
                    {
                        Accel_Stop();
                    }
                    else if (!IsBraking)
                    {
                        Brake_Start();
                    }
                }
                else
                {
                    if (IsBraking)
                    {
                        Brake_Stop();
                    }
                    if (!IsAccelerating)
                    {
                        Accel_Set(throttle);
                    }
                }
            }
            else
            {
                Accel_Set(throttle);
                Brake_Stop();
                Turn_Stop();
                Slide_Stop();

                // use boost
                if (m_currentDifficulty.energyMinTarget < 1f && m_currentDifficulty.boostRatio >= 1f - turningInfluence)
                {                   
                    if (!m_shipBehavior.IsBoosting)
                    {
                        float completion = ObjectTracker.GetCompletion(gameObject);
                        // Energy left after paying the boost and keeping the reserve must cover
                        // the share of the race still to go. At completion 0.8, Hard with energy
                        // 0.9 and cost 0.2 has 0.7 ≥ 0.2, so it boosts.
                        if (m_shipBehavior.Energy - m_shipBehavior.EnergyBoostCost - m_currentDifficulty.energyMinTarget >= (1f-completion))
                        {
                            Boost_Once();
                        }
                    }            
                }
            }
        }
        else
        {
            // The timer starts at 0 and grows by a positive delta, so Hard and RaceFinished
            // (respawn time 0) respawn on the first crashed frame.
            m_respawnTimer += Time.deltaTime;
            if (m_respawnTimer > m_currentDifficulty.respawnTime)
            {
                Respawn_Once();
                // Reset so the next crash waits the full delay again.
                m_respawnTimer = 0f;
            }
        }
    }
}
