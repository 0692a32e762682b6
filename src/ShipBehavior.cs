/*
 * Simulates one hovering racing ship as a state machine over EShipState, driven by whichever
 * IShipController its ControllerType creates. Start enters Init only if TrackManager and a
 * controller are already set. Later states come from SetState, the controller's respawn event,
 * running out of energy while racing, and a crash coming to rest. Racing and Finished steps call
 * Move, which turns controller inputs into a 2D local velocity (x lateral, y forward), a yawed
 * pivot and a drift ratio, then pushes the results to the ShipAnimator and optional ShipAudio. The
 * ITrackingObject callbacks adjust velocity, energy and lap count, and boosts run as coroutines
 * that stack through m_boostCount.
 */
using UnityEngine;

[RequireComponent(typeof(TrackHover))]
[RequireComponent(typeof(StateMachine.StateEngine))]
public class ShipBehavior : StateMachine.StateBehaviour, GameObjectTracker.ITrackingObject
{
	public enum EShipControllerType
	{
		None,
		Player1,
		Player2,
		Player3,
		Player4,
		AI_Easy,
		AI_Medium,
		AI_Hard,
		AI_RaceFinished,
	}

	public enum EShipState
	{
		Init,
		Ready,
		Racing,
		Finished,
		Crashing,
		Crashed,
		Respawning
	}

	/// <summary>
	/// Both are assigned from outside. Start checks TrackManager, and Init_Enter hands
	/// ObjectTracker to TrackHover and registers this ship with it.
	/// </summary>
	public TrackManager TrackManager { private get; set; }
	public GameObjectTracker ObjectTracker { private get; set; }

	[SerializeField]
	private ShipAnimator		m_animatorPrefab			= null	;
	private ShipAudio			m_audio						= null	;

	public EShipControllerType ControllerType
	{
		get { return m_controllerType; }
		set
		{
			// Assigning the current value does nothing, so the existing controller keeps its state
			// and subscriptions.
			if (m_controllerType != value)
			{
				if (m_controller != null)
				{
					// The previous controller component is destroyed before a new one is added.
					// With None, no replacement is created.
					Destroy(m_controller);
				}
				switch (value)
				{
				case EShipControllerType.None:
					break;
				case EShipControllerType.Player1:
				case EShipControllerType.Player2:
				case EShipControllerType.Player3:
				case EShipControllerType.Player4:
					// All player types share one controller class and differ only by PlayerIndex 0
					// to 3. They subscribe to all four input events.
					m_controller = gameObject.AddComponent<ShipController_Player>();
					switch (value)
					{
					case EShipControllerType.Player1:	(m_controller as ShipController_Player).PlayerIndex = 0; break;
					case EShipControllerType.Player2:	(m_controller as ShipController_Player).PlayerIndex = 1; break;
					case EShipControllerType.Player3:	(m_controller as ShipController_Player).PlayerIndex = 2; break;
					case EShipControllerType.Player4:	(m_controller as ShipController_Player).PlayerIndex = 3; break;
					}
					m_controller.InputBoost += OnBoost;
					m_controller.InputCamera += OnCamera;
					m_controller.InputRespawn += OnRespawn;
					m_controller.InputStart += OnStart;
					break;
				case EShipControllerType.AI_Easy:
				case EShipControllerType.AI_Medium:
				case EShipControllerType.AI_Hard:
				case EShipControllerType.AI_RaceFinished:
					m_controller = gameObject.AddComponent<ShipController_AI>();
					(m_controller as ShipController_AI).ObjectTracker = ObjectTracker;
					switch (value)
					{	
					case EShipControllerType.AI_Easy:			(m_controller as ShipController_AI).Difficulty = ShipController_AI.EDifficulty.Easy; break;
					case EShipControllerType.AI_Medium:			(m_controller as ShipController_AI).Difficulty = ShipController_AI.EDifficulty.Medium; break;
					case EShipControllerType.AI_Hard:			(m_controller as ShipController_AI).Difficulty = ShipController_AI.EDifficulty.Hard; break;
					case EShipControllerType.AI_RaceFinished:	(m_controller as ShipController_AI).Difficulty = ShipController_AI.EDifficulty.RaceFinished; break;
					}
					// Only boost and respawn are subscribed for AI, so CameraPressed and
					// StartPressed are never raised for AI ships.
					m_controller.InputBoost += OnBoost;
					m_controller.InputRespawn += OnRespawn;
					break;
				}
				m_controllerType = value;
			}
		}
	}
	[SerializeField]
	private ShipAudio			m_audioPrefab				= null	;
	
