using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Follows the objects racing on the track. Each physics step it projects every registered object
/// onto the track, counts its crossings of the start line (and of the finish line at the end of an
/// open track), ranks the objects by race progress, applies the track modifiers to the ships, and
/// collides the objects with the borders and with each other.
/// </summary>
public class GameObjectTracker : MonoBehaviour
{
	public enum ECollisionState { Enter, Stay, Exit }

	public interface ITrackingObject
	{
		GameObject GetGameObject();
		float GetRadius();
		void OnBorderCollide(int colliderId, Vector3 contactPoint, Vector3 contactNormal, ECollisionState collisionState, float friction);
		void OnObjectCollide(int colliderId, Vector3 contactPoint, Vector3 contactNormal, Vector3 contactVelocity, ECollisionState collisionState, float friction);
	}

	/// <summary>
	/// What the tracker knows of one registered object.
	/// </summary>
	private class TrackingEntry
	{
		public ITrackingObject Object;
		public ShipBehavior Ship;
		public TrackProceduralData.TrackData TrackData = new TrackProceduralData.TrackData();
		public TrackProceduralData.TrackData OffsetTrackData = new TrackProceduralData.TrackData();
		public bool HasTrackData;
		// The spline curve the closest-time search starts from.
		public int SplineSection;
		// The distance the line crossings are read from: past the end of an open track it goes on
		// growing.
		public float LineDistance;
		// Forward crossings minus backward ones.
		public int LineCrossings;
		public float Progress;
		public int Rank;
		// The border touched at the last step, null if none.
		public TrackProceduralData.BorderData Border;
		public List<TrackingEntry> Contacts = new List<TrackingEntry>();
	}

	// An open track starts this far from its first sample, where the track puts its start line.
	private const float m_openTrackStartDistance = 10f;

	/// <summary>
	/// How much of the other object's push along the contact normal an object takes in a hit.
	/// </summary>
	[SerializeField][Range(0, 1)]	private float	m_objectFriction	= 0.5f	;

	private List<TrackingEntry> m_entries = new List<TrackingEntry>();

	public TrackManager TrackManager { get; set; }
	public int LapNumber { private get; set; }

	//----------------------------------------------------------------------------
	#region Queries

	public void RegisterTrackingObject(ITrackingObject trackingObject)
	{
		// A ship entering its Init state again registers again: it keeps its entry.
		if (FindEntry(trackingObject.GetGameObject()) == null)
		{
			TrackingEntry entry = new TrackingEntry();
			entry.Object = trackingObject;
			entry.Ship = trackingObject as ShipBehavior;
			entry.Rank = m_entries.Count + 1;
			m_entries.Add(entry);
		}
	}

	/// <summary>
	/// The track point indexOffset samples ahead of the object, at a transversal ratio. When the
	/// object has no track data yet, the last point given for it comes back unchanged.
	/// </summary>
	public bool GetOffsetTrackingData(GameObject trackedObject, int indexOffset, float transversalRatio, out TrackProceduralData.TrackData trackData)
	{
		TrackingEntry entry = FindEntry(trackedObject);
		if (entry == null)
		{
			trackData = new TrackProceduralData.TrackData();
			return false;
		}
		if (entry.HasTrackData)
		{
			TrackManager.Track.GetOffsetProceduralData(entry.TrackData, indexOffset, transversalRatio, ref entry.OffsetTrackData);
		}
		trackData = entry.OffsetTrackData;
		return entry.HasTrackData;
	}

	/// <summary>
	/// Where the object was projected on the track at the last step: spline time, distance from the
	/// first sample, section, transversal ratio, surface point and frame.
	/// </summary>
	public bool GetTrackingData(GameObject trackedObject, out TrackProceduralData.TrackData trackData)
	{
		TrackingEntry entry = FindEntry(trackedObject);
		trackData = entry != null ? entry.TrackData : null;
		return entry != null && entry.HasTrackData;
	}

	/// <summary>
	/// The race progress from 0 at the start line to 1 at the finish: LapNumber laps of a loop, or
	/// the start line to the end of an open track.
	/// </summary>
	public float GetCompletion(GameObject trackedObject)
	{
		TrackingEntry entry = FindEntry(trackedObject);
		if (entry == null || !entry.HasTrackData)
		{
			return 0f;
		}
		float raceLength = TrackManager.TrackSpline.Loop ? TrackManager.TrackLength * Mathf.Max(1, LapNumber) : TrackManager.TrackLength - m_openTrackStartDistance;
		return Mathf.Clamp01(entry.Progress / raceLength);
	}

