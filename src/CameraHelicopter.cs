/*
 * Hovers the camera above its target. Init picks one altitude for the activation and places the
 * camera at once, then AutoUpdate eases the position and field of view toward that point above the
 * target each frame. The field of view narrows as the camera moves farther than m_zoomDistance
 * from the target.
 */
using UnityEngine;

public class CameraHelicopter : ICameraCustom
{
	[SerializeField]
	[Range(0, 50)]
	private float m_altitudeMin = 10;

	[SerializeField]
	[Range(0, 50)]
	private float m_altitudeMax = 20;

	[SerializeField]
	[Range(0, 100)]
	private float m_positionSmoothing = 10;

	[SerializeField]
	[Range(0, 100)]
	private float m_rotationSmoothing = 10;

	[SerializeField]
	[Range(0, 100)]
	private float m_zoomSmoothing = 10;

	[SerializeField]
	[Range(0, 100)]
	private float m_zoomDistance = 10;

	private float m_altitude;

	protected override bool Init()
	{
		// Chosen once per activation, so AutoUpdate keeps aiming at this same height; Random.Range
		// on floats can return either end.
		m_altitude = Random.Range(m_altitudeMin, m_altitudeMax);
		transform.position = Target.transform.TransformPoint(Vector3.up * m_altitude);
		transform.rotation = Quaternion.LookRotation(Target.position - transform.position);

		// Example: a zoom distance of 10 at a distance of 20 gives 0.5, which is half of
		// DefaultFOV; any distance up to 10 gives 1, the full DefaultFOV.
		float ratio = Mathf.Clamp01(m_zoomDistance / Vector3.Distance(Target.position, transform.position));
		Camera.fieldOfView = ratio * DefaultFOV;

		return true;
	}

	protected override void AutoUpdate(float dt)
	{
		if(Target != null)
		{
			Vector3 positionTarget = Target.transform.TransformPoint(Vector3.up * m_altitude);
			// Smoothing times dt is the share of the remaining gap closed this frame, e.g. 10 ×
			// 0.02 = 0.2; Lerp clamps anything above 1.
			transform.position = Vector3.Lerp(transform.position, positionTarget, m_positionSmoothing * dt);

			Quaternion rotationTarget = Quaternion.LookRotation(Target.position - transform.position);
			transform.rotation = Quaternion.Slerp(rotationTarget, transform.rotation, m_rotationSmoothing * dt);

			float ratio = Mathf.Clamp01(m_zoomDistance / Vector3.Distance(Target.position, transform.position));
			Camera.fieldOfView = Mathf.Lerp(Camera.fieldOfView, ratio * DefaultFOV, m_zoomSmoothing * dt);		
		}
	}
}
