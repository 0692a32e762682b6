/*
 * Provides an editor handle for one control point of a track spline. It reads its position,
 * direction and segment normal from TrackSpline by PointIndex, and edits the spline through
 * TrackEditorSpline in its DoMove, DoRotate, DoCurve and DoChangeWidth hooks. A drag begins with
 * StartMove, which snapshots the neighbouring handles once until InvalidateOriginalTangents clears
 * them. DoMove then reshapes those handles with ApplyTangentConstraints, clamps the point into the
 * editor's global box, writes it back and re-places any helper neighbours. Vectrosity lines show a
 * height drop line with a cross, optional direction and transversal guides, and six limit guides.
 * MoveForSampling places the point from code with its own handle rules, then reuses the move path
 * with constraints skipped.
 */
using System.Collections.Generic;
using UnityEngine;
using Vectrosity;

public class TrackEditorSplinePoint : TrackEditorSelectable
{
	/// <summary>
	/// Textures for the guide lines: the height texture is shared by the drop line and both cross
	/// lines, and the two limit textures go to the SLimitHelper lines.
	/// </summary>
	[SerializeField] private Texture m_transversalLineTexture;
	[SerializeField] private Texture m_directionLineTexture;
	[SerializeField] private Texture m_heightLineTexture;
	[SerializeField] private Texture m_limitLineTexture;
	[SerializeField] private Texture m_limitTargetLineTexture;
	/// <summary>
	/// The transversal line is centred on the point, so each side gets half of this length.
	/// </summary>
	[SerializeField, Range(0, 1000)] private float m_transversalLineLength = 100f;
	[SerializeField, Range(0, 10)] private float m_transversalLineWidth = 1f;
	/// <summary>
	/// Besides the line length, RefreshDirectionDisplay uses this value to set texture tiling, at
	/// one repeat per 4 units.
	/// </summary>
	[SerializeField, Range(0, 1000)] private float m_directionLineLength = 100f;
	/// <summary>
	/// This width is also reused for the height lines and every limit line.
	/// </summary>
	[SerializeField, Range(0, 10)] private float m_directionLineWidth = 1f;
	/// <summary>
	/// Instantiated lazily on the first ShowRadiusHelper = true and parented to this point, so it
	/// moves and is destroyed with it.
	/// </summary>
	[SerializeField] private GameObject m_radiusHelperPrefab;
	/// <summary>
	/// These back the Show* properties; their setters create or destroy lines only when the value
	/// actually changes.
	/// </summary>
	private bool m_showTransversal;
	private bool m_showDirection;
	private bool m_showReverseDirection;
	/// <summary>
	/// Set once StoreInitialTangents has captured the PreMove* snapshot; while it is true, later
	/// StartMove calls keep the old snapshot.
	/// </summary>
	private bool m_savedOriginalTangents;
	/// <summary>
	/// Raised only around the Move call in MoveForSampling, so that DoMove uses MovePos as is and
	/// does not overwrite the handles just computed there.
	/// </summary>
	private bool m_skipTangentConstraints;
	private VectorLine m_directionLine;
	private VectorLine m_transversalLine;
	private VectorLine m_heightLine;
	/// <summary>
	/// Two short horizontal lines forming a cross at the foot of the height line; Update rebuilds
	/// them every frame.
	/// </summary>
	private VectorLine m_heightTargetLine0;
	private VectorLine m_heightTargetLine1;
	/// <summary>
	/// Half-length of each cross arm, so each arm spans 4 units.
	/// </summary>
	private const float m_heightLineTargetRadius = 2f;
	private bool m_showLimits;
	/// <summary>
	/// Holds one entry per face of the global edit box: 0 min height, 1 max height, 2 and 3 the +x
	/// and -x sides, 4 and 5 the +z and -z sides. It is null while limits are hidden.
	/// </summary>
	private SLimitHelper[] m_limitHelpers;
	private GameObject m_radiusHelper;

	/// <summary>
	/// Index into the spline's flat control point array, shared by Position, Direction, Normal and
	/// every edit call below.
	/// </summary>
	public int PointIndex { get; set; }
	/// <summary>
	/// Read live from the spline on every access, so it always reflects the latest edits without
	/// caching.
	/// </summary>
	public Vector3 Position { get { return TrackSpline.GetControlPoint(PointIndex); } }
	public Vector3 Direction
	{
		get
		{
			// For any point after the first, the vector runs from the preceding control point to
			// this one. Index 0 has no predecessor, so it uses the vector to the next point
			// instead, which points the same way along the curve. Example: prev (0,0,0), current
			// (0,0,10), identity spline transform gives (0,0,1).
			if (PointIndex > 0) {
				return TrackSpline.transform.TransformDirection(TrackSpline.GetControlPoint(PointIndex) - TrackSpline.GetControlPoint(PointIndex - 1)).normalized;
			} else {
				return TrackSpline.transform.TransformDirection(TrackSpline.GetControlPoint(PointIndex + 1) - TrackSpline.GetControlPoint(PointIndex)).normalized;
			}
		}
	}
	public Vector3 Normal
	{
		// Normals are stored per main point, and integer division maps an index to it. For
		// example, with 4 points per curve, indices 0, 3 and 6 map to normals 0, 1 and 2, while
		// handle indices 1 and 2 also map to normal 0.
		get { return TrackSpline.GetNormal(PointIndex / (TrackSpline.ControlPointsPerCurveCount - 1)); }
		set { TrackSpline.SetNormal(PointIndex / (TrackSpline.ControlPointsPerCurveCount - 1), value); }
	}

	// tangents & matching points before applying changes
	private Vector3 PreMoveLeftTangent { get; set; }
	/// <summary>
	/// Left and Right are this point's own handle vectors (handle minus point), and Prev and Next
	/// are the facing handle vectors of the neighbouring main points. All of them are captured by
	/// StoreInitialTangents and read by ApplyTangentConstraints.
	/// </summary>
	private Vector3 PreMoveRightTangent { get; set; }
	private Vector3 PreMovePrevTangent { get; set; }
	private Vector3 PreMoveNextTangent { get; set; }
	/// <summary>
	/// Positions at snapshot time; ApplyTangentConstraints measures the total drag as MovePos minus
	/// PreMoveCurPoint.
	/// </summary>
	private Vector3 PreMoveCurPoint { get; set; }
	private Vector3 PreMovePrevPoint { get; set; }
	private Vector3 PreMoveNextPoint { get; set; }
	// move position on actual move
	private Vector3 MovePos { get; set; }

	public bool ShowTransversal
	{
		get { return m_showTransversal; }
		set
		{
			if (m_showTransversal != value) {
				m_showTransversal = value;

				if (m_showTransversal) {
					// The transversal axis is the cross product of the segment normal and the
					// vector toward the neighbour, so it is perpendicular to both. It is laid half
					// its length on each side of the point; with the default 100, that is 50 each
					// way.
					m_transversalLine = new VectorLine("PointTransversalLine", new List<Vector3>()
					{
						transform.position - TrackSpline.transform.TransformDirection(Vector3.Cross(TrackSpline.GetNormal(PointIndex / (TrackSpline.ControlPointsPerCurveCount - 1)), TrackSpline.GetControlPoint(PointIndex > 0 ? PointIndex - 1 : PointIndex + 1) - TrackSpline.GetControlPoint(PointIndex))).normalized * m_transversalLineLength * 0.5f,
						transform.position + TrackSpline.transform.TransformDirection(Vector3.Cross(TrackSpline.GetNormal(PointIndex / (TrackSpline.ControlPointsPerCurveCount - 1)), TrackSpline.GetControlPoint(PointIndex > 0 ? PointIndex - 1 : PointIndex + 1) - TrackSpline.GetControlPoint(PointIndex))).normalized * m_transversalLineLength * 0.5f
					}, m_transversalLineWidth);
					m_transversalLine.texture = m_transversalLineTexture;
					m_transversalLine.textureScale = 4f;
					// Draw3DAuto makes Vectrosity redraw the line every frame, so later edits to
					// points3 in RefreshTransversalDisplay show up without explicit draw calls.
					m_transversalLine.Draw3DAuto();
				} else {
					VectorLine.Destroy(ref m_transversalLine);
					m_transversalLine = null;
				}
			}
		}
	}
	public bool ShowDirection
	{
		get { return m_showDirection; }
		set
		{
			if (m_showDirection != value) {
				m_showDirection = value;

				if (m_showDirection) {
					// The endpoints are fixed at creation from the current Direction; this setter
					// does not update them afterwards.
					m_directionLine = new VectorLine("PointDirectionLine", new List<Vector3>() { transform.position, transform.position + Direction * m_directionLineLength }, m_directionLineWidth);
					m_directionLine.texture = m_directionLineTexture;
					m_directionLine.textureScale = 4f;
					m_directionLine.Draw3DAuto();
				} else {
					VectorLine.Destroy(ref m_directionLine);
					m_directionLine = null;
				}
			}
		}
	}
	public bool ShowReverseDirection
	{
		get { return m_showReverseDirection; }
		set
		{
			if (m_showReverseDirection != value) {
				m_showReverseDirection = value;

				if (m_showReverseDirection) {
					// Uses the same m_directionLine field and name as ShowDirection, but points
					// opposite to Direction.
					m_directionLine = new VectorLine("PointDirectionLine", new List<Vector3>() { transform.position, transform.position - Direction * m_directionLineLength }, m_directionLineWidth);
					m_directionLine.texture = m_directionLineTexture;
					m_directionLine.textureScale = 4f;
					m_directionLine.Draw3DAuto();
				} else {
					VectorLine.Destroy(ref m_directionLine);
					m_directionLine = null;
				}
			}
		}
	}

