/*
 * Turns one section of a Bezier spline into a track mesh. ComputeVerticesGenerationInfo samples
 * the spline into a list of VertexGenerationInfo records, each holding a position, direction,
 * normal, width and curvature circle. Every TrackSectionGeometry LOD instance then builds
 * vertices, UVs and normals from that list between BeginGenerate and EndGenerate. Neighbouring
 * sections are linked through PrevSection and NextSection: sampling may append samples to the
 * previous section, and stitching copies the next section's first record onto this one's last. Two
 * coroutines copy LOD 0 vertices into pooled arrays and hand them to worker threads, one filling a
 * heightmap and one checking border points against the spline; each polls a running flag once per
 * frame.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Threading;
using System;


[RequireComponent(typeof(LODGroup))]
public class TrackSectionMesh : MonoBehaviour {
	/// <summary>
	/// One sample along the section. It is a class so that records can be refilled in place through
	/// Setup or CopyFrom instead of being reallocated on every pass.
	/// </summary>
	public class VertexGenerationInfo
	{
		public float Time;
		public Vector3 Position;
		public Vector3 Direction;
		public Vector3 Normal;
		/// <summary>
		/// Signed angle in degrees. After Setup, any nonzero value has a magnitude of at least 0.1.
		/// </summary>
		public float CurvatureAngle;
		public float CurvatureRadius;
		public float CurvatureOffset;
		public Vector3 CurvatureCenter;
		public float Width;
		public float YOffset;
		/// <summary>
		/// True for the extra samples added by AppendSubdivisions and SubdivideGenerationInfo,
		/// false for the main steps; it is passed on to TrackProceduralData.AddData.
		/// </summary>
		public AnimationCurve CurvatureSmoothCurve;
		public bool Silent;

		public VertexGenerationInfo(float time, Vector3 pos, Vector3 dir, Vector3 normal, float curvature,
									float width, float yOffset, float samplingRatio,
									AnimationCurve curvatureSmoothCurve, bool silent, bool applyCurve)
		{
			Setup(time, pos, dir, normal, curvature, width, yOffset, samplingRatio, curvatureSmoothCurve, silent, applyCurve);
		}
		public VertexGenerationInfo(VertexGenerationInfo info){
			CopyFrom(info);
		}

        /// <summary>
        /// Leaves every field at its default, for records that are filled later through Setup or
        /// CopyFrom.
        /// </summary>
        public VertexGenerationInfo()
        {
        }

        /// <summary>
        /// Stores the sample, then derives the curvature circle from the angle and the width. A
        /// zero angle means a straight sample, and the circle fields are reset.
        /// </summary>
        public void Setup(float time, Vector3 pos, Vector3 dir, Vector3 normal, float curvature,
					float width, float yOffset, float samplingRatio,
					AnimationCurve curvatureSmoothCurve, bool silent, bool applyCurve)
		{
			Time = time;
			Position = pos;
			Direction = dir;
			Normal = normal;
			Width = width;
			YOffset = yOffset;
			Silent = silent;
			
			CurvatureAngle = curvature;
			CurvatureSmoothCurve = curvatureSmoothCurve;
			if(CurvatureAngle != 0f){
				if(applyCurve)
				{
					float AngleLimitForSmoothCurve = 180f;
					// Only angles below 180 degrees in magnitude are remapped. The curve receives
					// the angle divided by 180, and its output is scaled back, so 45 degrees
					// becomes Evaluate(0.25) * 180.
					if(Mathf.Abs(curvature) < AngleLimitForSmoothCurve)
					{
						curvature = curvatureSmoothCurve.Evaluate(curvature/AngleLimitForSmoothCurve) * AngleLimitForSmoothCurve;
						CurvatureAngle = curvature;
					}
				}

				// Tiny angles are clamped to plus or minus 0.1 degrees so the radius below never
				// divides by a sine of nearly zero.
				if(Mathf.Abs(curvature) < 0.1f)
					CurvatureAngle = curvature = 0.1f * Mathf.Sign(curvature);

				// Below 90 degrees in magnitude, the radius is the half-width over the sine. A
				// width of 10 at 30 degrees gives 5 / 0.5 = 10. At 90 degrees or more, the radius
				// is just the half-width.
				float angleRadians = (curvature > 90f) ? Mathf.PI - (curvature * Mathf.Deg2Rad) : curvature * Mathf.Deg2Rad;
				float radius = Mathf.Abs(curvature) < 90f ? Mathf.Abs(width * 0.5f / Mathf.Sin(angleRadians)) : width * 0.5f;

				float perimeter = radius * curvature * Mathf.Deg2Rad * 2f;
				float stepRotation = curvature * samplingRatio * 2f;
				float stepSize = perimeter * samplingRatio;
				float signedRadius = radius * Mathf.Sign(curvature);
				// The signed radius puts the centre on the Normal side for positive angles and on
				// the opposite side for negative ones.
				CurvatureCenter = Position + Normal.normalized * signedRadius;
				CurvatureOffset = 0f;
				// Measured back from the centre, so it equals the radius whenever Normal is
				// nonzero.
				CurvatureRadius = Vector3.Distance(CurvatureCenter, Position);
			}
			else
			{
				CurvatureRadius = 0f;
				CurvatureCenter = Vector3.zero;
			}
		}

		/// <summary>
		/// Copies all twelve fields. The AnimationCurve reference is shared, not cloned.
		/// </summary>
		public void CopyFrom(VertexGenerationInfo info)
		{
			Time = info.Time;
			Position = info.Position;
			Direction = info.Direction;
			Normal = info.Normal;
			CurvatureAngle = info.CurvatureAngle;
			CurvatureRadius = info.CurvatureRadius;
			CurvatureOffset = info.CurvatureOffset;
			CurvatureCenter = info.CurvatureCenter;
			CurvatureSmoothCurve = info.CurvatureSmoothCurve;
			Width = info.Width;
			YOffset = info.YOffset;
			Silent = info.Silent;
		}
	}

	private enum EGenerationMode
	{
		TimeBased,
		PositionBased
	}

	/// <summary>
	/// Passed through GenerateBorderVertices to the LOD 0 geometry.
	/// </summary>
	public enum ETrackSide
	{
		None,
		Left,
		Right
	}

    public Bezier TrackSpline { private get; set; }
    public int SectionIndex { private get; set; }
    /// <summary>
    /// Recomputed from the spline on every access, so it follows changes to TrackSpline or
    /// SectionIndex.
    /// </summary>
    public int FirstPointIndex { get { return TrackSpline.ComputePointIndexFromSection(SectionIndex); } }

    /// <summary>
    /// The setter also pushes the value into every LOD geometry that already exists; BeginGenerate
    /// copies it into newly created ones.
    /// </summary>
    public TrackSectionMesh PrevSection
    {
        private get
        {
            return m_prevSection;
        }
        set
        {
            m_prevSection = value;
            if (m_geomLODs != null) {
                foreach (var geom in m_geomLODs) {
                    geom.PrevSection = m_prevSection;
                }
            }
        }
    }

    public TrackSectionMesh NextSection
    {
        private get
        {
            return m_nextSection;
        }
        set
        {
            m_nextSection = value;
            if (m_geomLODs != null) {
                foreach (var geom in m_geomLODs) {
                    geom.NextSection = m_nextSection;
                }
            }
        }
    }

    public float Length { get { return m_length; } }
    public float MinHeight { get { return m_minHeight; } }
    public float MaxHeight { get { return m_maxHeight; } }
    /// <summary>
    /// Height range per unit of length. A minimum of 2, a maximum of 5 and a length of 30 give 3 /
    /// 30 = 0.1.
    /// </summary>
    public float Elevation { get { return Mathf.Abs(m_maxHeight - m_minHeight) / Length; } }
    /// <summary>
    /// The main sample list, which feeds mesh generation, stitching, dimensions and export.
    /// </summary>
    public List<VertexGenerationInfo> VerticesGenerationInfo { get { return m_verticesGenerationInfo; } set { m_verticesGenerationInfo = value; } }
    /// <summary>
    /// A second list with the same layout, filled when ComputeVerticesGenerationInfo is asked for
    /// raw output.
    /// </summary>
    public List<VertexGenerationInfo> RawVerticesGenerationInfo { get { return m_rawVerticesGenerationInfo; } set { m_rawVerticesGenerationInfo = value; } }
    public TrackSectionGeometry[] LODs { get { return m_geomLODs; } }

    /// <summary>
    /// Reads the prefab's shared material, whereas LOD0Material goes through Renderer.material,
    /// which gives the instance its own material copy.
    /// </summary>
    public Material OriginalMaterial { get { return m_geomPrefabLOD[0].GetComponent<Renderer>().sharedMaterial; } }

    public Material LOD0Material {
        get {
            return m_geomLODs[0].GetComponent<Renderer>().material;
        }
        set {
            m_geomLODs[0].GetComponent<Renderer>().material = value;
        }
    }

    public int LOD0NumTransversalSubdivisions { get { return m_geomLODs[0].BaseNumTransversalSubdivisions; } }
    /// <summary>
    /// The reciprocal of the LOD 0 subdivision count, so 4 subdivisions give 0.25. It needs the LOD
    /// instances created by BeginGenerate.
    /// </summary>
    public float SamplingRatio { get { return 1f / LOD0NumTransversalSubdivisions; } }
    /// <summary>
    /// Rebuilds the LOD group only when the value actually changes, forcing the rebuild past the
    /// cached m_lods.
    /// </summary>
    public bool UseLODs { set { if(m_useLODs != value) { m_useLODs = value; BuildLODGroup(true); }  } }

    public bool WritingHeightmap { get; private set; }
    public bool LastBoundingMeshIntersects { get { return m_geomLODs[0] ? m_geomLODs[0].LastBoundingMeshIntersects : false; } }
    public bool IsComputingIntersection { get { return m_geomLODs[0] ? m_geomLODs[0].IsComputingIntersection : false; } }
    public bool IsValidating { get; set; }
    public bool LastValidationResult { get; set; }
    /// <summary>
    /// Setting this to true also marks the geometry dirty, so the next validation pass rebuilds its
    /// border points. While it stays true, ValidateBorderVertices skips its work.
    /// </summary>
    public bool IsPendingEditorRefresh {
        get
        {
            return m_isPendingEditorRefresh;
        }
        set
        {
            if(m_isPendingEditorRefresh != value)
            {
                m_isPendingEditorRefresh = value;
                if(m_isPendingEditorRefresh)
                {
                    m_isGeomDirty = true;
                }
            }
        }
    }

	/// <summary>
	/// Vertices per cross-section row. With 2 transversal subdivisions, each row has 3 top vertices
	/// and 6 vertices in all.
	/// </summary>
	private int NumVertexPerSubdivision { get { return NumTopVertexPerSubdivision * 2; } }
	private int NumTopVertexPerSubdivision { get { return m_numTransversalSubdivisions + 1; } }

	/// <summary>
	/// Static pools shared by every section. Arrays return to them in OnDestroy or when the needed
	/// length changes.
	/// </summary>
	private static ArrayPool<Vector3> m_jobVerticesPool = new ArrayPool<Vector3>();
	private static ArrayPool<Vector3> m_jobBorderPointsPool = new ArrayPool<Vector3>();
	
	[SerializeField]
	private TrackSectionGeometry[] m_geomPrefabLOD;
	[SerializeField, Range(0, 100)]
	private int m_numSectionsPerCurveForTimeBased = 10;
	[SerializeField, Range(0.1f, 10f)]
	private float m_stepSizeForPositionBased = 0.5f;
	[SerializeField, Range(2, 32)]
	private int m_numTransversalSubdivisions = 2;
	[SerializeField, Range(0.01f, 10f)]
	private float m_thickness = 0.5f;
	[SerializeField]
	private EGenerationMode m_generationMode = EGenerationMode.PositionBased;
	[SerializeField]
	private AnimationCurve m_curvatureSmoothCurve;

	private List<VertexGenerationInfo> m_verticesGenerationInfo = new List<VertexGenerationInfo>(30);
	private List<VertexGenerationInfo> m_rawVerticesGenerationInfo = new List<VertexGenerationInfo>(30);

	private TrackSectionGeometry[] m_geomLODs;
	private bool m_useLODs;
	private LOD[] m_lods;

	private float m_length;
	private float m_minHeight;
	private float m_maxHeight;

	private TrackSectionMesh m_prevSection;
	private TrackSectionMesh m_nextSection;

	/// <summary>
	/// Heightmap worker state. The coroutine fills these fields before starting the thread, and the
	/// worker only reads them.
	/// </summary>
	private Thread m_heightmapThread;
	private bool m_isHeightmapThreadRunning;
	private Vector3[] m_jobVertices;
	private Heightmap m_jobHeightmap;
	private int m_jobIncrement;

	/// <summary>
	/// Validation worker state. m_jobBorderPoints holds one triple per inner row: first, middle and
	/// last top vertex.
	/// </summary>
	private Thread m_validationThread;
	private bool m_isValidationThreadRunning;
	private bool m_validationThreadResult = true;
	private Vector3[] m_jobBorderPoints;
	private List<Vector3> m_jobInvalidVertices = new List<Vector3>(20);
	/// <summary>
	/// Scratch buffers reused for every sample in ExtractProceduralData.
	/// </summary>
	private Vector3[] m_borderPos = new Vector3[2];
	private Vector3[] m_borderNormals = new Vector3[2];
	private Vector3[] m_borderTrackNormals = new Vector3[2];

	private bool m_isPendingEditorRefresh;
	private bool m_isGeomDirty;
	/// <summary>
	/// Gains four rays per exported sample; OnDrawGizmos draws them in red.
	/// </summary>
	private List<Ray> debugRays = new List<Ray>();

	/// <summary>
	/// Returns the job arrays to the shared pools.
	/// </summary>
	void OnDestroy()
	{
		m_jobVerticesPool.FreeArray(m_jobVertices);
		m_jobBorderPointsPool.FreeArray(m_jobBorderPoints);
	}

	/// <summary>
	/// Blocks until any running worker thread ends, so no thread keeps reading this component's
	/// arrays after it is disabled.
	/// </summary>
	void OnDisable()
	{
		TerminatePendingThreads(true, true);
	}

	/// <summary>
	/// Draws the debug rays, the LOD 0 bounding triangles, and a 10-unit normal at the section's
	/// start point. That point sits at SectionIndex * (ControlPointsPerCurveCount - 1), so section
	/// 2 of a 4-point-per-curve spline starts at point 6.
	/// </summary>
	void OnDrawGizmos()
	{
		Gizmos.color = Color.red;
		foreach(var ray in debugRays)
		{
			Gizmos.DrawRay(ray);
		}
		
		if(m_geomLODs[0].BoundingTriangles != null) {
			Gizmos.color = Color.green;
			for(int i = 0; i < m_geomLODs[0].BoundingTriangles.Length; i+= 3)
			{
				Gizmos.DrawLine(m_geomLODs[0].BoundingVertices[m_geomLODs[0].BoundingTriangles[i]], m_geomLODs[0].BoundingVertices[m_geomLODs[0].BoundingTriangles[i+1]]);
				Gizmos.DrawLine(m_geomLODs[0].BoundingVertices[m_geomLODs[0].BoundingTriangles[i+1]], m_geomLODs[0].BoundingVertices[m_geomLODs[0].BoundingTriangles[i+2]]);
				Gizmos.DrawLine(m_geomLODs[0].BoundingVertices[m_geomLODs[0].BoundingTriangles[i+2]], m_geomLODs[0].BoundingVertices[m_geomLODs[0].BoundingTriangles[i]]);
			}
		}
		
		Gizmos.color = Color.green;
		Vector3 normal = TrackSpline.GetNormal(SectionIndex);
		Gizmos.DrawLine(TrackSpline.GetPoint(SectionIndex * (TrackSpline.ControlPointsPerCurveCount - 1), 0f), TrackSpline.GetPoint(SectionIndex * (TrackSpline.ControlPointsPerCurveCount - 1), 0f) + normal * 10f);
	}

    /// <summary>
    /// Checks its inputs and aligns this transform with the spline. It then creates the LOD
    /// instances on the first call only and pushes the shared settings into each. Results are
    /// combined with &amp;=, so every LOD still starts, but one failure makes the whole call return
    /// false.
    /// </summary>
    public bool BeginGenerate()
    {
        if (TrackSpline == null || m_geomPrefabLOD == null || m_geomPrefabLOD.Length == 0) {
            Debug.LogError("Invalid member in TrackSectionMesh instance.");
            return false;
        }
        if(m_numTransversalSubdivisions % 2 > 0) {
            Debug.LogError("m_numTransversalSubdivisions needs to be even!");
            return false;
        }
        transform.position = TrackSpline.transform.position;
        transform.rotation = TrackSpline.transform.rotation;

        if (m_geomLODs == null) {
            m_geomLODs = new TrackSectionGeometry[m_geomPrefabLOD.Length];
        }

        bool ret = true;
        for (int i = 0; i < m_geomPrefabLOD.Length; i++) {
            if (m_geomLODs[i] == null) {
                m_geomLODs[i] = Instantiate(m_geomPrefabLOD[i]);
            }
            m_geomLODs[i].transform.parent = transform;
            m_geomLODs[i].LODIndex = i;
            m_geomLODs[i].SectionIndex = SectionIndex;
            m_geomLODs[i].PrevSection = PrevSection;
            m_geomLODs[i].NextSection = NextSection;
            m_geomLODs[i].Thickness = m_thickness;
            m_geomLODs[i].BaseNumTransversalSubdivisions = m_numTransversalSubdivisions;
            ret &= m_geomLODs[i].BeginGenerate();
        }

        // Builds the LOD group only when m_lods is null, that is, on the first call or after
        // EndGenerate cleared it.
        BuildLODGroup(false);

        return ret;
	}

    /// <summary>
    /// Clearing m_lods here makes the next BeginGenerate rebuild the LOD group.
    /// </summary>
    public void EndGenerate(bool clearProcedural = true)
    {
        foreach(var geom in m_geomLODs)
        {
            geom.EndGenerate(clearProcedural);
        }

		GetComponent<LODGroup>().RecalculateBounds();

		if(clearProcedural) {
			m_lods = null;
		}
	}

    /// <summary>
    /// Fills the raw or the main list in the configured mode, then recomputes the dimensions.
    /// </summary>
    public void ComputeVerticesGenerationInfo(bool outputInRawInfo)
    {
        switch (m_generationMode) {
            case EGenerationMode.TimeBased:
                if(outputInRawInfo)
                    ComputeVerticesGenerationInfo_TimeBased(ref m_rawVerticesGenerationInfo);
                else
                    ComputeVerticesGenerationInfo_TimeBased(ref m_verticesGenerationInfo); break;
            case EGenerationMode.PositionBased:
                if(outputInRawInfo)
                    ComputeVerticesGenerationInfo_PositionBased(ref m_rawVerticesGenerationInfo, outputInRawInfo);
                else
                    ComputeVerticesGenerationInfo_PositionBased(ref m_verticesGenerationInfo, outputInRawInfo); break;
        }

        // Dimensions always come from the main list, even when the raw list was the one filled.
        ComputeSectionDimensions(out m_length, out m_minHeight, out m_maxHeight);
    }

    public void GenerateVertices()
    {
        foreach (var geom in m_geomLODs)
        {
            geom.GenerateVertices(m_verticesGenerationInfo);
        }
    }

    /// <summary>
    /// After the geometry stitches, the last sample is overwritten with the next section's first,
    /// so the two sections share their boundary record and the length includes it.
    /// </summary>
    public void StitchToPreviousSection()
    {
        if (m_geomLODs == null) {
            return;
        }

        foreach(var geom in m_geomLODs)
        {
            geom.StitchToPreviousSection();
        }

        if(NextSection != null && NextSection.VerticesGenerationInfo != null && NextSection.VerticesGenerationInfo.Count > 0) {
            m_verticesGenerationInfo[m_verticesGenerationInfo.Count-1].CopyFrom(NextSection.VerticesGenerationInfo[0]);
            ComputeSectionDimensions(out m_length, out m_minHeight, out m_maxHeight);
        }
    }

    public void GenerateUV(TrackSectionGeometry.EUVWrapMode wrapMode)
    {
        foreach (var geom in m_geomLODs)
        {
            geom.GenerateUV(wrapMode, m_verticesGenerationInfo);
        }
    }

    public void GenerateNormals()
    {
        foreach (var geom in m_geomLODs)
        {
            geom.GenerateNormals();
        }
    }

	/// <summary>
	/// Rebuilds the list from scratch, sampling at t = 0, 1/n, 2/n and so on. The loop condition
	/// excludes t = 1, so 10 sections give samples near 0, 0.1, ... 0.9.
	/// </summary>
	private void ComputeVerticesGenerationInfo_TimeBased(ref List<VertexGenerationInfo> generationInfo)
	{
		int firstPointIndex = FirstPointIndex;

		int numSections = m_numSectionsPerCurveForTimeBased;

		generationInfo.Clear();

		float timeStep = 1f / numSections;
        
        for(float time = 0.0f; time < 1.0f; )
		{

			Vector3 pos = TrackSpline.GetPoint(firstPointIndex, time);
			Vector3 dir = TrackSpline.GetDirection(firstPointIndex, time);
			Vector3 normal = TrackSpline.GetNormal(firstPointIndex, time);
			float curvature = TrackSpline.GetCurvature(firstPointIndex, time);
			float width = TrackSpline.GetWidth(firstPointIndex, time);
			
			generationInfo.Add(new VertexGenerationInfo(TrackSpline.LocalToGlobalT(firstPointIndex, time), pos, dir.normalized, normal.normalized, curvature, width, 0f, SamplingRatio, m_curvatureSmoothCurve, false, true));
			time += timeStep;
		}
	}

	/// <summary>
	/// Runs on the previous section and walks from its last sample toward nextPos. Each step
	/// guesses a point subdivSize along the current direction in world space, projects it onto the
	/// spline, and stores it back in local space. The list must not be empty. The walk stops once
	/// within one step of nextPos, or when a step moves less than 0.01, which keeps a stalled
	/// projection from looping forever. From 1.2 away with a step of 0.05, it adds about 23
	/// samples.
	/// </summary>
	private void AppendSubdivisions(Vector3 nextPos, bool outputInRawInfo, float subdivSize)
	{
		List<VertexGenerationInfo> generationInfo = outputInRawInfo ? m_rawVerticesGenerationInfo : m_verticesGenerationInfo;

		VertexGenerationInfo lastVertInfo = generationInfo[generationInfo.Count-1];
		float distToEnd = Vector3.Distance(lastVertInfo.Position, nextPos);
		Vector3 curPos = lastVertInfo.Position;
		Vector3 curDir = lastVertInfo.Direction;
		Vector3 curNormal = lastVertInfo.Normal;
		float curCurvature = lastVertInfo.CurvatureAngle;
		float curWidth = lastVertInfo.Width;
		float curTime = lastVertInfo.Time;
		int tmpPointIndex = FirstPointIndex;
		while(distToEnd > subdivSize) {

			Vector3 prevPos = curPos;
			// tmpPointIndex is a local copy, so the search never changes this section's own point
			// index.
			curTime = TrackSpline.FindClosestSplineData(transform.TransformPoint(curPos + curDir * subdivSize), ref tmpPointIndex, ref curPos, ref curDir, ref curNormal, ref curCurvature, ref curWidth);
			curPos = transform.InverseTransformPoint(curPos);
			curDir = transform.InverseTransformDirection(curDir);
			generationInfo.Add(new VertexGenerationInfo(curTime, curPos, curDir.normalized, curNormal.normalized, curCurvature, curWidth, 0f, SamplingRatio, m_curvatureSmoothCurve, true, true));

			distToEnd = Vector3.Distance(curPos, nextPos);
			if(Vector3.Distance(prevPos, curPos) < 0.01f) {
				break;
			}
		}
	}

	/// <summary>
	/// Fills the gap between the previous section and this one. The step size depends on whether
	/// the curvature changes kind: from 0 to nonzero, from nonzero to 0, or across a sign change.
	/// With a step of 0.5, such a change uses 0.05 steps, and anything else uses 0.25.
	/// </summary>
	private void SubdividePreviousGenerationInfo(VertexGenerationInfo prevInfo, float curvature, Vector3 pos, bool outputInRawInfo)
	{
		if(prevInfo == null || PrevSection == null) {
			return;
		}

		// different curvature
		if(prevInfo.CurvatureAngle == 0 && curvature != 0
			|| prevInfo.CurvatureAngle != 0 && curvature == 0
			|| (prevInfo.CurvatureAngle != 0 && curvature != 0 && Mathf.Sign(prevInfo.CurvatureAngle) != Mathf.Sign(curvature))
			) {
			PrevSection.AppendSubdivisions(pos, outputInRawInfo, m_stepSizeForPositionBased / 10f);
			return;
		}

		PrevSection.AppendSubdivisions(pos, outputInRawInfo, m_stepSizeForPositionBased / 2f);
	}

	/// <summary>
	/// Adds nothing unless the curvature changes kind since prevInfo. Then it writes 9 silent
	/// samples at a tenth of a step, starting from prevInfo and covering nine tenths of the step;
	/// the caller writes the full-step sample next. Existing records at curIndex are refilled, and
	/// the list grows only past its end.
	/// </summary>
	private void SubdivideGenerationInfo(VertexGenerationInfo prevInfo, int controlPointIndex, float curvature, ref int curIndex, ref List<VertexGenerationInfo> generationInfo, bool outputInRawInfo)
	{
		if(prevInfo == null) {
			return;
		}

		// different curvature
		if(prevInfo.CurvatureAngle == 0 && curvature != 0
			|| prevInfo.CurvatureAngle != 0 && curvature == 0
			|| (prevInfo.CurvatureAngle != 0 && curvature != 0 && Mathf.Sign(prevInfo.CurvatureAngle) != Mathf.Sign(curvature))
			) {

			float subStepSize = m_stepSizeForPositionBased / 10f;
			Vector3 curPos = prevInfo.Position;
			Vector3 curDir = prevInfo.Direction;
			Vector3 curNormal = prevInfo.Normal;
			float curCurvature = prevInfo.CurvatureAngle;
			float curWidth = prevInfo.Width;
			int tmpPointIndex = controlPointIndex;
			float curTime = prevInfo.Time;
			
			for(int iSub=0; iSub<9; ++iSub){
				curTime = TrackSpline.FindClosestSplineData(transform.TransformPoint(curPos + curDir * subStepSize), ref tmpPointIndex, ref curPos, ref curDir, ref curNormal, ref curCurvature, ref curWidth);
				curPos = transform.InverseTransformPoint(curPos);
				curDir = transform.InverseTransformDirection(curDir);

				if(curIndex >= generationInfo.Count) {
					generationInfo.Add(new VertexGenerationInfo(curTime, curPos, curDir.normalized, curNormal.normalized, curCurvature, curWidth, 0f, SamplingRatio, m_curvatureSmoothCurve, true, true));
					curIndex++;
				}
				else {
					generationInfo[curIndex].Setup(curTime, curPos, curDir.normalized, curNormal.normalized, curCurvature, curWidth, 0f, SamplingRatio, m_curvatureSmoothCurve, true, true);
					curIndex++;
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds the list in place. curGenInfoCount is the write cursor: existing records are
	/// refilled, new ones are appended, and any stale tail is trimmed at the end. The first sample
	/// sits at t = 0 of this section, after the previous section has been asked to fill the gap up
	/// to it. Each loop step projects a point one step ahead onto the spline.
	/// </summary>
	private void ComputeVerticesGenerationInfo_PositionBased(ref List<VertexGenerationInfo> generationInfo, bool outputInRawInfo)
	{
		int firstPointIndex = FirstPointIndex;
		Vector3 pos = TrackSpline.GetPoint(firstPointIndex, 0f);
		Vector3 dir = transform.InverseTransformDirection(TrackSpline.GetDirection(firstPointIndex, 0f).normalized);
		Vector3 prevNormal = transform.InverseTransformDirection(TrackSpline.GetNormal(firstPointIndex, 0f).normalized);
		float curvature = TrackSpline.GetCurvature(firstPointIndex, 0f);
		float width = TrackSpline.GetWidth(firstPointIndex, 0f);

		int curGenInfoCount = 0;

		bool hasLeftovers = true;

		// already computing first point spline info since we will need it anyway for the next point
		if(curGenInfoCount >= generationInfo.Count) {
			// Uses whichever list of the previous section matches the list being filled.
			List<VertexGenerationInfo> prevRawInfo = PrevSection != null ? (outputInRawInfo ? PrevSection.RawVerticesGenerationInfo : PrevSection.VerticesGenerationInfo) : null;
			VertexGenerationInfo prevInfo = (prevRawInfo != null && prevRawInfo.Count > 0) ? prevRawInfo[prevRawInfo.Count-1] : null;
			SubdividePreviousGenerationInfo(prevInfo, curvature, pos, outputInRawInfo);
			
			generationInfo.Add(new VertexGenerationInfo(TrackSpline.LocalToGlobalT(firstPointIndex, 0f), pos, dir, prevNormal, curvature, width, 0f, SamplingRatio, m_curvatureSmoothCurve, false, true));
			hasLeftovers = false;
			curGenInfoCount++;
		}
		else	 {
			List<VertexGenerationInfo> prevRawInfo = PrevSection != null ? (outputInRawInfo ? PrevSection.RawVerticesGenerationInfo : PrevSection.VerticesGenerationInfo) : null;
			VertexGenerationInfo prevInfo = (prevRawInfo != null && prevRawInfo.Count > 0) ? prevRawInfo[prevRawInfo.Count-1] : null;
			SubdividePreviousGenerationInfo(prevInfo, curvature, pos, outputInRawInfo);
			
			generationInfo[curGenInfoCount].Setup(TrackSpline.LocalToGlobalT(firstPointIndex, 0f), pos, dir, prevNormal, curvature, width, 0f, SamplingRatio, m_curvatureSmoothCurve, false, true);
			curGenInfoCount++;
		}

		bool keepStepping = true;

		int curPointIndex = firstPointIndex;
		Vector3 curPos = pos;
		Vector3 curDir = dir;
		Vector3 curNormal = prevNormal;
		float curCurvature = curvature;
		float curWidth = width;


		// Ends once the projection lands on a later curve, whose sample is then not stored. It
		// also ends when a projected position comes within 1% of a step of any stored sample,
		// which is 0.005 for a step of 0.5.
		while(curPointIndex == firstPointIndex && keepStepping)
		{
			Vector3 prevPos = curPos;
			float curTime = TrackSpline.FindClosestSplineData(transform.TransformPoint(curPos + curDir * m_stepSizeForPositionBased), ref curPointIndex, ref curPos, ref curDir, ref curNormal, ref curCurvature, ref curWidth);
			curPos = transform.InverseTransformPoint(curPos);
			curDir = transform.InverseTransformDirection(curDir);

			if(curPointIndex == firstPointIndex){
				for(int i=0; i<curGenInfoCount; ++i) {
					if(Vector3.Distance(generationInfo[i].Position, curPos) < m_stepSizeForPositionBased * 0.01f) {
						keepStepping = false;
					}
				}
				// May advance the cursor by 9 before the main sample is written.
				SubdivideGenerationInfo(generationInfo[curGenInfoCount-1], curPointIndex, curCurvature, ref curGenInfoCount, ref generationInfo, outputInRawInfo);
				if(curGenInfoCount >= generationInfo.Count) {
					generationInfo.Add(new VertexGenerationInfo(curTime, curPos, curDir.normalized, curNormal.normalized, curCurvature, curWidth, 0f, SamplingRatio, m_curvatureSmoothCurve, false, true));
					hasLeftovers = false;
					curGenInfoCount++;
				}
				else {
					generationInfo[curGenInfoCount].Setup(curTime, curPos, curDir.normalized, curNormal.normalized, curCurvature, curWidth, 0f, SamplingRatio, m_curvatureSmoothCurve, false, true);
					curGenInfoCount++;
				}
			}
		}

		// A trim happens only when this pass wrote fewer records than the list held. With 40
		// records left over from a longer pass and 32 written now, the last 8 are removed.
		hasLeftovers &= (curGenInfoCount < generationInfo.Count);

		if(hasLeftovers) {
			generationInfo.RemoveRange(curGenInfoCount, generationInfo.Count - curGenInfoCount);
		}
	}

	/// <summary>
	/// Re-derives each sample's Time from its position. The search index is reset for every sample,
	/// so each search starts at the section's first point, and the result is converted with
	/// LocalToGlobalT.
	/// </summary>
	public void RefreshSplineTimes()
	{
		int tmpPointIndex = FirstPointIndex;
		for(int i=0; i<m_verticesGenerationInfo.Count; ++i) {
			tmpPointIndex = FirstPointIndex;
			m_verticesGenerationInfo[i].Time = TrackSpline.LocalToGlobalT(FirstPointIndex, TrackSpline.FindClosestTime(m_verticesGenerationInfo[i].Position, ref tmpPointIndex, -1f));
		}

		for(int i=0; i<m_rawVerticesGenerationInfo.Count; ++i) {
			tmpPointIndex = FirstPointIndex;
			m_rawVerticesGenerationInfo[i].Time = TrackSpline.LocalToGlobalT(FirstPointIndex, TrackSpline.FindClosestTime(m_rawVerticesGenerationInfo[i].Position, ref tmpPointIndex, -1f));
		}
	}

	/// <summary>
	/// Length is the polyline sum, so points (0,0,0) and (3,4,0) give 5. Heights are taken from
	/// index 1 onward. With fewer than two samples, length stays 0 and the heights stay at
	/// float.MaxValue and float.MinValue.
	/// </summary>
	private void ComputeSectionDimensions(out float length, out float minHeight, out float maxHeight)
	{
		length = 0f;
		minHeight = float.MaxValue;
		maxHeight = float.MinValue;

		for(int iPos=1; iPos<m_verticesGenerationInfo.Count; ++iPos){
			length += Vector3.Distance(m_verticesGenerationInfo[iPos].Position, m_verticesGenerationInfo[iPos-1].Position);

			if(m_verticesGenerationInfo[iPos].Position.y < minHeight)
				minHeight = m_verticesGenerationInfo[iPos].Position.y;

			if(m_verticesGenerationInfo[iPos].Position.y > maxHeight)
				maxHeight = m_verticesGenerationInfo[iPos].Position.y;			
		}
	}

	/// <summary>
	/// Skips the rebuild when a group already exists unless forced. With LODs on, it makes one
	/// entry per prefab plus a final entry at 0 that reuses the last renderer; 3 prefabs give
	/// thresholds 1, 0.5, 0.333 and 0. With LODs off, every LOD but 0 is deactivated, and a single
	/// entry shows LOD 0. Turning LODs back on reactivates them.
	/// </summary>
	void BuildLODGroup(bool forceRefresh)
	{
		if(m_geomLODs == null || ( m_lods != null && !forceRefresh)) {
			return;
		}

		if(m_useLODs) {

			m_lods = new LOD[m_geomPrefabLOD.Length + 1];
			for(int iLOD=0; iLOD<m_geomPrefabLOD.Length; ++iLOD) {
				m_geomLODs[iLOD].gameObject.SetActive(true);
				m_lods[iLOD] = new LOD(1f / (iLOD + 1), new Renderer[]{ m_geomLODs[iLOD].GetComponent<MeshRenderer>()});
			}
			m_lods[m_lods.Length-1] = new LOD(0f, new Renderer[]{ m_geomLODs[m_geomPrefabLOD.Length-1].GetComponent<MeshRenderer>()});

		}
		else {
			for(int iLOD=1; iLOD<m_geomPrefabLOD.Length; ++iLOD) {
				m_geomLODs[iLOD].gameObject.SetActive(false);
			}
			
			m_lods = new LOD[1];
			m_lods[0] = new LOD(0f, new Renderer[] { m_geomLODs[0].GetComponent<MeshRenderer>()});
		}

		LODGroup lodGroup = GetComponent<LODGroup>();
		lodGroup.SetLODs(m_lods);
		lodGroup.RecalculateBounds();
	}

	/// <summary>
	/// Exports every sample except the last, which only serves as the next sample for its
	/// predecessor.
	/// </summary>
	public void ExtractProceduralData(ref TrackProceduralData trackData)
	{
		trackData.EnsureDataCapacity(m_verticesGenerationInfo.Count);

		for(int i=0; i<m_verticesGenerationInfo.Count-1; ++i)
		{
			VertexGenerationInfo curInfo = m_verticesGenerationInfo[i];
			VertexGenerationInfo nextInfo = m_verticesGenerationInfo[i+1];

		
			Vector3 curPos = curInfo.Position + curInfo.YOffset * curInfo.Normal;
			Vector3 sideDir = Vector3.Cross(curInfo.Direction, curInfo.Normal).normalized;

			// On a straight sample, the borders sit half the width to either side along Direction
			// × Normal, and each border normal points toward the other border.
			if(curInfo.CurvatureAngle == 0) {
				m_borderPos[0] = transform.TransformPoint(curPos + sideDir * curInfo.Width * 0.5f);
				m_borderPos[1] = transform.TransformPoint(curPos - sideDir * curInfo.Width * 0.5f);
				m_borderNormals[0] = (m_borderPos[1] - m_borderPos[0]).normalized;
				m_borderNormals[1] = (m_borderPos[0] - m_borderPos[1]).normalized;

				Vector3 trackNormal = (nextInfo.Position - curInfo.Position).normalized;
				m_borderTrackNormals[0] = Vector3.Cross(trackNormal, m_borderNormals[0]).normalized;
				m_borderTrackNormals[1] = Vector3.Cross(trackNormal, m_borderNormals[0]).normalized;
			}
			else {
				float angle = curInfo.CurvatureAngle;
				float nextAngle = nextInfo.CurvatureAngle;
				// On a curved sample, the Normal is rotated by ±angle about Direction around
				// CurvatureCenter. At 30 degrees and width 10, the radius is 10, so each border
				// lands 10 * sin 30 = 5 to the side and 10 * (1 - cos 30) ≈ 1.34 toward the
				// centre.
				m_borderPos[0] = curInfo.CurvatureCenter - Quaternion.AngleAxis(-angle, curInfo.Direction) * ((angle > 0) ? curInfo.Normal : -curInfo.Normal) * curInfo.CurvatureRadius;
				m_borderPos[1] = curInfo.CurvatureCenter - Quaternion.AngleAxis(angle, curInfo.Direction) * ((angle > 0) ? curInfo.Normal : -curInfo.Normal) * curInfo.CurvatureRadius;

				// Above 1 degree, border normals are taken from points at 95% of the angle and
				// from the next sample's borders. Cross products then make the two normals of each
				// border perpendicular to its track direction.
				if(Mathf.Abs(angle) > 1f) {
					angle *= 0.95f;
					Vector3 borderPivot1 = curInfo.CurvatureCenter - Quaternion.AngleAxis(-angle, curInfo.Direction) * ((angle > 0) ? curInfo.Normal : -curInfo.Normal) * curInfo.CurvatureRadius;
					Vector3 borderPivot2 = curInfo.CurvatureCenter - Quaternion.AngleAxis(angle, curInfo.Direction) * ((angle > 0) ? curInfo.Normal : -curInfo.Normal) * curInfo.CurvatureRadius;

					m_borderNormals[0] = (borderPivot1 - m_borderPos[0]).normalized;
					m_borderNormals[1] = (borderPivot2 - m_borderPos[1]).normalized;


					Vector3 nextPivot1 = nextInfo.CurvatureCenter - Quaternion.AngleAxis(-nextAngle, nextInfo.Direction) * ((nextAngle > 0) ? nextInfo.Normal : -nextInfo.Normal) * nextInfo.CurvatureRadius;
					Vector3 nextPivot2 = nextInfo.CurvatureCenter - Quaternion.AngleAxis(nextAngle, nextInfo.Direction) * ((nextAngle > 0) ? nextInfo.Normal : -nextInfo.Normal) * nextInfo.CurvatureRadius;

					Vector3 trackNormal = (nextPivot1 - m_borderPos[0]).normalized;
					Vector3 trackNormal2 = (nextPivot2 - m_borderPos[1]).normalized;

					m_borderTrackNormals[0] = Vector3.Cross(trackNormal, m_borderNormals[0]).normalized;
					m_borderTrackNormals[1] = Vector3.Cross(trackNormal2, -m_borderNormals[1]).normalized;

					m_borderNormals[0] = Vector3.Cross(trackNormal, -m_borderTrackNormals[0]).normalized;
					m_borderNormals[1] = Vector3.Cross(trackNormal2, m_borderTrackNormals[1]).normalized;

				}
				else {
					m_borderNormals[0] = (m_borderPos[1] - m_borderPos[0]).normalized;
					m_borderNormals[1] = (m_borderPos[0] - m_borderPos[1]).normalized;

					Vector3 trackNormal = (nextInfo.Position - curInfo.Position).normalized;
					m_borderTrackNormals[0] = Vector3.Cross(trackNormal, m_borderNormals[0]).normalized;
					m_borderTrackNormals[1] = Vector3.Cross(trackNormal, m_borderNormals[0]).normalized;
				}
			}

			// Every record built in this file has a YOffset of 0, so the exported point is the
			// sample position in world space.
			trackData.AddData(SectionIndex, curInfo.Time, curInfo.Width, curInfo.Direction, transform.TransformPoint(curInfo.Position) + curInfo.YOffset * curInfo.Normal,
							m_borderPos, m_borderNormals, m_borderTrackNormals, 
							curInfo.Normal, 
							curInfo.CurvatureAngle, curInfo.CurvatureRadius, curInfo.CurvatureOffset, curInfo.CurvatureCenter, 
							curInfo.Silent);

			debugRays.Add(new Ray(m_borderPos[0], m_borderNormals[0]));
			debugRays.Add(new Ray(m_borderPos[1], m_borderNormals[1]));
			debugRays.Add(new Ray(m_borderPos[0], m_borderTrackNormals[0]));
			debugRays.Add(new Ray(m_borderPos[1], m_borderTrackNormals[1]));
		}
	}

	/// <summary>
	/// Worker thread body. For each triple, it checks the first and last points against the middle
	/// one, records any failures, and clears the result flag. Exceptions are logged, and the
	/// finally block clears the running flag so the waiting coroutine can stop.
	/// </summary>
	public void ValidateBorderVertices_Job()
	{
		m_isValidationThreadRunning = true;
		m_validationThreadResult = true;
		try {
			for(int i=0; i<m_jobBorderPoints.Length; i+=3) {
				if(!IsPointValid(m_jobBorderPoints[i], m_jobBorderPoints[i], m_jobBorderPoints[i+1])) {
					m_jobInvalidVertices.Add(m_jobBorderPoints[i]);
					m_validationThreadResult = false;
				}
				if(!IsPointValid(m_jobBorderPoints[i+2], m_jobBorderPoints[i+2], m_jobBorderPoints[i+1])) {
					m_jobInvalidVertices.Add(m_jobBorderPoints[i+2]);
					m_validationThreadResult = false;
				}
			}
		}
		catch(Exception e) {
			Debug.LogError(e.Message);
		}
        finally {
			m_isValidationThreadRunning = false;
        }
	}

    /// <summary>
    /// Coroutine that waits for any earlier worker and rebuilds the border triples only if the
    /// geometry is dirty. It then runs the check on a thread and appends the invalid points to the
    /// caller's list. While an editor refresh is pending, it appends the points kept from the
    /// previous run.
    /// </summary>
    public System.Collections.IEnumerator ValidateBorderVertices(List<Vector3> invalidVertices)
    {
		IsValidating = true;

		if(!IsPendingEditorRefresh) {

			// The flag is tested first, so the thread field is not read before a thread was ever
			// started.
			while (m_isValidationThreadRunning && m_validationThread.IsAlive) {
				yield return null;
			}

			m_jobInvalidVertices.Clear();

			if(m_isGeomDirty) {
				Vector3[] vertices = m_geomLODs[0].Vertices;
				// The first and last rows are skipped. 60 vertices at 6 per row give 10 rows,
				// which leaves 8 inner rows and 24 points; fewer than 3 rows give 0.
				int numPoints = Mathf.Max(0, (vertices.Length / NumVertexPerSubdivision - 2) * 3);
				
				if(numPoints > 0) {
					if(m_jobBorderPoints == null || m_jobBorderPoints.Length != numPoints) {
						m_jobBorderPointsPool.FreeArray(m_jobBorderPoints);
						m_jobBorderPoints = m_jobBorderPointsPool.GetOrCreateArray(numPoints);
					}

					for(int iVert = 0, borderPointIt = 0; iVert < vertices.Length; iVert += NumVertexPerSubdivision) {
						if(iVert < vertices.Length - NumVertexPerSubdivision && iVert >= NumVertexPerSubdivision) {
							m_jobBorderPoints[borderPointIt++] = vertices[iVert];
							// With 2 subdivisions, the top vertices are offsets 0, 1 and 2, and
							// offset 3 >> 1 = 1 is the middle one.
							m_jobBorderPoints[borderPointIt++] = vertices[iVert + (NumTopVertexPerSubdivision >> 1)];
							m_jobBorderPoints[borderPointIt++] = vertices[iVert + m_numTransversalSubdivisions];
						}
					}
				}

				m_isGeomDirty = false;
			}

			if(m_jobBorderPoints != null && m_jobBorderPoints.Length > 0)
			{
				// Prepared on the main thread before the worker starts, because the worker only
				// calls the spline's thread-safe queries.
				TrackSpline.PrepareThreadSafeData();
				// Set before Start, so the wait loop below cannot see false before the worker sets
				// it itself.
				m_isValidationThreadRunning = true;
				m_validationThread = new Thread(ValidateBorderVertices_Job);
				m_validationThread.Start();

				while (m_isValidationThreadRunning && m_validationThread.IsAlive) {
					yield return null;
				}
			}
			else {
				m_jobInvalidVertices.Clear();
			}
		}

		invalidVertices.AddRange(m_jobInvalidVertices);
		LastValidationResult = m_validationThreadResult;
        IsValidating = false;
	}

	/// <summary>
	/// Finds the closest spline data over the whole spline. On a non-looping spline, a point is
	/// accepted outright when either index is negative or within 2 of the last control point.
	/// </summary>
	private bool IsPointValid(Vector3 globalPoint, Vector3 localPoint, Vector3 middlePoint)
	{
		int firstPointIndex = FirstPointIndex;
		Vector3 pos = Vector3.zero;
		float closestWidth = 0f;
		bool multipleSections = false;
		float globalRatio = TrackSpline.FindClosestSplineData_Global_ThreadSafe(globalPoint, ref firstPointIndex, ref pos, ref closestWidth, ref multipleSections, 40f);
		
		if(!TrackSpline.Loop) {
			if(firstPointIndex >= TrackSpline.ControlPointCount - 2 || firstPointIndex < 0 || FirstPointIndex >= TrackSpline.ControlPointCount - 2 || FirstPointIndex < 0) {
				return true;
			}
		}

        // A point is valid only if no other, non-adjacent section is about as close and it lies
        // less than 5 units from the curve distance check.
        return !multipleSections && TrackSpline.ComputeCurveDistance_ThreadSafe(pos, firstPointIndex / (TrackSpline.ControlPointsPerCurveCount - 1), globalRatio, middlePoint, SectionIndex, closestWidth) < 5f;
	}

	/// <summary>
	/// Appends the first and last top vertex of every inner row of LOD 0.
	/// </summary>
	public void GetAllBorderPoints(ref List<Vector3> borderPoints)
	{
		Vector3[] vertices = m_geomLODs[0].Vertices;
		for(int iVert = 0; iVert < vertices.Length; iVert += NumVertexPerSubdivision) {
			if(iVert < vertices.Length - NumVertexPerSubdivision && iVert >= NumVertexPerSubdivision) {
				borderPoints.Add(vertices[iVert]);
				borderPoints.Add(vertices[iVert + m_numTransversalSubdivisions]);
			}
		}
	}

	public void GenerateBorderVertices(out Vector3[] vertices, float borderWidth, float borderHeight, float borderAngle, float edgeOffset, ETrackSide trackSide)
	{
		m_geomLODs[0].GenerateBorderVertices(out vertices, m_verticesGenerationInfo, borderWidth, borderHeight, borderAngle, edgeOffset, trackSide);
	}

	/// <summary>
	/// Worker thread body. For each row, it writes the top vertices at m_jobIncrement spacing plus
	/// the vertex right after them, then jumps to the next row. With 6 vertices per row and an
	/// increment of 1, it writes offsets 0, 1, 2 and 3. With an increment of 2, it visits 0 and 2,
	/// and then 4 is pulled back to 3.
	/// </summary>
	private void WriteToHeightmap_Job()
	{
		m_isHeightmapThreadRunning = true;

		try {
			for(int vertIdx = 0; vertIdx < m_jobVertices.Length;) {
				int subdivIdx = vertIdx / NumVertexPerSubdivision;
				if(vertIdx - subdivIdx * NumVertexPerSubdivision > NumTopVertexPerSubdivision) {
					vertIdx = subdivIdx * NumVertexPerSubdivision + NumTopVertexPerSubdivision;
				}
				m_jobHeightmap.AddPosition(m_jobVertices[vertIdx]);
				if(vertIdx == (subdivIdx * NumVertexPerSubdivision + NumTopVertexPerSubdivision)) {
					vertIdx = (subdivIdx + 1) * NumVertexPerSubdivision;
				}
				else vertIdx += m_jobIncrement;
			}
		}
		catch(Exception e) {
			Debug.LogError(e.Message);
		}
        finally {
        	m_isHeightmapThreadRunning = false;
        }
	}

	/// <summary>
	/// Coroutine that waits until there are vertices and any previous worker has finished. It
	/// converts the vertices to world space on the main thread, where the transform can be read,
	/// then runs the heightmap writer on a thread. WritingHeightmap stays true for the whole span.
	/// </summary>
	public System.Collections.IEnumerator WriteToHeightmap(Heightmap heightmap, bool deepYield, bool useMesh)
	{
		WritingHeightmap = true;
		Vector3[] sourceVertices = useMesh ? m_geomLODs[0].MeshVertices : m_geomLODs[0].Vertices;

		// Waiting until the source vertices exist; the array is read again each frame, as the
		// geometry replaces it when it generates.
		while(sourceVertices.Length == 0) {
			yield return null;
			sourceVertices = useMesh ? m_geomLODs[0].MeshVertices : m_geomLODs[0].Vertices;
		}
		
		// The flag is tested first, so the thread field is not read before a first run.
		while (m_isHeightmapThreadRunning && m_heightmapThread.IsAlive) {
			yield return null;
		}

		if (m_jobVertices == null || m_jobVertices.Length != sourceVertices.Length) {
			m_jobVerticesPool.FreeArray(m_jobVertices);
			m_jobVertices = m_jobVerticesPool.GetOrCreateArray(sourceVertices.Length);
		}

		for(int i = 0; i < m_jobVertices.Length; i++) {
			m_jobVertices[i] = transform.TransformPoint(sourceVertices[i]);
		}
		
		m_jobHeightmap = heightmap;
		// Every run here writes all the top vertices.
		m_jobIncrement = 1;

		m_isHeightmapThreadRunning = true;
		m_heightmapThread = new Thread(WriteToHeightmap_Job);
		m_heightmapThread.Start();
	
		while (m_isHeightmapThreadRunning && m_heightmapThread.IsAlive) {
			yield return null;
		}
		WritingHeightmap = false;
	}

    /// <summary>
    /// Join blocks the calling thread until the worker ends, and then the matching busy flag is
    /// cleared.
    /// </summary>
    public void TerminatePendingThreads(bool heightmap, bool validation)
    {
        if (heightmap && m_isHeightmapThreadRunning && m_heightmapThread.IsAlive) {
            m_heightmapThread.Join();
            WritingHeightmap = false;
        }

        if (validation && m_isValidationThreadRunning && m_validationThread.IsAlive) {
            m_validationThread.Join();
            IsValidating = false;
        }
    }

    /// <summary>
    /// Builds the LOD 0 bounding mesh that Intersects tests against; EndDecorate discards it.
    /// </summary>
    public void BeginDecorate()
    {
        m_geomLODs[0].GenerateBoundingMesh(m_verticesGenerationInfo, 8);
    }

	public void EndDecorate()
	{
        m_geomLODs[0].ClearBoundingMesh();
    }

	public bool Intersects(Renderer geom)
	{
        return m_geomLODs[0].IntersectsBoundingMesh(geom);
    }
}
