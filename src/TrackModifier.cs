using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Modifier to apply on tracks. It's a piece of track with some functionalities (booster, teleporter,
/// damager, etc.).
/// Must be inherited.
/// </summary>
public abstract class TrackModifier : MonoBehaviour
{
	/// <summary>
	/// All the modifier types.
	/// </summary>
	public enum EModifierType
	{
		BoostPad,
	}

	/// <summary>
	/// UV map type of this modifier.
	/// </summary>
	public enum EUVMapType
	{
		Tile,			//< Small UVs are tiled to match the section's length
		Stretch,		//< UVs are stretched through the whole track section
	}

	/// <summary>
	/// Scope of the modifier.
	/// </summary>
	public enum EScope
	{
		OnEnter,		//< Apply only when enter the scope. If we don't leave the scope, the effect won't be reapplied.
		Hover,			//< Apply every frame when is inside the scope.
	}

	[SerializeField]
	private EUVMapType m_uvMapType;
	[SerializeField]
	private EScope m_scope;
	[SerializeField, Range( 0.1f, 10.0f )]
	private float m_width = 2.0f;								//< The width of the section
	[SerializeField, Range( 0.1f, 10.0f )]
	private float m_length = 2.0f;								//< The length of the section
	protected float m_beginTime = -1.0f;
	protected float m_endTime = -1.0f;
	protected float m_beginTransversalRatio = -1.0f;
	protected float m_endTransversalRatio = -1.0f;

	private Mesh m_mesh;
	private Vector3[] m_vertices;
	private int[] m_triangles;
	private Vector2[] m_uv;
	private bool m_geomInvalid = false;
	private const float m_yOffset = 0.01f;

	/// <summary>
	/// Modifier entry type. For editor purpose.
	/// </summary>
	[Serializable]
	public class TrackModifierEntry
	{
		public EModifierType m_type;
		public TrackModifier m_prefab;
	}

	/// <summary>
	/// Save data for the modifier.
	/// </summary>
	[Serializable]
	public class ModifierSaveData
	{
		public EModifierType m_type;
		public Vector2 m_coordinates = Vector2.zero;
	}

	/// <summary>
	/// Section's coordinates on the spline.
	/// x: baseline coordinate
	/// y: transversal coordinate. (0.5: center, 0: left, 1: right)
	/// </summary>
	public Vector2 SectionCoordinates
	{
		get;
		set;
	}

	/// <summary>
	/// Called by the <c>Apply</c> method. It applies the modifier on a ship.
	/// </summary>
	/// <param name="ship">A ship.</param>
	public abstract void DoApply( ShipBehavior ship );