	/// <summary>
	/// Write-only. Enabling it re-snaps the helper onto the point each time; disabling it only
	/// deactivates the object, so it is kept for reuse.
	/// </summary>
	public bool ShowRadiusHelper
	{
		set
		{
			if (value) {
				if (m_radiusHelper == null) {
					m_radiusHelper = Instantiate(m_radiusHelperPrefab);
					m_radiusHelper.transform.parent = transform;
				}
				m_radiusHelper.transform.position = transform.position;
				m_radiusHelper.gameObject.SetActive(true);
			} else if (m_radiusHelper != null) {
				m_radiusHelper.gameObject.SetActive(false);
			}
		}
	}

	public bool ShowLimitLines
	{
		get { return m_showLimits; }
		set
		{
			// Helper points never show limit lines, and while IsHelper is set the request is
			// ignored and m_showLimits keeps its old value.
			if (m_showLimits != value && !IsHelper) {
				m_showLimits = value;

				if (m_showLimits) {
					// Six helpers, each with a main line (texture scale 2) and two cross lines
					// (scale 1). They start at zero length and get real endpoints right away from
					// RefreshLimitsDisplay.
					m_limitHelpers = new SLimitHelper[6];
					for (int i = 0; i < 6; ++i) {
						m_limitHelpers[i] = new SLimitHelper();
						// SLimitHelper is a struct, so passing the array element's field by ref
						// writes the new line into the array itself rather than into a copy.
						m_limitHelpers[i].CreateLine(ref m_limitHelpers[i].m_limitLine, m_limitLineTexture, m_directionLineWidth, 2f);
						m_limitHelpers[i].CreateLine(ref m_limitHelpers[i].m_limitTargetLine0, m_limitTargetLineTexture, m_directionLineWidth, 1f);
						m_limitHelpers[i].CreateLine(ref m_limitHelpers[i].m_limitTargetLine1, m_limitTargetLineTexture, m_directionLineWidth, 1f);
					}
					RefreshLimitsDisplay();
				} else {
					for (int i = 0; i < 6; ++i) {
						m_limitHelpers[i].DestroyLines();
					}
					m_limitHelpers = null;
				}
			}
		}
	}

	protected override void Start()
	{
		base.Start();

		// Without a MeshRenderer, none of the height lines are created.
		if (GetComponent<MeshRenderer>() == null) {
			Debug.LogError("SplinePoint prefab is missing a mesh renderer!");
			return;
		}

		// helper lines
		Vector3 heightLineTargetPos = new Vector3(0f, 204f, 0f);
		// Projecting the offset onto the horizontal plane removes its y component, so the foot is
		// (x, 204, z) directly above or below the point. Example: point (10, 250, -5) gives foot
		// (10, 204, -5).
		m_heightLine = new VectorLine("PointHeightLine", new List<Vector3>() { transform.position, heightLineTargetPos + Vector3.ProjectOnPlane(transform.position - heightLineTargetPos, Vector3.up) }, m_directionLineWidth);
		m_heightLine.texture = m_heightLineTexture;
		m_heightLine.textureScale = 4f;
		m_heightLine.Draw3DAuto();

		// Both cross lines start with the drop-line endpoints; Update replaces them with the real
		// cross on the first frame.
		m_heightTargetLine0 = new VectorLine("PointHeightTargetLine0", new List<Vector3>() { transform.position, heightLineTargetPos + Vector3.ProjectOnPlane(transform.position - heightLineTargetPos, Vector3.up) }, m_directionLineWidth);
		m_heightTargetLine0.texture = m_heightLineTexture;
		m_heightTargetLine0.textureScale = 4f;
		m_heightTargetLine0.Draw3DAuto();

		m_heightTargetLine1 = new VectorLine("PointHeightTargetLine1", new List<Vector3>() { transform.position, heightLineTargetPos + Vector3.ProjectOnPlane(transform.position - heightLineTargetPos, Vector3.up) }, m_directionLineWidth);
		m_heightTargetLine1.texture = m_heightLineTexture;
		m_heightTargetLine1.textureScale = 4f;
		m_heightTargetLine1.Draw3DAuto();
	}

	protected override void Update()
	{
		base.Update();

		// helper lines
		Vector3 heightLineTargetPos = new Vector3(0f, 204f, 0f);
		// Recomputed every frame so the drop line and cross follow the point; auto-drawn
		// Vectrosity lines pick up the new points3 values.
		Vector3 helperLineProjPos = heightLineTargetPos + Vector3.ProjectOnPlane(transform.position - heightLineTargetPos, Vector3.up);
		m_heightLine.points3[0] = transform.position;
		m_heightLine.points3[1] = helperLineProjPos;

		// Vector3.left is (-1,0,0), so the arms lie along x and z. Example: foot (10,204,-5) gives
		// line0 from (12,204,-5) to (8,204,-5).
		m_heightTargetLine0.points3[0] = helperLineProjPos - Vector3.left * m_heightLineTargetRadius;
		m_heightTargetLine0.points3[1] = helperLineProjPos + Vector3.left * m_heightLineTargetRadius;
		m_heightTargetLine1.points3[0] = helperLineProjPos - Vector3.forward * m_heightLineTargetRadius;
		m_heightTargetLine1.points3[1] = helperLineProjPos + Vector3.forward * m_heightLineTargetRadius;

		// A zero move tests the current position, so the info icon shows whenever the point sits
		// outside the global edit zone.
		ShowInfoIcon(!IsWithinGlobalEditZone(Vector3.zero));

		RefreshIconsPos();
	}

	void OnEnable()
	{
		// Lines are created lazily, hence the null checks. The three height lines are created
		// together in Start, so checking one covers all three.
		if (m_directionLine != null) {
			m_directionLine.active = true;
		}
		if (m_transversalLine != null) {
			m_transversalLine.active = true;
		}
		if (m_heightLine != null) {
			m_heightLine.active = true;
			m_heightTargetLine0.active = true;
			m_heightTargetLine1.active = true;
		}
		if (m_limitHelpers != null) {
			for (int i = 0; i < 6; ++i) {
				m_limitHelpers[i].SetActive(true);
			}
		}
	}

	void OnDisable()
	{
		if (m_directionLine != null) {
			m_directionLine.active = false;
		}
		if (m_transversalLine != null) {
			m_transversalLine.active = false;
		}
		if (m_heightLine != null) {
			m_heightLine.active = false;
			m_heightTargetLine0.active = false;
			m_heightTargetLine1.active = false;
		}
		if (m_limitHelpers != null) {
			for (int i = 0; i < 6; ++i) {
				m_limitHelpers[i].SetActive(false);
			}
		}
	}

