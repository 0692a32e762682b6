using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The track's samples, written section by section while the track is extracted: for each one the
/// spline time, the distance from the start, the centre, direction and normal, the two borders and
/// the curvature of the cross-section. Queries interpolate between samples, by spline time or by
/// distance, and place points across the track by a transversal ratio: 0 on the left border, 0.5 on
/// the centre, 1 on the right border. The TransversalRatio a point gives back runs from -1 on the
/// left border to 1 on the right one. A track whose last sample comes back next to the first is a
/// loop: its times and distances wrap around.
/// </summary>
public class TrackProceduralData
{
	/// <summary>
	/// A point of the track and the frame around it, as the queries give it.
	/// </summary>
	public class TrackData
	{
		public Vector3 TrackProjection;
		public Vector3 TrackDirection;
		public Vector3 TrackNormal;
		public Vector3 CenterPosition;
		public Vector3 CenterDirection;
		public Vector3 ClosestBorderProjection;
		public BorderData ClosestBorder;
		public float Width;
		public float Time;
		public float Distance;
		public float TransversalRatio;
		public int SectionIndex;
		// The sample this point was taken after, for stepping along the track.
		public int SampleIndex;
	}

	/// <summary>
	/// What a border gives the objects that hit it.
	/// </summary>
	public class BorderData
	{
		public int Id;
		public float Friction;
	}

	/// <summary>
	/// One sample. Index 0 of the border arrays is the left border, 1 the right one.
	/// </summary>
	public class DataEntry
	{
		public int SectionIndex;
		public float Time;
		public float Distance;
		public float Width;
		public Vector3 Direction;
		public Vector3 Center;
		public Vector3 Normal;
		public Vector3[] BorderPositions = new Vector3[2];
		public Vector3[] BorderNormals = new Vector3[2];
		public Vector3[] BorderTrackNormals = new Vector3[2];
		public float CurvatureAngle;
		public float CurvatureRadius;
		public float CurvatureOffset;
		public Vector3 CurvatureCenter;
	}

	public List<DataEntry> m_data = new List<DataEntry>();

	private Dictionary<int, BorderData[]> m_borders = new Dictionary<int, BorderData[]>();
	private float m_trackLength = 0f;
	private float m_maxStep = 0f;
	private bool m_isLoop = false;
	private int m_numTransversalSubdivisions = 1;

	/// <summary>
	/// The spacing of the samples across the track, as a part of its width: 1 / the number of
	/// transversal subdivisions.
	/// </summary>
	public float TrackSamplingRatio {
		set { m_numTransversalSubdivisions = Mathf.Max(1, Mathf.RoundToInt(1f / value)); }
	}

	public float TrackLength { get { return m_trackLength; } }

	//----------------------------------------------------------------------------

	public void Clear() {
		m_data.Clear();
		m_borders.Clear();
		m_trackLength = 0f;
		m_maxStep = 0f;
		m_isLoop = false;
	}

	public void EnsureDataCapacity(int count) {
		if(m_data.Capacity < m_data.Count + count) {
			m_data.Capacity = m_data.Count + count;
		}
	}

	/// <summary>
	/// Adds the next sample. The arrays are the caller's reused buffers, so their values are copied.
	/// </summary>
	public void AddData(int sectionIndex, float time, float width, Vector3 direction, Vector3 center,
						Vector3[] borderPositions, Vector3[] borderNormals, Vector3[] borderTrackNormals,
						Vector3 normal, float curvatureAngle, float curvatureRadius, float curvatureOffset, Vector3 curvatureCenter,
						bool silent) {
		DataEntry entry = new DataEntry();
		entry.SectionIndex = sectionIndex;
		entry.Time = time;
		entry.Width = width;
		entry.Direction = direction.normalized;
		entry.Center = center;
		entry.Normal = normal.normalized;
		borderPositions.CopyTo(entry.BorderPositions, 0);
		borderNormals.CopyTo(entry.BorderNormals, 0);
		borderTrackNormals.CopyTo(entry.BorderTrackNormals, 0);
		entry.CurvatureAngle = curvatureAngle;
		entry.CurvatureRadius = curvatureRadius;
		entry.CurvatureOffset = curvatureOffset;
		entry.CurvatureCenter = curvatureCenter;

		float step = 0f;
		if(m_data.Count > 0) {
			DataEntry previous = m_data[m_data.Count - 1];
			step = Vector3.Distance(previous.Center, center);
			entry.Distance = previous.Distance + step;
		}
		m_data.Add(entry);
		m_maxStep = Mathf.Max(m_maxStep, step);

		// The samples close into a loop when the last one lies within two and a half sample steps of the first:
		// the last section's final rows give no sample, and the step before them can be a short one.
		float closingStep = Vector3.Distance(center, m_data[0].Center);
		m_isLoop = m_data.Count > 2 && closingStep <= m_maxStep * 2.5f;
		m_trackLength = entry.Distance + (m_isLoop ? closingStep : 0f);
	}