	[SerializeField]
	private TextUnits			m_textUnitsAsset			= null	;

	public bool IsAudioEnabled
	{
		get { return m_isAudioEnabled; }
		set
		{
			// ShipAudio is instantiated on first enable and kept afterwards. Disabling only turns
			// the component off and stops the engine sound.
			if (m_isAudioEnabled != value)
			{
				if (value)
				{
					if (m_audio == null)
					{
						m_audio = Instantiate(m_audioPrefab);
						m_audio.transform.SetParent(transform);
						// The energy alarm is hooked here if the animator already exists;
						// otherwise Init_Enter hooks it, so audio may be enabled before or after
						// Init.
						if (m_animator != null)
						{
							m_animator.EnergyAlarmUpdate += m_audio.OnUpdateEnergyAlarm;
						}
					}
					m_audio.StartEngineSound();
					m_audio.enabled = true;
				}
				else if (m_audio != null)
				{
					m_audio.enabled = false;
					m_audio.StopEngineSound();
				}
				m_isAudioEnabled = value;
			}
		}
	}
	private	EShipControllerType m_controllerType		= EShipControllerType.None	;
	private	bool				m_isAudioEnabled		= false						;

	[Header("Physics")]
	[SerializeField]							private AnimationCurve	m_thrustCurve		= null	;
	[SerializeField][Range(0, 100)]				private float			m_thrust			= 0		;
	[SerializeField][Range(1, 10)]				private float			m_boost				= 1		;
	[SerializeField][Range(0, 100)]				private float			m_brake				= 0		;
	[SerializeField][Range(0, 100)]				private float			m_slide				= 0		;
	[SerializeField][Range(0, 100)]				private float			m_drag				= 0		;
	[SerializeField][Range(1, 100)]				private float			m_mass				= 1		;
	[SerializeField][Range(0, 100)]				private float			m_speedMax			= 1		;
	[SerializeField][Range(0, 100)]				private float			m_grip				= 1		;

	[Header("Turn")]
	[SerializeField]							private AnimationCurve	m_rawInputCurve		= AnimationCurve.Linear(0, 0, 1, 1)	;
	[SerializeField][Range(0.01f, 360)]			private float			m_turnRateMax		= 90								;
	/// <summary>
	/// Each lerp field is the share of the previous value kept per step. At 0 the value jumps
	/// straight to its target; near 1 it responds slowly.
	/// </summary>
	[SerializeField][Range(0, 1)]				private float			m_turnRateLerp		= 0									;

	[Header("Drifting")]
	[SerializeField][Range(0, 1)]				private float			m_driftForthLerp	= 0									;
	[SerializeField][Range(0, 1)]				private float			m_driftBackLerp		= 0									;
	[SerializeField][Range(0, 1)]				private float			m_driftMax			= 0									;

	[Header("Energy & Boost")]
	[SerializeField][Range(0, 1)]				private float			m_energyLapRefill	= 1									;
	[SerializeField][Range(0, 1)]				private float			m_energyRespawnRefill= 0.5f								;
	[SerializeField][Range(0, 1)]				private float			m_energyHitCost		= 0									;
	[SerializeField][Range(0, 1)]				private float			m_energyBoostCost	= 0									;
	[SerializeField][Range(0, 10)]				private float			m_energyBoostDuration=1													;

	[Header("Others")]
	[SerializeField][Range(0, 10)]				private float			m_crashDurationMin	= 1									;

	[SerializeField]							private Transform		m_pivot				= null	;