	/// <summary>
	/// Frees every Vectrosity line this point owns, since those lines are separate objects that
	/// would otherwise outlive the point.
	/// </summary>
	void OnDestroy()
	{
		if (m_directionLine != null) {
			VectorLine.Destroy(ref m_directionLine);
			m_directionLine = null;
		}

		if (m_transversalLine != null) {
			VectorLine.Destroy(ref m_transversalLine);
			m_transversalLine = null;
		}

		if (m_heightLine != null) {
			VectorLine.Destroy(ref m_heightLine);
			m_heightLine = null;

			VectorLine.Destroy(ref m_heightTargetLine0);
			m_heightTargetLine0 = null;

			VectorLine.Destroy(ref m_heightTargetLine1);
			m_heightTargetLine1 = null;
		}
		if (m_limitHelpers != null) {
			for (int i = 0; i < 6; ++i) {
				m_limitHelpers[i].DestroyLines();
			}
			m_limitHelpers = null;
		}
	}

	/// <summary>
	/// Spline points have no extra controls to toggle.
	/// </summary>
	protected override void EnableControls(bool enable) { }

	/// <summary>
	/// Selection drives the limit lines; StopMove restores this same state after a drag.
	/// </summary>
	protected override void OnSetSelected(bool selected)
	{
		ShowLimitLines = selected;
	}

	/// <summary>
	/// Keeps the limit guides attached after an external position change.
	/// </summary>
	protected override void OnSetPosition(Vector3 pos)
	{
		RefreshLimitsDisplay();
	}

	public override bool IsCursorOver(Vector3 cursorPos, ref float sqrDist)
	{
		// sqrDist is written even for helpers, so callers always get the distance. The hit radius
		// is 4 units, compared squared against 16.
		sqrDist = (cursorPos - transform.position).sqrMagnitude;
		return !IsHelper && sqrDist < 4 * 4;
	}

	public override void RemoveFromSpline()
	{
		// delete the control point
		int segment = PointIndex / (TrackEditorSpline.ControlPointsPerCurveCount - 1);
		int segmentPoint = PointIndex;
		bool first = PointIndex == 0;
		// A point counts as last when it is the final array entry, or, in a looping spline, when
		// it sits at ControlPointCount - 2*(n-1) with n control points per curve.
		bool last = PointIndex == TrackSpline.ControlPointCount - 1 || (TrackSpline.Loop && PointIndex == TrackSpline.ControlPointCount - 2 * (TrackSpline.ControlPointsPerCurveCount - 1));

		Vector3 leftMainPoint = Vector3.zero;
		Vector3 leftMainPointNext = Vector3.zero;
		Vector3 leftTangentNext = Vector3.zero;
		Vector3 rightMainPoint = Vector3.zero;
		Vector3 rightMainPointPrev = Vector3.zero;
		Vector3 rightTangentPrev = Vector3.zero;
		// Only an open spline has real ends, so a looping spline never takes the isTrackEnd path.
		bool isTrackEnd = !TrackEditorSpline.Loop && (first || last);

		if (!isTrackEnd) { // inner point
			// store neighbour points
			int leftMainPointIndex = ((LeftNeighbour.IsHelper ? LeftNeighbour.LeftNeighbour : LeftNeighbour) as TrackEditorSplinePoint).PointIndex;
			int rightMainPointIndex = ((RightNeighbour.IsHelper ? RightNeighbour.RightNeighbour : RightNeighbour) as TrackEditorSplinePoint).PointIndex;
			leftMainPoint = TrackSpline.GetControlPoint(leftMainPointIndex);
			leftMainPointNext = TrackSpline.GetControlPoint(leftMainPointIndex + 1);
			leftTangentNext = leftMainPointNext - leftMainPoint;
			rightMainPoint = TrackSpline.GetControlPoint(rightMainPointIndex);
			rightMainPointPrev = TrackSpline.GetControlPoint(rightMainPointIndex - 1);
			rightTangentPrev = rightMainPointPrev - rightMainPoint;
		}

		// Removing the left helper shifts everything after it back by one curve, so segment drops
		// by one and segmentPoint by n-1. Example with n=4: PointIndex 9 becomes
		// ComputePointIndex(6). The right helper lies after this point, so removing it does not
		// move segmentPoint.
		if (LeftNeighbour != null && LeftNeighbour.IsHelper) {
			TrackEditorSpline.RemovePoint((LeftNeighbour as TrackEditorSplinePoint).PointIndex);
			segment--;
			segmentPoint = TrackSpline.ComputePointIndex(segmentPoint - TrackEditorSpline.ControlPointsPerCurveCount + 1);
		}
		if (RightNeighbour != null && RightNeighbour.IsHelper) {
			TrackEditorSpline.RemovePoint((RightNeighbour as TrackEditorSplinePoint).PointIndex);
		}
		if (TrackEditorSpline.ControlPoints.Count > 0 && TrackEditorSpline.Sections.Count > 0) {
			if (isTrackEnd || (TrackEditorSpline.Loop == true && TrackEditorSpline.Sections.Count == 2)) {			// these 2 are special cases perfectly fine to delete points normally
				TrackEditorSpline.RemovePoint(segmentPoint);
			} else {
				// keep empty spot at this point, but update the curvature helpers
				IsHelper = true;
				PointIndex = segmentPoint;

				// leftPoint is the midpoint between the two main points, and tgtDir is half the
				// span. Each handle gets length 0.5*|tgtDir|/max(cos angle, 0.5), so the stretch
				// is capped at 2x once the angle reaches 60°. Example: a 100-unit span with an
				// aligned handle gives |tgtDir| = 50 and a length of 25.
				Vector3 leftPoint = (rightMainPoint + leftMainPoint) * 0.5f;
				Vector3 tgtDir = (leftPoint - leftMainPoint);
				Vector3 tgtNext = leftTangentNext.normalized * 0.5f * tgtDir.magnitude / Mathf.Max(Mathf.Cos(Vector3.Angle(leftTangentNext, tgtDir) * Mathf.Deg2Rad), 0.5f);
				Vector3 tgtPrev = rightTangentPrev.normalized * 0.5f * tgtDir.magnitude / Mathf.Max(Mathf.Cos(Vector3.Angle(rightTangentPrev, -tgtDir) * Mathf.Deg2Rad), 0.5f);
				TrackEditorSpline.UpdateTangentPoint((LeftNeighbour as TrackEditorSplinePoint).PointIndex + 1, leftMainPoint + tgtNext);
				TrackEditorSpline.UpdateTangentPoint((RightNeighbour as TrackEditorSplinePoint).PointIndex - 1, rightMainPoint + tgtPrev);
				// The new helper's point is recomputed, then the transform snaps to the resulting
				// control point.
				TrackEditorSpline.UpdateHelperPoint(PointIndex, false);
				transform.position = TrackSpline.GetControlPoint(PointIndex);

				// Reaching here with first set implies a looping spline, since an open spline's
				// first point takes the isTrackEnd branch.
				if(first) {
					TrackEditorSpline.ShiftControlPointsLeft();
					TrackEditorSpline.SetupFirstPoint();
				} else if(last && !TrackEditorSpline.Loop) {
					TrackEditorSpline.SetupLastPoint();
				}
			}
		}
		// Uses the segment adjusted for any left-helper removal, so the refresh targets the
		// section that still exists.
		TrackEditorSpline.RefreshRenderPointsAroundSection(segment, false, true, false, true, true);
	}

	public override void InvalidateOriginalTangents()
	{
		// Forces the next StartMove to take a fresh handle snapshot.
		m_savedOriginalTangents = false;
	}

	public override void StartMove()
	{
		// setup neighbours
		StoreInitialTangents();
		// MovePos restarts from the real control point, so deltas in DoMove build on the current
		// position.
		MovePos = TrackSpline.GetControlPoint(PointIndex);

		// show associated limits lines
		ShowLimitLines = true;
	}