	/// <summary>
	/// Computes the mesh of the section.
	/// </summary>
	/// <param name="track">The track.</param>
	/// <param name="sectionStartDistance">Start baseline coordinate of the modifier's section.</param>
	/// <param name="sectionLength">The length of the track's section containing the modifier.</param>
	public void ComputeMesh( Track track, float sectionStartDistance, float sectionLength )
	{
		TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
		track.GetProceduralData( sectionStartDistance + SectionCoordinates.x * sectionLength, SectionCoordinates.y, ref trackData );

		// Position the gameobject on the first point of the mesh
		transform.position = trackData.TrackProjection;
		transform.rotation = Quaternion.LookRotation( trackData.TrackDirection, trackData.TrackNormal );
		// Create the mesh and set its transform
		m_mesh = new Mesh();
		m_mesh.name = "TrackModifier";

		List<TrackProceduralData.TrackData> trackDatas = new List<TrackProceduralData.TrackData>( 12 );
		float startCoordinate = sectionStartDistance + SectionCoordinates.x * sectionLength;
		int widthSegmentsCount = 0;
		int lengthSegmentsCount = 0;
		track.GetProceduralData( startCoordinate, SectionCoordinates.y, m_width, m_length, ref trackDatas, ref lengthSegmentsCount, ref widthSegmentsCount );
		// With one point or fewer there is no quad to build, so the section is disabled further
		// down and Apply ignores it.
		m_geomInvalid = trackDatas.Count <= 1;

		// compute geometry
		if( !m_geomInvalid )
		{
			// Begin/end time and transversal ratio bound the box that Apply tests ship positions
			// against; they stay at -1 if the geometry is invalid.
			m_beginTime = trackDatas[0].Time;
			m_endTime = trackDatas[trackDatas.Count - 1].Time;
			m_beginTransversalRatio = trackDatas[0].TransversalRatio;
			m_endTransversalRatio = trackDatas[trackDatas.Count - 1].TransversalRatio;

			// Vertices
			int vertexCount = trackDatas.Count;
			m_vertices = new Vector3[vertexCount];
			for( int i = 0; i < vertexCount; i++ )
			{
				// Points are lifted along the track normal by m_yOffset so the pad sits just above
				// the road surface instead of z-fighting with it.
				m_vertices[i] = transform.InverseTransformPoint( trackDatas[i].TrackProjection + m_yOffset * trackDatas[i].TrackNormal.normalized );
			}

			m_mesh.vertices = m_vertices;

			// Triangles
			int stride = widthSegmentsCount + 1;
			// Two triangles per quad: e.g. 2 width segments by 3 length segments gives 2*3*6 = 36
			// indices.
			m_triangles = new int[widthSegmentsCount * lengthSegmentsCount * 3 * 2];
			int row = 0;
			int trianglesArrayIndex = 0;
			// Vertices are laid out row by row, stride vertices per row along the width; the last
			// row has no row after it, so it starts no quads.
			while( row < vertexCount - stride )
			{
				int offsetInRow = 0;
				int currentVertex = row;
				while( offsetInRow < widthSegmentsCount * 3 * 2 )
				{
					// first triangle
					m_triangles[trianglesArrayIndex + offsetInRow + 0] = currentVertex;
					m_triangles[trianglesArrayIndex + offsetInRow + 1] = currentVertex + stride;
					// The fallback to the row start only triggers when currentVertex is the last
					// vertex of the row, which the loop never reaches with widthSegmentsCount =
					// stride - 1 quads.
					m_triangles[trianglesArrayIndex + offsetInRow + 2] = currentVertex < row + stride - 1 ? currentVertex + 1 : row + 0;
					// second triangle
					m_triangles[trianglesArrayIndex + offsetInRow + 3] = m_triangles[trianglesArrayIndex + offsetInRow + 1];
					m_triangles[trianglesArrayIndex + offsetInRow + 4] = currentVertex < row + stride - 1 ? currentVertex + stride + 1 : row + stride + 0;
					m_triangles[trianglesArrayIndex + offsetInRow + 5] = currentVertex < row + stride - 1 ? m_triangles[trianglesArrayIndex + offsetInRow + 2] : row + 0;

					offsetInRow += 3 * 2;
					currentVertex += 1;; // next width quad
				}
				row += stride; // next length quad
				trianglesArrayIndex += widthSegmentsCount * 3 * 2;
			}

			m_mesh.triangles = m_triangles;

			// Distance of the whole mesh (used for uv stretching)
			float totalLength = 0.0f;
			{
				int rowIndex = 0;
				// Total length is measured along the first column only (vertex 0, stride,
				// 2*stride, ...), so Stretch UVs run 0..1 along that edge.
				while( stride + rowIndex < vertexCount )
				{
					totalLength += Vector3.Distance( m_vertices[stride + rowIndex], m_vertices[rowIndex] );
					rowIndex += stride;
				}
			}

			// UVs
			m_uv = new Vector2[vertexCount];
			float rowDistance = 0.0f;
			float sectionDistance = 0.0f;
			// first row
			m_uv[0] = new Vector2( 0.0f, 0.0f );
			for( int i = 1; i < stride; i++ )
			{
				sectionDistance += Vector3.Distance( m_vertices[i - 1], m_vertices[i] );
				// Tile keeps world units so the texture repeats every metre; Stretch divides by
				// m_width so a full-width row spans about 0..1.
				m_uv[i] = new Vector2( m_uvMapType == EUVMapType.Tile ? sectionDistance : sectionDistance / m_width, 0.0f );
			}
			// other rows
			int indexInRow = stride;
			while( indexInRow < vertexCount )
			{
				rowDistance += Vector3.Distance( m_vertices[indexInRow], m_vertices[indexInRow - stride] );
				sectionDistance = 0.0f;
				// In Stretch mode a zero totalLength would give NaN UVs; it is only reached when
				// there are at least two rows, so the distance is normally positive.
				m_uv[indexInRow] = new Vector2( 0.0f, m_uvMapType == EUVMapType.Tile ? rowDistance : rowDistance / totalLength );
				for( int j = 1; j < stride; j++ )
				{
					sectionDistance += Vector3.Distance( m_vertices[indexInRow + j - 1], m_vertices[indexInRow + j] );
					m_uv[indexInRow + j] = new Vector2( m_uvMapType == EUVMapType.Tile ? sectionDistance : sectionDistance / m_width,
						m_uvMapType == EUVMapType.Tile ? rowDistance : rowDistance / totalLength );
				}
				indexInRow += stride;
			}
			m_mesh.uv = m_uv;

			m_mesh.RecalculateNormals();
			m_mesh.RecalculateBounds();

			// Apply mesh to the MeshFilter
			MeshFilter meshFilter = GetComponent<MeshFilter>();
			meshFilter.mesh = m_mesh;

			// The arrays are only needed to build the mesh; the Mesh keeps its own data after
			// assignment.
			m_vertices = null;
			m_triangles = null;
			m_uv = null;
		}

		if( m_geomInvalid )
		{
			gameObject.SetActive( false );
		}
	}

