/*
 * Shows one curve of a track spline in the editor as a selectable tube with its own collider, and
 * passes edits on to the two control points at its ends. RefreshRenderPoints samples the spline
 * between FirstPoint and LastPoint into parallel position, direction and normal lists. BuildMesh
 * and BuildCollider turn those lists into ring-shaped geometry through ComputeVertices,
 * ComputeTriangles and ComputeUV, using buffers rented from and returned to a static pool shared
 * by all sections. The section also asks the TrackManager to regenerate its track preview and
 * keeps the manager's previous and next section links in step with its neighbours. Modifiers are
 * kept as two parallel lists, save data and editor objects, and are placed on the track surface by
 * ComputeModifierPosition.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// BuildCollider assigns its generated mesh to this MeshCollider's sharedMesh, so the component has
/// to be present on the same object.
/// </summary>
[RequireComponent(typeof(MeshCollider))]
public class TrackEditorSplineSection : TrackEditorSelectable
{
    /// <summary>
    /// Number of sampling intervals along the curve. RefreshRenderPoints evaluates numSteps + 1
    /// parameters, so 10 gives t = 0, 0.1, ..., 1.
    /// </summary>
    [SerializeField]
    [Range(1, 100)]
    int m_numSteps = 10;

    /// <summary>
    /// Tube radius of the visible line mesh. SetVisual overwrites it with its scale argument.
    /// </summary>
    [SerializeField]
    [Range(0.1f, 10.0f)]
    float m_meshRadius = 1.0f;

    /// <summary>
    /// Sides of each tube ring. A ring holds numFaces + 1 vertices, and the last one lands back on
    /// the first after a full turn, which gives the UV seam its own column.
    /// </summary>
    [SerializeField]
    [Range(1, 10)]
    int m_meshNumFaces = 4;

    /// <summary>
    /// Multiplies the accumulated length along the tube to give the U texture coordinate.
    /// </summary>
    [SerializeField]
    [Range(0.1f, 1.0f)]
    float m_uvScale = 0.1f;

    /// <summary>
    /// The collider radius and side count are kept apart from the visible mesh, so the pickable
    /// shape can be wider or coarser than what is drawn.
    /// </summary>
    [SerializeField]
    [Range(0.1f, 10.0f)]
    float m_colliderRadius = 1.0f;

    [SerializeField]
    [Range(1, 10)]
    int m_colliderNumFaces = 4;

    /// <summary>
    /// Enabled and Preview pick one of these three materials for the TrackManager's section
    /// preview.
    /// </summary>
    [SerializeField]
    Material m_meshMaterial = null;

    [SerializeField]
    Material m_meshMaterialDisabled = null;

    [SerializeField]
    Material m_meshMaterialPreview = null;

    /// <summary>
    /// SetFromSaveData instantiates this prefab once per saved modifier. RefreshModifierPosition
    /// reads its renderer.
    /// </summary>
    [SerializeField]
    TrackEditorTrackModifier m_modifierEditorPrefab = null;

    /// <summary>
    /// Sampled in ComputeModifierPosition with curvature / 180 as input, to reshape curvatures
    /// below 180 before the radius is computed.
    /// </summary>
    [SerializeField]
    AnimationCurve m_curvatureSmoothCurve;
    
    /// <summary>
    /// Stays -1 until it is assigned. The neighbour-linking code does nothing while the index is
    /// negative.
    /// </summary>
    int m_sectionIndex = -1;
    /// <summary>
    /// Both values are reset to the opposite extremes on each sampling pass, so the first kept
    /// sample replaces both. If no sample is kept, they stay at the extremes.
    /// </summary>
    float m_minHeight = float.MaxValue;
    float m_maxHeight = float.MinValue;

    /// <summary>
    /// These three lists run in parallel, with the same index meaning the same sample. BuildMesh
    /// and BuildCollider refuse to run if their counts differ.
    /// </summary>
    List<Vector3> m_sampledPositions = new List<Vector3>(20);
    List<Vector3> m_sampledDirections = new List<Vector3>(20);
    List<Vector3> m_sampledNormals = new List<Vector3>(20);

    /// <summary>
    /// The visible mesh object is reused across rebuilds. Its buffers come from the pool and are
    /// only swapped out when the required length changes.
    /// </summary>
    Mesh m_mesh = null;
    Vector3[] m_vertices = null;
    int[] m_triangles = null;
    Vector2[] m_uv = null;
    
    /// <summary>
    /// The collider has its own buffers because its side count, and so its buffer sizes, can differ
    /// from the visible mesh.
    /// </summary>
    Vector3[] m_colliderVertices = null;
    int[] m_colliderTriangles = null;

    /// <summary>
    /// Runs in parallel with m_modifiers: entry i of each describes the same modifier. Both lists
    /// stay null until the first BakeModifier.
    /// </summary>
    List<TrackModifier.ModifierSaveData> m_modifierData = null;
    List<TrackEditorTrackModifier> m_modifiers = null;

    /// <summary>
    /// Captured from the material in Start. SetVisual restores them when it is asked for the
    /// original color.
    /// </summary>
    Color m_materialColor = Color.black;
    Color m_materialColor2 = Color.black;    

    /// <summary>
    /// Spline index of this section's first control point, derived from SectionIndex on every read.
    /// </summary>
    public int FirstPointIndex { get { return TrackSpline.ComputePointIndexFromSection(SectionIndex); } }

    public TrackEditorSelectable FirstPoint { get; set; }
    public TrackEditorSelectable LastPoint { get; set; }

    /// <summary>
    /// While true, BuildCollider returns at once and the previous collider mesh stays in place.
    /// </summary>
    public bool SuspendColliderUpdate { get; set; }

    /// <summary>
    /// Vertical range of the samples from the last line or collider refresh.
    /// </summary>
    public float MinHeight { get { return m_minHeight; } }
    public float MaxHeight { get { return m_maxHeight; } }

    public List<TrackModifier.ModifierSaveData> ModifierData { get { return m_modifierData; } }
    public List<TrackEditorTrackModifier> Modifiers { get { return m_modifiers; } }

    public Mesh Mesh { get { return m_mesh; } }

    /// <summary>
    /// Setting the index relinks both neighbours in the TrackManager. Once the section is
    /// finalized, it also regenerates the line and the preview, but not the collider.
    /// </summary>
    public int SectionIndex
    {
        get { return m_sectionIndex; }
        set { m_sectionIndex = value; RefreshNeighbourIndex();

            if (IsFinalized)
                RefreshRenderPoints(true, false, true, true);
        }
    }

    /// <summary>
    /// Sums the distances between consecutive samples after moving them into this object's local
    /// space. The result is 0 when fewer than two samples exist.
    /// </summary>
    public float Length
    {
        get
        {
            float distance = 0.0f;
            for (int i = 1; i < m_sampledPositions.Count; ++i)
            {
                distance += Vector3.Distance(transform.InverseTransformPoint(m_sampledPositions[i]),
                                                    transform.InverseTransformPoint(m_sampledPositions[i - 1]));
            }
            return distance;
        }
    }

    bool m_isPreview = false;

    /// <summary>
    /// The setter applies the material at once. The getter is private, and only the field is read
    /// elsewhere in this class.
    /// </summary>
    public bool Preview
    {
        private get { return m_isPreview; }
        set
        {
            m_isPreview = value;
            TrackEditor.TrackManager.SetSectionMaterial(SectionIndex, enabled ? (m_isPreview ? m_meshMaterialPreview : m_meshMaterial) : m_meshMaterialDisabled);
        }
    }

    /// <summary>
    /// Cached from TrackEditor in Start and null until then. That is why the refresh and
    /// neighbour-linking code checks it before use.
    /// </summary>
    TrackManager TrackManager { get; set; }

    /// <summary>
    /// The section is inserted into the TrackManager before any refresh, so
    /// GenerateSectionEditorPreview has a slot for SectionIndex. Start stops before registering
    /// anything if the LineRenderer is missing.
    /// </summary>
    protected override void Start()
    {
        LineRenderer lineRenderer = gameObject.GetComponent<LineRenderer>();
        if (lineRenderer == null)
        {
            Debug.LogError("SplineSection prefab is missing a member!");
            return;
        }

        TrackManager = TrackEditor.TrackManager;
        TrackManager.TrackSpline = TrackSpline;
        TrackManager.InsertTrackSection(SectionIndex, m_meshMaterial);

        // Geometry is only built when the end points are more than 0.1 apart. Neighbours rebuild
        // only their track preview, because only their shared end changed.
        if (Vector3.Distance(FirstPoint.transform.position, LastPoint.transform.position) > 0.1f)
        {
            RefreshRenderPoints(true, true, true, true);
            if (LeftNeighbour != null)
                (LeftNeighbour as TrackEditorSplineSection).RefreshRenderPoints(false, false, true, true);
            if (RightNeighbour != null)
                (RightNeighbour as TrackEditorSplineSection).RefreshRenderPoints(false, false, true, true);
        }

        // Runs after InsertTrackSection, so the previous and next links point at a section the
        // manager already holds.
        RefreshNeighbourIndex();

        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        // These colors are kept so SetVisual can restore the material's two-color look after a
        // highlight.
        m_materialColor = meshRenderer.material.GetColor("_Color");
        m_materialColor2 = meshRenderer.material.GetColor("_Color2");

        base.Start();
    }

    /// <summary>
    /// Overrides the base behaviour with an empty body, so enabling or disabling controls has no
    /// effect on a section.
    /// </summary>
    protected override void EnableControls(bool enable)
    {
        return;
    }

    /// <summary>
    /// Searches for the closest spline data starting at this section's first point index and
    /// reports the squared distance through sqrDist. The cursor counts as over when it is within 4
    /// units, since 16 is compared against a squared distance.
    /// </summary>
    public override bool IsCursorOver(Vector3 cursorPos, ref float sqrDist)
    {
        int sectionIndex = FirstPointIndex;
        Vector3 worldPos = Vector3.zero;
        Vector3 position = Vector3.zero;
        Vector3 normal = Vector3.up;
        float time = 0.0f;
        float curveTime = 0.0f;

        TrackSpline.FindClosestSplineData(cursorPos, ref sectionIndex, ref worldPos, ref position, ref normal, ref time, ref curveTime);
        sqrDist = (worldPos - cursorPos).sqrMagnitude;

        return (sqrDist < 16.0f);
    }

    /// <summary>
    /// The line and the collider share one sampling pass. The track preview and the modifier
    /// positions are refreshed separately after it. Nothing happens while the section is hidden or
    /// refreshes are blocked.
    /// </summary>
    public override void RefreshRenderPoints(bool refreshLine, bool refreshCollider, bool refreshTrackMesh, bool prioritize)
    {
        if (!Visible || BlockRenderPointsRefresh)
            return;

        if (refreshLine || refreshCollider)
        {
            m_minHeight = float.MaxValue;
            m_maxHeight = float.MinValue;

            m_sampledPositions.Clear();
            m_sampledDirections.Clear();
            m_sampledNormals.Clear();
            for (int i = 0; i <= m_numSteps; ++i)
            {
                // t = i / numSteps. Min keeps rounding from pushing the last step past 1.
                float t = Mathf.Min((float)i / m_numSteps, 1.0f);
                // Each loop sample is then pulled 0.1 toward the camera along its forward axis
                // before the distance filter is applied.
                Vector3 position = TrackSpline.GetPoint(FirstPointIndex, t);

                //workaround 
                position -= Canvas.worldCamera.transform.forward * 0.1f;

                // A sample within 0.1 of the previous kept one is dropped, along with its
                // direction and normal, so the lists stay aligned. For example, end points 0.05
                // apart yield a single sample and no mesh.
                if (m_sampledPositions.Count == 0 || Vector3.Distance(m_sampledPositions[m_sampledPositions.Count - 1], position) > 0.1f)
                {
                    m_sampledPositions.Add(position);
                    m_sampledDirections.Add(TrackSpline.GetDirection(FirstPointIndex, t));
                    m_sampledNormals.Add(TrackSpline.GetNormal(FirstPointIndex, t));

                    if (position.y < m_minHeight)
                    {
                        m_minHeight = position.y;
                    }

                    if (position.y > m_maxHeight)
                    {
                        m_maxHeight = position.y;
                    }
                }
            }

            // At least two samples are needed to form a tube segment. The spline end at t = 1 is
            // then appended, so the tube reaches the last point even if the filter skipped the
            // final loop sample.
            if (m_sampledPositions.Count > 1)
            {
                m_sampledPositions.Add(TrackSpline.GetPoint(FirstPointIndex, 1.0f));
                m_sampledDirections.Add(TrackSpline.GetDirection(FirstPointIndex, 1.0f));
                m_sampledNormals.Add(TrackSpline.GetNormal(FirstPointIndex, 1.0f));

                if (refreshLine)
                    BuildMesh(m_sampledPositions, m_sampledDirections, m_sampledNormals);
                if (refreshCollider)
                    BuildCollider(m_sampledPositions, m_sampledDirections, m_sampledNormals);
            }
        }

        // TrackSpline is assigned to the manager first, because one manager serves every section.
        // prioritize is passed through to the preview generation.
        if (refreshTrackMesh && TrackManager != null)
        {
            TrackManager.TrackSpline = TrackSpline;
            TrackManager.GenerateSectionEditorPreview(SectionIndex,
                                                     Enabled ? (m_isPreview ? m_meshMaterialPreview : m_meshMaterial) : m_meshMaterialDisabled,
                                                     prioritize);
        }

        // Modifiers are placed again from their stored coordinates, since the spline shape under
        // them may have changed. Entry i of each list is paired.
        if (m_modifierData != null)
        {
            if (refreshLine || refreshTrackMesh)
            {
                for (int i = 0; i < m_modifiers.Count; ++i)
                    RefreshModifierPosition(m_modifiers[i], m_modifierData[i].m_coordinates.x, m_modifierData[i].m_coordinates.y);
            }
        }
    }

    /// <summary>
    /// Delegates to the spline, which refreshes this section together with the sections around it.
    /// </summary>
    public override void RefreshRenderPointsAround(bool refreshLine, bool refreshCollider, bool refreshTrackMesh)
    {
        TrackEditorSpline.RefreshRenderPointsAroundSection(SectionIndex, refreshLine, refreshCollider, refreshTrackMesh, true, true);
    }

    /// <summary>
    /// Picks which control points to remove. A helper end is never removed directly; the removal
    /// goes to the neighbouring section's far end instead. If the first point opens the spline, or
    /// the last point closes it, only that point is removed. The helper cases next to those ends
    /// redirect to the neighbour, and otherwise both ends go, each redirected if it is a helper.
    /// </summary>
    public override void RemoveFromSpline()
    {
        if ((FirstPoint as TrackEditorSplinePoint).PointIndex == 0)
        {
            FirstPoint.RemoveFromSpline();
        }
        else if (FirstPoint.IsHelper && (FirstPoint as TrackEditorSplinePoint).PointIndex == TrackSpline.ControlPointsPerCurveCount - 1)
        {
            (LeftNeighbour as TrackEditorSplineSection).FirstPoint.RemoveFromSpline();
        }
        else if ((LastPoint as TrackEditorSplinePoint).PointIndex == TrackSpline.ControlPointCount - 1)
        {
            LastPoint.RemoveFromSpline();
        }
        else if (LastPoint.IsHelper && (LastPoint as TrackEditorSplinePoint).PointIndex == TrackSpline.ControlPointCount - TrackSpline.ControlPointsPerCurveCount)
        {
            (RightNeighbour as TrackEditorSplineSection).LastPoint.RemoveFromSpline();
        }
        else
        {
            if (FirstPoint.IsHelper)
                (LeftNeighbour as TrackEditorSplineSection).FirstPoint.RemoveFromSpline();
            else
                FirstPoint.RemoveFromSpline();

            if (LastPoint.IsHelper)
                (RightNeighbour as TrackEditorSplineSection).LastPoint.RemoveFromSpline();
            else
                LastPoint.RemoveFromSpline();
        }
    }

    /// <summary>
    /// Movement is started, applied and stopped only on end points that are not helpers. A helper
    /// end is left untouched by these three calls.
    /// </summary>
    public override void StartMove()
    {
        if(!FirstPoint.IsHelper)
            FirstPoint.StartMove();
        if(!LastPoint.IsHelper)
            LastPoint.StartMove();
    }

    public override void StopMove()
    {
        if(!FirstPoint.IsHelper)
            FirstPoint.StopMove();
        if(!LastPoint.IsHelper)
            LastPoint.StopMove();
    }

    /// <summary>
    /// The points move themselves. The section then reports its own transform position, which
    /// moveDir does not change here.
    /// </summary>
    protected override Vector3 DoMove(Vector3 moveDir)
    {
        if (!FirstPoint.IsHelper)
            FirstPoint.Move(moveDir);
        if (!LastPoint.IsHelper)
            LastPoint.Move(moveDir);

        return transform.position;
    }

    /// <summary>
    /// Only roll is passed on to the end points. Rotations about any other axis are ignored for a
    /// section.
    /// </summary>
    protected override void DoRotate(float angle, ERotationAxis axis, bool rotateHelperNeighbours)
    {
        if (axis == ERotationAxis.Roll)
        {
            if(!FirstPoint.IsHelper)
                FirstPoint.Rotate(angle, axis, rotateHelperNeighbours);
            if(!LastPoint.IsHelper)
                LastPoint.Rotate(angle, axis, rotateHelperNeighbours);
        }
    }

    protected override void DoCurve(float angle)
    {
        if(!FirstPoint.IsHelper)
            FirstPoint.Curve(angle);
        if(!LastPoint.IsHelper)
            LastPoint.Curve(angle);
    }

    protected override void DoChangeWidth(float increment)
    {
        if (!FirstPoint.IsHelper)
            FirstPoint.ChangeWidth(increment);
        if (!LastPoint.IsHelper)
            LastPoint.ChangeWidth(increment);
    }

    /// <summary>
    /// Both end points drop their stored original tangents, whether or not they are helpers.
    /// </summary>
    public override void InvalidateOriginalTangents()
    {
        (FirstPoint as TrackEditorSplinePoint).InvalidateOriginalTangents();
        (LastPoint as TrackEditorSplinePoint).InvalidateOriginalTangents();
    }

    /// <summary>
    /// The right neighbour takes over FirstPoint so the chain stays connected before the neighbours
    /// rebuild their previews. Attached modifiers are detached and queued for reattachment, and all
    /// pooled buffers are returned to the pool.
    /// </summary>
    protected override void DoDestroy()
    {
        if (RightNeighbour != null)
            (RightNeighbour as TrackEditorSplineSection).FirstPoint = FirstPoint;

        if (LeftNeighbour != null && SectionIndex > 0)
            (LeftNeighbour as TrackEditorSplineSection).RefreshRenderPoints(false, false, true, true);

        if (RightNeighbour != null && SectionIndex < TrackSpline.CurveCount - 1)
            (RightNeighbour as TrackEditorSplineSection).RefreshRenderPoints(false, false, true, true);

        if (TrackManager != null)
        {
            TrackManager.RemoveTrackSection(SectionIndex);
        }

        //invalidate modifier
        if (m_modifiers != null)
        {
            for (int i = 0; i < m_modifiers.Count; ++i)
            {
                m_modifiers[i].DetachFromTrack(false);
            }

            TrackEditorSpline.ModifiersPendingReattach.AddRange(m_modifiers);
            ClearModifiers();
        }

        m_geometryDataPool.FreeVertexBuffer(m_vertices);
        m_geometryDataPool.FreeIndexBuffer(m_triangles);
        m_geometryDataPool.FreeUVBuffer(m_uv);

        m_geometryDataPool.FreeVertexBuffer(m_colliderVertices);
        m_geometryDataPool.FreeIndexBuffer(m_colliderTriangles);
    }

    /// <summary>
    /// When the requested color equals the original, the two captured material colors are restored.
    /// Any other color is applied flat to both channels. scale becomes the tube radius, and only
    /// the line mesh is rebuilt.
    /// </summary>
    protected override void SetVisual(Color color, float scale)
    {
        MeshRenderer meshRenderer = gameObject.GetComponent<MeshRenderer>();
        if (meshRenderer != null)
        {
            if (color == m_originalColor)
            {
                meshRenderer.material.SetColor("_Color", m_materialColor);
                meshRenderer.material.SetColor("_Color2", m_materialColor2);
            }
            else
            {
                meshRenderer.material.SetColor("_Color", color);
                meshRenderer.material.SetColor("_Color2", color);
            }
        }

        m_meshRadius = scale;
        RefreshRenderPoints(true, false, false, false);
    }

    /// <summary>
    /// Highlighting spreads to both end points. Across a helper end it also spreads to the
    /// neighbouring section.
    /// </summary>
    protected override void OnSetHighlighted(bool highlighted)
    {
        FirstPoint.Highlighted = highlighted;
        LastPoint.Highlighted = highlighted;

        if (FirstPoint.IsHelper && LeftNeighbour != null)
            LeftNeighbour.Highlighted = highlighted;
        if (LastPoint.IsHelper && RightNeighbour != null)
            RightNeighbour.Highlighted = highlighted;
    }

    /// <summary>
    /// IgnoreLegend is raised only while each point's Selected is set, then cleared again. The
    /// section itself ignores the legend when its first point is a helper.
    /// </summary>
    protected override void OnSetSelected(bool selected)
    {
        FirstPoint.IgnoreLegend = true;
        FirstPoint.Selected = selected;
        FirstPoint.IgnoreLegend = false;

        LastPoint.IgnoreLegend = true;
        LastPoint.Selected = selected;
        LastPoint.IgnoreLegend = false;

        if (FirstPoint.IsHelper && LeftNeighbour != null)
            LeftNeighbour.Selected = selected;
        if (LastPoint.IsHelper && RightNeighbour != null)
            RightNeighbour.Selected = selected;

        IgnoreLegend = FirstPoint.IsHelper;
    }

    /// <summary>
    /// Chooses between the normal and disabled material only. The preview material is not
    /// considered here.
    /// </summary>
    protected override void OnSetEnabled(bool enabled)
    {
        TrackEditor.TrackManager.SetSectionMaterial(SectionIndex, enabled ? m_meshMaterial : m_meshMaterialDisabled);
    }

    protected override void OnSetVisible(bool visible)
    {
        TrackEditor.TrackManager.SetSectionVisible(SectionIndex, visible);
    }

    /// <summary>
    /// Always returns the origin, since a section has no icon position of its own.
    /// </summary>
    protected override Vector3 ComputeIconPos()
    {
        return Vector3.zero;
    }

    /// <summary>
    /// Runs only after Start and once an index is set. A neighbour whose index is unset or equal to
    /// this one is skipped. Otherwise the manager's links are written in both directions and the
    /// left neighbour's line and preview are rebuilt, except when this is the first section.
    /// </summary>
    protected override void OnSetLeftNeighbour()
    {
        if (TrackManager != null && SectionIndex >= 0)
        {
            if (LeftNeighbour == null || ((LeftNeighbour as TrackEditorSplineSection).SectionIndex >= 0 && (LeftNeighbour as TrackEditorSplineSection).SectionIndex != SectionIndex))
            {
                TrackManager.TrackSpline = TrackSpline;
                TrackManager.SetPreviousSection(SectionIndex, LeftNeighbour ? (LeftNeighbour as TrackEditorSplineSection).SectionIndex : -1);

                if (LeftNeighbour != null && (LeftNeighbour as TrackEditorSplineSection).SectionIndex >= 0)
                {
                    TrackManager.SetNextSection((LeftNeighbour as TrackEditorSplineSection).SectionIndex, SectionIndex);
                }

                if (LeftNeighbour != null && SectionIndex > 0 && LeftNeighbour.IsFinalized)
                    (LeftNeighbour as TrackEditorSplineSection).RefreshRenderPoints(true, false, true, true);
            }
        }
    }

    /// <summary>
    /// Mirrors OnSetLeftNeighbour. The right neighbour is not rebuilt when this section is the
    /// spline's last curve.
    /// </summary>
    protected override void OnSetRightNeighbour()
    {
        if (TrackManager != null && SectionIndex >= 0)
        {
            if (RightNeighbour == null || ((RightNeighbour as TrackEditorSplineSection).SectionIndex >= 0 && (RightNeighbour as TrackEditorSplineSection).SectionIndex != SectionIndex))
            {
                TrackManager.TrackSpline = TrackSpline;
                TrackManager.SetNextSection(SectionIndex, RightNeighbour ? (RightNeighbour as TrackEditorSplineSection).SectionIndex : -1);

                if (RightNeighbour != null && (RightNeighbour as TrackEditorSplineSection).SectionIndex >= 0)
                {
                    TrackManager.SetPreviousSection((RightNeighbour as TrackEditorSplineSection).SectionIndex, SectionIndex);
                }

                if (RightNeighbour != null && SectionIndex < TrackSpline.CurveCount - 1 && RightNeighbour.IsFinalized)
                    (RightNeighbour as TrackEditorSplineSection).RefreshRenderPoints(true, false, true, true);
            }
        }
    }

    /// <summary>
    /// The section counts as on screen only when both end points are.
    /// </summary>
    public override bool IsOnScreen(Vector3 moveDir)
    {
        return FirstPoint.IsOnScreen(moveDir) && LastPoint.IsOnScreen(moveDir);
    }

    public override bool CanBeCurved()
    {
        return true;
    }

    public override bool CanBeDeleted()
    {
        return false;
    }

    /// <summary>
    /// Each end point that is not a helper may narrow moveDir in turn. The second works on the
    /// result of the first.
    /// </summary>
    public override void ApplyDirGlobalLimitsConstraints(ref Vector3 moveDir)
    {
        if (!FirstPoint.IsHelper)
            FirstPoint.ApplyDirGlobalLimitsConstraints(ref moveDir);
        if (!LastPoint.IsHelper)
            LastPoint.ApplyDirGlobalLimitsConstraints(ref moveDir);
    }

    /// <summary>
    /// Promotes a helper end to a real control point. This section's modifiers and those of the
    /// neighbour across the helper are queued and detached, and new helper points are inserted on
    /// both sides of the promoted point. It returns that point, or null if neither end is a helper;
    /// in that case the modifiers are still queued.
    /// </summary>
    public TrackEditorSelectable Split()
    {
        TrackEditorSelectable splittedSelectable = null;

        (FirstPoint as TrackEditorSplinePoint).InvalidateOriginalTangents();
        (LastPoint as TrackEditorSplinePoint).InvalidateOriginalTangents();

        //reallocate bound modifiers to another point
        if (m_modifiers != null)
        {
            TrackEditorSpline.ModifiersPendingReattach.AddRange(m_modifiers);
            ClearModifiers();
        }

        if (FirstPoint.IsHelper)
        {
            if ((LeftNeighbour as TrackEditorSplineSection).Modifiers != null)
            {
                TrackEditorSpline.ModifiersPendingReattach.AddRange((LeftNeighbour as TrackEditorSplineSection).Modifiers);
                (LeftNeighbour as TrackEditorSplineSection).ClearModifiers();
            }

            for (int i = 0; i < TrackEditorSpline.ModifiersPendingReattach.Count; ++i)
            {
                TrackEditorSpline.ModifiersPendingReattach[i].DetachFromTrack(true);
            }

            (FirstPoint.LeftNeighbour as TrackEditorSplinePoint).InvalidateOriginalTangents();
            FirstPoint.IsHelper = false;

            TrackEditorSpline.InsertSectionHelperPoint(SectionIndex - 1);
            TrackEditorSpline.InsertSectionHelperPoint(SectionIndex);
            
            splittedSelectable = FirstPoint;
        }
        else if (LastPoint.IsHelper)
        {
            if ((RightNeighbour as TrackEditorSplineSection).Modifiers != null)
            {
                TrackEditorSpline.ModifiersPendingReattach.AddRange((RightNeighbour as TrackEditorSplineSection).Modifiers);
                (RightNeighbour as TrackEditorSplineSection).ClearModifiers();
            }

            for (int i = 0; i < TrackEditorSpline.ModifiersPendingReattach.Count; ++i)
            {
                TrackEditorSpline.ModifiersPendingReattach[i].DetachFromTrack(true);
            }

            (LastPoint.RightNeighbour as TrackEditorSplinePoint).InvalidateOriginalTangents();
            LastPoint.IsHelper = false;

            TrackEditorSpline.InsertSectionHelperPoint(SectionIndex + 1);
            TrackEditorSpline.InsertSectionHelperPoint(SectionIndex);
            
            splittedSelectable = LastPoint;
        }

        return splittedSelectable;
    }

    /// <summary>
    /// Toggles only the LineRenderer's drawing. The mesh and collider are unaffected.
    /// </summary>
    public void ShowRenderPoints(bool show)
    {
        LineRenderer lineRenderer = gameObject.GetComponent<LineRenderer>();
        lineRenderer.enabled = show;
    }

    /// <summary>
    /// Re-runs both link handlers so the TrackManager's previous and next links match the current
    /// neighbours.
    /// </summary>
    void RefreshNeighbourIndex()
    {
        OnSetLeftNeighbour();
        OnSetRightNeighbour();
    }

    /// <summary>
    /// Writes the height range and transparency into the material's shader properties.
    /// </summary>
    public void RefreshMaterialColor(float minheight, float maxHeight, float alpha)
    {
        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        meshRenderer.material.SetFloat("_LimitMin", minheight);
        meshRenderer.material.SetFloat("_LimitMax", maxHeight);
        meshRenderer.material.SetFloat("_Alpha", alpha);
    }

    /// <summary>
    /// The search starts at this section's first control point, SectionIndex * (points per curve -
    /// 1). With 4 points per curve, section 2 starts at point 6. The width is read at the closest
    /// time found.
    /// </summary>
    public float ComputeWidthAtPosition(Vector3 position)
    {
        int sectionIndex = SectionIndex * (TrackSpline.ControlPointsPerCurveCount - 1);
        float time = TrackSpline.FindClosestTime(position, ref sectionIndex, 20.0f);

        return TrackSpline.GetWidth(time);
    }

    /// <summary>
    /// Builds one ring per sample. The first vertex sits radius away along cross(normal,
    /// direction), and each next vertex is the previous one turned by 360 / numFaces degrees about
    /// the direction. With 4 faces that is 90 degrees, so the fifth vertex returns to the first.
    /// Positions are converted to local space, and zero samples leave the buffer null.
    /// </summary>
    void ComputeVertices(ref Vector3[] vertices, List<Vector3> sampledPositions, List<Vector3> sampledDirections, List<Vector3> sampledNormals, int numFaces, float radius)
    {
        int numFaceVertices = numFaces + 1;
        int numVertices = sampledPositions.Count * numFaceVertices;
        if (numVertices == 0)
        {
            vertices = null;
            return;
        }

        float offset = 360.0f * Mathf.Deg2Rad / numFaces;

        if (vertices == null || vertices.Length != numVertices)
        {
            m_geometryDataPool.FreeVertexBuffer(vertices);
            vertices = m_geometryDataPool.GetVertexBuffer(numVertices);
        }

        for (int i = 0, verticesIdx = 0; i < sampledPositions.Count; ++i, verticesIdx += numFaceVertices)
        {
            //global space to local
            Vector3 position = transform.InverseTransformPoint(sampledPositions[i]);
            Vector3 direction = sampledDirections[i];
            Vector3 perpendicular = Vector3.Cross(sampledNormals[i], direction).normalized;

            Quaternion rotation = Quaternion.AngleAxis(offset * Mathf.Rad2Deg, direction);
            vertices[verticesIdx]   = position + perpendicular * radius;
            
            for (int j = 1; j < numFaceVertices; ++j)
            {
                vertices[verticesIdx + j] = position + rotation * (vertices[verticesIdx + j - 1] - position);
            }
        }
    }

    /// <summary>
    /// Joins each ring to the previous one with two triangles per ring vertex. With 4 faces, ring 1
    /// starts at vertex 5, and j = 0 gives the triangles (0, 6, 5) and (0, 1, 6). The modulo wraps
    /// the last vertex of a ring back to the ring's start.
    /// </summary>
    void ComputeTriangles(ref int[] triangles, List<Vector3> sampledPositions, int numFaces)
    {
        int numFaceVertices = numFaces + 1;
        int numVertices = sampledPositions.Count * numFaceVertices;
        if (numVertices == 0)
        {
            triangles = null;
            return;
        }

        int numTriangles = (numVertices - numFaceVertices) * numFaceVertices * 6;

        if (triangles == null || triangles.Length != numTriangles)
        {
            m_geometryDataPool.FreeIndexBuffer(triangles);
            triangles = m_geometryDataPool.GetIndexBuffer(numTriangles);
        }

        for (int i = numFaceVertices, triangleOffset = 0; i < numVertices; i += numFaceVertices, triangleOffset += numFaceVertices * 6)
        {
            for(int j = 0, verticesIdx = i; j < numFaceVertices * 2 * 3; j += 6, ++verticesIdx)
            {
                triangles[triangleOffset + j + 0] = verticesIdx - numFaceVertices;
                triangles[triangleOffset + j + 1] = i + (verticesIdx + 1) % numFaceVertices;
                triangles[triangleOffset + j + 2] = verticesIdx;

                triangles[triangleOffset + j + 3] = triangles[triangleOffset + j + 0];
                triangles[triangleOffset + j + 4] = triangles[triangleOffset + j + 1] - numFaceVertices;
                triangles[triangleOffset + j + 5] = triangles[triangleOffset + j + 1];
            }
        }
    }

    /// <summary>
    /// U is the accumulated local distance times scale. When the first point is a helper, U starts
    /// at the left neighbour's length, so the texture continues across the two sections. V is j /
    /// numFaces, running 0, 0.25, ..., 1 around a 4-face ring, and i / numFaceVertices is the
    /// sample index.
    /// </summary>
    void ComputeUV(ref Vector2[] uv, List<Vector3> sampledPositions, int numFaces, float scale)
    {
        int numFaceVertices = numFaces + 1;
        int numVertices = sampledPositions.Count * numFaceVertices;

        if (numVertices == 0)
        {
            uv = null;
            return;
        }

        float length = FirstPoint.IsHelper && LeftNeighbour != null ?(LeftNeighbour as TrackEditorSplineSection).Length : 0.0f;

        float radialRatio = 1.0f / numFaces;        

        if (uv == null || uv.Length != numVertices)
        {
            m_geometryDataPool.FreeUVBuffer(uv);
            uv = m_geometryDataPool.GetUVBuffer(numVertices);
        }

        for (int i = 0; i < numVertices; i += numFaceVertices)
        {
            if (i > 0)
                length += Vector3.Distance(transform.InverseTransformPoint(sampledPositions[i / numFaceVertices]),
                                            transform.InverseTransformPoint(sampledPositions[i / numFaceVertices - 1]));

            for (int j = 0; j < numFaceVertices; ++j)
            {
                uv[i + j].x = length * scale;
                uv[i + j].y = j * radialRatio;
            }
        }
    }

    /// <summary>
    /// The reused mesh is cleared before new vertices are assigned, and vertices are set before the
    /// triangles that index them. Without a MeshFilter, nothing is built.
    /// </summary>
    void BuildMesh(List<Vector3> sampledPositions, List<Vector3> sampledDirections, List<Vector3> sampledNormals)
    {
        if (sampledPositions.Count != sampledDirections.Count || sampledPositions.Count != sampledNormals.Count)
            return;

        if (m_mesh == null)
        {
            m_mesh = new Mesh();
            m_mesh.name = string.Format("TrackEditorSection_Mesh_{0}", SectionIndex);
        }

        MeshFilter meshFilter = GetComponent<MeshFilter>();
        if (meshFilter != null)
        {
            m_mesh.Clear();

            ComputeVertices(ref m_vertices, sampledPositions, sampledDirections, sampledNormals, m_meshNumFaces, m_meshRadius);
            m_mesh.vertices = m_vertices;

            ComputeTriangles(ref m_triangles, sampledPositions, m_meshNumFaces);
            m_mesh.triangles = m_triangles;

            ComputeUV(ref m_uv, sampledPositions, m_meshNumFaces, m_uvScale);
            m_mesh.uv = m_uv;

            m_mesh.RecalculateBounds();

            meshFilter.mesh = m_mesh;
        }
    }

    /// <summary>
    /// A new Mesh is created on each build and assigned to sharedMesh so the physics shape takes
    /// the new geometry. No UVs are generated for it.
    /// </summary>
    void BuildCollider(List<Vector3> sampledPositions, List<Vector3> sampledDirections, List<Vector3> sampledNormals)
    {
        if (sampledPositions.Count != sampledDirections.Count || sampledPositions.Count != sampledNormals.Count
            || SuspendColliderUpdate)
            return;

        MeshCollider meshCollider = GetComponent<MeshCollider>();
        if (meshCollider != null)
        {
            Mesh newMesh = new Mesh();
            newMesh.name = string.Format("TrackEditorSection_{0}", SectionIndex);

            ComputeVertices(ref m_colliderVertices, sampledPositions, sampledDirections, sampledNormals, m_colliderNumFaces, m_colliderRadius);
            newMesh.vertices = m_colliderVertices;

            ComputeTriangles(ref m_colliderTriangles, sampledPositions, m_colliderNumFaces);
            newMesh.triangles = m_colliderTriangles;

            meshCollider.sharedMesh = newMesh;
        }
    }

    /// <summary>
    /// Each saved modifier is instantiated under the spline and placed from its coordinates. Its
    /// BakeToTrack is then called with this section, its type and its coordinates.
    /// </summary>
    public void SetFromSaveData(Track.SectionSaveData saveData)
    {
        if (saveData.m_modifiers != null)
        {
            for (int i = 0; i < saveData.m_modifiers.Length; ++i)
            {
                TrackEditorTrackModifier newModifier = Instantiate(m_modifierEditorPrefab);
                newModifier.transform.parent = TrackEditorSpline.transform;
                newModifier.TrackSpline = TrackEditorSpline;

                RefreshModifierPosition(newModifier, saveData.m_modifiers[i].m_coordinates.x, saveData.m_modifiers[i].m_coordinates.y);
                newModifier.BakeToTrack(this, saveData.m_modifiers[i].m_type, saveData.m_modifiers[i].m_coordinates);
            }
        }
    }

    /// <summary>
    /// lengthRatio and widthRatio are the x and y of the modifier's coordinates. The modifier's
    /// transform, Section and Coordinates are all overwritten.
    /// </summary>
    public void RefreshModifierPosition(TrackEditorTrackModifier modifier, float lengthRatio, float widthRatio)
    {
        Vector3 resultPos;
        Quaternion resultRotation;
        Vector3 bounds = m_modifierEditorPrefab.GetComponent<Renderer>().bounds.extents;
        
        ComputeModifierPosition(lengthRatio, widthRatio, out resultPos, out resultRotation);

        modifier.transform.position = resultPos;
        modifier.transform.rotation = resultRotation;
        modifier.Section = this;
        modifier.Coordinates = new Vector2(lengthRatio, widthRatio);
    }

    /// <summary>
    /// widthRatio runs across the track, with 0.5 at the centre line. Curvature is treated as
    /// degrees. On a straight piece with width 8, ratio 1 moves the point 4 units along left =
    /// -cross(tangent, normal).
    /// </summary>
    public void ComputeModifierPosition(float lengthRatio, float widthRatio, out Vector3 resultPos, out Quaternion resultRotation)
    {
        Vector3 pos = Vector3.zero;
        Vector3 up = Vector3.up;

        int curvePointIndex = FirstPointIndex;
        float t = TrackSpline.FindTimeAtCurveRatio(SectionIndex, lengthRatio);

        Vector3 point = TrackSpline.GetPoint(curvePointIndex, t);
        Vector3 tangent = TrackSpline.GetDirection(curvePointIndex, t);
        tangent.Normalize();

        Vector3 normal = TrackSpline.GetNormal(curvePointIndex, t);
        normal.Normalize();

        float curvature = TrackSpline.GetCurvature(curvePointIndex, t);
        float width = TrackSpline.GetWidth(curvePointIndex, t);

        if (curvature == 0.0f)
        {
            Vector3 left = -Vector3.Cross(tangent, normal);
            pos = point + (widthRatio - 0.5f) * width * left;

            up = normal;
        }
        else
        {   
            float maxCurvature = 180.0f;
            //workaround: flat at curvatures > 90 degrees
            if (Mathf.Abs(curvature) < maxCurvature)
            {
                // Remapping happens only for magnitudes below 180, using the curve sampled on the
                // range -1 to 1.
                curvature = m_curvatureSmoothCurve.Evaluate(curvature / maxCurvature) * maxCurvature;
            }
            //workaround: if curve angle is > 90 degrees radius computation is 
            //mirrored
            float angle = curvature > 90.0f ? (Mathf.PI - curvature * Mathf.Deg2Rad) : (curvature * Mathf.Deg2Rad);

            // Below 90 degrees the arc radius is half the width over sin(angle): curvature 30 with
            // width 8 gives 4 / 0.5 = 8. From 90 upward, half the width is used as is.
            float radius = Mathf.Abs(curvature) < 90.0f ? Mathf.Abs(width * 0.5f / Mathf.Sin(angle)) : width * 0.5f;

            // The centre of rotation lies radius away along the normal, on the side given by the
            // curvature's sign.
            float offsetMul = radius * Mathf.Sign(curvature);
            Vector3 rotationCenter = point + normal.normalized * offsetMul; 

            bool left = widthRatio < 0.5f;

            // Both branches come to curvature * (2 * widthRatio - 1), so ratio 0 turns by
            // -curvature, ratio 1 by +curvature, and 0.5 by nothing. At 0.5, the position is
            // centre plus radius against the normal, which lands back on the spline point.
            Quaternion rotation = Quaternion.AngleAxis(left ? -curvature * (0.5f - widthRatio) * 2.0f : curvature * (widthRatio - 0.5f) * 2.0f, tangent);
            if (curvature > 0.0f)
            {
                pos = rotationCenter + (rotation * -normal).normalized * radius;
                up = rotation * normal;
            }
            else 
            {
                pos = rotationCenter + (rotation * normal).normalized * radius;
                up = rotation * normal;
            }
        }

        resultPos = pos;
        // The result faces along the tangent with its up taken from the surface direction computed
        // above.
        resultRotation = Quaternion.LookRotation(tangent, up);
    }

    /// <summary>
    /// Both lists are created on first use and appended together, so their indices stay paired.
    /// </summary>
    public void BakeModifier(TrackEditorTrackModifier modifierObject, TrackModifier.EModifierType modifierType, Vector2 coordinates)
    {
        if (m_modifierData == null)
            m_modifierData = new List<TrackModifier.ModifierSaveData>();
        m_modifierData.Add(new TrackModifier.ModifierSaveData() { m_type = modifierType,  m_coordinates = coordinates });

        if (m_modifiers == null)
            m_modifiers = new List<TrackEditorTrackModifier>();
        m_modifiers.Add(modifierObject);
    }

    /// <summary>
    /// The same index is removed from both lists. An object that is not in the list is ignored.
    /// </summary>
    public void UnbakeModifier(TrackEditorTrackModifier modifierObject)
    {
        if (m_modifiers != null)
        {
            int index = m_modifiers.IndexOf(modifierObject);
            if (index >= 0)
            {
                m_modifierData.RemoveAt(index);
                m_modifiers.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Empties both lists but keeps them allocated. Both lists must already exist, which the
    /// callers here check through m_modifiers or Modifiers.
    /// </summary>
    public void ClearModifiers()
    {
        m_modifierData.Clear();
        m_modifiers.Clear();
    }

    /// <summary>
    /// The manager's entry for this section is always cleared first. It is then refilled with an
    /// array copy when modifier data exists, and left empty otherwise.
    /// </summary>
    public void RegisterModifierSaveData()
    {
        TrackManager.ClearModifierSaveData(SectionIndex);

        if (m_modifierData != null)
        {
            TrackManager.RegisterModifierSaveData(SectionIndex, m_modifierData.ToArray());
        }
    }

    /// <summary>
    /// Distance from the spline start to this section, found by adding up the lengths of all
    /// sections to its left.
    /// </summary>
    public float ComputeStartDistance()
    {
        return ComputeStartDistance(this, 0.0f);
    }

    /// <summary>
    /// Walks LeftNeighbour recursively until it reaches section 0. For section 2, with sections 0
    /// and 1 of lengths 5 and 7, it returns 7 + 5 = 12.
    /// </summary>
    float ComputeStartDistance(TrackEditorSplineSection section, float prevDistance)
    {
        if (section.SectionIndex == 0)
            return prevDistance;

        prevDistance += (section.LeftNeighbour as TrackEditorSplineSection).Length;
        return ComputeStartDistance(section.LeftNeighbour as TrackEditorSplineSection, prevDistance);
    }

    /// <summary>
    /// Static, so every section rents from and returns to the same buffers. DoDestroy hands back
    /// all five of this section's buffers.
    /// </summary>
    static GeometryDataPool m_geometryDataPool = new GeometryDataPool();
}