	public override void StopMove()
	{
		// invalidate tangents for both neigbours with a helper
		InvalidateOriginalTangents();
		// ApplyTangentConstraints rewrote the facing handles of the main points beyond any helper,
		// so their snapshots are stale too.
		if (LeftNeighbour != null && LeftNeighbour.IsHelper) {
			(LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint).InvalidateOriginalTangents();
		}
		if (RightNeighbour != null && RightNeighbour.IsHelper) {
			(RightNeighbour.RightNeighbour as TrackEditorSplinePoint).InvalidateOriginalTangents();
		}

		// hide associated limits lines
		ShowLimitLines = Selected;
	}

	protected override Vector3 DoMove(Vector3 moveDir)
	{
		// This is the index distance between neighbouring main points (n-1), used to reach helper
		// neighbours.
		int prevPointIndex = TrackEditorSpline.ControlPointsPerCurveCount - 1;

		// compute new point position, applying tangent constraints to preserve symmetry
		MovePos += moveDir;
		// MovePos adds up the raw deltas since StartMove, and the handle constraints read that
		// total against the snapshot.
		Vector3 appliedTangentMove = m_skipTangentConstraints ? MovePos : ApplyTangentConstraints();

		// apply global limits here
		ApplyGlobalLimitsConstraints(ref appliedTangentMove);
		// MovePos takes the clamped value, so overshoot past a wall is not remembered. Example:
		// with an x limit of 100 and the point at 98, a move of +5 lands at 100, and a following
		// -3 lands at 97.
		MovePos = appliedTangentMove;

		// update current position
		TrackEditorSpline.UpdateControlPoint(PointIndex, appliedTangentMove);

		// also apply changes to helper curvature points too
		if (LeftNeighbour != null && LeftNeighbour.IsHelper) {
			// A helper neighbour depends on this point's handles, so it is recomputed and its
			// transform snapped after every move.
			TrackEditorSpline.UpdateHelperPoint(PointIndex - prevPointIndex, false);
			LeftNeighbour.transform.position = TrackSpline.GetControlPoint(PointIndex - 2);
		}
		if (RightNeighbour != null && RightNeighbour.IsHelper) {
			TrackEditorSpline.UpdateHelperPoint(PointIndex + prevPointIndex, false);
			RightNeighbour.transform.position = TrackSpline.GetControlPoint(PointIndex + 2);
		}

		// update limits lines
		RefreshLimitsDisplay();

		// Returns the clamped position actually applied, not the requested one.
		return appliedTangentMove;
	}

	protected override void DoRotate(float angle, ERotationAxis axis, bool rotateHelperNeighbours)
	{
		// compute custom relative point axis kept only for this operation
		Vector3 relativePrevPoint = PointIndex > 0 ?
			TrackSpline.GetControlPoint(PointIndex - 1) - TrackSpline.GetControlPoint(PointIndex) :
			TrackSpline.GetControlPoint(PointIndex) - TrackSpline.GetControlPoint(PointIndex + 1);
		// At either end of the array, the missing neighbour is replaced by the mirrored vector
		// from the other side, so both vectors still point away from the point.
		Vector3 relativeNextPoint = PointIndex < TrackSpline.ControlPointCount - 1 ?
			TrackSpline.GetControlPoint(PointIndex + 1) - TrackSpline.GetControlPoint(PointIndex) :
			TrackSpline.GetControlPoint(PointIndex) - TrackSpline.GetControlPoint(PointIndex - 1);
		Vector3 normal = TrackSpline.GetNormal(PointIndex / (TrackSpline.ControlPointsPerCurveCount - 1));
		Vector3 rotateDir = Vector3.up;
		// Yaw turns about the segment normal, Pitch about the axis perpendicular to the incoming
		// direction and the normal, and Roll about the outgoing direction.
		switch (axis) {
			case ERotationAxis.Yaw: { rotateDir = normal; break; }
			case ERotationAxis.Pitch: { rotateDir = Vector3.Cross(relativePrevPoint.normalized, normal); break; }
			case ERotationAxis.Roll: { rotateDir = relativeNextPoint.normalized; break; }
		}

		// Roll changes only the banking normal, with a negated angle; the handle positions stay
		// where they are.
		if (axis == ERotationAxis.Roll) {
			// only rotate normal
			Quaternion rot = Quaternion.AngleAxis(-angle, rotateDir);
			TrackEditorSpline.RotateNormal(PointIndex, rot);

			// also apply changes to helper curvature points too
			if (rotateHelperNeighbours && LeftNeighbour != null && LeftNeighbour.IsHelper) {
				TrackEditorSpline.UpdateHelperPoint(PointIndex - TrackEditorSpline.ControlPointsPerCurveCount + 1, false);
			}
			if (rotateHelperNeighbours && RightNeighbour != null && RightNeighbour.IsHelper) {
				TrackEditorSpline.UpdateHelperPoint(PointIndex + TrackEditorSpline.ControlPointsPerCurveCount - 1, false);
			}
		} else {
			// compute the new relative points based on the applied rotation
			Quaternion rot = Quaternion.AngleAxis(angle, rotateDir);
			TrackEditorSpline.UpdateTangentPoint(PointIndex - 1, TrackSpline.GetControlPoint(PointIndex) + rot * relativePrevPoint);
			TrackEditorSpline.UpdateTangentPoint(PointIndex + 1, TrackSpline.GetControlPoint(PointIndex) + rot * relativeNextPoint);

			// also apply normal rotation if needed
			if (axis == ERotationAxis.Pitch) {
				TrackEditorSpline.RotateNormal(PointIndex, rot);
			}

			// also apply changes to helper curvature points too
			if (LeftNeighbour != null && LeftNeighbour.IsHelper) {
				TrackEditorSpline.UpdateHelperPoint(PointIndex - TrackEditorSpline.ControlPointsPerCurveCount + 1, false);
				LeftNeighbour.transform.position = TrackSpline.GetControlPoint(PointIndex - 2);
			}
			if (RightNeighbour != null && RightNeighbour.IsHelper) {
				TrackEditorSpline.UpdateHelperPoint(PointIndex + TrackEditorSpline.ControlPointsPerCurveCount - 1, false);
				RightNeighbour.transform.position = TrackSpline.GetControlPoint(PointIndex + 2);
			}
		}

		// update direction helper if activated
		RefreshTransversalDisplay();
		// update limits lines
		RefreshLimitsDisplay();
	}

	protected override void DoCurve(float angle)
	{
		// AddCurvature reports whether helper neighbours should follow, and each helper then gets
		// half the angle.
		bool applyToHelpers = TrackEditorSpline.AddCurvature(PointIndex, angle);
		if (applyToHelpers) {
			if (LeftNeighbour != null && LeftNeighbour.IsHelper) {
				LeftNeighbour.Curve(angle * 0.5f);
			}
			if (RightNeighbour != null && RightNeighbour.IsHelper) {
				RightNeighbour.Curve(angle * 0.5f);
			}
		}
	}

	protected override void DoChangeWidth(float increment)
	{
		// Same pattern as DoCurve: an increment of 2 gives each helper neighbour +1.
		bool applyToHelpers = TrackEditorSpline.AddWidth(PointIndex, increment);
		if (applyToHelpers) {
			if (LeftNeighbour != null && LeftNeighbour.IsHelper) {
				LeftNeighbour.ChangeWidth(increment * 0.5f);
			}
			if (RightNeighbour != null && RightNeighbour.IsHelper) {
				RightNeighbour.ChangeWidth(increment * 0.5f);
			}
		}
	}

	protected override void DoDestroy() { }

	protected override void SetVisual(Color color, float scale)
	{
		// Renderer.material creates a per-renderer material instance, so recolouring one point
		// does not affect others.
		MeshRenderer mesh = gameObject.GetComponent<MeshRenderer>();
		if (mesh != null) {
			mesh.material.color = color;
		}
		transform.localScale = new Vector3(scale, scale, scale);
	}

	protected override Vector3 ComputeIconPos()
	{
		Vector3 iconPos = transform.position;
		return iconPos;
	}