	public int LapCount					{ get { return m_lapCount; } }
	public bool Finished				{ get { return IsState(EShipState.Finished); } }
	public float Energy					{ get { return m_energy; } }
	public float EnergyBoostCost		{ get { return m_energyBoostCost; } }
	public bool WrongWay				{ get { return m_trackHover != null && m_trackHover.IsWrongWay; } }
	public Transform Pivot				{ get { return m_pivot; } }
	public float HoverHeight			{ get { return m_trackHover.HoverHeight; } }
	public float HueRatio { private get; set; }
	public bool EnableProjector { private get; set; }
	/// <summary>
	/// The lateral x and forward y of the local velocity map onto the ship's x and z axes.
	/// </summary>
	public Vector3 WorldVelocity		{ get { return transform.TransformVector(m_localVelocity.x, 0, m_localVelocity.y); } }
	public float AngularVelocity		{ get { return m_angularVelocity; } }
	public float TurnRatio				{ get { return m_angularVelocity / m_turnRateMax; } }
	/// <summary>
	/// Speed relative to m_speedMax. Thrust, brake, slide, drag, collision costs and most animator
	/// values scale with it.
	/// </summary>
	public float SpeedRatio				{ get { return m_localVelocity.magnitude / m_speedMax; } }
	/// <summary>
	/// Displayed speed is floored: a magnitude of 20 with a WorldScaleFactor of 2 shows 40.
	/// </summary>
	public int DisplaySpeed				{ get { return Mathf.FloorToInt(m_localVelocity.magnitude * m_textUnitsAsset.WorldScaleFactor); } }

	private float m_angularVelocity = 0;
	private float m_driftRatio = 0;
	private float m_boostRatio = 0;
	private Vector2 m_localVelocity = Vector2.zero;
	private float m_energy = 1;
	private TrackHover m_trackHover = null;
	private ShipAnimator m_animator = null;
	private IShipController m_controller = null;
	/// <summary>
	/// Sign of the previous finish-line crossing, 0 until the first one.
	/// </summary>
	private int m_lastCrossingDirection = 0;
	private int m_lapCount = 0;
	public bool IsBoostUnlocked { get; set; }
	/// <summary>
	/// Count of boost coroutines still running. Overlapping boosts stack, and each coroutine
	/// compares against this count to tell whether it is the newest.
	/// </summary>
	private int m_boostCount = 0;
	/// <summary>
	/// Set while a user-triggered boost runs, which blocks a second user boost. ApplyBoost ignores
	/// this flag.
	/// </summary>
	private bool m_userBoostCooldown = false;
	private float m_turnRate = 0;
	public bool IsBoosting { get { return m_boostCount > 0; } }
	public float BoostRatio { get { return m_boostRatio; } }

	public ShipAnimator ShipAnimator { get { return m_animator; } }
	public int ShipIdx { get; set; }
	public int ShipDefinitionIndex { get; set; }

	public delegate void ShipEvent(ShipBehavior ship);
	public event ShipEvent StartLinePassed		= null;
	public event ShipEvent JustCrashed			= null;
	public event ShipEvent JustRespawned		= null;
	public event ShipEvent CameraPressed		= null;
	public event ShipEvent StartPressed			= null;
	public event ShipEvent BoostJustStarted		= null;
	public event ShipEvent BoostJustStopped		= null;

	private void Awake()
	{
		// Runs in Awake so the state machine is set up for EShipState before Start calls
		// ChangeState.
		Initialize<EShipState>();
	}
	
	private void Start()
	{
		// If either check fails, an error is logged and Init is never entered from here.
		if (TrackManager == null)
		{
			Debug.LogError("Invalid member in ship behavior.");
			return;
		}
		if (ControllerType == EShipControllerType.None)
		{
			Debug.LogError("Ship behavior controller not initialized.");
			return;
		}

		ChangeState(EShipState.Init);
	}

	/// <summary>
	/// Resets the race values and builds the visuals. Each entry instantiates another animator
	/// under the pivot.
	/// </summary>
	private void Init_Enter()
	{
		m_localVelocity		= Vector2.zero	;
		m_driftRatio		= 0				;
		m_lastCrossingDirection		= 0				;
		m_energy			= 1.0f			;
		m_boostCount		= 0				;
		m_userBoostCooldown	= false			;
		m_lapCount			= 0				;

		m_trackHover = GetComponent<TrackHover>();
		m_trackHover.ObjectTracker = ObjectTracker;

		m_animator = Instantiate(m_animatorPrefab);
		m_animator.transform.SetParent(m_pivot, false);
		m_animator.HueRatio = HueRatio;
		m_animator.IsProjectorEnabled = EnableProjector;
		
		ObjectTracker.RegisterTrackingObject(this);

		if (m_audio != null)
		{
			m_animator.EnergyAlarmUpdate += m_audio.OnUpdateEnergyAlarm;
		}
	}

