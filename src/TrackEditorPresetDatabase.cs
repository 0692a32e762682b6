/*
 * Holds the serialized data for track editor presets. A preset pairs two display names with the
 * QuadraticBezier on its own GameObject, and gets its start direction and normal from that curve.
 * A category groups presets under names of its own. The database exposes the array of categories
 * together with one separate stub preset.
 */
using UnityEngine;

[RequireComponent(typeof(QuadraticBezier))]
public class TrackEditorPreset : MonoBehaviour
{
	[SerializeField]
	private string m_displayName;
	[SerializeField]
	private string m_mirrorDisplayName;

	#region Properties

	public string DisplayName
	{
		get { return m_displayName; }
	}

	public string MirrorDisplayName
	{
		get { return m_mirrorDisplayName; }
	}

	public Bezier Bezier
	{
		// The curve is looked up on each access; RequireComponent keeps a QuadraticBezier present
		// on this GameObject.
		get { return GetComponent<QuadraticBezier>(); }
	}

	public Vector3 Direction
	{
		// Unit vector from control point 0 to control point 1, which for a quadratic curve points
		// along the curve at its start.
		get { return (Bezier.GetControlPoint(1) - Bezier.GetControlPoint(0)).normalized; }
	}

	public Vector3 Normal
	{
		get { return Bezier.GetNormal(0); }
	}

	#endregion
}

public class TrackEditorPresetCategory : MonoBehaviour
{
	[SerializeField]
	private string m_displayName;
	[SerializeField]
	private string m_mirrorDisplayName;
	[SerializeField]
	private TrackEditorPreset[] m_presets;

	#region Properties

	public string DisplayName
	{
		get { return m_displayName; }
	}

	public string MirrorDisplayName
	{
		get { return m_mirrorDisplayName; }
	}

	public TrackEditorPreset[] Presets
	{
		get { return m_presets; }
	}

	#endregion
}

public class TrackEditorPresetDatabase : MonoBehaviour
{
	[SerializeField]
	private TrackEditorPresetCategory[] m_repository;
	[SerializeField]
	private TrackEditorPreset m_stubPreset;

	#region Properties

	public TrackEditorPresetCategory[] Categories
	{
		get { return m_repository; }
	}

	public TrackEditorPreset  StubPreset
	{
		get { return m_stubPreset; }
	}

	#endregion
}