	public override void RefreshRenderPointsAround(bool refreshLine, bool refreshCollider, bool refreshTrackMesh)
	{
		// Refreshes the section whose main point owns this index, derived the same way as Normal.
		TrackEditorSpline.RefreshRenderPointsAroundSection(PointIndex / (TrackEditorSpline.ControlPointsPerCurveCount - 1), refreshLine, refreshCollider, refreshTrackMesh);
	}

	public override bool IsOnScreen(Vector3 moveDir)
	{
		// The point is tested at its position after moveDir, with inclusive pixel-rect bounds; the
		// depth value is not checked.
		Vector3 screenPos = Canvas.worldCamera.WorldToScreenPoint(transform.position + moveDir);
		if (screenPos.x < Canvas.worldCamera.pixelRect.x || screenPos.x > Canvas.worldCamera.pixelRect.x + Canvas.worldCamera.pixelRect.width ||
			screenPos.y < Canvas.worldCamera.pixelRect.y || screenPos.y > Canvas.worldCamera.pixelRect.y + Canvas.worldCamera.pixelRect.height) {
			return false;
		}
		return true;
	}

	public override bool CanBeCurved() { return true; }
	public override bool CanBeDeleted() { return true; }

	/// <summary>
	/// Each side (the span to the previous main point and the span to the next) is handled in the
	/// same way. Handles start from the snapshot, shrink or grow with the drag projected on them,
	/// and are clamped to at least 20 units and the original direction. They are then blended with
	/// a symmetric shape by span length: below 40 units fully symmetric, above 80 fully drag-based.
	/// Only handles are written; the position passes through.
	/// </summary>
	private Vector3 ApplyTangentConstraints()
	{
		Vector3 newPosition = MovePos;
		Vector3 curDir = MovePos - PreMoveCurPoint;

		// The left span exists unless this is the first point of an open spline.
		if (PointIndex > 0 || TrackEditorSpline.Loop) {
			int leftPointIndex = LeftNeighbour.IsHelper ? (LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint).PointIndex : (LeftNeighbour as TrackEditorSplinePoint).PointIndex;
			Vector3 prevPos = TrackSpline.GetControlPoint(leftPointIndex);

			// build a triangle with curve and the 2 main points
			Vector3 initLeftTangent = newPosition + PreMoveLeftTangent;
			// Both values are replaced below; these initial values are overwritten before use.
			Vector3 initRightTangent = prevPos + PreMovePrevTangent;

			// new left point
			Vector3 applyTransversalFactorsLeft = Vector3.Project(curDir, PreMoveLeftTangent) * PreMoveLeftTangent.magnitude / Mathf.Max(Vector3.Project(PreMoveCurPoint - PreMovePrevPoint, PreMoveLeftTangent).magnitude, 0.1f);
			// Caps the correction at 10 units so large drags cannot swing the handle far.
			applyTransversalFactorsLeft = applyTransversalFactorsLeft.magnitude > 10f ? applyTransversalFactorsLeft.normalized * 10f : applyTransversalFactorsLeft;
			initLeftTangent = newPosition + PreMoveLeftTangent - applyTransversalFactorsLeft * 1f;
			// A handle shorter than 20 units or reversed against its original direction resets to
			// 20 units along the original.
			if ((initLeftTangent - newPosition).sqrMagnitude < 20 * 20 || Vector3.Dot(initLeftTangent - newPosition, PreMoveLeftTangent) < 0f) {
				initLeftTangent = newPosition + PreMoveLeftTangent.normalized * 20f;
			}
			// new right point
			Vector3 applyTransversalFactorsRight = Vector3.Project(curDir, PreMovePrevTangent) * PreMovePrevTangent.magnitude / Mathf.Max(Vector3.Project(PreMoveCurPoint - PreMovePrevPoint, PreMovePrevTangent).magnitude, 0.1f);
			applyTransversalFactorsRight = applyTransversalFactorsRight.magnitude > 10f ? applyTransversalFactorsRight.normalized * 10f : applyTransversalFactorsRight;
			// The previous main point's handle faces the other way, so the correction is added
			// instead of subtracted.
			initRightTangent = prevPos + PreMovePrevTangent + applyTransversalFactorsRight * 1f;
			if ((initRightTangent - prevPos).sqrMagnitude < 20 * 20 || Vector3.Dot(initRightTangent - prevPos, PreMovePrevTangent) < 0f) {
				initRightTangent = prevPos + PreMovePrevTangent.normalized * 20f;
			}

			// constraint symmetry around virtual line (prevPos, applyPos)
			Vector3 tgtDir = (prevPos + newPosition) * 0.5f - prevPos;

			// Same symmetric length rule as in RemoveFromSpline: 0.5*|tgtDir|/max(cos, 0.5),
			// measured against half the span.
			Vector3 newAppliedLeft = newPosition + PreMoveLeftTangent.normalized * 0.5f * tgtDir.magnitude / Mathf.Max(Mathf.Cos(Vector3.Angle(PreMoveLeftTangent, -tgtDir) * Mathf.Deg2Rad), 0.5f);
			Vector3 newAppliedRight = prevPos + PreMovePrevTangent.normalized * 0.5f * tgtDir.magnitude / Mathf.Max(Mathf.Cos(Vector3.Angle(PreMovePrevTangent, tgtDir) * Mathf.Deg2Rad), 0.5f);

			// interpolate constraint force based on distance between points
			initLeftTangent = Vector3.Lerp(newAppliedLeft, initLeftTangent, (Vector3.Distance(prevPos, newPosition) - 40) / 40);
			initRightTangent = Vector3.Lerp(newAppliedRight, initRightTangent, (Vector3.Distance(prevPos, newPosition) - 40) / 40);

			// Writes the previous main point's outgoing handle and this point's incoming handle.
			TrackEditorSpline.UpdateTangentPoint(leftPointIndex + 1, initRightTangent);
			TrackEditorSpline.UpdateTangentPoint(PointIndex - 1, initLeftTangent);
		}
		// Mirrors the left side for the span to the next main point, skipped only on the last
		// point of an open spline.
		if (PointIndex < TrackSpline.ControlPointCount - 1 || TrackEditorSpline.Loop) {
			int rightPointIndex = RightNeighbour.IsHelper ? (RightNeighbour.RightNeighbour as TrackEditorSplinePoint).PointIndex : (RightNeighbour as TrackEditorSplinePoint).PointIndex;
			Vector3 nextPos = TrackSpline.GetControlPoint(rightPointIndex);

			// build a triangle with curve and the 2 main points
			Vector3 initLeftTangent = newPosition + PreMoveRightTangent;
			Vector3 initRightTangent = nextPos + PreMoveNextTangent;

			// new left point
			Vector3 applyTransversalFactorsLeft = Vector3.Project(curDir, PreMoveRightTangent) * PreMoveRightTangent.magnitude / Mathf.Max(Vector3.Project(PreMoveCurPoint - PreMoveNextPoint, PreMoveRightTangent).magnitude, 0.1f);
			applyTransversalFactorsLeft = applyTransversalFactorsLeft.magnitude > 10f ? applyTransversalFactorsLeft.normalized * 10f : applyTransversalFactorsLeft;
			initLeftTangent = newPosition + PreMoveRightTangent - applyTransversalFactorsLeft * 1f;
			if ((initLeftTangent - newPosition).sqrMagnitude < 20 * 20 || Vector3.Dot(initLeftTangent - newPosition, PreMoveRightTangent) < 0f) {
				initLeftTangent = newPosition + PreMoveRightTangent.normalized * 20f;
			}
			// new right point
			Vector3 applyTransversalFactorsRight = Vector3.Project(curDir, PreMoveNextTangent) * PreMoveNextTangent.magnitude / Mathf.Max(Vector3.Project(PreMoveCurPoint - PreMoveNextPoint, PreMoveNextTangent).magnitude, 0.1f);
			applyTransversalFactorsRight = applyTransversalFactorsRight.magnitude > 10f ? applyTransversalFactorsRight.normalized * 10f : applyTransversalFactorsRight;
			applyTransversalFactorsRight = applyTransversalFactorsRight.magnitude > 10f ? applyTransversalFactorsRight.normalized * 10f : applyTransversalFactorsRight;
			initRightTangent = nextPos + PreMoveNextTangent + applyTransversalFactorsRight * 1f;
			if ((initRightTangent - nextPos).sqrMagnitude < 20 * 20 || Vector3.Dot(initRightTangent - nextPos, PreMoveNextTangent) < 0f) {
				initRightTangent = nextPos + PreMoveNextTangent.normalized * 20f;
			}

			// constraint symmetry around virtual line (newPosition, nextPos)
			Vector3 tgtDir = (newPosition + nextPos) * 0.5f - newPosition;

			Vector3 newAppliedLeft = newPosition + PreMoveRightTangent.normalized * 0.5f * tgtDir.magnitude / Mathf.Max(Mathf.Cos(Vector3.Angle(PreMoveRightTangent, tgtDir) * Mathf.Deg2Rad), 0.5f);
			Vector3 newAppliedRight = nextPos + PreMoveNextTangent.normalized * 0.5f * tgtDir.magnitude / Mathf.Max(Mathf.Cos(Vector3.Angle(PreMoveNextTangent, -tgtDir) * Mathf.Deg2Rad), 0.5f);

			// interpolate constraint force based on distance between points
			initLeftTangent = Vector3.Lerp(newAppliedLeft, initLeftTangent, (Vector3.Distance(nextPos, newPosition) - 40) / 40);
			initRightTangent = Vector3.Lerp(newAppliedRight, initRightTangent, (Vector3.Distance(nextPos, newPosition) - 40) / 40);

			// Writes the next main point's incoming handle and this point's outgoing handle.
			TrackEditorSpline.UpdateTangentPoint(rightPointIndex - 1, initRightTangent);
			TrackEditorSpline.UpdateTangentPoint(PointIndex + 1, initLeftTangent);
		}

		return newPosition;
	}