	/// <summary>
	/// 1 for the object furthest in the race; objects level with each other keep their order of
	/// registration.
	/// </summary>
	public int GetRank(GameObject trackedObject)
	{
		TrackingEntry entry = FindEntry(trackedObject);
		return entry != null ? entry.Rank : 0;
	}

	/// <summary>
	/// The object's forward crossings of the start line (and of the finish line of an open track)
	/// minus its backward ones.
	/// </summary>
	public int GetLineCrossings(GameObject trackedObject)
	{
		TrackingEntry entry = FindEntry(trackedObject);
		return entry != null ? entry.LineCrossings : 0;
	}

	#endregion

	//----------------------------------------------------------------------------
	#region Tracking

	private void FixedUpdate()
	{
		if (TrackManager == null || TrackManager.Track == null || TrackManager.TrackLength <= 0f)
		{
			return;
		}

		for (int i = 0; i < m_entries.Count; ++i)
		{
			UpdateTrackData(m_entries[i]);
		}

		UpdateRanks();

		// The modifiers forget the ships they hold, take back those still on them, then drop the
		// others: a boost pad boosts a ship once each time it runs over it. Every section's pads are
		// tried, as a pad runs on from its place into the sections after its own.
		TrackManager.InvalidateModifiersTracking();
		for (int i = 0; i < m_entries.Count; ++i)
		{
			for (int section = 0; m_entries[i].HasTrackData && m_entries[i].Ship != null && section < TrackManager.Track.Sections.Count; ++section)
			{
				TrackManager.ApplyTrackModifiers(m_entries[i].TrackData, m_entries[i].Ship, section);
			}
		}
		TrackManager.CleanupModifiersTracking();

		for (int i = 0; i < m_entries.Count; ++i)
		{
			CollideBorder(m_entries[i]);
		}

		for (int i = 0; i < m_entries.Count; ++i)
		{
			for (int j = i + 1; j < m_entries.Count; ++j)
			{
				CollideObjects(m_entries[i], m_entries[j]);
			}
		}
	}

	//----------------------------------------------------------------------------

	private void UpdateTrackData(TrackingEntry entry)
	{
		GameObject trackedObject = entry.Object.GetGameObject();
		float t = TrackManager.FindClosestTimeOnSpline(trackedObject, ref entry.SplineSection, 1);
		if (t < 0f)
		{
			return;
		}
		TrackManager.Track.GetProceduralData(t, trackedObject.transform.position, ref entry.TrackData);

		float trackLength = TrackManager.TrackLength;
		float lineDistance = entry.TrackData.Distance;
		if (!TrackManager.TrackSpline.Loop)
		{
			// Before the first sample or past the last one, the projection stays on them.
			lineDistance += Vector3.Dot(trackedObject.transform.position - entry.TrackData.CenterPosition, entry.TrackData.CenterDirection);
		}

		if (entry.HasTrackData)
		{
			int direction = 0;
			if (TrackManager.TrackSpline.Loop)
			{
				// The start line of a loop is at distance 0, where the distance wraps.
				if (entry.LineDistance - lineDistance > trackLength * 0.5f)
				{
					direction = 1;
				}
				else if (lineDistance - entry.LineDistance > trackLength * 0.5f)
				{
					direction = -1;
				}
			}
			else
			{
				direction = CrossingDirection(entry.LineDistance, lineDistance, m_openTrackStartDistance) + CrossingDirection(entry.LineDistance, lineDistance, trackLength);
			}

			if (direction != 0)
			{
				entry.LineCrossings += direction;
				if (entry.Ship != null)
				{
					entry.Ship.OnCrossFinishLine(direction);
				}
			}
		}
		entry.LineDistance = lineDistance;
		entry.HasTrackData = true;

		// Laps start at the first crossing, so an object on the grid behind the line of a loop is
		// a little under 0.
		if (TrackManager.TrackSpline.Loop)
		{
			entry.Progress = (entry.LineCrossings - 1) * trackLength + entry.TrackData.Distance;
		}
		else
		{
			entry.Progress = entry.TrackData.Distance - m_openTrackStartDistance;
		}
	}

	//----------------------------------------------------------------------------

	private static int CrossingDirection(float from, float to, float lineDistance)
	{
		if (from < lineDistance && to >= lineDistance)
		{
			return 1;
		}
		if (from >= lineDistance && to < lineDistance)
		{
			return -1;
		}
		return 0;
	}

	//----------------------------------------------------------------------------

	private void UpdateRanks()
	{
		for (int i = 0; i < m_entries.Count; ++i)
		{
			TrackingEntry entry = m_entries[i];
			entry.Rank = 1;
			for (int j = 0; j < m_entries.Count; ++j)
			{
				TrackingEntry other = m_entries[j];
				if (other.HasTrackData && (!entry.HasTrackData || other.Progress > entry.Progress || (other.Progress == entry.Progress && j < i)))
				{
					entry.Rank++;
				}
			}
		}
	}