	private void Racing_Enter()
	{
		// Hover is switched on here, which covers both the race start and each respawn, since
		// Respawning_Enter returns to Racing.
		m_trackHover.Active = true;
	}

	private void Racing_FixedUpdate()
	{
		// Energy at or below zero, whether from hits or boost drain, sends the ship into Crashing
		// instead of moving it.
		if (m_energy > 0)
		{
			Move(Time.fixedDeltaTime);
		}
		else
		{
			ChangeState(EShipState.Crashing);
		}
	}

	private void Finished_Enter()
	{
		// Swapping to the race-finished AI destroys the player controller, so the ship keeps
		// moving under AI input and player buttons no longer reach it.
		ControllerType = EShipControllerType.AI_RaceFinished;
	}

	private void Finished_FixedUpdate()
	{
			// No energy check is made here, so a finished ship does not crash from low energy in
			// this step.
			Move(Time.fixedDeltaTime);
	}

	private void Crashing_Enter()
	{
		// Energy, drift and boost state are zeroed, and the animator is given a neutral, unpowered
		// pose. Ground stays set until Respawning_Enter clears it.
		m_energy = 0;
		m_driftRatio = 0;
		m_boostCount = 0;
		m_userBoostCooldown = false;

		m_animator.YawRatio = 0;
		m_animator.RollRatio = 0;
		m_animator.PitchRatio = 0;
		m_animator.GripRatio = 1;
		m_animator.ThrustRatio = 0;
		m_animator.TurnRateRatio = 0;
		m_animator.IsBoosting = false;
		m_animator.SpeedRatio = SpeedRatio;
		m_animator.Energy = 0;
		m_animator.IsLeaning = false;

		m_trackHover.Ground = true;
	}

	private void Crashing_FixedUpdate()
	{
		Vector2 forces = Vector2.zero;
		// Each step, forward speed drops by drag squared over mass, limited by the speed itself,
		// and lateral speed loses the grip share. With drag 2 and mass 1, forward speed goes 10,
		// 6, 2, 0.
		forces.y = Mathf.Min(m_localVelocity.y, m_drag * m_drag);
		forces.x = m_localVelocity.x * m_grip;

		Vector2 acceleration = -forces / m_mass;
		m_localVelocity += acceleration;
		transform.position += transform.TransformVector(m_localVelocity.x, 0, m_localVelocity.y) * Time.fixedDeltaTime;

		UpdateAudio();

		m_animator.SpeedRatio = SpeedRatio;

		// Both the minimum crash time and a near stop are needed before entering Crashed, whose
		// entry raises JustCrashed.
		if (TimeInState >= m_crashDurationMin && m_localVelocity.magnitude < 0.01f)
		{
			ChangeState(EShipState.Crashed);
		}
	}

	private void Crashed_Enter()
	{
		if (JustCrashed != null)
		{
			JustCrashed(this);
		}
	}

	private void Respawning_Enter()
	{
		// Energy is set to the respawn refill, not added to it. The state then passes straight on
		// to Racing.
		m_trackHover.ResetToLastSplinePosition();
		m_energy = m_energyRespawnRefill;
		m_trackHover.Ground = false;
		if (JustRespawned != null)
		{
			JustRespawned(this);
		}
		ChangeState(EShipState.Racing);
	}

