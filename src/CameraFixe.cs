/*
 * Puts a fixed camera on the track a set distance ahead of the target, facing back toward oncoming
 * ships. Init places it once from the track spline. AutoUpdate then shakes the camera when any
 * ship in Ships passes near it at speed. TrackManager and Ships must be set before activation.
 */
using UnityEngine;
using EZCameraShake;

public class CameraFixe : ICameraCustom
{
	public TrackManager TrackManager		{ private get; set; }
	public ShipBehavior[] Ships				{ private get; set; }
	
	[SerializeField, Range(0.0f, 100.0f)] private float m_targetDistanceMax = 50.0f;
	[SerializeField, Range(0.0f, 50.0f)] private float m_heightMin = 1.0f;
	[SerializeField, Range(0.0f, 50.0f)] private float m_heightMax = 1.0f;
	
	[SerializeField, Range(0.0f, 20.0f)] private float m_cameraShakeDistanceMin = 1.0f;
	[SerializeField, Range(0.0f, 50.0f)] private float m_cameraShakeRoughness = 1.0f;
	[SerializeField, Range(0.0f, 10.0f)] private float m_cameraShakeFadeInDuration = 0.1f;
	[SerializeField, Range(0.0f, 10.0f)] private float m_cameraShakeFadeOutDuration = 1.0f;
	[SerializeField] private Vector3 m_cameraShakePosition = Vector3.zero;
	[SerializeField] private Vector3 m_cameraShakeRotation = Vector3.zero;
	
	private int m_lastTargetSection;

	private CameraShaker m_cameraShaker;

	protected override bool Init()
	{
		// Missing stuffs.
		if(TrackManager == null)
			return false;
		
		// Position.
		float timeOnSpline = TrackManager.FindClosestTimeOnSpline(Target.gameObject, ref m_lastTargetSection, 1);
		// Turns the world distance into a fraction of the loop and wraps past 1. For example, 50 /
		// 1000 = 0.05, so a target at 0.98 gives 1.03, which becomes 0.03.
		timeOnSpline += m_targetDistanceMax / TrackManager.TrackLength;
		if(timeOnSpline > 1.0f)
			timeOnSpline -= 1.0f;
		
		TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
		TrackManager.FindTrackDataAtTime(timeOnSpline, ref trackData);
		
		transform.position = trackData.CenterPosition;
		
		// Rotation.		
		transform.rotation = Quaternion.LookRotation(-trackData.CenterDirection, trackData.TrackNormal);
		
		// Spawn on top or bottom?
		Vector3 heightOffset = new Vector3(0.0f, Random.Range(m_heightMin, m_heightMax), 0.0f);
		// The lift is applied in the frame of the first rotation. The rotation set below changes
		// only the orientation, not this position.
		transform.Translate(heightOffset, Space.Self);
		if(Vector3.Dot(trackData.TrackNormal, Vector3.down) > 0.0f)
		{
			Vector3 up = Random.Range(0, 2) > 0 ? trackData.TrackNormal : Vector3.up;
			transform.rotation = Quaternion.LookRotation(-trackData.CenterDirection, up);
		}

		// FOV.
		Camera.fieldOfView = DefaultFOV;
		
		// Camera shake.
		m_cameraShaker = Camera.GetComponent<CameraShaker>();
		
		return true;
	}

	protected override void AutoUpdate(float dt)
	{
		// Always looking at the specified target.
		if(Target != null)
		{
			// Camera shake.
			foreach(ShipBehavior ship in Ships)
			{
				// Strength falls from 1 at zero distance to 0 at m_cameraShakeDistanceMin, then
				// scales with the ship's speed. A distance of 0.5 against a limit of 1.0, at speed
				// ratio 0.8, gives 0.4. A new shake is requested on every update while the value
				// stays above 0.
				float ratio = 1.0f - Mathf.Clamp01(Vector3.Distance(transform.position, ship.transform.position) / m_cameraShakeDistanceMin);
				ratio *= ship.SpeedRatio;
				if(ratio > 0.0f)
					m_cameraShaker.ShakeOnce(ratio, m_cameraShakeRoughness, m_cameraShakeFadeInDuration, m_cameraShakeFadeOutDuration, m_cameraShakePosition, m_cameraShakeRotation);
			}
		}
	}
}
