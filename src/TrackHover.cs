using UnityEngine;

/// <summary>
/// Holds an object above the track: once active, each physics step it takes the object's
/// projection on the track from the tracker, turns the object's up onto the track normal (keeping
/// its heading) and puts it at the hover height along that normal. Grounded, it falls onto the
/// surface; a jump lifts it, and it falls back under gravity.
/// </summary>
public class TrackHover : MonoBehaviour
{
	[SerializeField][Range(0, 10)]		private float	m_hoverHeight		= 1		;
	[SerializeField][Range(0, 10)]		private float	m_colliderRadius	= 1		;
	/// <summary>
	/// Upward speed a jump starts with at speed ratio 1.
	/// </summary>
	[SerializeField][Range(0, 20)]		private float	m_jumpSpeed			= 3		;
	[SerializeField][Range(0, 100)]		private float	m_gravity			= 20	;

	public GameObjectTracker ObjectTracker { private get; set; }
	public bool Active { private get; set; }
	public bool Ground { private get; set; }
	public bool IsWrongWay				{ get { return m_isWrongWay; } }
	public float HoverHeight			{ get { return m_hoverHeight; } }
	public float ColliderRadius			{ get { return m_colliderRadius; } }

	private float m_height = 0;
	private float m_verticalSpeed = 0;
	private bool m_isWrongWay = false;
	// Spline time of the last step spent between the borders, hovering.
	private float m_lastValidTime = 0;

	private void Awake()
	{
		m_height = m_hoverHeight;
	}

	private void FixedUpdate()
	{
		TrackProceduralData.TrackData trackData;
		if (!Active || ObjectTracker == null || !ObjectTracker.GetTrackingData(gameObject, out trackData))
		{
			return;
		}

		// Above its target height the object falls; it never stays under it.
		float targetHeight = Ground ? 0 : m_hoverHeight;
		m_verticalSpeed -= m_gravity * Time.fixedDeltaTime;
		m_height += m_verticalSpeed * Time.fixedDeltaTime;
		if (m_height <= targetHeight)
		{
			m_height = targetHeight;
			m_verticalSpeed = 0;
		}

		Vector3 surfacePoint = transform.position - Vector3.Project(transform.position - trackData.TrackProjection, trackData.TrackNormal);
		transform.rotation = Quaternion.FromToRotation(transform.up, trackData.TrackNormal) * transform.rotation;
		transform.position = surfacePoint + trackData.TrackNormal * m_height;

		m_isWrongWay = Vector3.Dot(transform.forward, trackData.TrackDirection) < 0;
		if (!Ground && Mathf.Abs(trackData.TransversalRatio) <= 1)
		{
			m_lastValidTime = trackData.Time;
		}
	}

	public void ResetToLastSplinePosition()
	{
		TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
		ObjectTracker.TrackManager.FindTrackDataAtTime(m_lastValidTime, ref trackData);

		transform.rotation = Quaternion.LookRotation(trackData.TrackDirection, trackData.TrackNormal);
		transform.position = trackData.TrackProjection + trackData.TrackNormal * m_hoverHeight;
		m_height = m_hoverHeight;
		m_verticalSpeed = 0;
		m_isWrongWay = false;
	}

	public void Jump(float speedRatio)
	{
		m_verticalSpeed = m_jumpSpeed * speedRatio;
	}
}
