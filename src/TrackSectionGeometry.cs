/*
 * Builds the procedural mesh of one track section as a closed tube. Each cross-section is a row of
 * top vertices followed by the same row in reverse, shifted down by the thickness, and one such
 * ring is made for each kept VertexGenerationInfo along the track. A caller drives it in order:
 * BeginGenerate clears the mesh, GenerateVertices fills vertices and triangles,
 * StitchToPreviousSection and GenerateUV read the neighbouring sections' working buffers through
 * NextSection and PrevSection, GenerateNormals recalculates normals, and EndGenerate assigns the
 * mesh. By default EndGenerate also hands the working arrays back to a pool shared by all
 * instances. Border strips and a coarse bounding tube with four vertices per slice are derived
 * afterwards from the finished mesh, and the bounding tube is tested against renderers, box
 * colliders or, on a worker thread, preloaded triangle data.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Utils;

/**
 * Generates and handles the geometry of a single track section.
 */
[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class TrackSectionGeometry : MonoBehaviour
{
#region Static Members

	/// <summary>
	/// Shared by every instance, so an array freed by one section can be handed to another; arrays
	/// go back to it when they are resized or released.
	/// </summary>
	private static GeometryDataPool m_geometryDataPool		= new GeometryDataPool();

#endregion // Static Members



#region Structs and Enums

	/// <summary>
	/// Mirror gives each bottom vertex the same U as the top vertex above it; Half maps the top row
	/// to U 0 to 0.5 and continues the bottom row from 0.5 to 1.
	/// </summary>
	public enum EUVWrapMode
	{
		Mirror	= 0,
		Half	= 1,
	}



	/// <summary>
	/// Triangle data read by the worker-thread test; Start sizes every entry to 8 vertices and 24
	/// indices.
	/// </summary>
	private struct SIntersectionData
	{
		public Vector3[]		m_intersectionVertices;
		public int[]			m_intersectionTriangles;
	}

#endregion // Structs and enums



#region Private members

	/// <summary>
	/// The mesh object is created once in BeginGenerate and reused on every later regeneration.
	/// </summary>
	private Mesh				m_mesh						= null;
	/// <summary>
	/// m_vertices, m_triangles and m_uv are working copies that survive EndGenerate only when
	/// clearProcedural is false; neighbouring sections read them through Vertices and UV.
	/// </summary>
	private Vector3[]			m_vertices					= null;
	private int[]				m_triangles					= null;
	private Vector2[]			m_uv						= null;
	/// <summary>
	/// Four vertices per kept slice, laid out as closed rings so that GenerateTriangles with one
	/// subdivision can index them.
	/// </summary>
	private Vector3[]			m_boundingVertices			= null;
	private int[]				m_boundingTriangles			= null;

	/// <summary>
	/// Number of leading m_intersectionData entries that IntersectsBoundingMesh_Job scans.
	/// </summary>
	private int					m_numIntersectionData		= 0;
	private Thread				m_intersectionThread		= null;
	/// <summary>
	/// Set and cleared by IntersectsBoundingMesh_Job; OnDisable uses it to decide whether to join
	/// the thread.
	/// </summary>
	private bool				m_isIntersectionThreadRunning
																= false;
	private bool				m_intersectionThreadResult	= false;

	/// <summary>
	/// Keeps one generation info in this many as a slice; 1 keeps them all.
	/// </summary>
	[SerializeField][Range(1, 10)]
	private int					m_longitudinalSimplificationRatio
																= 1;
	/// <summary>
	/// BaseNumTransversalSubdivisions is divided by this value, rounding up, to give
	/// NumTransversalSubdivisions.
	/// </summary>
	[SerializeField][Range(1, 10)]
	private int					m_transversalSimplificationRatio
																= 1;

	/// <summary>
	/// Ten fixed entries whose arrays are only allocated when Start runs.
	/// </summary>
	private SIntersectionData[]	m_intersectionData			= new SIntersectionData[10];

#endregion // Private members



#region Properties

	/**
	 * Which LOD to generate vertices and uvs for.
	 */
	public int LODIndex								{ private get; set; }
	/// <summary>
	/// SectionIndex 0 makes GenerateUV start V at zero instead of continuing from PrevSection.
	/// </summary>
	public int SectionIndex							{ private get; set; }
	/// <summary>
	/// Both neighbours are indexed by LODIndex, so their LODs arrays need an entry at that index.
	/// </summary>
	public TrackSectionMesh PrevSection				{ private get; set; }
	public TrackSectionMesh NextSection				{ private get; set; }

	/**
	 * Get the created model vertices.
	 */
	public Vector3[] MeshVertices
	{
		get { return m_mesh.vertices; }
	}

	public int MeshVertexCount
	{
		get { return m_mesh.vertexCount; }
	}

	/// <summary>
	/// Distance between each top vertex and the bottom vertex generated beneath it.
	/// </summary>
	public float Thickness							{ private get; set; }
	/// <summary>
	/// Transversal count before m_transversalSimplificationRatio is applied.
	/// </summary>
	public int BaseNumTransversalSubdivisions		{ get; set; }
	/// <summary>
	/// Null after EndGenerate with clearProcedural true; another section's StitchToPreviousSection
	/// reads it.
	/// </summary>
	public Vector3[] Vertices						{ get { return m_vertices; } }
	/// <summary>
	/// Read by another section's GenerateUV to continue V across the seam.
	/// </summary>
	private Vector2[] UV							{ get { return m_uv; } }

	/**
	 * The collision mesh of this section (ignoring LOD).
	 */
	public Vector3[] BoundingVertices				{ get { return m_boundingVertices; } }
	/// <summary>
	/// Indices into BoundingVertices, three per triangle, built by GenerateTriangles with one
	/// subdivision.
	/// </summary>
	public int[] BoundingTriangles					{ get { return m_boundingTriangles; } }
	/// <summary>
	/// Written by the BoxCollider coroutine; it is set to false on each of that coroutine's early
	/// exits.
	/// </summary>
	public bool LastBoundingMeshIntersects			{ get; set; }
	public bool IsComputingIntersection				{ get; set; }

	/// <summary>
	/// A slice holds the top row and its mirrored bottom row, so N subdivisions give 2(N+1)
	/// vertices; N = 4 gives 10.
	/// </summary>
	private int NumVertexPerSubdivision
	{
		get { return this.NumTopVertexPerSubdivision * 2; }
	}

	private int NumTopVertexPerSubdivision
	{
		get { return this.NumTransversalSubdivisions + 1; }
	}

	private int NumTransversalSubdivisions
	{
		get
		{
			// Integer ceiling of Base / ratio. Base 10 with ratio 3 gives 10 / 3 = 3 with
			// remainder 1, so 4; ratio 1 returns Base unchanged.
			return (this.BaseNumTransversalSubdivisions %
					m_transversalSimplificationRatio == 0) ?
						this.BaseNumTransversalSubdivisions /
							m_transversalSimplificationRatio :
						(this.BaseNumTransversalSubdivisions /
							m_transversalSimplificationRatio) + 1;
		}
	}

#endregion // Properties



#region MonoBehavior messages

	private void Start()
	{
		// Preallocates each entry so the intersection data can later be filled in place.
		for (int i=0; i<m_intersectionData.Length; ++i)
		{
			m_intersectionData[i].m_intersectionVertices	= new Vector3[8];
			m_intersectionData[i].m_intersectionTriangles	= new int[24]; // 8 faces * 3 num indices / face
		}
	}

	private void OnDestroy()
	{
		// Returns the working buffers to the shared pool; they may already be null after
		// EndGenerate.
		m_geometryDataPool.FreeVertexBuffer(m_vertices);
		m_geometryDataPool.FreeIndexBuffer(m_triangles);
		m_geometryDataPool.FreeUVBuffer(m_uv);
	}

	/**
	 * Wait for the intersection to be completed in the thread.
	 */
	private void OnDisable()
	{
		// Blocks the main thread until a running worker finishes, so the thread is no longer
		// reading the bounding arrays once the component is disabled.
		if (m_isIntersectionThreadRunning && m_intersectionThread.IsAlive)
			m_intersectionThread.Join();
	}

#endregion // MonoBehavior messages



#region Public methods

	/// <summary>
	/// Must precede each generation pass; returns false and leaves the mesh untouched when the
	/// transversal count is odd.
	/// </summary>
	public bool BeginGenerate()
	{
		// The middle top vertex sits at index N/2, and curved slices spread CurvatureAngle over
		// N/2 steps each way, so an odd N would leave the row off-centre.
		if ((this.NumTransversalSubdivisions % 2) > 0)
		{
			Debug.LogError("NumTransversalSubdivisions needs to be even!");
			return false;
		}

		if (m_mesh == null)
		{
			m_mesh		= new Mesh();
			m_mesh.name	= "TrackSection_Mesh";
		}

		// Clearing drops the old data so that arrays of a different length can be assigned to the
		// reused mesh.
		m_mesh.Clear();

		return true;
	}

	public void EndGenerate(bool clearProcedural = true)
	{
		// Bounds are recalculated after all vertex edits, stitching included, because the
		// intersection tests compare against m_mesh.bounds.
		m_mesh.RecalculateBounds();

		MeshFilter meshFilter	= this.GetComponent<MeshFilter>();
		meshFilter.mesh			= m_mesh;

		// Passing false keeps m_vertices and m_uv, so neighbouring sections can still stitch to
		// this one or continue its UVs.
		if (clearProcedural)
		{
			m_geometryDataPool.FreeVertexBuffer(m_vertices);
			m_vertices		= null;

			m_geometryDataPool.FreeIndexBuffer(m_triangles);
			m_triangles		= null;

			m_geometryDataPool.FreeUVBuffer(m_uv);
			m_uv			= null;
		}
	}

	/**
	 * It also generates the triangles.
	 * Note that only the surface is generated, not the borders!
	 */
	public void GenerateVertices(List<TrackSectionMesh.VertexGenerationInfo> generationInfo)
	{
		// Triangles depend only on the vertex count and NumTransversalSubdivisions, so they are
		// rebuilt after every vertex pass.
		this.GenerateVertices(ref m_vertices, generationInfo);
		m_mesh.vertices		= m_vertices;

		this.GenerateTriangles(ref m_triangles, m_vertices, this.NumTransversalSubdivisions);
		m_mesh.triangles	= m_triangles;
	}

	public void StitchToPreviousSection()
	{
		// Copies the first slice of NextSection at the same LOD over this section's last slice, so
		// both share exact seam positions; nothing happens if either working buffer has been
		// freed.
		if (m_vertices != null &&
			this.NextSection != null &&
			this.NextSection.LODs != null)
		{
			Vector3[] nextSectionVertices	= this.NextSection.LODs[this.LODIndex].Vertices;

			if (nextSectionVertices != null)
			{
				// Assumes both sections use the same number of vertices per slice, because the
				// loop walks exactly NumVertexPerSubdivision entries of the neighbour's array.
				int myIndex		= m_vertices.Length - this.NumVertexPerSubdivision;
				int nextIndex	= 0;

				while (myIndex < m_vertices.Length)
				{
					m_vertices[myIndex]		= nextSectionVertices[nextIndex];

					++myIndex;
					++nextIndex;
				}

				// Edits to m_vertices reach the mesh only when the array is assigned again.
				m_mesh.vertices	= m_vertices;
			}
		}
	}

	public void GenerateUV(	EUVWrapMode							wrapMode,
							List<TrackSectionMesh.VertexGenerationInfo>	generationInfo)
	{
		this.GenerateUV(ref m_uv, wrapMode, generationInfo);
		m_mesh.uv			= m_uv;
	}

	public void GenerateNormals()
	{
		m_mesh.RecalculateNormals();
	}

	private void GenerateVertices(ref Vector3[] vertices, List<TrackSectionMesh.VertexGenerationInfo> generationInfo)
	{
		// Builds one slice per kept info and, unless the ratio is 1, a closing slice from the last
		// info.
		int numSubdivisions	= generationInfo.Count;
		// Slice count is Count / ratio, plus one closing slice when the ratio is above 1, plus one
		// more when Count is not a multiple of it. Count 9 with ratio 3 gives 3 + 1 = 4 slices:
		// infos 0, 3 and 6, then the closing info 8. Ratio 1 gives one slice per info.
		int numVertices		= this.NumVertexPerSubdivision * (	(numSubdivisions / m_longitudinalSimplificationRatio) +
																((m_longitudinalSimplificationRatio == 1) ? 0 : 1));

		if (numSubdivisions % m_longitudinalSimplificationRatio != 0)
			numVertices += this.NumVertexPerSubdivision;

		// Takes a new array from the pool only when the size changes, so regenerating the same
		// shape reuses the array.
		if (vertices == null || vertices.Length != numVertices)
		{
			m_geometryDataPool.FreeVertexBuffer(vertices);
			vertices = m_geometryDataPool.GetVertexBuffer(numVertices);
		}

		int currentInfoIndex		= 0;
		int currentVertexIndex		= 0;

		while (currentInfoIndex < numSubdivisions)
		{
			this.GenerateVertices(ref vertices, generationInfo, currentInfoIndex, currentVertexIndex);

			currentInfoIndex		+= m_longitudinalSimplificationRatio;
			currentVertexIndex		+= this.NumVertexPerSubdivision;
		}

		// Fills the closing slice from the final info, so the section ends at the last sampled
		// position.
		if (currentVertexIndex < numVertices)
			this.GenerateVertices(ref vertices, generationInfo, numSubdivisions - 1, currentVertexIndex);
	}

	/// <summary>
	/// Writes one ring of 2(N+1) vertices starting at vertexIndex: the top row first, then the same
	/// row reversed and pushed down, which is the order GenerateTriangles walks around the
	/// cross-section.
	/// </summary>
	private void GenerateVertices(ref Vector3[] vertices, List<TrackSectionMesh.VertexGenerationInfo> generationInfo, int infoIndex, int vertexIndex)
	{
		TrackSectionMesh.VertexGenerationInfo info	= generationInfo[infoIndex];

		// The cross product of Direction and Normal gives the sideways axis; top index 0 ends up
		// on its positive side.
		Vector3	right		= Vector3.Cross(info.Direction, info.Normal).normalized;
		int numSections		= this.NumTransversalSubdivisions;
		int numHemisphere	= this.NumTopVertexPerSubdivision;
		float deltaWidth	= info.Width / numSections;

		// Middle of the top row; flat slices grow outwards from here in steps of Width / N.
		int centerVertexIndex	= vertexIndex + (numSections >> 1);
		vertices[centerVertexIndex]	= info.Position + info.YOffset * info.Normal;

		// Flat slice: vertices are evenly spaced along right, centred on Position lifted by
		// YOffset.
		if (info.CurvatureAngle == 0.0f)
		{
			for (int i=centerVertexIndex-1; i>=vertexIndex; --i)
				vertices[i]				= vertices[i+1] + right * deltaWidth;

			for (int i=centerVertexIndex+1; i<vertexIndex+numHemisphere; ++i)
				vertices[i]				= vertices[i-1] - right * deltaWidth;

			// Bottom vertex i lies under top vertex N - i, so the ring continues from the last top
			// vertex back towards the first.
			for (int i=0; i<numHemisphere; ++i)
				vertices[vertexIndex + numHemisphere + i]
										= vertices[vertexIndex + numHemisphere - 1 - i] -
											info.Normal * this.Thickness;
		}
		else
		{
			// Curved slice: the top row is an arc around CurvatureCenter, rotated about Direction
			// in steps of CurvatureAngle / (N/2). With N = 4 and 30 degrees, each step is 15
			// degrees and the row runs from -30 to +30 degrees. Width and YOffset are not used in
			// this branch.
			float deltaAngle		= info.CurvatureAngle / (numSections >> 1);

			// Overwrites the flat centre with the point CurvatureRadius away from the curvature
			// centre.
			vertices[centerVertexIndex]	= info.CurvatureCenter -
											info.Normal *
											info.CurvatureRadius *
											Mathf.Sign(info.CurvatureAngle);
																			// + sign(angle) because normal may need to be inverted if we have inner roads

			float currentAngle		= -deltaAngle;
			for (int i=centerVertexIndex-1; i>=vertexIndex; --i)
			{
				vertices[i]				= info.CurvatureCenter -
											Quaternion.AngleAxis(currentAngle, info.Direction) *
											info.Normal *
											info.CurvatureRadius *
											Mathf.Sign(info.CurvatureAngle);
				currentAngle			-= deltaAngle;
			}

			currentAngle					= deltaAngle;
			for (int i=centerVertexIndex+1; i<vertexIndex+numHemisphere; ++i)
			{
				vertices[i]				= info.CurvatureCenter -
											Quaternion.AngleAxis(currentAngle, info.Direction) *
											info.Normal *
											info.CurvatureRadius *
											Mathf.Sign(info.CurvatureAngle);
				currentAngle			+= deltaAngle;
			}

			// Each bottom vertex uses the same rotation as the top vertex above it: top N has
			// +CurvatureAngle, and the angle falls by one step per bottom index.
			currentAngle			= info.CurvatureAngle;
			for (int i=0; i<numHemisphere; ++i)
			{
				vertices[vertexIndex + numHemisphere + i]
										= vertices[vertexIndex + numHemisphere - 1 - i] -
											Quaternion.AngleAxis(currentAngle,
																 info.Direction) *
											info.Normal *
											this.Thickness;
				currentAngle			-= deltaAngle;
			}
		}
	}

	/// <summary>
	/// Joins consecutive rings into a closed tube. Each ring vertex v emits two triangles to the
	/// next ring, (v, v+P, v+1) and (v+P, v+P+1, v+1), where P is the ring size, and the last
	/// vertex of a ring wraps back to the ring's first. It is also used with one subdivision for
	/// the four-vertex bounding rings.
	/// </summary>
	public void GenerateTriangles(	ref int[] triangles,
									Vector3[] vertices,
									int numTransversalSubdivisions)
	{
		int numVertices			= vertices.Length;
		int numVertexPerSlice	= (numTransversalSubdivisions + 1) * 2;
		// Quads exist only between rings, so S rings give S - 1 bands. With N = 2 and 18 vertices,
		// P = 6, which gives 2 bands and 72 indices.
		int numSlices			= (numVertices / numVertexPerSlice) - 1;
		int numTriangles		= (numTransversalSubdivisions + 1) * 2 * 6 * numSlices;

		if (triangles == null || triangles.Length != numTriangles)
		{
			m_geometryDataPool.FreeIndexBuffer(triangles);
			triangles = m_geometryDataPool.GetIndexBuffer(numTriangles);
		}

		int currentVert		= 0;
		int currentTri		= 0;
		// Stops before the last ring, which has no ring after it.
		while (currentVert < numVertices - ((numTransversalSubdivisions + 1) * 2))
		{
			int currentSubdivisionTriangle	= 0;
			int currentSubdivisionVert		= currentVert;

			while (currentSubdivisionTriangle < (numTransversalSubdivisions + 1) * 2 * 6)
			{
				triangles[currentTri + currentSubdivisionTriangle + 0]
												= currentSubdivisionVert;

				triangles[currentTri + currentSubdivisionTriangle + 1]
												= currentSubdivisionVert + numVertexPerSlice;

				// For the last vertex of a ring, the neighbour at + 1 is replaced by the ring's
				// first vertex, closing the loop.
				triangles[currentTri + currentSubdivisionTriangle + 2]
												= currentSubdivisionVert < currentVert + numVertexPerSlice - 1 ?
													currentSubdivisionVert + 1		: currentVert;

				triangles[currentTri + currentSubdivisionTriangle + 3]
												= triangles[currentTri + currentSubdivisionTriangle + 1];

				// Same wrap on the next ring: its first vertex replaces the index one past its
				// end.
				triangles[currentTri + currentSubdivisionTriangle + 4]
												= currentSubdivisionVert < currentVert + numVertexPerSlice - 1 ?
													currentSubdivisionVert + numVertexPerSlice + 1	: currentVert + numVertexPerSlice;

				triangles[currentTri + currentSubdivisionTriangle + 5]
												= currentSubdivisionVert < currentVert + numVertexPerSlice - 1 ?
													triangles[currentTri + currentSubdivisionTriangle + 2]:
													currentVert;

				currentSubdivisionTriangle		+= 6;
				++currentSubdivisionVert;
			}

			currentVert		+= numVertexPerSlice;
			currentTri		+= (numTransversalSubdivisions + 1) * 2 * 6;
		}
	}

	/// <summary>
	/// U runs across the cross-section and V is the accumulated distance along the sampled
	/// positions in world units, not normalised.
	/// </summary>
	private void GenerateUV(ref Vector2[] uv, EUVWrapMode wrapMode, List<TrackSectionMesh.VertexGenerationInfo> generationInfo)
	{
		// Sized from m_vertices, so this must run after GenerateVertices and before EndGenerate
		// frees that buffer.
		int numVertices		= m_vertices.Length;

		if (uv == null || uv.Length != numVertices)
		{
			m_geometryDataPool.FreeUVBuffer(uv);
			uv = m_geometryDataPool.GetUVBuffer(numVertices);
		}

		// Continues V from the last UV of the previous section at the same LOD, so the texture
		// does not jump at the seam; section 0, a missing neighbour or a freed UV buffer starts at
		// 0.
		float currentDistance		=	(this.PrevSection			!= null	&&
										 this.PrevSection.LODs		!= null	&&
										 this.PrevSection.LODs[this.LODIndex].UV	!= null	&&
										 this.SectionIndex			> 0)
											? this.PrevSection.LODs[this.LODIndex].UV[this.PrevSection.LODs[this.LODIndex].UV.Length - 1].y
											: 0.0f;

		int currentInfoIndex		= 0;
		int currentVertexIndex		= 0;
		while (currentInfoIndex < generationInfo.Count)
		{
			if (currentInfoIndex > 0)
			{
				// Adds the straight-line distance from the previous kept info, one ratio step
				// back.
				currentDistance		+= (generationInfo[currentInfoIndex].Position - generationInfo[currentInfoIndex - m_longitudinalSimplificationRatio].Position).magnitude;
			}

			this.GenerateUV(ref uv, wrapMode, generationInfo, currentInfoIndex, currentVertexIndex, currentDistance);
			currentInfoIndex	+= m_longitudinalSimplificationRatio;
			currentVertexIndex	+= this.NumVertexPerSubdivision;
		}

		// last one
		if (currentVertexIndex < numVertices)
		{
			// The closing slice measures from the last sampled info to the final info, which
			// matches the extra slice made in GenerateVertices.
			int prevInfoIndex	= currentInfoIndex - m_longitudinalSimplificationRatio;
			currentInfoIndex	= generationInfo.Count - 1;
			currentDistance		+= (generationInfo[currentInfoIndex].Position - generationInfo[prevInfoIndex].Position).magnitude;

			this.GenerateUV(ref uv, wrapMode, generationInfo, currentInfoIndex, currentVertexIndex, currentDistance);
		}
	}

	/// <summary>
	/// Fills one ring's UVs: the top row gets U = i * deltaU, and both rows share V = distance.
	/// With N = 4, Mirror uses deltaU 0.25 and the bottom row repeats the top's U in reverse, so
	/// each bottom vertex matches the one above it. Half uses 0.125, which puts the top row at 0 to
	/// 0.5 and the bottom at 0.5 to 1.
	/// </summary>
	private void GenerateUV(ref Vector2[] uv, EUVWrapMode wrapMode, List<TrackSectionMesh.VertexGenerationInfo> generationInfo, int infoIndex, int vertexIndex, float distance)
	{	
		int numSections			= this.NumTransversalSubdivisions;
		float deltaU			= (wrapMode == EUVWrapMode.Half ? 0.5f : 1.0f) / numSections;

		// Top
		for (int i=0; i<numSections+1; ++i)
		{
			uv[	vertexIndex + i ].x	= deltaU * i;
			uv[	vertexIndex + i ].y	= distance;
		}

		// Bottom
		switch (wrapMode)
		{
			case EUVWrapMode.Mirror :
				for (int i=0; i<numSections+1; ++i)
				{
					uv[	vertexIndex + numSections + 1 + i].x	= uv[vertexIndex + numSections - i].x;
					uv[	vertexIndex + numSections + 1 + i].y	= distance;
				}
				break;
			case EUVWrapMode.Half :
				for (int i=0; i<numSections+1; ++i)
				{
					uv[	vertexIndex + numSections + 1 + i].x	= deltaU * (numSections + i);
					uv[	vertexIndex + numSections + 1 + i].y	= distance;
				}
				break;
		}
	}

	/// <summary>
	/// Builds four vertices per slice for a raised strip along one track edge, reading the finished
	/// mesh, so it must run after GenerateVertices. The left side starts at top vertex 0 and
	/// measures towards vertex 1. The right side starts at top vertex N, measures towards N - 1,
	/// and writes its four vertices in reverse order to mirror the left profile.
	/// </summary>
	public void GenerateBorderVertices(	out Vector3[]			vertices,
										List<TrackSectionMesh.VertexGenerationInfo>	generationInfo,
										float					borderWidth,
										float					borderHeight,
										float					borderAngle,
										float					edgeOffset,
										TrackSectionMesh.ETrackSide		trackSide)
	{
		Vector3[] generatedVertices		= m_mesh.vertices;
		int numSectionVertices		= generatedVertices.Length;
		int numQuads				= (numSectionVertices / this.NumVertexPerSubdivision) - 1;	// remove last dummy section
		// Shifts the border's top edge sideways by -sin(borderAngle); at 0 degrees the top sits
		// directly above its base.
		float topSideShift				= -Mathf.Sin((borderAngle) * Mathf.Deg2Rad);				// for inverted road

		vertices					= new Vector3[(numQuads + 1) * 4];							// At each subdivision, we create 4 new verts
																								// Number of Quad + last section (repeated to close model).
																								// Different top generation always create the same
																								// number of sudbdivisions
		int vertexIndexOffset		= 0;
		switch (trackSide)
		{
			case TrackSectionMesh.ETrackSide.Left :
				vertexIndexOffset	= 0;
				break;

			case TrackSectionMesh.ETrackSide.Right :
				vertexIndexOffset	= this.NumTopVertexPerSubdivision - 1;
				break;
		}

		int currentInfoIndex		= 0;
		int currentVertexIndex		= vertexIndexOffset;
		int targetVertexIndex		= 0;
		// Steps through the infos the same way GenerateVertices does, so each iteration reads the
		// matching slice of the mesh.
		while (currentInfoIndex < generationInfo.Count)
		{
			Vector3	position					= generatedVertices[currentVertexIndex];
			TrackSectionMesh.VertexGenerationInfo info
														= generationInfo[currentInfoIndex];
			// Up direction of the border. On flat slices it is proportional to the info normal
			// with its part along Direction removed. On curved slices it is the radial direction,
			// pointing towards the curvature centre for positive angles and away from it for
			// negative ones.
			Vector3 inverseNormal					= (info.CurvatureAngle == 0.0f)
														? Vector3.Cross(info.Direction, -Vector3.Cross(info.Direction, info.Normal))
														: (info.CurvatureAngle > 0.0f)
															? (info.CurvatureCenter - generatedVertices[currentVertexIndex]).normalized
															: (generatedVertices[currentVertexIndex] - info.CurvatureCenter).normalized;

			switch (trackSide)
			{
				case TrackSectionMesh.ETrackSide.Left :
					Vector3 side					= (generatedVertices[currentVertexIndex + 1] - generatedVertices[currentVertexIndex]).normalized;
					float width						= borderWidth;

					vertices[targetVertexIndex + 0]	= position + side * edgeOffset;
					vertices[targetVertexIndex + 1]	= position + inverseNormal * borderHeight + side * (topSideShift + edgeOffset);
					vertices[targetVertexIndex + 2]	= position + inverseNormal * borderHeight + side * (width + topSideShift + edgeOffset);
					vertices[targetVertexIndex + 3]	= position + side * (width + edgeOffset) - inverseNormal * borderHeight * borderWidth;
					break;

				case TrackSectionMesh.ETrackSide.Right :
					side							= (generatedVertices[currentVertexIndex - 1] - generatedVertices[currentVertexIndex]).normalized;
					width							= borderWidth;

					vertices[targetVertexIndex + 0]	= position + side * (width + edgeOffset) - inverseNormal * borderHeight * borderWidth;
					vertices[targetVertexIndex + 1]	= position + inverseNormal * borderHeight + side * (width + topSideShift + edgeOffset);
					vertices[targetVertexIndex + 2]	= position + inverseNormal * borderHeight + side * (topSideShift + edgeOffset);
					vertices[targetVertexIndex + 3]	= position + side * edgeOffset;
					break;
			}

			currentInfoIndex		+= m_longitudinalSimplificationRatio;
			currentVertexIndex		+= this.NumVertexPerSubdivision;
			targetVertexIndex		+= 4;
		}

		// last one
		if (currentVertexIndex < numSectionVertices)
		{
			Vector3	position					= generatedVertices[currentVertexIndex];
			TrackSectionMesh.VertexGenerationInfo info
														= generationInfo[generationInfo.Count - 1];
			Vector3 inverseNormal					= (info.CurvatureAngle == 0.0f)
														? Vector3.Cross(info.Direction, -Vector3.Cross(info.Direction, info.Normal))
														: (info.CurvatureAngle > 0.0f)
															? (info.CurvatureCenter - generatedVertices[currentVertexIndex]).normalized
															: (generatedVertices[currentVertexIndex] - info.CurvatureCenter).normalized;

			switch (trackSide)
			{
				case TrackSectionMesh.ETrackSide.Left :
					Vector3 side					= (generatedVertices[currentVertexIndex + 1] - generatedVertices[currentVertexIndex]).normalized;
					float width						= borderWidth;

					vertices[targetVertexIndex + 0]	= position + side * edgeOffset;
					vertices[targetVertexIndex + 1]	= position + inverseNormal * borderHeight + side * (topSideShift + edgeOffset);
					vertices[targetVertexIndex + 2]	= position + inverseNormal * borderHeight + side * (width + topSideShift + edgeOffset);
					vertices[targetVertexIndex + 3]	= position + side * (width + edgeOffset) - inverseNormal * borderHeight * borderWidth;
					break;

				case TrackSectionMesh.ETrackSide.Right :
					side							= (generatedVertices[currentVertexIndex - 1] - generatedVertices[currentVertexIndex]).normalized;
					width							= borderWidth;

					vertices[targetVertexIndex + 0]	= position + side * (width + edgeOffset) - inverseNormal * borderHeight * borderWidth;
					vertices[targetVertexIndex + 1]	= position + inverseNormal * borderHeight + side * (width + topSideShift + edgeOffset);
					vertices[targetVertexIndex + 2]	= position + inverseNormal * borderHeight + side * (topSideShift + edgeOffset);
					vertices[targetVertexIndex + 3]	= position + side * edgeOffset;
					break;
			}
		}
	}

	/**
	 * Update the collision mesh of this TrackSectionGeometry.
	 */
	public void GenerateBoundingMesh(List<TrackSectionMesh.VertexGenerationInfo> generationInfo, int simplificationRatio)
	{
		// Builds a coarse collision tube with four corners per kept slice, keeping one slice in
		// simplificationRatio; that ratio must be at least 1.
		int numSectionVertices		= m_mesh.vertexCount;
		Vector3[] generatedVertices	= m_mesh.vertices;
		int numSubdivisions			= numSectionVertices / this.NumVertexPerSubdivision - 1;	// remove last dummy section

		// Kept slices plus one closing slice, with four more vertices when the slice count is not
		// a multiple of the ratio. Six slices with ratio 2 give 4 * (3 + 1) = 16 vertices: rings
		// from slices 0, 2 and 4, plus the closing slice 5.
		int numVertices				= 4 * (((numSubdivisions + 1) / simplificationRatio) + 1); // Generate 1 quad per subdivision
		if ((numSubdivisions + 1) % simplificationRatio != 0)
			numVertices				+= 4;

		if (m_boundingVertices == null || m_boundingVertices.Length != numVertices)
		{
			m_geometryDataPool.FreeVertexBuffer(m_boundingVertices);
			m_boundingVertices		= m_geometryDataPool.GetVertexBuffer(numVertices);
		}

		int currentSubdivision		= 0;
		int currentTargetIndex		= 0;
		// currentSubdivision counts vertices, not slices, so it advances by whole rings times the
		// ratio.
		while (currentSubdivision < numSectionVertices)
		{
			this.GenerateBoundingSubdivision(	generationInfo,
												generatedVertices,
												currentSubdivision,
												currentTargetIndex);

			currentSubdivision		+= this.NumVertexPerSubdivision * simplificationRatio;
			currentTargetIndex		+= 4;
		}

		// last one
		if (currentTargetIndex < numVertices)
			this.GenerateBoundingSubdivision(	generationInfo,
												generatedVertices,
												numSectionVertices - this.NumVertexPerSubdivision,
												currentTargetIndex);

		// One subdivision gives four-vertex rings, matching the corner layout written by
		// GenerateBoundingSubdivision.
		this.GenerateTriangles(ref m_boundingTriangles, m_boundingVertices, 1);
	}

	public void ClearBoundingMesh()
	{
		// Returns the bounding buffers to the shared pool; the renderer and collider tests then
		// report no hit until GenerateBoundingMesh runs again.
		m_geometryDataPool.FreeVertexBuffer(m_boundingVertices);
		m_boundingVertices		= null;

		m_geometryDataPool.FreeIndexBuffer(m_boundingTriangles);
		m_boundingTriangles		= null;
	}

	/**
	 * 1 track section against 1 geom bounding mesh.
	 * @return True if an intersection has been found.
	 */
	public bool IntersectsBoundingMesh(Renderer geom)
	{
		// Exhaustive test: bounds overlap is checked first, then every triangle of the renderer's
		// mesh against every bounding triangle, returning on the first hit; the cost grows with
		// the product of both triangle counts.
		MeshFilter geomFilter	= geom.GetComponent<MeshFilter>();

		if (m_boundingVertices != null &&
			m_boundingTriangles != null &&
			geomFilter != null &&
			geom.bounds.Intersects(m_mesh.bounds))
		{
			// Renderer vertices are read in mesh space and moved to world space with its transform
			// inside the loop; bounding vertices are used as stored.
			Vector3[] geomVertices	= geomFilter.mesh.vertices;
			int[] geomTriangles		= geomFilter.mesh.triangles;

			// normalize everything by geoms world transform
			for (int i=0; i<geomTriangles.Length; i+=3)
			{
				for (int j=0; j<m_boundingTriangles.Length; j+=3)
				{
					// approximation with triangles - should be enough but not 100% accurate
					if (GeomHelper.TriangleTriangleIntersection(geom.transform.TransformPoint(geomVertices[geomTriangles[i]]),
																geom.transform.TransformPoint(geomVertices[geomTriangles[i + 1]]),
																geom.transform.TransformPoint(geomVertices[geomTriangles[i + 2]]),

																m_boundingVertices[m_boundingTriangles[j]],
																m_boundingVertices[m_boundingTriangles[j + 1]],
																m_boundingVertices[m_boundingTriangles[j + 2]]))
						return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Worker-thread body: tests the first m_numIntersectionData entries against the bounding
	/// triangles and leaves the answer in m_intersectionThreadResult, stopping at the first hit.
	/// Exceptions are logged rather than rethrown, and the finally block clears the running flag on
	/// every exit.
	/// </summary>
	private void IntersectsBoundingMesh_Job()
	{
		m_isIntersectionThreadRunning		= true;
		// Reset before scanning so that a previous hit does not carry over into this run.
		m_intersectionThreadResult			= false;
		try
		{
			for (int i=0; i<m_numIntersectionData && !m_intersectionThreadResult; ++i)
			{
				SIntersectionData data		= m_intersectionData[i];

				for (int j=0; j<data.m_intersectionTriangles.Length && !m_intersectionThreadResult; j+=3)
				{
					for (int k=0; k<m_boundingTriangles.Length && !m_intersectionThreadResult; k+=3)
					{
						// approximation with triangles - should be enough but not 100% accurate
						if (GeomHelper.TriangleTriangleIntersection(data.m_intersectionVertices[ data.m_intersectionTriangles[j] ],
																	data.m_intersectionVertices[ data.m_intersectionTriangles[j + 1] ],
																	data.m_intersectionVertices[ data.m_intersectionTriangles[j + 2] ],

																	m_boundingVertices[ m_boundingTriangles[k] ],
																	m_boundingVertices[ m_boundingTriangles[k + 1] ],
																	m_boundingVertices[ m_boundingTriangles[k + 2] ]))
						{
							m_intersectionThreadResult		= true;
							m_isIntersectionThreadRunning	= false;
							return;
						}
					}
				}
			}
		}
		catch (Exception e)
		{
			Debug.LogError(e.Message);
		}
		finally
		{
			m_isIntersectionThreadRunning	= false;
		}
	}

	/// <summary>
	/// Coroutine test against box colliders: checks whether the first vertex of any bounding
	/// triangle lies inside one of the oriented boxes. All the work finishes before the first
	/// yield, after which IsComputingIntersection stays true for one frame.
	/// </summary>
	public IEnumerator IntersectsBoundingMesh(BoxCollider[] colliders)
	{
		if (colliders.Length == 0)
		{
			this.LastBoundingMeshIntersects		= false;
			yield break;
		}

		// Only the first collider's renderer is used for the coarse bounds check, and a missing
		// renderer skips that check.
		Renderer geom			= colliders[0].GetComponent<Renderer>();
		if (m_boundingVertices == null ||
			m_boundingTriangles == null ||
			geom != null && !geom.bounds.Intersects(m_mesh.bounds))
		{
			this.LastBoundingMeshIntersects		= false;
			yield break;
		}

		// The early exits above return without setting this flag.
		this.IsComputingIntersection		= true;

		this.LastBoundingMeshIntersects = false;
		for (int i=0; i<colliders.Length && !this.LastBoundingMeshIntersects; ++i)
		{
			for (int j=0; j<m_boundingTriangles.Length && !this.LastBoundingMeshIntersects; j+=3)
			{
				if (GeomHelper.PointInOABB(m_boundingVertices[ m_boundingTriangles[j] ], colliders[i]))
					this.LastBoundingMeshIntersects		= true;
			}
		}

		yield return null;

		this.IsComputingIntersection		= false;
	}

	/// <summary>
	/// Writes one four-corner ring at dstIndex from the slice starting at srcIndex. Flat slices
	/// copy the four cross-section corners; curved slices build the corners by adding projected
	/// offsets to edge vertices or to points shifted from the curvature centre.
	/// </summary>
	private void GenerateBoundingSubdivision(List<TrackSectionMesh.VertexGenerationInfo> generationInfo, Vector3[] srcVertices, int srcIndex, int dstIndex)
	{
		// Slice k was generated from info k times the longitudinal ratio, and the closing slice from
		// the last info.
		TrackSectionMesh.VertexGenerationInfo info	= generationInfo[Mathf.Min(srcIndex / this.NumVertexPerSubdivision * m_longitudinalSimplificationRatio, generationInfo.Count - 1)];
		if (info.CurvatureAngle == 0.0f)
		{
			m_boundingVertices[dstIndex]			= srcVertices[srcIndex];												// top corner left
			m_boundingVertices[dstIndex + 1]		= srcVertices[srcIndex + this.NumTransversalSubdivisions];				// top corner right
			// Bottom index 0 follows top N, so N + 1 lies under the top right corner and 2N + 1
			// under the top left.
			m_boundingVertices[dstIndex + 2]		= srcVertices[srcIndex + this.NumTransversalSubdivisions + 1];			// bot corner right
			m_boundingVertices[dstIndex + 3]		= srcVertices[srcIndex + this.NumTransversalSubdivisions * 2 + 1];		// bot corner left
		}
		else if (Mathf.Abs(info.CurvatureAngle) <= 90.0f)
		{
			// Arcs up to 90 degrees: diff is the chord between the two top edge vertices. Each
			// corner is a base vertex plus an offset with its component along the chord removed,
			// so each corner stays in the plane through its base vertex perpendicular to the
			// chord.
			if (info.CurvatureAngle > 0.0f)
			{
				int bottomCenterIndex				= srcIndex + this.NumTransversalSubdivisions + (this.NumTransversalSubdivisions >> 1);
				Vector3 diff						= srcVertices[srcIndex] - srcVertices[srcIndex + (this.NumTransversalSubdivisions)];
				m_boundingVertices[dstIndex]		= srcVertices[srcIndex + this.NumVertexPerSubdivision - 1]
														+ Vector3.ProjectOnPlane(srcVertices[srcIndex] - srcVertices[srcIndex + this.NumVertexPerSubdivision - 1],
																				 -diff);

				m_boundingVertices[dstIndex + 1]	= srcVertices[srcIndex + this.NumTopVertexPerSubdivision]
														+ Vector3.ProjectOnPlane(srcVertices[srcIndex + this.NumTransversalSubdivisions] - srcVertices[srcIndex + this.NumTopVertexPerSubdivision],
																				 diff);

				m_boundingVertices[dstIndex + 2]	= srcVertices[srcIndex + this.NumTopVertexPerSubdivision]
														+ Vector3.ProjectOnPlane(srcVertices[bottomCenterIndex] - srcVertices[srcIndex + this.NumTopVertexPerSubdivision],
																				 diff);

				m_boundingVertices[dstIndex + 3]	= srcVertices[srcIndex + this.NumVertexPerSubdivision - 1]
														+ Vector3.ProjectOnPlane(srcVertices[bottomCenterIndex] - srcVertices[srcIndex + this.NumVertexPerSubdivision - 1],
																				 -diff);
			}
			else
			{
				// Negative angles take their reference vertex from the middle of the top row and
				// fill the corners from dstIndex + 3 downwards.
				int bottomCenterIndex				= srcIndex + (this.NumTransversalSubdivisions >> 1);
				Vector3 diff						= srcVertices[srcIndex] - srcVertices[srcIndex + (this.NumTransversalSubdivisions)];

				m_boundingVertices[dstIndex + 3]	= srcVertices[srcIndex]
														+ Vector3.ProjectOnPlane(srcVertices[srcIndex + this.NumVertexPerSubdivision - 1] - srcVertices[srcIndex],
																				 -diff);

				m_boundingVertices[dstIndex + 2]	= srcVertices[srcIndex + this.NumTransversalSubdivisions]
														+ Vector3.ProjectOnPlane(srcVertices[srcIndex + this.NumTopVertexPerSubdivision] - srcVertices[srcIndex + this.NumTransversalSubdivisions],
																				 diff);

				m_boundingVertices[dstIndex + 1]	= srcVertices[srcIndex + this.NumTopVertexPerSubdivision]
														+ Vector3.ProjectOnPlane(srcVertices[bottomCenterIndex] - srcVertices[srcIndex + this.NumTopVertexPerSubdivision],
																				 diff);

				m_boundingVertices[dstIndex]		= srcVertices[srcIndex + this.NumVertexPerSubdivision - 1]
														+ Vector3.ProjectOnPlane(srcVertices[bottomCenterIndex] - srcVertices[srcIndex + this.NumVertexPerSubdivision - 1],
																				 -diff);
			}
		}
		else
		{
			// Wider arcs: normal is the radius to a bottom-row vertex turned -90 degrees about
			// Direction. The corners are projected onto planes perpendicular to it, through two
			// points shifted by that vector to either side of the curvature centre.
			if (info.CurvatureAngle > 0.0f)
			{
				int bottomCenterIndex				= srcIndex + this.NumTransversalSubdivisions + (this.NumTransversalSubdivisions >> 1);

				Vector3 bottomMiddle				= srcVertices[bottomCenterIndex] - info.CurvatureCenter;
				Vector3 normal						= Quaternion.AngleAxis(-90.0f, info.Direction) * bottomMiddle;
				Vector3 curCenter					= info.CurvatureCenter + normal;
				Vector3 anotCenter					= info.CurvatureCenter - normal;
				
				m_boundingVertices[dstIndex]		= curCenter + Vector3.ProjectOnPlane(srcVertices[srcIndex] - curCenter,
																						 -normal);

				m_boundingVertices[dstIndex + 1]	= anotCenter + Vector3.ProjectOnPlane(srcVertices[srcIndex + this.NumTransversalSubdivisions] - anotCenter,
																						  normal);

				m_boundingVertices[dstIndex + 2]	= anotCenter + Vector3.ProjectOnPlane(srcVertices[bottomCenterIndex] - anotCenter,
																						 -normal);

				m_boundingVertices[dstIndex + 3]	= curCenter + Vector3.ProjectOnPlane(srcVertices[bottomCenterIndex] - curCenter,
																						 normal);
			}
			else
			{
				// Negative wide arcs turn the radius by +90 degrees instead and fill the corners
				// from dstIndex + 3 downwards.
				int bottomCenterIndex				= srcIndex + (this.NumTransversalSubdivisions >> 1);

				Vector3 bottomMiddle				= srcVertices[bottomCenterIndex] - info.CurvatureCenter;
				Vector3 normal						= Quaternion.AngleAxis(90.0f, info.Direction) * bottomMiddle;
				Vector3 curCenter					= info.CurvatureCenter + normal;
				Vector3 anotCenter					= info.CurvatureCenter - normal;
				
				m_boundingVertices[dstIndex + 3]	= curCenter + Vector3.ProjectOnPlane(srcVertices[srcIndex] - curCenter,
																						 -normal);

				m_boundingVertices[dstIndex + 2]	= anotCenter + Vector3.ProjectOnPlane(srcVertices[srcIndex + this.NumTransversalSubdivisions] - anotCenter,
																						  normal);

				m_boundingVertices[dstIndex + 1]	= anotCenter + Vector3.ProjectOnPlane(srcVertices[bottomCenterIndex] - anotCenter,
																						 -normal);

				m_boundingVertices[dstIndex]		= curCenter + Vector3.ProjectOnPlane(srcVertices[bottomCenterIndex] - curCenter,
																						 normal);
			}
		}
	}

#endregion // Public methods
}
