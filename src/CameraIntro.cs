/*
 * Flies the camera along a smoothed path that runs from the serialized target-local waypoints to
 * the gameplay camera's offset, and turns the view toward the ship's forward as completion nears
 * 1. CameraManager sets GameplayCameraDefinition before it activates this camera.
 */
using System.Collections.Generic;
using UnityEngine;

public class CameraIntro : ICameraCustom
{
	[SerializeField]
	private List<Vector3> m_localWaypoints = new List<Vector3>();

	private Vector3[] m_path;
	private float m_speed;

	public CameraGameplay.SCameraDefinition GameplayCameraDefinition { private get; set; }

	protected override bool Init()
	{
		// A copy, so each activation ends on the gameplay offset of its own without growing the
		// serialized list.
		List<Vector3> waypoints = new List<Vector3>(m_localWaypoints);
		if(waypoints.Count == 0)
		{
			// With no waypoints, the path starts where the camera already is.
			waypoints.Add(Target.InverseTransformPoint(transform.position));
		}

		waypoints.Add(GameplayCameraDefinition.Offset);

		Vector3[] path = new Vector3[waypoints.Count];
		for(int i = 0; i < path.Length; ++i)
		{
			// The path is converted to world space only once, so it does not follow target
			// movement after Init.
			path[i] = Target.TransformPoint(waypoints[i]);
		}
		m_path = Utils.VectorHelper.SmoothPath(path);

		transform.position = m_path[0];
		transform.rotation = Quaternion.LookRotation(Target.position - m_path[0], Target.up);
		return true;
	}

	protected override void AutoUpdate(float dt)
	{
		if(Target != null)
		{
			transform.position = Utils.VectorHelper.Interpolate(m_path, Mathf.Clamp01(Completion));
			// Completion to the eighth power keeps the look point on the target until late: 0.5
			// gives about 0.004 and 0.9 about 0.43 of LookAtDistanceMin.
			transform.LookAt(Target.transform.position + Target.forward * GameplayCameraDefinition.LookAtDistanceMin * Mathf.Pow(Completion, 8), Target.up);
		}
	}
}