	private void Move(float deltaTime)
	{
		// calculate thrust and brake
		float thrust = m_thrust * m_controller.InputAccel * (m_boostCount > 0 ? m_boost : 1 - m_thrustCurve.Evaluate(SpeedRatio));
		float brake = m_brake * m_controller.InputBrake;
		float slide = m_slide * m_controller.InputSlide * SpeedRatio;

		Vector2 forces = Vector2.zero;
		// Braking scales with speed ratio, so it fades as the ship slows. Slide is a lateral push,
		// also scaled by speed ratio.
		forces.y = thrust - brake * SpeedRatio;
		forces.x = slide;

		// calculate drag and grip
		Vector2 friction = Vector2.zero;
		// The drag term is negative while SpeedRatio is below InputAccel, so it then adds forward
		// push; for example, drag 10, ratio 0.5 and full accel give -5. The Min caps it at the
		// current forward speed.
		friction.y = Mathf.Min(m_localVelocity.y, m_drag * (SpeedRatio - m_controller.InputAccel));
		friction.x = m_localVelocity.x * m_grip;

		// calculate acceleration and update velocity
		Vector2 acceleration = (forces - friction) / m_mass;
		// Acceleration is added once per call without deltaTime, so these tunings act per fixed
		// step.
		m_localVelocity += acceleration;

		// move and turn ship with local velocity
		transform.position += transform.TransformVector(m_localVelocity.x, 0, m_localVelocity.y) * deltaTime;

		// lerped ship turn
		float normalizedInput = m_rawInputCurve.Evaluate(Mathf.Abs(m_controller.InputTurn)) * Mathf.Sign(m_controller.InputTurn);
		// Turn input is shaped by the curve on its magnitude and keeps its sign. The turn rate
		// then eases toward the target, with m_turnRateLerp as the share of the old rate kept.
		m_turnRate = Mathf.Lerp(m_turnRateMax * normalizedInput, m_turnRate, m_turnRateLerp);
		// Drift multiplies the turn: at a drift ratio of 0.5, the pivot yaws 1.5 times as fast.
		float rotation = m_turnRate * (1 + m_driftRatio) * deltaTime;

		m_pivot.transform.Rotate(Vector3.up * rotation);

		// calculate drift lerp
		float normalizedCoef = Mathf.Clamp01(Mathf.Abs(m_controller.InputTurn) * Mathf.Abs(m_controller.InputAccel) + (m_boostCount > 0 ? 1 : 0));
		// The drift target grows with turn times accel, and any active boost pushes it to the full
		// m_driftMax.
		float driftMax = Mathf.Lerp(0, m_driftMax, normalizedCoef);
		// Drift eases toward the target with the back lerp when falling and the forth lerp when
		// rising.
		m_driftRatio = Mathf.Lerp(driftMax, m_driftRatio, driftMax < m_driftRatio ? m_driftBackLerp : m_driftForthLerp);

		// ship turns a bit toward its rotation
		float turnDirection = -Mathf.Sign(m_pivot.localRotation.eulerAngles.y - 180f);
		// A pivot yaw below 180 means it is turned right, which gives a positive direction. The
		// body rotates by the share of the gap not held by drift, and the pivot counter-rotates to
		// keep its world heading. For example, a 20 degree gap at drift 0.25 turns the body 15
		// degrees and leaves 5.
		float angle = Vector3.Angle(m_pivot.transform.forward, transform.forward);
		float deltaRotation = turnDirection * angle * (1 - m_driftRatio);
		transform.Rotate(Vector3.up, deltaRotation);
		m_pivot.Rotate(Vector3.up, -deltaRotation);
		
		// Combines the body's yaw rate in degrees per second with the slip angle between lateral
		// and forward velocity, in degrees.
		m_angularVelocity = deltaRotation / deltaTime + Mathf.Atan2(m_localVelocity.x, m_localVelocity.y) * Mathf.Rad2Deg;

		// update animator
		m_animator.YawRatio = m_controller.InputTurn;
		m_animator.RollRatio = m_controller.InputTurn + m_controller.InputSlide;
		m_animator.PitchRatio = (0.5f * m_controller.InputAccel - m_controller.InputBrake) * SpeedRatio;
		m_animator.GripRatio = 1 - m_driftRatio;
		m_animator.TurnRateRatio = m_turnRate / m_turnRateMax;
		// During boost the speed ratio is added, and brake is always subtracted, so the value can
		// fall below 0 or exceed 1.
		m_animator.ThrustRatio = m_controller.InputAccel + (m_boostCount > 0 ? SpeedRatio : 0) - m_controller.InputBrake;
		m_animator.IsBoosting = m_boostCount > 0;
		m_animator.SpeedRatio = SpeedRatio;
		m_animator.Energy = m_energy;
		// Leaning needs both slide and turn active and pointing the same way.
		m_animator.IsLeaning = m_controller.IsSliding && m_controller.IsTurning && Mathf.Sign(m_controller.InputTurn) == Mathf.Sign(m_controller.InputSlide);

		UpdateAudio();
	}

	private void UpdateAudio()
	{
		// m_audio exists only once audio has been enabled, so this check also guards against it
		// being null.
		if (IsAudioEnabled)
		{
			m_audio.SpeedRatio = SpeedRatio;
			m_audio.AccelRatio = m_controller.InputAccel;
			m_audio.BrakeRatio = m_controller.InputBrake;
			m_audio.IsDrifting = m_animator.IsDrifting;
		}
	}