	private void StoreInitialTangents()
	{
		// Only the first call after an invalidation snapshots, so repeated StartMove calls within
		// a drag keep the original shape.
		if (!m_savedOriginalTangents) {

			// dup current point
			Vector3 curPos = TrackSpline.GetControlPoint(PointIndex);
			PreMoveCurPoint = curPos;
			if (PointIndex > 0 || TrackEditorSpline.Loop) {
				// new left point is in direction of left
				Vector3 appliedLeft = TrackSpline.GetControlPoint(PointIndex - 1);
				Vector3 initDir = appliedLeft - curPos;
				PreMoveLeftTangent = initDir;
				// new prev point is always constraint to be at the live tangent1 of previous point
				int leftPointIndex = LeftNeighbour.IsHelper ? (LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint).PointIndex : (LeftNeighbour as TrackEditorSplinePoint).PointIndex;
				Vector3 prevPos = TrackSpline.GetControlPoint(leftPointIndex);
				// The previous main point's outgoing handle sits right after it in the array.
				Vector3 prevTangent0 = TrackSpline.GetControlPoint(leftPointIndex + 1);
				Vector3 initPrevDir = prevTangent0 - prevPos;
				PreMovePrevPoint = prevPos;
				PreMovePrevTangent = initPrevDir;
			}
			if (PointIndex < TrackSpline.ControlPointCount - 1 || TrackEditorSpline.Loop) {
				// new left point is in direction of right
				Vector3 appliedRight = TrackSpline.GetControlPoint(PointIndex + 1);
				Vector3 initDir = appliedRight - curPos;
				PreMoveRightTangent = initDir;
				// new next point is always constraint to be at the live tangent0 of next point
				int rightPointIndex = RightNeighbour.IsHelper ? (RightNeighbour.RightNeighbour as TrackEditorSplinePoint).PointIndex : (RightNeighbour as TrackEditorSplinePoint).PointIndex;
				Vector3 nextPos = TrackSpline.GetControlPoint(rightPointIndex);
				// The next main point's incoming handle sits right before it in the array.
				Vector3 nextTangent1 = TrackSpline.GetControlPoint(rightPointIndex - 1);
				Vector3 initNextDir = nextTangent1 - nextPos;
				PreMoveNextPoint = nextPos;
				PreMoveNextTangent = initNextDir;
			}

			m_savedOriginalTangents = true;
		}
	}