	/// <summary>
	/// Marks every record as not tracked, to prepare for a new "CleanupTracking".
	/// </summary>
	public void InvalidateTracking()
	{
		// Together with CleanupTracking this forms a mark-and-sweep: Apply re-marks the ships it
		// still sees in range, and the rest are dropped.
		for( int i = 0; i < m_trackedShips.Count; i++ )
		{
			m_trackedShips[i].Tracked = false;
		}
	}

	/// <summary>
	/// Removes any record that is not tracked.
	/// </summary>
	public void CleanupTracking()
	{
		for( int i = 0; i < m_trackedShips.Count; )
		{
			if( !m_trackedShips[i].Tracked )
			{
				// The index is not advanced after a removal because the next entry shifts into
				// slot i.
				m_trackedShips.RemoveAt( i );
			}
			else
			{
				i++;
			}
		}
	}

	/// <summary>
	/// Container for the ship with which this modifier interacts.
	/// </summary>
	private class TrackingEntry
	{
		public int InstanceID
		{
			get;
			set;
		}

		public bool Tracked
		{
			get;
			set;
		}
	}

	/// <summary>
	/// List of all ship which have already been affected and are still in range.
	/// This prevents from interacting multiple times with a ship multiple times because they can be inside of this modifier scope
	/// for multiple ticks (collider pop in and out).
	/// </summary>
	private List<TrackingEntry> m_trackedShips = new List<TrackingEntry>( 2 );

	/// <summary>
	/// Apply the modifier on a ship.
	/// </summary>
	/// <param name="trackData">Track data.</param>
	/// <param name="ship">Ship.</param>
	public void Apply( TrackProceduralData.TrackData trackData, ShipBehavior ship )
	{
		if( m_geomInvalid )
		{
			return;
		}

		bool longitudinalContainment = trackData.Time >= m_beginTime && trackData.Time <= m_endTime;
		// if the modifier spans over the looping, there is a discontinuity on the baseline coordinate
		if( m_beginTime > m_endTime )
		{
			// Example: begin 0.95, end 0.05 on a looping track; a time of 0.98 or 0.02 is inside,
			// so either bound is enough.
			longitudinalContainment = trackData.Time >= m_beginTime || trackData.Time <= m_endTime; // OR (and not AND)
		}

		bool inRange = longitudinalContainment && trackData.TransversalRatio >= m_beginTransversalRatio && trackData.TransversalRatio <= m_endTransversalRatio;

		switch( m_scope )
		{
			case EScope.Hover:
			{
				if( inRange )
				{
					DoApply( ship );
				}
			}
			break;

			case EScope.OnEnter:
			{
				// Ships are matched by Unity instance ID so the entry stays valid without keeping
				// a reference to the ship.
				bool found = false;
				for( int i = 0; i < m_trackedShips.Count; i++ )
				{
					if( m_trackedShips[i].InstanceID == ship.GetInstanceID() )
					{
						found = true;
						// A ship that has left the range keeps its entry but is marked untracked,
						// so the next CleanupTracking removes it and a later entry boosts again.
						m_trackedShips[i].Tracked = inRange;
						break;
					}
				}
				if( !found )
				{
					if( inRange )
					{
						// Only a ship with no entry gets the effect, so a ship standing on the pad
						// is boosted once per entry and not every frame.
						DoApply( ship );
						m_trackedShips.Add( new TrackingEntry() { InstanceID = ship.GetInstanceID(), Tracked = true } );
					}
				}
			}
			break;
		}
	}
}