	public void SetBorderData(int sectionIndex, TrackSectionMesh.ETrackSide side, BorderData data) {
		BorderData[] borders;
		if(!m_borders.TryGetValue(sectionIndex, out borders)) {
			borders = new BorderData[2];
			m_borders[sectionIndex] = borders;
		}
		borders[side == TrackSectionMesh.ETrackSide.Left ? 0 : 1] = data;
	}

	//----------------------------------------------------------------------------
	#region Queries

	/// <summary>
	/// Projects a position onto the track near spline time t: the closest point of the centre
	/// line among the samples around t, then across the track. With clampToTrack the point stays
	/// between the borders.
	/// </summary>
	public void GetData(float t, Vector3 position, bool clampToTrack, ref TrackData data) {
		if(m_data.Count < 2) {
			return;
		}

		int around = FindIndexAtTime(t);
		int bestIndex = around;
		float bestRatio = 0f;
		float bestDistance = float.MaxValue;
		int searchRange = 8;
		for(int offset = -searchRange; offset <= searchRange; ++offset) {
			int index = StepIndex(around, offset);
			if(index < 0) {
				continue;
			}
			DataEntry from = m_data[index];
			DataEntry to = m_data[NextIndex(index)];
			Vector3 segment = to.Center - from.Center;
			float ratio = segment.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - from.Center, segment) / segment.sqrMagnitude) : 0f;
			float distance = Vector3.Distance(position, from.Center + segment * ratio);
			if(distance < bestDistance) {
				bestDistance = distance;
				bestIndex = index;
				bestRatio = ratio;
			}
		}

		DataEntry a = m_data[bestIndex];
		DataEntry b = m_data[NextIndex(bestIndex)];
		float transversalRatio = Mathf.Lerp(TransversalRatioOf(a, position), TransversalRatioOf(b, position), bestRatio);
		if(clampToTrack) {
			transversalRatio = Mathf.Clamp(transversalRatio, -1f, 1f);
		}
		Fill(bestIndex, bestRatio, transversalRatio, ref data);

		// The projection keeps the position's own height above the surface out of it.
		data.TrackProjection = position - Vector3.Project(position - data.TrackProjection, data.TrackNormal);
	}

	/// <summary>
	/// The point at a distance from the start and a transversal ratio.
	/// </summary>
	public void GetData(float distance, float transversalRatio, ref TrackData data) {
		int index;
		float ratio;
		if(FindAtDistance(distance, out index, out ratio)) {
			Fill(index, ratio, transversalRatio * 2f - 1f, ref data);
		}
	}

	/// <summary>
	/// A grid of points over an area that starts at a distance and runs areaLength along the
	/// track, areaWidth across it, centred on a transversal ratio. Rows follow each other along the
	/// track; each row goes from left to right. The counts of subdivisions are given back.
	/// </summary>
	public void GetData(float distance, float centerTransversalRatio, float areaWidth, float areaLength,
						ref List<TrackData> data, ref int numLongitudinalSubdivisions, ref int numTransversalSubdivisions) {
		data.Clear();
		numLongitudinalSubdivisions = 0;
		numTransversalSubdivisions = 0;
		int index;
		float ratio;
		if(!FindAtDistance(distance, out index, out ratio)) {
			return;
		}

		float width = Mathf.Lerp(m_data[index].Width, m_data[NextIndex(index)].Width, ratio);
		float widthRatio = width > 0f ? areaWidth / width : 0f;
		float averageStep = m_trackLength / m_data.Count;
		numLongitudinalSubdivisions = Mathf.Max(1, Mathf.CeilToInt(areaLength / averageStep));
		numTransversalSubdivisions = Mathf.Max(1, Mathf.CeilToInt(widthRatio * m_numTransversalSubdivisions));

		for(int row = 0; row <= numLongitudinalSubdivisions; ++row) {
			float rowDistance = distance + areaLength * row / numLongitudinalSubdivisions;
			for(int column = 0; column <= numTransversalSubdivisions; ++column) {
				float transversalRatio = centerTransversalRatio + widthRatio * ((float)column / numTransversalSubdivisions - 0.5f);
				TrackData point = new TrackData();
				GetData(rowDistance, transversalRatio, ref point);
				data.Add(point);
			}
		}
	}

	/// <summary>
	/// The point indexOffset samples on from a point given by a query, at a transversal ratio.
	/// </summary>
	public void GetOffsetData(TrackData inData, int indexOffset, float transversalRatio, ref TrackData outData) {
		if(m_data.Count < 2) {
			return;
		}
		int index = StepIndex(inData.SampleIndex, indexOffset);
		if(index < 0) {
			index = indexOffset < 0 ? 0 : m_data.Count - 2;
		}
		Fill(index, 0f, transversalRatio * 2f - 1f, ref outData);
	}

	public void GetCenterData_Time(float t, ref TrackData data) {
		GetTransversalData_Time(t, 0.5f, ref data);
	}

	public void GetCenterData_Distance(float distance, ref TrackData data) {
		GetData(distance, 0.5f, ref data);
	}

	public void GetBorderData_Time(float t, TrackSectionMesh.ETrackSide side, ref TrackData data) {
		GetTransversalData_Time(t, SideRatio(side), ref data);
	}

	public void GetBorderData_Distance(float distance, TrackSectionMesh.ETrackSide side, ref TrackData data) {
		GetData(distance, SideRatio(side), ref data);
	}

	public float GetDistanceAtTime(float t) {
		if(m_data.Count < 2) {
			return 0f;
		}
		int index;
		float ratio;
		FindAtTime(t, out index, out ratio);
		return Mathf.Lerp(m_data[index].Distance, DistanceAfter(index), ratio);
	}

	#endregion

	//----------------------------------------------------------------------------
	#region Helpers

	private static float SideRatio(TrackSectionMesh.ETrackSide side) {
		switch(side) {
			case TrackSectionMesh.ETrackSide.Left: return 0f;
			case TrackSectionMesh.ETrackSide.Right: return 1f;
			default: return 0.5f;
		}
	}

	private void GetTransversalData_Time(float t, float transversalRatio, ref TrackData data) {
		if(m_data.Count < 2) {
			return;
		}
		int index;
		float ratio;
		FindAtTime(t, out index, out ratio);
		Fill(index, ratio, transversalRatio * 2f - 1f, ref data);
	}

	private int NextIndex(int index) {
		return index + 1 < m_data.Count ? index + 1 : (m_isLoop ? 0 : index);
	}

	/// <summary>
	/// The sample offset samples away, around the loop; -1 past either end of an open track. The
	/// last sample of an open track starts no segment, so it is never given.
	/// </summary>
	private int StepIndex(int index, int offset) {
		int count = m_data.Count;
		if(m_isLoop) {
			return ((index + offset) % count + count) % count;
		}
		int stepped = index + offset;
		return stepped >= 0 && stepped < count - 1 ? stepped : -1;
	}

	private float DistanceAfter(int index) {
		int next = NextIndex(index);
		return next > index ? m_data[next].Distance : m_trackLength;
	}

	/// <summary>
	/// The sample whose segment holds time t, with the place in that segment. Times grow from one
	/// sample to the next; on a loop they wrap past 1.
	/// </summary>
	private void FindAtTime(float t, out int index, out float ratio) {
		if(m_isLoop) {
			t = Mathf.Repeat(t, 1f);
		}
		index = FindIndexAtTime(t);
		float fromTime = m_data[index].Time;
		float nextTime = m_data[NextIndex(index)].Time;
		// Past the last sample of a loop, times start again from 0.
		if(nextTime < fromTime) {
			nextTime += 1f;
		}
		float time = t < fromTime ? t + 1f : t;
		ratio = nextTime > fromTime ? Mathf.Clamp01((time - fromTime) / (nextTime - fromTime)) : 0f;
	}

	private int FindIndexAtTime(float t) {
		int low = 0;
		int high = m_data.Count - 1;
		if(t < m_data[0].Time) {
			return m_isLoop ? m_data.Count - 1 : 0;
		}
		while(low < high) {
			int middle = (low + high + 1) / 2;
			if(m_data[middle].Time <= t) {
				low = middle;
			}
			else {
				high = middle - 1;
			}
		}
		return m_isLoop || low < m_data.Count - 1 ? low : m_data.Count - 2;
	}

	/// <summary>
	/// The sample whose segment holds a distance from the start, wrapped on a loop and clamped on
	/// an open track.
	/// </summary>
	private bool FindAtDistance(float distance, out int index, out float ratio) {
		index = 0;
		ratio = 0f;
		if(m_data.Count < 2) {
			return false;
		}
		distance = m_isLoop ? Mathf.Repeat(distance, m_trackLength) : Mathf.Clamp(distance, 0f, m_trackLength);

		int low = 0;
		int high = m_data.Count - 1;
		while(low < high) {
			int middle = (low + high + 1) / 2;
			if(m_data[middle].Distance <= distance) {
				low = middle;
			}
			else {
				high = middle - 1;
			}
		}
		index = m_isLoop || low < m_data.Count - 1 ? low : m_data.Count - 2;
		float segmentLength = DistanceAfter(index) - m_data[index].Distance;
		ratio = segmentLength > 0f ? Mathf.Clamp01((distance - m_data[index].Distance) / segmentLength) : 0f;
		return true;
	}

	/// <summary>
	/// The point at a transversal ratio of a sample's cross-section, and the surface normal there.
	/// A curved cross-section is an arc around its curvature centre, from -angle on the left border
	/// to +angle on the right one; a flat one is the line between the borders.
	/// </summary>
	private static void PointAcross(DataEntry entry, float transversalRatio, out Vector3 point, out Vector3 normal) {
		if(entry.CurvatureAngle == 0f) {
			point = entry.Center + (entry.BorderPositions[1] - entry.BorderPositions[0]) * (transversalRatio * 0.5f);
			normal = entry.Normal;
			return;
		}
		Vector3 spoke = entry.CurvatureAngle > 0f ? entry.Normal : -entry.Normal;
		Quaternion rotation = Quaternion.AngleAxis(transversalRatio * entry.CurvatureAngle, entry.Direction);
		point = entry.CurvatureCenter - rotation * spoke * entry.CurvatureRadius;
		normal = rotation * entry.Normal;
	}

	/// <summary>
	/// Where a position lies across a sample's cross-section, as a transversal ratio.
	/// </summary>
	private static float TransversalRatioOf(DataEntry entry, Vector3 position) {
		if(entry.CurvatureAngle == 0f) {
			Vector3 across = entry.BorderPositions[1] - entry.BorderPositions[0];
			return across.sqrMagnitude > 0f ? 2f * Vector3.Dot(position - entry.Center, across) / across.sqrMagnitude : 0f;
		}
		Vector3 spoke = entry.CurvatureAngle > 0f ? entry.Normal : -entry.Normal;
		Vector3 toPosition = Vector3.ProjectOnPlane(entry.CurvatureCenter - position, entry.Direction);
		float angle = Vector3.Angle(spoke, toPosition);
		float sign = Mathf.Sign(Vector3.Dot(Vector3.Cross(spoke, toPosition), entry.Direction));
		return sign * angle / entry.CurvatureAngle;
	}

	/// <summary>
	/// Fills a track point between a sample and the next one, at a transversal ratio from -1 to 1.
	/// </summary>
	private void Fill(int index, float ratio, float transversalRatio, ref TrackData data) {
		if(data == null) {
			data = new TrackData();
		}
		DataEntry a = m_data[index];
		DataEntry b = m_data[NextIndex(index)];

		Vector3 pointA, normalA, pointB, normalB;
		PointAcross(a, transversalRatio, out pointA, out normalA);
		PointAcross(b, transversalRatio, out pointB, out normalB);

		int side = transversalRatio < 0f ? 0 : 1;
		Vector3 borderA, borderB, unused;
		PointAcross(a, side == 0 ? -1f : 1f, out borderA, out unused);
		PointAcross(b, side == 0 ? -1f : 1f, out borderB, out unused);

		data.TrackProjection = Vector3.Lerp(pointA, pointB, ratio);
		data.TrackNormal = Vector3.Slerp(normalA, normalB, ratio).normalized;
		data.CenterPosition = Vector3.Lerp(a.Center, b.Center, ratio);
		data.CenterDirection = Vector3.Slerp(a.Direction, b.Direction, ratio).normalized;
		data.TrackDirection = data.CenterDirection;
		data.ClosestBorderProjection = Vector3.Lerp(borderA, borderB, ratio);
		data.Width = Mathf.Lerp(a.Width, b.Width, ratio);
		float nextTime = b.Time < a.Time ? b.Time + 1f : b.Time;
		data.Time = Mathf.Lerp(a.Time, nextTime, ratio);
		if(data.Time >= 1f) {
			data.Time -= 1f;
		}
		data.Distance = Mathf.Lerp(a.Distance, DistanceAfter(index), ratio);
		data.TransversalRatio = transversalRatio;
		data.SectionIndex = a.SectionIndex;
		data.SampleIndex = index;

		BorderData[] borders;
		data.ClosestBorder = m_borders.TryGetValue(a.SectionIndex, out borders) ? borders[side] : null;
	}

	#endregion
}