	//----------------------------------------------------------------------------

	private TrackingEntry FindEntry(GameObject trackedObject)
	{
		for (int i = 0; i < m_entries.Count; ++i)
		{
			if (m_entries[i].Object.GetGameObject() == trackedObject)
			{
				return m_entries[i];
			}
		}
		return null;
	}

	#endregion

	//----------------------------------------------------------------------------
	#region Collisions

	/// <summary>
	/// The object's radius against the border on its side of the track: the contact normal points
	/// from the border to the track, and the object is put back inside, touching the border.
	/// </summary>
	private void CollideBorder(TrackingEntry entry)
	{
		if (!entry.HasTrackData)
		{
			return;
		}
		TrackProceduralData.TrackData data = entry.TrackData;
		Transform trackedTransform = entry.Object.GetGameObject().transform;

		Vector3 right = Vector3.Cross(data.TrackNormal, data.TrackDirection).normalized;
		Vector3 normal = data.TransversalRatio < 0f ? right : -right;
		float gap = Vector3.Dot(trackedTransform.position - data.ClosestBorderProjection, normal);
		Vector3 contactPoint = trackedTransform.position - normal * gap;
		float radius = entry.Object.GetRadius();

		if (data.ClosestBorder != null && gap < radius)
		{
			ECollisionState state = entry.Border != null ? ECollisionState.Stay : ECollisionState.Enter;
			trackedTransform.position += normal * (radius - gap);
			entry.Border = data.ClosestBorder;
			entry.Object.OnBorderCollide(data.ClosestBorder.Id, contactPoint, normal, state, data.ClosestBorder.Friction);
		}
		else if (entry.Border != null)
		{
			TrackProceduralData.BorderData border = entry.Border;
			entry.Border = null;
			entry.Object.OnBorderCollide(border.Id, contactPoint, normal, ECollisionState.Exit, border.Friction);
		}
	}

	//----------------------------------------------------------------------------

	/// <summary>
	/// Two objects whose radii overlap: each is told of the other with the normal pointing from the
	/// other to itself, and both are moved apart by half the overlap.
	/// </summary>
	private void CollideObjects(TrackingEntry first, TrackingEntry second)
	{
		if (!first.HasTrackData || !second.HasTrackData)
		{
			return;
		}
		GameObject firstObject = first.Object.GetGameObject();
		GameObject secondObject = second.Object.GetGameObject();

		// The normal lies along the track surface; objects on the same spot are pushed apart across
		// the track.
		float distance = Vector3.Distance(firstObject.transform.position, secondObject.transform.position);
		Vector3 normal = Vector3.ProjectOnPlane(firstObject.transform.position - secondObject.transform.position, first.TrackData.TrackNormal).normalized;
		if (normal == Vector3.zero)
		{
			normal = Vector3.Cross(first.TrackData.TrackNormal, first.TrackData.TrackDirection).normalized;
		}
		float firstRadius = first.Object.GetRadius();
		float overlap = firstRadius + second.Object.GetRadius() - distance;
		Vector3 contactPoint = firstObject.transform.position - normal * firstRadius;
		bool wasTouching = first.Contacts.Contains(second);

		if (overlap > 0f)
		{
			ECollisionState state = wasTouching ? ECollisionState.Stay : ECollisionState.Enter;
			if (!wasTouching)
			{
				first.Contacts.Add(second);
				second.Contacts.Add(first);
			}
			firstObject.transform.position += normal * (overlap * 0.5f);
			secondObject.transform.position -= normal * (overlap * 0.5f);
			first.Object.OnObjectCollide(secondObject.GetInstanceID(), contactPoint, normal, WorldVelocity(second), state, m_objectFriction);
			second.Object.OnObjectCollide(firstObject.GetInstanceID(), contactPoint, -normal, WorldVelocity(first), state, m_objectFriction);
		}
		else if (wasTouching)
		{
			first.Contacts.Remove(second);
			second.Contacts.Remove(first);
			first.Object.OnObjectCollide(secondObject.GetInstanceID(), contactPoint, normal, WorldVelocity(second), ECollisionState.Exit, m_objectFriction);
			second.Object.OnObjectCollide(firstObject.GetInstanceID(), contactPoint, -normal, WorldVelocity(first), ECollisionState.Exit, m_objectFriction);
		}
	}

	//----------------------------------------------------------------------------

	private static Vector3 WorldVelocity(TrackingEntry entry)
	{
		return entry.Ship != null ? entry.Ship.WorldVelocity : Vector3.zero;
	}

	#endregion
}