	public void MoveForSampling(Vector3 moveDir, bool alignTangentsOnAxes, Vector3 leftTangentDir = default(Vector3), Vector3 refPlaneNormal = default(Vector3))
	{
		Vector3 newPos = TrackSpline.GetControlPoint(PointIndex) + moveDir;
		Vector3 attachedLeftTangent = Vector3.zero;
		Vector3 attachedRightTangent = Vector3.zero;
		int leftPointIndex = LeftNeighbour.IsHelper ? (LeftNeighbour.LeftNeighbour as TrackEditorSplinePoint).PointIndex : (LeftNeighbour as TrackEditorSplinePoint).PointIndex;
		// With two curves, the segment from point 0 is rebuilt directly. Handles sit at 25% and
		// 75% of the chord, the first at the start height and the second at the new height.
		// Example: start (0,0,0), new (100,20,0) gives (25,0,0) and (75,20,0).
		if (TrackSpline.CurveCount == 2) {
			Vector3 prevPos = TrackSpline.GetControlPoint(0);
			Vector3 modNewPos = newPos;
			// In this branch the position is clamped here and written directly, without going
			// through Move.
			ApplyGlobalLimitsConstraints(ref modNewPos);
			// build a triangle with curve and the 2 main points
			attachedLeftTangent = prevPos + (modNewPos - prevPos) * 0.25f;
			attachedLeftTangent.y = prevPos.y;
			attachedRightTangent = prevPos + (modNewPos - prevPos) * 0.75f;
			attachedRightTangent.y = modNewPos.y;

			TrackEditorSpline.UpdateTangentPoint(PointIndex - 1, attachedRightTangent);
			TrackEditorSpline.UpdateTangentPoint(leftPointIndex + 1, attachedLeftTangent);
			TrackEditorSpline.UpdateControlPoint(PointIndex, modNewPos);
			transform.position = TrackSpline.GetControlPoint(PointIndex);

			// A helper between the two is placed at the chord midpoint, (50,10,0) in the example
			// above, with the same two handles.
			if (LeftNeighbour.IsHelper) {
				int middlePointIndex = (LeftNeighbour as TrackEditorSplinePoint).PointIndex;
				TrackEditorSpline.UpdateControlPoint(middlePointIndex, (prevPos + modNewPos) * 0.5f);
				TrackEditorSpline.UpdateTangentPoint(middlePointIndex - 1, attachedLeftTangent);
				TrackEditorSpline.UpdateTangentPoint(middlePointIndex + 1, attachedRightTangent);
				LeftNeighbour.transform.position = TrackSpline.GetControlPoint(middlePointIndex);
			}
		} else {
			Vector3 leftMainPoint = TrackSpline.GetControlPoint(leftPointIndex);
			Vector3 leftMainNextPoint = TrackSpline.GetControlPoint(leftPointIndex - 1);
			Vector3 leftTangent = leftMainNextPoint - leftMainPoint;
			// This is the unit direction opposite the left main point's incoming handle, i.e. the
			// way the curve continues out of that point.
			Vector3 inversedLeftTangent = -leftTangent.normalized;

			// Taken when the new position lies ahead of the left main point along that
			// continuation.
			if (Vector3.Dot((newPos - leftMainPoint), inversedLeftTangent) > 0f) {
				// deduce ideal left tangent that is 90 deg wrt new angle & height
				Vector3 middle = (leftMainPoint + newPos) * 0.5f;
				float diffAngle = Vector3.Angle(middle - leftMainPoint, inversedLeftTangent);
				// The point at this distance along the continuation lies on the chord's
				// perpendicular bisector, so it is equally far from both ends. Example: L=(0,0,0),
				// continuation (0,0,1), new (10,0,10) gives middle (5,0,5), angle 45° and distance
				// 10, so P=(0,0,10).
				float distToTangent = (middle - leftMainPoint).magnitude / Mathf.Cos(diffAngle * Mathf.Deg2Rad);
				Vector3 newTangentMidPoint = leftMainPoint + inversedLeftTangent * distToTangent;

				// interpolate this value so that in the end it converges smoothly to current value
				Vector3 possibleNextLeft = (newTangentMidPoint - leftMainPoint) * 0.5f;
				// Both handles reach halfway toward P, or along leftTangentDir when one is given.
				// In the example they are (0,0,5) and (5,0,10).
				Vector3 possibleNextRight = (leftTangentDir.sqrMagnitude < 0.1f ? newTangentMidPoint - newPos : leftTangentDir * (newTangentMidPoint - newPos).magnitude) * 0.5f;
				attachedLeftTangent = leftMainPoint + possibleNextLeft;
				attachedRightTangent = newPos + possibleNextRight;

				// As the angle nears 90°, distToTangent grows without bound, so handles blend
				// toward a fixed 20 units, with full weight from 80°; at 45° the weight is 0.5625.
				attachedLeftTangent = Vector3.Lerp(attachedLeftTangent, leftMainPoint + possibleNextLeft.normalized * 20f, diffAngle / 80f);
				attachedRightTangent = Vector3.Lerp(attachedRightTangent, newPos + possibleNextRight.normalized * 20f, diffAngle / 80f);

				// clamp tangents to not overflow tangent vector boundaries
				if ((attachedLeftTangent - leftMainPoint).magnitude > possibleNextLeft.magnitude) {
					attachedLeftTangent = leftMainPoint + possibleNextLeft;
				}
				if ((attachedRightTangent - newPos).magnitude > possibleNextRight.magnitude) {
					attachedRightTangent = newPos + possibleNextRight;
				}
			} else {
				// constraint left tangent to tangent dir, unless specified otherwise
				Vector3 leftProjPoint = Vector3.Project(newPos - leftMainPoint, leftTangent);
				attachedLeftTangent = leftMainPoint + inversedLeftTangent * 20f;
				if (leftTangentDir.sqrMagnitude < 0.1f) {
					attachedRightTangent = newPos + inversedLeftTangent * (leftProjPoint.magnitude + 20f);
				} else {
					attachedRightTangent = newPos + leftTangentDir * Mathf.Lerp(leftProjPoint.magnitude + 20f, 20f, Vector3.Angle(-leftTangent, leftTangentDir) / 45f);
				}
			}
			// At long range, handles drift toward a far shape with t=(distance-20)/1000: halfway
			// at 520 units, toward a 60-unit left handle and the 75% chord point.
			attachedLeftTangent = Vector3.Lerp(attachedLeftTangent, leftMainPoint + inversedLeftTangent * 60f, (Vector3.Distance(leftMainPoint, newPos) - 20) / 1000);
			attachedRightTangent = Vector3.Lerp(attachedRightTangent, leftMainPoint + (newPos - leftMainPoint) * 0.75f, (Vector3.Distance(leftMainPoint, newPos) - 20) / 1000);

			// align tangents on axes if specified
			if (alignTangentsOnAxes) {
				// Within 5° of a horizontal axis, the handle is projected onto it, which also
				// drops its y component.
				if (Vector3.Angle(attachedRightTangent - newPos, Vector3.left) < 5f) {
					attachedRightTangent = newPos + Vector3.Project(attachedRightTangent - newPos, Vector3.left);
				} else if (Vector3.Angle(attachedRightTangent - newPos, Vector3.right) < 5f) {
					attachedRightTangent = newPos + Vector3.Project(attachedRightTangent - newPos, Vector3.right);
				} else if (Vector3.Angle(attachedRightTangent - newPos, Vector3.forward) < 5f) {
					attachedRightTangent = newPos + Vector3.Project(attachedRightTangent - newPos, Vector3.forward);
				} else if (Vector3.Angle(attachedRightTangent - newPos, Vector3.back) < 5f) {
					attachedRightTangent = newPos + Vector3.Project(attachedRightTangent - newPos, Vector3.back);
				}
			}

			// align right tangent to given plane normal
			if (refPlaneNormal != Vector3.zero) {
				// Projects the handle onto the plane while keeping its length.
				float len = (attachedRightTangent - newPos).magnitude;
				attachedRightTangent = newPos + Vector3.ProjectOnPlane(attachedRightTangent - newPos, refPlaneNormal).normalized * len;
			}

			TrackEditorSpline.UpdateTangentPoint(PointIndex - 1, attachedRightTangent);
			TrackEditorSpline.UpdateTangentPoint(leftPointIndex + 1, attachedLeftTangent);

			// A new snapshot of these handles is taken, and the skip flag stops DoMove from
			// reshaping them while Move applies the same moveDir.
			InvalidateOriginalTangents();
			StartMove();
			m_skipTangentConstraints = true;
			Move(moveDir);
			m_skipTangentConstraints = false;
		}
		RefreshDirectionDisplay();
		RefreshLimitsDisplay();
	}

	public void SetAsLoopPoint(bool loop)
	{
		// Returns without any change for every point except the last control point.
		if(PointIndex != TrackSpline.ControlPointCount - 1) {
			return;	// only do it on last point
		}
		TrackEditorSpline.LoopSpline();
	}

	private void RefreshDirectionDisplay()
	{
		if (m_showDirection) {
			// Acts only when a LineRenderer is on this object, and draws away from the preceding
			// neighbour.
			LineRenderer directHelper = gameObject.GetComponent<LineRenderer>();
			if (directHelper != null) {
				Vector3 dir = TrackSpline.transform.TransformDirection(TrackSpline.GetControlPoint(PointIndex > 0 ? PointIndex - 1 : PointIndex + 1) - TrackSpline.GetControlPoint(PointIndex)).normalized;
				directHelper.material.mainTextureScale = new Vector2(m_directionLineLength * 0.25f, 1f);
				directHelper.SetWidth(m_directionLineWidth, m_directionLineWidth);
				directHelper.SetPosition(0, transform.position);
				directHelper.SetPosition(1, transform.position - dir * m_directionLineLength);
			}
		}
	}

	private void RefreshTransversalDisplay()
	{
		if (m_showTransversal) {
			Vector3 normal = TrackSpline.GetNormal(PointIndex / (TrackSpline.ControlPointsPerCurveCount - 1));
			// Recomputes the same perpendicular axis as the ShowTransversal setter, so the line
			// follows rotations.
			Vector3 dir = TrackSpline.transform.TransformDirection(Vector3.Cross(normal, TrackSpline.GetControlPoint(PointIndex > 0 ? PointIndex - 1 : PointIndex + 1) - TrackSpline.GetControlPoint(PointIndex))).normalized;
			m_transversalLine.points3[0] = transform.position - dir * m_transversalLineLength * 0.5f;
			m_transversalLine.points3[1] = transform.position + dir * m_transversalLineLength * 0.5f;
		}
	}