	/// <summary>
	/// Forces any state; no transition checks are made here.
	/// </summary>
	public void SetState(EShipState state)
	{
		ChangeState(state);
	}

	public void ApplyBoost()
	{
		// A free boost that skips the state, unlock, accel, cooldown and energy checks of OnBoost.
		StartCoroutine(Boost(m_energyBoostDuration, 0, false));
	}

	private void OnBoost()
	{
		// A user boost needs Racing, the unlock, non-zero accel, no user boost already running and
		// enough energy for the full cost.
		if (IsState(EShipState.Racing) && IsBoostUnlocked && m_controller.InputAccel != 0 && !m_userBoostCooldown && m_energy >=  m_energyBoostCost)
		{
			StartCoroutine(Boost(m_energyBoostDuration, m_energyBoostCost, true));
		}
	}

	private void OnCamera()
	{
		if (!IsState(EShipState.Crashing) && !IsState(EShipState.Crashed) && CameraPressed != null)
		{
			CameraPressed(this);
		}
	}

	private void OnRespawn()
	{
		// Respawn input counts only once the crash has come to rest in Crashed.
		if (IsState(EShipState.Crashed))
		{
			ChangeState(EShipState.Respawning);
		}
	}

	private void OnStart()
	{
		if (StartPressed != null)
		{
			StartPressed(this);
		}
	}

	private System.Collections.IEnumerator Boost(float duration, float cost, bool userBoost)
	{
		// A duration of zero or less does nothing, which also avoids dividing the cost by zero.
		if (duration > 0)
		{
			if (BoostJustStarted != null)
			{
				BoostJustStarted(this);
			}

			if (IsAudioEnabled)
			{
				m_audio.OnBoost();
			}
			m_boostRatio = 0;
			m_boostCount++;
			// Remembering the count at start lets only the newest boost write m_boostRatio. When
			// it ends and decrements, the previous one takes over again.
			int boostIndex = m_boostCount;
			if (userBoost)
			{
				m_userBoostCooldown = true;
			}

			float timer = duration;
			// Cost drains evenly by frame time: a cost of 0.3 over 2 seconds drains 0.15 per
			// second.
			float energyCostPerSec = cost / duration;
			while (timer > 0)
			{
				m_energy -= energyCostPerSec * Time.deltaTime;
				timer -= Time.deltaTime;
				if (boostIndex == m_boostCount)
				{
					m_boostRatio = 1 - timer / duration;
				}
				yield return null;
			}

			if (boostIndex == m_boostCount)
			{
				m_boostRatio = 0;
			}
			// Guards against dropping below zero, since Crashing_Enter may already have reset the
			// count.
			if (m_boostCount > 0)
			{
				m_boostCount--;
			}
			if (userBoost)
			{
				m_userBoostCooldown = false;
			}
			if (BoostJustStopped != null)
			{
				BoostJustStopped(this);
			}
		}
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}

	public float GetRadius()
	{
		// Returns 0 until Init_Enter has fetched TrackHover.
		if (m_trackHover != null)
		{
			return m_trackHover.ColliderRadius;
		}
		return 0;
	}

	public void OnBorderCollide(int colliderId, Vector3 contactPoint, Vector3 contactNormal, GameObjectTracker.ECollisionState collisionState, float friction)
	{
		// The contact normal is flattened onto the ship's plane and made local, so its x and z
		// line up with m_localVelocity's x and y.
		Vector3 collision = transform.InverseTransformVector(Vector3.ProjectOnPlane(contactNormal, transform.up)).normalized;
		Vector2 collision2D = new Vector2(collision.x, collision.z);	

		switch (collisionState)
		{
		case GameObjectTracker.ECollisionState.Enter:
		{
			// Friction removes that fraction of velocity. Then any velocity heading into the
			// normal is mirrored off it.
			m_localVelocity -= m_localVelocity * friction;

			if (Vector2.Dot(m_localVelocity, collision2D) < 0)
			{
				m_localVelocity = Vector2.Reflect(m_localVelocity, new Vector2(collision.x, collision.z));
			}

			// On first contact, unless crashed, drift is cancelled, energy drops with speed ratio,
			// and the hover jumps in proportion to speed.
			if (!IsState(EShipState.Crashed))
			{
				m_driftRatio = 0;
				m_energy = m_energy - m_energyHitCost * SpeedRatio;

				m_animator.Collision(colliderId, contactPoint, contactNormal, SpeedRatio, m_energy > 0);

				if (IsAudioEnabled)
				{
					m_audio.OnCollision();
				}

				m_trackHover.Jump(SpeedRatio);
			}
		}
		break;
		case GameObjectTracker.ECollisionState.Stay:
		{
			m_localVelocity -= m_localVelocity * friction;

			if (Vector2.Dot(m_localVelocity, collision2D) < 0)
			{
				m_localVelocity = Vector2.Reflect(m_localVelocity, new Vector2(collision.x, collision.z));
			}

			if (!IsState(EShipState.Crashed))
			{
				// While contact lasts, the hit cost is charged as a rate per second instead of by
				// speed.
				m_energy = m_energy - m_energyHitCost * Time.fixedDeltaTime;

				m_animator.Collision(colliderId, contactPoint, contactNormal, SpeedRatio, m_energy > 0);
			}
		}
		break;
		}
	}

