/*
 * Drives the chase camera behind the ship, using one of a list of definitions that can be switched
 * at runtime. Init copies the selected definition into working fields and snaps the camera behind
 * the target. AutoUpdate eases those fields toward whichever definition is current, so NextCamera,
 * SetCamera and SetRandomCamera blend instead of cutting. Ship speed steers look-ahead, smoothing
 * and FOV. The boost event subscriptions made in Init are removed in Exit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class CameraGameplay : ICameraCustom
{
	// Public.
	
	public ShipBehavior Ship					{ private get; set; }
	
	public int CurrentIndex						{ get { return m_cameraIndex; } }
	public SCameraDefinition CurrentCameraDefinition				{ get { return m_cameras[m_cameraIndex]; } }

	// Private + Serialized.
	
	[Serializable]
	public struct SCameraDefinition
	{
		/// <summary>
		/// Offset is in the target's local space. The look-at point sits between the min distance
		/// at rest and the max at full speed. NoLerp pins the speed ratio to 1 and snaps the view
		/// direction.
		/// </summary>
		public Vector3 Offset;
		public float LookAtDistanceMin;
		public float LookAtDistanceMax;
		public bool NoLerp;

		public SCameraDefinition(float lookAtDistanceMin, float lookAtDistanceMax, Vector3 offset, bool noLerp)
		{
			LookAtDistanceMin = lookAtDistanceMin;
			LookAtDistanceMax = lookAtDistanceMax;
			Offset = offset;
			NoLerp = noLerp;
		}
	};

	[Header("Camera Definitions")]
	[SerializeField] private List<SCameraDefinition> m_cameras;

	[Header("Camera Smoothing")]
	[SerializeField, Range(0.0f, 100.0f)] private float m_cameraSwitchSmoothing = 0.0f;
	[SerializeField, Range(0.0f, 100.0f)] private float m_positionSmoothingMin = 10.0f;
	[SerializeField, Range(0.0f, 100.0f)] private float m_positionSmoothingMax = 100.0f;
	[SerializeField, Range(0.0f, 100.0f)] private float m_rotationSmoothingMin = 10.0f;
	[SerializeField, Range(0.0f, 100.0f)] private float m_rotationSmoothingMax = 100.0f;
	[SerializeField, Range(0.0f, 100.0f)] private float m_directionSmoothing = 20.0f;
	
	[Header("Camera Effects")]
	[SerializeField] private CameraBoostStreaks m_cameraBoostStreaks = null;

	[Header("FOV Control")]
	[SerializeField, Range(0.0f, 180.0f)] private float m_fovMin = 50.0f;
	[SerializeField, Range(0.0f, 180.0f)] private float m_fovMax = 80.0f;
	[SerializeField, Range(0.0f, 180.0f)] private float m_fovBoostMin = 90.0f;
	[SerializeField, Range(0.0f, 180.0f)] private float m_fovBoostMax = 100.0f;
	[SerializeField] private AnimationCurve m_fovBoostInCurve = AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
	[SerializeField, Range(0.0f, 1.0f)] private float m_fovBoostOutLerp = 0.95f;
	
	[Header("Others")]
	[SerializeField] private bool m_fixCameraOnShip = false;
	
	/// <summary>
	/// Working copies of the current definition, eased toward it on each update.
	/// </summary>
	private float m_lookAtDistanceMin;
	private float m_lookAtDistanceMax;
	private Vector3 m_offset;
	/// <summary>
	/// Pose at the end of the last update. With m_fixCameraOnShip, these undo what the parent
	/// transform moved since then.
	/// </summary>
	private Vector3 m_prevPosition;
	private Quaternion m_prevRotation;
	private bool m_noLerp;
	private int m_cameraIndex;
	
	protected override bool Init()
	{
		m_cameraIndex = Mathf.Min(m_cameraIndex, m_cameras.Count);
		
		// Starts at target position + offset, looking at look at position + offset
		if(m_cameras.Count > 0)
		{
			m_offset = m_cameras[m_cameraIndex].Offset;
			m_lookAtDistanceMin = m_cameras[m_cameraIndex].LookAtDistanceMin;
			m_lookAtDistanceMax = m_cameras[m_cameraIndex].LookAtDistanceMax;
			m_noLerp = m_cameras[m_cameraIndex].NoLerp;

			transform.position = Target.transform.position;
			transform.rotation = Target.transform.rotation;
			
			transform.Translate(m_offset);
			transform.LookAt(Target.transform.position + Target.transform.forward * m_lookAtDistanceMin, Target.up);
			
			m_prevPosition = transform.position;
			m_prevRotation = transform.rotation;
		}
		else
		{
			Debug.LogError("Missing camera definition!");
			return false;
		}
		
		if(m_fixCameraOnShip)
			transform.SetParent(Target.transform);
		
		Ship.BoostJustStarted += OnBoostStart;
		Ship.BoostJustStopped += OnBoostStop;
		// Streaks use this object's RadialBlur and start stopped, so none show before a boost.
		m_cameraBoostStreaks.RadialBlur = GetComponent<RadialBlur>();
		m_cameraBoostStreaks.StopEffect(); 
		
		return true;
	}
	
	protected override void AutoUpdate(float dt)
	{
		// Estimate values.
		if(m_offset != m_cameras[m_cameraIndex].Offset)
			m_offset = Vector3.Lerp(m_offset, m_cameras[m_cameraIndex].Offset, m_cameraSwitchSmoothing * dt);
		// Each field moves m_cameraSwitchSmoothing * dt of the way toward the current definition
		// per update. A value of 0 leaves it unchanged.
		if(m_lookAtDistanceMin != m_cameras[m_cameraIndex].LookAtDistanceMin)
			m_lookAtDistanceMin = Mathf.Lerp(m_lookAtDistanceMin, m_cameras[m_cameraIndex].LookAtDistanceMin, m_cameraSwitchSmoothing * dt);
		if(m_lookAtDistanceMax != m_cameras[m_cameraIndex].LookAtDistanceMax)
			m_lookAtDistanceMax = Mathf.Lerp(m_lookAtDistanceMax, m_cameras[m_cameraIndex].LookAtDistanceMax, m_cameraSwitchSmoothing * dt);
		if(m_noLerp != m_cameras[m_cameraIndex].NoLerp)
			m_noLerp = m_cameras[m_cameraIndex].NoLerp;
		
		// Fix the local position and rotation.
		if(m_fixCameraOnShip)
		{
			// Restoring the saved world pose lets the smoothing below catch up with the ship,
			// instead of the camera jumping along with its parent.
			transform.position = m_prevPosition;
			transform.rotation = m_prevRotation;
		}
		
		// Always looking at the ship's pivot.
		if((Target != null) && (Ship != null))
		{
			// NoLerp forces full-speed values: maximum look-ahead and smoothing, and a direction
			// snapped to the pivot's forward.
			float ratio = m_noLerp ? 1.0f : Ship.SpeedRatio;
			Vector3 direction = Vector3.Lerp(Target.transform.forward, Ship.Pivot.transform.forward, m_noLerp ? 1.0f : m_directionSmoothing * dt);
				
			float lookAtDistance = Mathf.Lerp(m_lookAtDistanceMin, m_lookAtDistanceMax, ratio);
			Quaternion lookAtRot = Quaternion.LookRotation(Target.transform.position + direction * lookAtDistance - transform.position, Target.transform.up);
			transform.rotation = Quaternion.Slerp(transform.rotation, lookAtRot, Mathf.Lerp(m_rotationSmoothingMin, m_rotationSmoothingMax, ratio) * dt);
			
			// Offset.
			if(m_fixCameraOnShip)
			{
				Vector3 localOffset = m_offset;
				// Only local x and y ease toward the offset. Local z is taken straight from
				// m_offset.
				localOffset.x = Mathf.Lerp(transform.localPosition.x, m_offset.x, Mathf.Lerp(m_positionSmoothingMin, m_positionSmoothingMax, ratio) * dt);
				localOffset.y = Mathf.Lerp(transform.localPosition.y, m_offset.y, Mathf.Lerp(m_positionSmoothingMin, m_positionSmoothingMax, ratio) * dt);
				transform.localPosition = localOffset;
			}
			else
			{
				Vector3 offsetTarget = Target.transform.TransformPoint(m_offset);
				transform.position = Vector3.Lerp(transform.position, offsetTarget, Mathf.Lerp(m_positionSmoothingMin, m_positionSmoothingMax, ratio) * dt);
			}
				
			// FOV.
			if(Ship.IsBoosting)
				Camera.fieldOfView = Mathf.Lerp(Camera.fieldOfView, Mathf.Lerp(m_fovBoostMin, m_fovBoostMax, Ship.SpeedRatio), m_fovBoostInCurve.Evaluate(Ship.BoostRatio));
			else
				Camera.fieldOfView = Mathf.Lerp(Mathf.Lerp(m_fovMin, m_fovMax, Ship.SpeedRatio), Camera.fieldOfView, m_fovBoostOutLerp);
		}
		
		// Save local position and rotation.
		m_prevPosition = transform.position;
		// Saved after every update, even without a target, for the restore step at the top.
		m_prevRotation = transform.rotation;
	}
	
	protected override void Exit()
	{
		Ship.BoostJustStarted -= OnBoostStart;
		Ship.BoostJustStopped -= OnBoostStop;
	}
	
	public void NextCamera(ShipBehavior ship)
	{
		// Wraps to the first definition: with three cameras, index 2 goes to 0.
		m_cameraIndex = (m_cameraIndex + 1) % m_cameras.Count;
	}
	
	public void SetCamera(int cameraIndex)
	{
		// Out-of-range indices are ignored, and the current camera stays.
		if((cameraIndex < 0) || (cameraIndex >= m_cameras.Count))
			return;
		
		m_cameraIndex = cameraIndex;
	}
	
	public void SetRandomCamera()
	{
		// The integer overload excludes the upper bound, giving 0 to Count - 1.
		m_cameraIndex = UnityEngine.Random.Range(0, m_cameras.Count);
	}
	
	private void OnBoostStart(ShipBehavior ship)
	{
		// Starts the effect with the flag set through SpecialEffectsDisabled on the base class.
		m_cameraBoostStreaks.StartEffect(!SpecialEffectsDisabled);
	}
	
	private void OnBoostStop(ShipBehavior ship)
	{
		m_cameraBoostStreaks.StopEffect();
	}
}