	private void RefreshLimitsDisplay()
	{
		if (m_showLimits) {
			// Opacity is full within 20 units of a limit and fades to zero at 100. Example: 60
			// units away gives a ratio of 0.5 and alpha 0.5, with Lerp clamping beyond.
			float alphaRatio = (Mathf.Abs(transform.position.y - TrackEditorTool.MinHeight) - 20f) / 80f;
			Vector3 lowDummyPos = new Vector3(transform.position.x, TrackEditorTool.MinHeight, transform.position.z);
			m_limitHelpers[0].RefreshLines(transform.position, lowDummyPos, alphaRatio, SLimitHelper.ELineAxis.Y);
			alphaRatio = (Mathf.Abs(transform.position.y - TrackEditorTool.MaxHeight) - 20f) / 80f;
			Vector3 highDummyPos = new Vector3(transform.position.x, TrackEditorTool.MaxHeight, transform.position.z);
			m_limitHelpers[1].RefreshLines(transform.position, highDummyPos, alphaRatio, SLimitHelper.ELineAxis.Y);

			alphaRatio = (Mathf.Abs(transform.position.x - (TrackEditorTool.Origin.x + TrackEditorTool.SideRadius)) - 20f) / 80f;
			Vector3 rightDummyPos = new Vector3(TrackEditorTool.Origin.x + TrackEditorTool.SideRadius, transform.position.y, transform.position.z);
			m_limitHelpers[2].RefreshLines(transform.position, rightDummyPos, alphaRatio, SLimitHelper.ELineAxis.X);
			alphaRatio = (Mathf.Abs(transform.position.x - (TrackEditorTool.Origin.x - TrackEditorTool.SideRadius)) - 20f) / 80f;
			Vector3 leftDummyPos = new Vector3(TrackEditorTool.Origin.x - TrackEditorTool.SideRadius, transform.position.y, transform.position.z);
			m_limitHelpers[3].RefreshLines(transform.position, leftDummyPos, alphaRatio, SLimitHelper.ELineAxis.X);

			alphaRatio = (Mathf.Abs(transform.position.z - (TrackEditorTool.Origin.z + TrackEditorTool.SideRadius)) - 20f) / 80f;
			Vector3 backDummyPos = new Vector3(transform.position.x, transform.position.y, TrackEditorTool.Origin.z + TrackEditorTool.SideRadius);
			m_limitHelpers[4].RefreshLines(transform.position, backDummyPos, alphaRatio, SLimitHelper.ELineAxis.Z);
			alphaRatio = (Mathf.Abs(transform.position.z - (TrackEditorTool.Origin.z - TrackEditorTool.SideRadius)) - 20f) / 80f;
			Vector3 frontDummyPos = new Vector3(transform.position.x, transform.position.y, TrackEditorTool.Origin.z - TrackEditorTool.SideRadius);
			m_limitHelpers[5].RefreshLines(transform.position, frontDummyPos, alphaRatio, SLimitHelper.ELineAxis.Z);
		}
	}

	/// <summary>
	/// Clamps each axis independently into the box of Origin ± SideRadius horizontally and
	/// MinHeight..MaxHeight vertically.
	/// </summary>
	protected void ApplyGlobalLimitsConstraints(ref Vector3 pos)
	{
		// X
		pos.x = Mathf.Max((TrackEditorTool.Origin.x - TrackEditorTool.SideRadius), Mathf.Min((TrackEditorTool.Origin.x + TrackEditorTool.SideRadius), pos.x));

		// Y
		pos.y = Mathf.Max(TrackEditorTool.MinHeight, Mathf.Min(TrackEditorTool.MaxHeight, pos.y));

		// Z
		pos.z = Mathf.Max((TrackEditorTool.Origin.z - TrackEditorTool.SideRadius), Mathf.Min((TrackEditorTool.Origin.z + TrackEditorTool.SideRadius), pos.z));
	}

	public bool IsWithinGlobalEditZone(Vector3 moveDir)
	{
		Vector3 appliedMove = transform.position + moveDir;
		// The bounds are inclusive, so a point exactly on a face still counts as inside.
		return appliedMove.x >= TrackEditorTool.Origin.x - TrackEditorTool.SideRadius && appliedMove.x <= TrackEditorTool.Origin.x + TrackEditorTool.SideRadius &&
			appliedMove.y >= TrackEditorTool.MinHeight && appliedMove.y <= TrackEditorTool.MaxHeight &&
			appliedMove.z >= TrackEditorTool.Origin.z - TrackEditorTool.SideRadius && appliedMove.z <= TrackEditorTool.Origin.z + TrackEditorTool.SideRadius;
	}

	public override void ApplyDirGlobalLimitsConstraints(ref Vector3 moveDir)
	{
		Vector3 appliedMove = transform.position + moveDir;
		// Shortens moveDir per axis so the point lands exactly on a face it would reach or cross.
		// Example: with a max x of 100, x at 95 and moveDir.x of 10, the result is 5.
		if (appliedMove.x <= TrackEditorTool.Origin.x - TrackEditorTool.SideRadius) {
			moveDir.x = (TrackEditorTool.Origin.x - TrackEditorTool.SideRadius) - transform.position.x;
		} else if (appliedMove.x >= TrackEditorTool.Origin.x + TrackEditorTool.SideRadius) {
			moveDir.x = (TrackEditorTool.Origin.x + TrackEditorTool.SideRadius) - transform.position.x;
		}
		if (appliedMove.y <= TrackEditorTool.MinHeight) {
			moveDir.y = TrackEditorTool.MinHeight - transform.position.y;
		} else if (appliedMove.y >= TrackEditorTool.MaxHeight) {
			moveDir.y = TrackEditorTool.MaxHeight - transform.position.y;
		}
		if (appliedMove.z <= TrackEditorTool.Origin.z - TrackEditorTool.SideRadius) {
			moveDir.z = (TrackEditorTool.Origin.z - TrackEditorTool.SideRadius) - transform.position.z;
		} else if (appliedMove.z >= TrackEditorTool.Origin.z + TrackEditorTool.SideRadius) {
			moveDir.z = (TrackEditorTool.Origin.z + TrackEditorTool.SideRadius) - transform.position.z;
		}
	}

	/// <summary>
	/// Value type; indexing m_limitHelpers[i] refers to the array element itself, so its method
	/// calls and ref arguments update the stored lines.
	/// </summary>
	struct SLimitHelper
	{
		public const float m_limitAlphaMin = 80f;
		public const float m_limitAlphaMax = 20f;
		public VectorLine m_limitLine;
		public VectorLine m_limitTargetLine0;
		public VectorLine m_limitTargetLine1;
		public const float m_targetLineLength = 5f;

		public void CreateLine(ref VectorLine line, Texture texture, float width, float scale)
		{
			// All six helpers create lines under this same name.
			line = new VectorLine("PointLimitLine_Low", new List<Vector3>() { Vector3.zero, Vector3.zero }, width);
			line.texture = texture;
			line.textureScale = scale;
			line.Draw3DAuto();
		}

		public void DestroyLines()
		{
			VectorLine.Destroy(ref m_limitLine);
			m_limitLine = null;
			VectorLine.Destroy(ref m_limitTargetLine0);
			m_limitTargetLine0 = null;
			VectorLine.Destroy(ref m_limitTargetLine1);
			m_limitTargetLine1 = null;
		}

		public void SetActive(bool active)
		{
			m_limitLine.active = active;
			m_limitTargetLine0.active = active;
			m_limitTargetLine1.active = active;
		}

		public void RefreshLines(Vector3 sourcePos, Vector3 targetPos, float alphaRatio, ELineAxis lineAxis)
		{
			// line
			Color lastColor = m_limitLine.color;
			// Keeps the line's current RGB and only replaces alpha, using the ratio from
			// RefreshLimitsDisplay.
			Color newColor = new Color(lastColor.r, lastColor.g, lastColor.b, Mathf.Lerp(1f, 0f, alphaRatio));
			m_limitLine.color = newColor;
			m_limitLine.points3[0] = sourcePos;
			m_limitLine.points3[1] = targetPos;

			Vector3 displayPos1 = Vector3.left;
			Vector3 displayPos2 = Vector3.forward;
			// The target cross is laid perpendicular to the line's axis: X lines get up and
			// forward arms, Y lines left and forward, Z lines left and up.
			switch (lineAxis) {
				case ELineAxis.X: { displayPos1 = Vector3.up; displayPos2 = Vector3.forward; break; }
				case ELineAxis.Y: { displayPos1 = Vector3.left; displayPos2 = Vector3.forward; break; }
				case ELineAxis.Z: { displayPos1 = Vector3.left; displayPos2 = Vector3.up; break; }
			}

			// target 0
			m_limitTargetLine0.color = newColor;
			// Each arm reaches 5 units either side of the target, 10 in total.
			m_limitTargetLine0.points3[0] = targetPos - displayPos1 * m_targetLineLength;
			m_limitTargetLine0.points3[1] = targetPos + displayPos1 * m_targetLineLength;

			// target 1
			m_limitTargetLine1.color = newColor;
			m_limitTargetLine1.points3[0] = targetPos - displayPos2 * m_targetLineLength;
			m_limitTargetLine1.points3[1] = targetPos + displayPos2 * m_targetLineLength;
		}

		/// <summary>
		/// Names the world axis a limit line runs along, which selects the cross orientation above.
		/// </summary>
		public enum ELineAxis
		{
			X,
			Y,
			Z
		}
	}
}