	public void OnObjectCollide(int colliderId, Vector3 contactPoint, Vector3 contactNormal, Vector3 contactVelocity, GameObjectTracker.ECollisionState collisionState, float friction)
	{
		Vector3 collision = transform.InverseTransformVector(Vector3.ProjectOnPlane(contactNormal, transform.up)).normalized;
		// Only the other object's velocity along the contact normal is used, flattened and made
		// local like the normal.
		Vector3 velocity = transform.InverseTransformVector(Vector3.ProjectOnPlane(Vector3.Project(contactVelocity, contactNormal), transform.up));
		// Example: other normal speed 10, own speed 4 and max speed 20 give a ratio of 0.3 for the
		// animator.
		float collisionRatio = Mathf.Abs(velocity.magnitude - m_localVelocity.magnitude) / m_speedMax;
		
		switch (collisionState)
		{
		case GameObjectTracker.ECollisionState.Enter:
		{
			// That share of the velocity is transferred to this ship, and the result is clamped to
			// m_speedMax.
			m_localVelocity += new Vector2(velocity.x, velocity.z) * friction;
			if (m_localVelocity.magnitude > m_speedMax)
			{
				m_localVelocity = m_localVelocity.normalized * m_speedMax;
			}

			// Unlike border hits, the animator is told of the impact even while crashed.
			m_animator.Collision(colliderId, contactPoint, contactNormal, collisionRatio, m_energy > 0);

			if (!IsState(EShipState.Crashed))
			{
				m_energy = m_energy - m_energyHitCost * SpeedRatio;

				if (IsAudioEnabled)
				{
					m_audio.OnCollision();
				}
			}
		}
		break;
		case GameObjectTracker.ECollisionState.Stay:
		{
			m_localVelocity += new Vector2(velocity.x, velocity.z) * friction;
			if (m_localVelocity.magnitude > m_speedMax)
			{
				m_localVelocity = m_localVelocity.normalized * m_speedMax;
			}

			// Ongoing contact charges energy per second and is skipped in both crash states.
			if (!IsState(EShipState.Crashed) && !IsState(EShipState.Crashing))
			{
				m_animator.Collision(colliderId, contactPoint, contactNormal, collisionRatio, m_energy > 0);

				m_energy = m_energy - m_energyHitCost * Time.fixedDeltaTime;
			}
		}
		break;
		}
	}

	public void OnCrossFinishLine(int direction)
	{
		// Crossings count in every state from Racing on, but not in Init or Ready.
		if (IsState(EShipState.Racing) || IsState(EShipState.Crashed) || IsState(EShipState.Crashing) || IsState(EShipState.Respawning) || IsState(EShipState.Finished))
		{
			// The direction is added as given, so a backward crossing takes a lap away.
			m_lapCount += direction;

			// Only a forward crossing right after another forward crossing raises StartLinePassed
			// and refills energy, capped at 1. The sequence +1, +1 fires on the second crossing,
			// while +1, -1, +1 fires on neither of the later two.
			if (direction > 0 && m_lastCrossingDirection > 0)
			{
				if (StartLinePassed != null)
				{
					StartLinePassed(this);
				}

				m_energy = Mathf.Min(1, m_energy + m_energyLapRefill);
			}
			m_lastCrossingDirection = direction;
		}
	}
}
