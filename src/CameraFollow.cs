/*
 * Spawns a camera beside the track some distance ahead of the target, then keeps turning and
 * zooming it onto the target. Init positions it once. IsComplete reports when the target is far
 * enough away again.
 */
using UnityEngine;

public class CameraFollow : ICameraCustom
{
	public TrackManager TrackManager		{ private get; set; }
	
	[SerializeField, Range(0.0f, 100.0f)] private float m_targetDistanceMax = 50.0f;
	[SerializeField, Range(0.0f, 50.0f)] private float m_heightMin = 1.0f;
	[SerializeField, Range(0.0f, 50.0f)] private float m_heightMax = 1.0f;
	
	[SerializeField, Range(0.0f, 100.0f)] float m_rotationSmoothness = 10.0f;
	[SerializeField, Range(0.0f, 100.0f)] float m_zoomSmoothness = 10.0f;
	[SerializeField, Range(0.0f, 100.0f)] float m_zoomDistance = 10.0f;
	
	private int m_lastTargetSection;

	protected override bool Init()
	{
		if(TrackManager == null)
			return false;

		// Position.
		float timeOnSpline = TrackManager.FindClosestTimeOnSpline(Target.gameObject, ref m_lastTargetSection, 1);
		timeOnSpline += m_targetDistanceMax / TrackManager.TrackLength;
		
		TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
		TrackManager.FindTrackDataAtTime(timeOnSpline, ref trackData);
		
		transform.position = trackData.CenterPosition;
		
		// Rotation.		
		transform.rotation = Quaternion.LookRotation(Target.position - transform.position, trackData.TrackNormal);
		
		Vector3 heightOffset = new Vector3(Random.Range(-trackData.Width, trackData.Width) * 0.5f, Random.Range(m_heightMin, m_heightMax), 0.0f);
		transform.Translate(heightOffset, Space.Self);
		
		// Proj.
		transform.rotation = Quaternion.LookRotation(Target.position - transform.position, Vector3.up);
		
		// FOV.
		Camera.fieldOfView = DefaultFOV;
		
		return true;
	}
	
	protected override void AutoUpdate(float dt)
	{
		// Always looking at the specified target.
		if(Target != null)
		{
			// Rotation.
			Quaternion rot = Quaternion.LookRotation(Target.position - transform.position);
			// The current rotation is the Slerp end point, so t is the share kept from the last
			// frame. With 0.016 * 10 = 0.16, the result is 84% the fresh look rotation.
			transform.rotation = Quaternion.Slerp(rot, transform.rotation, dt * m_rotationSmoothness);

			// Zoom.
			float fovTarget = Mathf.Clamp01(m_zoomDistance / Vector3.Distance(Target.position, transform.position));
			// FOV shrinks as the target moves beyond m_zoomDistance: 10 / 40 gives 0.25 of
			// DefaultFOV. Closer than 10, it stays at DefaultFOV.
			Camera.fieldOfView = Mathf.Lerp(Camera.fieldOfView, fovTarget * DefaultFOV, dt * m_zoomSmoothness);
		}
	}
	
	protected override bool IsComplete()
	{
		return Vector3.Distance(transform.position, Target.transform.position) >= m_targetDistanceMax;
	}
}
