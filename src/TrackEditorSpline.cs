/*
 * Edits a track as a Bezier spline and keeps, beside it, one selectable object per joint and one
 * per curve. Those two lists must stay index-aligned with the curve data. Each edit (append,
 * remove, split, merge, loop, presets) changes the Bezier first, then inserts or removes
 * selectables and renumbers their PointIndex or SectionIndex. It then refreshes render points of
 * the nearby sections. A second background spline holds a stashed track that can be swapped with,
 * or stitched into, the foreground. Each frame, Update recolours sections and reattaches pending
 * modifiers once every selectable is finalized.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils;

public class TrackEditorSpline : MonoBehaviour
{
    /// <summary>
    /// Default prefab for joints when InsertControlPoint gets no prefab; SetupMiddlePoint also uses
    /// it and returns early when it is null.
    /// </summary>
    [SerializeField]
    private TrackEditorSelectable m_controlPointPrefab;
    
    /// <summary>
    /// Prefab for joint 0, used by SetFromSpline, the first AppendPoint and SetupFirstPoint;
    /// SetupFirstPoint does nothing when this is null.
    /// </summary>
    [SerializeField]
    private TrackEditorSelectable m_firstPointPrefab;

    /// <summary>
    /// Prefab for the final joint of an open track, or the joint before the closing helper in a
    /// loop; SetupLastPoint does nothing when this is null.
    /// </summary>
    [SerializeField]
    private TrackEditorSelectable m_lastPointPrefab;

    /// <summary>
    /// Instantiated by InsertSection whenever no existing section object is handed in.
    /// </summary>
    [SerializeField]
    private TrackEditorSelectable m_sectionPrefab;

    /// <summary>
    /// Created by CreateTrackSpline; AppendPoint and SetFromSpline fetch the foreground Bezier
    /// component from it, so CreateTrackSpline must run before either.
    /// </summary>
    private GameObject m_splineObject;
    private Bezier m_trackSpline;

    /// <summary>
    /// Created on the first SendSplineToBackground and reused afterwards.
    /// </summary>
    private GameObject m_backgroundSplineObject;
    private Bezier m_backgroundTrackSpline;

    /// <summary>
    /// One selectable per joint, in track order, so list index i is joint i. A joint sits every
    /// (ControlPointsPerCurveCount - 1) Bezier control points.
    /// </summary>
    private List<TrackEditorSelectable> m_controlPoints = new List<TrackEditorSelectable>();
    /// <summary>
    /// One selectable per curve; list index i equals that section's SectionIndex and Bezier curve
    /// i.
    /// </summary>
    private List<TrackEditorSelectable> m_sections = new List<TrackEditorSelectable>();

    /// <summary>
    /// Holds the disabled selectables of the stashed track, with all points before all sections;
    /// MergeBackgroundIntoForeground relies on that order.
    /// </summary>
    private List<TrackEditorSelectable> m_backgroundSelectables = new List<TrackEditorSelectable>();
    
    /// <summary>
    /// Modifiers waiting to be reattached by Update; ClearSpline destroys any still waiting.
    /// </summary>
    private List<TrackEditorTrackModifier> m_modifiersPendingReattach = new List<TrackEditorTrackModifier>();

    /// <summary>
    /// These three return zero or false until a foreground Bezier exists.
    /// </summary>
    public int CurveCount { get { return m_trackSpline != null ? m_trackSpline.CurveCount : 0; } }
    public int ControlPointsPerCurveCount { get { return m_trackSpline != null ? m_trackSpline.ControlPointsPerCurveCount : 0; } }
    public bool Loop { get { return m_trackSpline != null ? m_trackSpline.Loop : false; } }

    public List<TrackEditorSelectable> ControlPoints { get { return m_controlPoints; } }
    public List<TrackEditorSelectable> Sections { get { return m_sections; } }

    /// <summary>
    /// Write-only; silently ignored while no foreground Bezier exists.
    /// </summary>
    public Bezier.ControlPointMode GlobalMode { set { if(m_trackSpline != null) { m_trackSpline.ChangeGlobalMode(value); } } }
    public Bezier BezierSpline { get { return m_trackSpline; } }
    public Bezier BackgroundSpline { get { return m_backgroundTrackSpline; } }

    /// <summary>
    /// Never read here except to hand it to each selectable in CreateSelectable, as is TrackEditor
    /// below.
    /// </summary>
    public Canvas Canvas { private get; set; }
    public TrackEditor TrackEditor { private get; set; }
    public TrackManager TrackManager { get; set; }

    /// <summary>
    /// These assume at least one, two or three joints; the cast yields null for a joint that is not
    /// a TrackEditorSplinePoint.
    /// </summary>
    public TrackEditorSplinePoint LastPoint { get { return ControlPoints[ControlPoints.Count - 1] as TrackEditorSplinePoint; } }
    public TrackEditorSplinePoint LastHelper { get { return ControlPoints[ControlPoints.Count - 2] as TrackEditorSplinePoint; } }
    public TrackEditorSplinePoint PrevPoint { get { return ControlPoints[ControlPoints.Count - 3] as TrackEditorSplinePoint; } }

    /// <summary>
    /// The setter replaces the list object, so ClearSpline and Update act on whatever list was last
    /// assigned.
    /// </summary>
    public List<TrackEditorTrackModifier> ModifiersPendingReattach { get { return m_modifiersPendingReattach; } set { m_modifiersPendingReattach = value; } }

    /// <summary>
    /// Sum of all section lengths; zero when there are no sections.
    /// </summary>
    public float TrackLength
    {
        get
        {
            float length = 0.0f;
            for (int i = 0; i < Sections.Count; ++i)
            {
                length += (Sections[i] as TrackEditorSplineSection).Length;
            }
            return length;
        }
    }

    public List<TrackEditorSelectable> BackgroundSelectables { get { return m_backgroundSelectables; } }

    /// <summary>
    /// True only when every joint and section reports IsFinalized; an empty track counts as
    /// finalized.
    /// </summary>
    public bool AreSelectablesFinalized
    {
        get
        {
            for (int i = 0; i < ControlPoints.Count; ++i)
            {
                if (!ControlPoints[i].IsFinalized)
                    return false;
            }
            for (int i = 0; i < Sections.Count; ++i)
            {
                if (!Sections[i].IsFinalized)
                    return false;
            }
            return true;
        }
    }
    
    // Use this for initialization
    void Start()
    {
        // Only the joint and section prefabs are required; the first and last prefabs may be left
        // unset, and the Setup methods then skip their work.
        if (m_controlPointPrefab == null || m_sectionPrefab == null)
        {
            Debug.LogError("Unset member in TrackEditorSpline");
        }

        // Has effect only if a foreground Bezier already exists at this point, since the setter
        // ignores a null spline.
        GlobalMode = Bezier.ControlPointMode.Aligned;
    }

    /// <summary>
    /// Two passes over the sections: first gather the overall height range, then recolour each
    /// section against that range and its distance from the camera.
    /// </summary>
    void Update()
    {
        // pass the min/max height to our section so they can color accordingly
        float minHeight = float.MaxValue;
        float maxHeight = float.MinValue;
        for (int i = 0; i < Sections.Count; ++i)
        {
            TrackEditorSplineSection section = Sections[i] as TrackEditorSplineSection;
            if (section.MinHeight < minHeight)
                minHeight = section.MinHeight;

            if (section.MaxHeight > maxHeight)
                maxHeight = section.MaxHeight;
        }

        // handle coloration of sections
        for (int i = 0; i < Sections.Count; ++i)
        {
            TrackEditorSplineSection section = Sections[i] as TrackEditorSplineSection;
            // The camera distance is taken to the midpoint of the section's two end joints.
            // Distance/200 is clamped to [0.2, 0.8]: 20 units gives 0.2, 100 gives 0.5 and 500
            // gives 0.8.
            float distanceFromCenter = Vector3.Distance(TrackEditor.CurrentCamera.transform.position, (section.FirstPoint.transform.position + section.LastPoint.transform.position) * 0.5f);
            section.RefreshMaterialColor(minHeight, maxHeight, 
                                         Mathf.Max(0.2f, Mathf.Min(0.8f, distanceFromCenter / 200.0f)));
        }

        // handle modifiers ready to reattach
        if (m_modifiersPendingReattach.Count > 0 && AreSelectablesFinalized)
        {
            for(int i = 0; i < m_modifiersPendingReattach.Count; ++i)
            {
                if(!m_modifiersPendingReattach[i].ReattachToTrack())
                {
                    Destroy(m_modifiersPendingReattach[i].gameObject);
                }
            }
            m_modifiersPendingReattach.Clear();
        }
    }

    /// <summary>
    /// Must run before the first AppendPoint or SetFromSpline, which read the foreground Bezier
    /// from this object.
    /// </summary>
    public void CreateTrackSpline()
    {
        CreateSpline(out m_splineObject);
    }

    /// <summary>
    /// Rebuilds the foreground from srcSpline, optionally limited to the startIndex..endIndex range
    /// that CopyTo receives. The source is first copied into a fresh spline object, so clearing the
    /// foreground cannot disturb it. Passing the current foreground spline does nothing.
    /// </summary>
    public void SetFromSpline(Bezier srcSpline, bool clearProcedural = true, int startIndex = -1, int endIndex = -1, bool skipExtremityPrefabs = false)
    {
        if (m_trackSpline == srcSpline)
            return;

        GameObject splineObject;
        CreateSpline(out splineObject);
        Bezier splineCopy = splineObject.GetComponent<Bezier>();
        srcSpline.CopyTo(ref splineCopy);

        ClearSpline(clearProcedural);

        // Needs m_splineObject, so CreateTrackSpline has to have run.
        if (m_trackSpline == null)
            m_trackSpline = m_splineObject.GetComponent<QuadraticBezier>();

        splineCopy.CopyTo(ref m_trackSpline, startIndex, endIndex);

        // A loop is opened here and its closing curve dropped, so the joints are built as an open
        // track. LoopSpline closes it again afterwards with its own helper joint and tangents.
        bool wasLooping = m_trackSpline.Loop;
        if (m_trackSpline.Loop)
        {
            m_trackSpline.Loop = false;
            m_trackSpline.RemoveLastCurve();
        }

        // Stride between joints in the Bezier control point array. With 3 control points per curve
        // it is 2, so selectables are made for control points 0, 2, 4 and so on.
        int controlPointsPerCurveCount = m_trackSpline.ControlPointsPerCurveCount - 1;
        TrackEditorSelectable prevSelectable = null;
        TrackEditorSelectable currSelectable = null;
        int count = 0;
        while (count < m_trackSpline.ControlPointCount)
        {
            // The end prefabs are used only for the first and final joints, and not at all when
            // skipExtremityPrefabs is set; null falls back to the default joint prefab.
            TrackEditorSelectable prefab = skipExtremityPrefabs ? null : 
                                           ((count == 0) ? m_firstPointPrefab : 
                                           ((count == m_trackSpline.ControlPointCount - 1) ? m_lastPointPrefab : null));
            currSelectable = AddControlPoint(m_trackSpline.GetControlPoint(count), prefab);
            // Marks every other joint as a helper, starting with joint 1. With stride 2: count 0
            // gives 0 (not a helper), 2 gives 2 (helper), 4 gives 0, 6 gives 2.
            if (count % (2 * controlPointsPerCurveCount) > 0)
            {
                currSelectable.IsHelper = true;
            }
            // Each consecutive pair of joints gets one section, so n joints give n - 1 sections
            // before looping.
            if (prevSelectable != null)
            {
                AddSection(prevSelectable, currSelectable);
            }
            prevSelectable = currSelectable;
            count += controlPointsPerCurveCount;
        }

        if (wasLooping)
        {
            LoopSpline();
        }
        RefreshAllRenderPoints();
    }

    /// <summary>
    /// Applies save data by position, section i from entry i; a null array is ignored, and the
    /// array is expected to be no longer than the section list.
    /// </summary>
    public void SetTrackData(Track.SectionSaveData [] sectionData)
    {
        if(sectionData != null)
        {
            for (int i = 0; i < sectionData.Length; ++i)
            {
                (m_sections[i] as TrackEditorSplineSection).SetFromSaveData(sectionData[i]);
            }
        }
    }

    /// <summary>
    /// Moves the current track into the background. The Bezier is copied and the selectables are
    /// kept but disabled. The foreground lists are emptied without destroying the selectables,
    /// which the background list now holds.
    /// </summary>
    public void SendSplineToBackground()
    {
        if (m_backgroundSplineObject == null)
        {
            CreateSpline(out m_backgroundSplineObject);
        }

        // The previous background list is emptied here without destroying its entries.
        m_backgroundTrackSpline = m_backgroundSplineObject.GetComponent<QuadraticBezier>();
        m_backgroundSelectables.Clear();

        m_backgroundSelectables.AddRange(m_controlPoints);
        m_backgroundSelectables.AddRange(m_sections);

        foreach(var c in m_backgroundSelectables)
        {
            c.Enabled = false;
        }

        // The copy must happen before ClearPoints below empties the foreground Bezier.
        m_trackSpline.CopyTo(ref m_backgroundTrackSpline);

        m_trackSpline.ClearPoints();
        m_trackSpline.Loop = false;
        m_controlPoints.Clear();
        m_sections.Clear();
    }

    /// <summary>
    /// The background Bezier and selectables are saved into temporaries before
    /// SendSplineToBackground overwrites both. The saved ones are then restored as the foreground,
    /// sorted back into joint and section lists and re-enabled.
    /// </summary>
    public void SwitchBackgroundAndForegroundSplines()
    {
        GameObject tempSplineObject = null;
        CreateSpline(out tempSplineObject);

        Bezier tempSpline = tempSplineObject.GetComponent<QuadraticBezier>();
        m_backgroundTrackSpline.CopyTo(ref tempSpline);
        List<TrackEditorSelectable> tempSelectables = new List<TrackEditorSelectable>();
        tempSelectables.AddRange(m_backgroundSelectables);

        SendSplineToBackground();

        tempSpline.CopyTo(ref m_trackSpline);
        foreach (var c in tempSelectables)
        {
            if (c is TrackEditorSplinePoint)
            {
                m_controlPoints.Add(c);
            }
            if(c is TrackEditorSplineSection)
            {
                m_sections.Add(c);
            }
            c.Visible = true;
            c.Enabled = true;
        }
    }

    /// <summary>
    /// Replaces numSections foreground sections starting at sectionStartIndex with the background
    /// track. The foreground region is first collapsed to a single curve. The background Bezier is
    /// then stitched into it, and the background selectables are moved into the foreground lists.
    /// Finally all neighbour links and endpoints are rebuilt.
    /// </summary>
    public void MergeBackgroundIntoForeground(int sectionStartIndex, int numSections)
    {
        bool wasLooping = sectionStartIndex == m_controlPoints.Count - numSections;

        // clean up section
        for (int i = numSections; i > 1; --i)
        {
            // Runs numSections - 1 times. For example numSections 3 removes two curves, two
            // sections and up to two joints, leaving one curve over the region; numSections 1
            // removes nothing.
            m_trackSpline.RemoveCurve(sectionStartIndex);
            RemoveSection(sectionStartIndex);
            if (sectionStartIndex < m_controlPoints.Count - 1)
            {
                RemoveControlPoint(sectionStartIndex + 1);
            }
        }

        // get rid of hidden splining end points
        m_backgroundTrackSpline.RemoveLastCurve();

        // stitch spline in place: remove one section + one control point
        m_trackSpline.InsertSpline(sectionStartIndex, m_backgroundTrackSpline);

        // fix selectable order            
        int controlPointIndex = 0;
        // Counts the background joints and sections; numSections is reused here as the background
        // section count.
        numSections = 0;
        foreach (var c in m_backgroundSelectables)
        {
            if (c is TrackEditorSplinePoint)
            {
                ++controlPointIndex;
            }
            if (c is TrackEditorSplineSection)
            {
                ++numSections;
            }
        }

        // Because points come first, controlPointIndex - 1 is the last background joint. With 4
        // joints and 3 sections (7 entries) this is entry 3.
        TrackEditorSelectable pointToRemove = m_backgroundSelectables[controlPointIndex - 1];
        Destroy(pointToRemove.gameObject);
        m_backgroundSelectables.Remove(pointToRemove);
        --controlPointIndex;

        // After the joint is removed, controlPointIndex + numSections - 1 is the last entry, the
        // final background section. In the example that is 3 + 3 - 1 = 5 of the 6 remaining
        // entries.
        TrackEditorSelectable sectionToRemove = m_backgroundSelectables[controlPointIndex + numSections - 1];
        Destroy(sectionToRemove.gameObject);
        m_backgroundSelectables.Remove(sectionToRemove);
        --numSections;

        // The first background joint is not inserted, because the foreground already has a joint
        // at sectionStartIndex. The following joints go in right after it.
        int sId = sectionStartIndex;
        int cpId = sectionStartIndex;
        foreach (var sel in m_backgroundSelectables)
        {
            if (sel is TrackEditorSplinePoint)
            {
                if (cpId > sectionStartIndex)
                {
                    InsertControlPoint(cpId, Vector3.zero, null, sel);
                }
                ++cpId;
            }
            if (sel is TrackEditorSplineSection)
            {
                // Joint 0 is only a placeholder for both endpoints; the rewiring loop below
                // assigns the real ones.
                InsertSection(sId, m_controlPoints[0], m_controlPoints[0], sel);
                ++sId;
            }

            // make the selectable fit its new parameters
            sel.Visible = false;
            sel.Visible = true;

            sel.Enabled = true;
        }

        // reaffect all section's points
        sId = sectionStartIndex;
        for(int i = 0; i < m_sections.Count; ++i)
        {
            TrackEditorSplineSection section = (m_sections[i] as TrackEditorSplineSection);
            section.LeftNeighbour = m_sections[i > 0 ? i - 1 : m_sections.Count - 1];
            section.LeftNeighbour.RightNeighbour = section;
            section.RightNeighbour = m_sections[i < m_sections.Count - 1 ? i + 1 : 0];
            section.RightNeighbour.LeftNeighbour = section;
            section.FirstPoint = m_controlPoints[i];
            section.LastPoint = m_controlPoints[i < m_controlPoints.Count - 1 ? i + 1 : 0];
        }

        // Joints are relinked the same ring-wise way, and each one's stored original tangents are
        // invalidated.
        cpId = sectionStartIndex;
        for(int i = 0; i < m_controlPoints.Count; ++i)
        {
            TrackEditorSplinePoint splinePoint = (m_controlPoints[i] as TrackEditorSplinePoint);
            splinePoint.LeftNeighbour = m_controlPoints[i > 0 ? i - 1 : m_controlPoints.Count - 1];
            splinePoint.LeftNeighbour.RightNeighbour = splinePoint;
            splinePoint.RightNeighbour = m_controlPoints[i < m_controlPoints.Count - 1 ? i + 1 : 0];
            splinePoint.RightNeighbour.LeftNeighbour = splinePoint;
            splinePoint.InvalidateOriginalTangents();
        }

        // update helper points
        for(int i = 0; i <= numSections; ++i)
        {
            if(i % 2 > 0)
            {
                UpdateHelperPoint((sectionStartIndex + i) * (ControlPointsPerCurveCount - 1), false);
            }
        }
    }

    /// <summary>
    /// Clears the background Bezier and destroys only background selectables that were not adopted
    /// into the foreground lists.
    /// </summary>
    public void ClearBackgroundTrack()
    {
        m_backgroundTrackSpline.ClearPoints();
        foreach(TrackEditorSelectable sel in m_backgroundSelectables)
        {
            if(!m_controlPoints.Contains(sel) && !m_sections.Contains(sel))
            {
                Destroy(sel.gameObject);
            }
        }
        m_backgroundSelectables.Clear();
    }

    /// <summary>
    /// Always returns true. The first point creates a degenerate curve with all three control
    /// points at the click, plus two joints and one section. Later points append a straight section
    /// whose tangent sits halfway between the last joint and the new point.
    /// </summary>
    public bool AppendPoint(Vector3 point)
    {
        if (m_trackSpline == null || m_trackSpline.CurveCount == 0)
        {
            // Reads from m_splineObject, so CreateTrackSpline must have run; automatic tangent
            // enforcement is switched off for the new curve.
            m_trackSpline = m_splineObject.GetComponent<QuadraticBezier>();
            m_trackSpline.AutoEnforce = false;
            m_trackSpline.SetInitialCurve(new Vector3[] { point, point, point });
            RefreshAllRenderPoints();

            AddControlPoint(point, m_firstPointPrefab);
            AddControlPoint(point, null);
            AddSection(m_controlPoints[m_controlPoints.Count - 2], m_controlPoints[m_controlPoints.Count - 1]);
        }
        else
        {
            Vector3 tangentPoint = (m_trackSpline.GetControlPoint(LastPoint.PointIndex) + point) * 0.5f;
            AppendSection(tangentPoint, point);
        }

        return true;
    }

    /// <summary>
    /// lineD1 points from the last joint back to its incoming tangent, so the ray along -lineD1
    /// continues the track past its end. The new tangent is that ray's closest point to the ray
    /// from the new point along its tangent, which keeps the last joint smooth. Nothing is appended
    /// when ComputeClosestPointsOnTwoRays returns false.
    /// </summary>
    public bool AppendPoint(Vector3 point, Vector3 tangent)
    {
        bool result = false;

        Vector3 lineP1 = m_trackSpline.GetControlPoint(m_trackSpline.ControlPointCount - 1);
        Vector3 lineD1 = m_trackSpline.GetControlPoint(m_trackSpline.ControlPointCount - 2) - lineP1;

        Vector3 closestPoint1, closestPoint2;
        if (GeomHelper.ComputeClosestPointsOnTwoRays(
            out closestPoint1, out closestPoint2,
            new Ray(lineP1, -lineD1), new Ray(point, tangent)))
        {
            result = AppendSection(closestPoint1, point);
        }

        return result;
    }

    /// <summary>
    /// index is a Bezier control point index. A single curve, or a two-curve loop, is cleared
    /// entirely. An end joint of an open track drops its end section. Any other joint merges the
    /// two sections meeting there: with stride 2, index 6 is joint 3, which merges sections 2 and
    /// 3.
    /// </summary>
    public void RemovePoint(int index)
    {
        if (m_trackSpline.CurveCount == 1 ||
            (Loop && m_trackSpline.CurveCount == 2))
        {
            ClearSpline();
        }
        else if (index == 0 && !Loop)
        {
            RemoveFirstSection();
        }
        else if (index == m_trackSpline.ControlPointCount - 1 && !Loop)
        {
            RemoveLastSection();
        }
        else
        {
            int controlPointsPerCurveCount = m_trackSpline.ControlPointsPerCurveCount - 1;
            MergeSections(index / controlPointsPerCurveCount - 1, index / controlPointsPerCurveCount);
        }
    }

    /// <summary>
    /// The new curve takes the normal, curvature and width stored at index CurveCount, read before
    /// the append, which is the current end joint. A joint and a section are then added for it.
    /// Always returns true.
    /// </summary>
    public bool AppendSection(Vector3 tangentPoint, Vector3 lastControlPoint)
    {
        m_trackSpline.AppendCurve(new Vector3 [] { tangentPoint, lastControlPoint }, m_trackSpline.GetNormal(m_trackSpline.CurveCount),
                                  m_trackSpline.GetCurvature(m_trackSpline.CurveCount), m_trackSpline.GetWidth(m_trackSpline.CurveCount));
        AddControlPoint(lastControlPoint, null);
        AddSection(m_controlPoints[m_controlPoints.Count - 2], m_controlPoints[m_controlPoints.Count - 1]);

        return true;
    }

    /// <summary>
    /// Places the preset relative to the last joint. The preset is rotated to face along that
    /// joint's Direction, or +X when only one joint exists, with the spline normal as up. It is
    /// then scaled and offset to the joint's position. Each preset curve becomes one appended
    /// section, flagged as a preview when requested, and the preset normals are carried over.
    /// </summary>
    public bool AppendPreset(TrackEditorPreset preset, bool mirror, float scale, bool preview)
    {
        int editCurveCount = m_trackSpline.CurveCount;

        Vector3 offset = ControlPoints[ControlPoints.Count - 1].transform.position;
        Quaternion rotation = Quaternion.LookRotation(Vector3.right, m_trackSpline.GetNormal(editCurveCount));
        if (ControlPoints.Count > 1)
        {
            rotation = Quaternion.LookRotation((ControlPoints[ControlPoints.Count - 1] as TrackEditorSplinePoint).Direction, m_trackSpline.GetNormal(editCurveCount));
        }
        for (int i = 0; i < preset.Bezier.ControlPointCount - 1; i += preset.Bezier.ControlPointsPerCurveCount - 1)
        {
            // Reads the tangent at i + 1 and the end at i + 2 of each preset curve; mirroring
            // negates the preset-local y before rotation.
            Vector3 tangentPoint = preset.Bezier.GetControlPoint(i + 1);
            if (mirror)
                tangentPoint.y = -tangentPoint.y;

            Vector3 lastControlPoint = preset.Bezier.GetControlPoint(i + 2);
            if (mirror)
                lastControlPoint.y = -lastControlPoint.y;

            AppendSection(rotation * tangentPoint * scale + offset, rotation * lastControlPoint * scale + offset);

            (Sections[Sections.Count - 1] as TrackEditorSplineSection).Preview = preview;

            // Marks the end joint of preset curves 0, 2, 4 and so on as helpers. With stride 2, i
            // = 0 and 4 qualify and i = 2 does not.
            if (i % (2 * (preset.Bezier.ControlPointsPerCurveCount - 1)) == 0)
            {
                ControlPoints[ControlPoints.Count - 1].IsHelper = true;
            }
        }
        // Preset normals 1..CurveCount belong to the joints after the start and land at
        // editCurveCount + i. Mirroring negates z, and the normals are rotated but not scaled.
        for (int i = 1; i <= preset.Bezier.CurveCount; ++i)
        {
            Vector3 normal = preset.Bezier.GetNormal(i).normalized;
            if (mirror)
                normal.z = -normal.z;

            m_trackSpline.SetNormal(editCurveCount + i, rotation * normal);
        }

        return true;
    }

    /// <summary>
    /// Recomputes the last preset.Bezier.CurveCount curves in place, assuming AppendPreset placed
    /// them. It rebuilds the same rotation and offset from the joint where the preset began, then
    /// moves joints and tangents to the newly scaled and mirrored positions.
    /// </summary>
    public void RefreshPreset(TrackEditorPreset preset, bool mirror, float scale, float twistAngle)
    {
        int editCurveCountStart = m_trackSpline.CurveCount - preset.Bezier.CurveCount;
        Vector3 offset = m_trackSpline.GetControlPoint(m_trackSpline.ControlPointCount - preset.Bezier.ControlPointCount);
        Quaternion rotation = Quaternion.LookRotation(Vector3.right, m_trackSpline.GetNormal(editCurveCountStart));
        if (editCurveCountStart > 0)
        {
            rotation = Quaternion.LookRotation((ControlPoints[editCurveCountStart] as TrackEditorSplinePoint).Direction, m_trackSpline.GetNormal(editCurveCountStart));
        }
        for (int i = 1; i < preset.Bezier.ControlPointCount; ++i)
        {
            int sectionCPId = m_trackSpline.ControlPointCount - preset.Bezier.ControlPointCount + i;
            Vector3 pos = preset.Bezier.GetControlPoint(i);
            if (mirror)
                pos.y = -pos.y;

            Vector3 newPos = rotation * pos * scale + offset;
            // Control points on a joint boundary move both the Bezier point and the joint
            // selectable, whose index is sectionCPId / stride; the others are tangents.
            if (i % (ControlPointsPerCurveCount - 1) == 0)
            {
                UpdateControlPoint(sectionCPId, newPos, false, false);
                ControlPoints[sectionCPId / (ControlPointsPerCurveCount - 1)].SetPosition(newPos);
            }
            else
            {
                UpdateTangentPoint(sectionCPId, newPos);
            }
        }
        for (int i = 1; i <= preset.Bezier.CurveCount; ++i)
        {
            Vector3 normal = preset.Bezier.GetNormal(i).normalized;
            if (mirror)
                normal.z = -normal.z;

            // compute rotation around tangent axis
            Vector3 axis = preset.Bezier.GetDirection((i - 1) * (ControlPointsPerCurveCount - 1), 1.0f).normalized;
            // Twist grows linearly along the preset: with twistAngle 90 and 3 curves, the normals
            // turn by 30, 60 and 90 degrees about the preset's own direction. The twist is applied
            // before the placement rotation.
            Quaternion twistRot = Quaternion.AngleAxis(twistAngle * (float)i / (float)preset.Bezier.CurveCount, axis);
            // UpdateNormal takes a control point index and divides by the stride again internally.
            UpdateNormal((editCurveCountStart + i) * (ControlPointsPerCurveCount - 1), rotation * twistRot * normal);
        }
    }

    /// <summary>
    /// Drops one end section per preset curve; always returns true.
    /// </summary>
    public bool RemovePreset(TrackEditorPreset preset)
    {
        for (int i = 0; i < preset.Bezier.CurveCount; ++i)
        {
            RemoveLastSection();
        }

        return true;
    }

    /// <summary>
    /// Empties the foreground Bezier and destroys every joint and section. BlockRenderPointsRefresh
    /// is set on every selectable before any Destroy runs, so each neighbour is already flagged
    /// when its partner goes. Pending modifiers are destroyed as well. With clearProcedural, the
    /// TrackManager's procedural content is cleared too.
    /// </summary>
    public void ClearSpline(bool clearProcedural = true)
    {
        if (m_trackSpline == null)
            return;

        m_trackSpline.ClearPoints();
        m_trackSpline.Loop = false;

        for(int i = 0; i < ControlPoints.Count; ++i)
        {
            ControlPoints[i].BlockRenderPointsRefresh = true;
        }
        for(int i = 0; i < Sections.Count; ++i)
        {
            Sections[i].BlockRenderPointsRefresh = true;
        }
        for(int i = 0; i < ControlPoints.Count; ++i)
        {
            ControlPoints[i].Destroy();
        }
        for(int i = 0; i < Sections.Count; ++i)
        {
            Sections[i].Destroy();
        }
        m_controlPoints.Clear();
        m_sections.Clear();

        if(clearProcedural)
        {
            TrackManager.ClearProcedural();
        }

        // handle any pending modifier reattach
        for(int i = 0; i < m_modifiersPendingReattach.Count; ++i)
        {
            Destroy(m_modifiersPendingReattach[i].gameObject);
        }
        m_modifiersPendingReattach.Clear();
    }

    /// <summary>
    /// Destroys every background selectable via its own Destroy, unlike ClearBackgroundTrack, which
    /// spares adopted ones.
    /// </summary>
    public void ClearBackgroundSpline(bool clearProcedural = true)
    {
        if (m_backgroundTrackSpline == null)
            return;

        m_backgroundTrackSpline.ClearPoints();
        m_backgroundTrackSpline.Loop = false;

        foreach(var c in BackgroundSelectables)
        {
            c.Destroy();
        }
        m_backgroundSelectables.Clear();
        if(clearProcedural)
        {
            TrackManager.ClearProcedural();
        }
    }

    /// <summary>
    /// Before section 0 is removed, its right neighbour takes over its left link, which is null on
    /// an open track. RemoveSection and RemoveControlPoint then shift the remaining indices down.
    /// Finally the new first joint is rebuilt with the first-point prefab. Always returns true.
    /// </summary>
    public bool RemoveFirstSection()
    {
        m_trackSpline.RemoveFirstCurve();
        TrackEditorSelectable firstSection = m_sections[0];
        if (firstSection.RightNeighbour)
        {
            firstSection.RightNeighbour.LeftNeighbour = firstSection.LeftNeighbour;
            firstSection.RightNeighbour = null;
        }
        RemoveSection(0);
        RemoveControlPoint(0);

        // reform first point
        SetupFirstPoint();

        return true;
    }

    /// <summary>
    /// Mirror of RemoveFirstSection for the track end, rebuilding the new final joint with the
    /// last-point prefab; always returns true.
    /// </summary>
    public bool RemoveLastSection()
    {
        m_trackSpline.RemoveLastCurve();
        RemoveSection(m_sections.Count - 1);
        RemoveControlPoint(m_controlPoints.Count - 1);

        // reform last point
        SetupLastPoint();
        return true;
    }

    /// <summary>
    /// Replaces the joint 0 selectable with a fresh one from the first-point prefab at the same
    /// position. The old one is removed first, so neighbour lookup during insertion sees the list
    /// without it. Section 0, and in a loop the closing section, are repointed to the new joint.
    /// </summary>
    public void SetupFirstPoint()
    {
        if(m_firstPointPrefab == null)
            return;

        TrackEditorSelectable firstControlPoint = m_controlPoints[0];
        TrackEditorSelectable firstSection = m_sections[0];
        RemoveControlPoint(0);
        InsertControlPoint(0, firstControlPoint.transform.position, m_firstPointPrefab, null);
        (firstSection as TrackEditorSplineSection).FirstPoint = m_controlPoints[0];
        if (Loop)
        {
            (m_sections[m_sections.Count - 1] as TrackEditorSplineSection).LastPoint = m_controlPoints[0];
        }
    }

    public void SetupLastPoint()
    {
        if (m_lastPointPrefab == null)
            return;

        // In a loop, the final joint is the helper that closes the ring, so the joint before it is
        // rebuilt. Sections Count-2 and Count-3 start and end at that joint.
        int index = Loop ? m_controlPoints.Count - 2 : m_controlPoints.Count - 1;
        TrackEditorSelectable lastControlPoint = m_controlPoints[index];
        RemoveControlPoint(index);
        if (!Loop)
        {
            AddControlPoint(lastControlPoint.transform.position, m_lastPointPrefab);
            (m_sections[m_sections.Count - 1] as TrackEditorSplineSection).LastPoint = m_controlPoints[index];
        }
        else
        {
            InsertControlPoint(index, lastControlPoint.transform.position, m_lastPointPrefab, null);
            (m_sections[m_sections.Count - 2] as TrackEditorSplineSection).FirstPoint = m_controlPoints[index];
            (m_sections[m_sections.Count - 3] as TrackEditorSplineSection).LastPoint = m_controlPoints[index];
        }
    }

    /// <summary>
    /// Swaps the joint at pointIndex for a default-prefab joint and repoints the sections on both
    /// sides; pointIndex must be at least 1, because section pointIndex - 1 is always updated.
    /// </summary>
    public void SetupMiddlePoint(int pointIndex)
    {
        if (m_controlPointPrefab == null)
            return;

        TrackEditorSelectable middleControlPoint = m_controlPoints[pointIndex];
        RemoveControlPoint(pointIndex);
        middleControlPoint = InsertControlPoint(pointIndex, middleControlPoint.transform.position, m_controlPointPrefab, null);

        // The last joint of an open track is no section's FirstPoint.
        if (pointIndex < m_sections.Count || Loop)
        {
            (m_sections[pointIndex] as TrackEditorSplineSection).FirstPoint = middleControlPoint;
        }
        (m_sections[pointIndex - 1] as TrackEditorSplineSection).LastPoint = middleControlPoint;
    }
    
    /// <summary>
    /// On a loop only, rotates the track start by one joint. The Bezier curves are shifted, section
    /// 0 and joint 0 are dropped, and a new joint is appended where the old first one was, keeping
    /// its helper flag. A new closing section runs from it to the new joint 0.
    /// </summary>
    public void ShiftControlPointsLeft()
    {
        if (!Loop || m_trackSpline.ControlPointCount == 0)
            return;

        // Read before ShiftCurvesLeft changes which point is at index 0.
        Vector3 firstPointPos = m_trackSpline.GetControlPoint(0);

        TrackEditorSelectable firstPoint = m_controlPoints[0];
        m_trackSpline.ShiftCurvesLeft();
        RemoveSection(0);
        RemoveControlPoint(0);

        TrackEditorSelectable newPoint = InsertControlPoint(m_controlPoints.Count, firstPointPos, null);
        newPoint.IsHelper = firstPoint.IsHelper;
        InsertSection(m_sections.Count, newPoint, m_controlPoints[0]);

        (m_sections[0] as TrackEditorSplineSection).FirstPoint = m_controlPoints[0];
        (m_sections[m_sections.Count - 1] as TrackEditorSplineSection).LastPoint = m_controlPoints[0];
        (m_sections[m_sections.Count - 2] as TrackEditorSplineSection).LastPoint = m_controlPoints[m_controlPoints.Count - 1];
        (m_controlPoints[0] as TrackEditorSplinePoint).InvalidateOriginalTangents();
    }

    /// <summary>
    /// Splits a section's curve at t = 0.5 and returns the new joint, or null when the Bezier
    /// refuses. With stride 2, splitting section 3 puts the new joint at control point 8 as joint
    /// 4. A new section 4 runs from it to the old end, and section 3 now ends at it.
    /// </summary>
    public TrackEditorSelectable SplitSection(int sectionIndex)
    {
        int controlPointsPerCurveCount = m_trackSpline.ControlPointsPerCurveCount - 1;
        if (!m_trackSpline.SplitCurve(sectionIndex, 0.5f))
            return null;

        Vector3 splitPointPos = m_trackSpline.GetControlPoint((sectionIndex + 1) * controlPointsPerCurveCount);
        TrackEditorSplineSection splitSection = (m_sections[sectionIndex] as TrackEditorSplineSection);
        TrackEditorSplinePoint newPoint = InsertControlPoint(((TrackEditorSplinePoint) splitSection.FirstPoint).PointIndex / controlPointsPerCurveCount + 1, splitPointPos, null) as TrackEditorSplinePoint;
        InsertSection(splitSection.SectionIndex + 1, newPoint, splitSection.LastPoint);
        (m_sections[splitSection.SectionIndex] as TrackEditorSplineSection).LastPoint = newPoint;
        return newPoint;
    }

    /// <summary>
    /// After the Bezier merge, the left section and the joint between the two are removed. The
    /// former right section, now at index leftSection, is returned: merging 2 and 3 drops section 2
    /// and joint 3. Returns null when the Bezier refuses the merge.
    /// </summary>
    public TrackEditorSelectable MergeSections(int leftSection, int rightSection)
    {
        int controlPointsPerCurveCount = m_trackSpline.ControlPointsPerCurveCount - 1;
        if (!m_trackSpline.MergeCurves(leftSection, rightSection))
            return null;

        RemoveSection(leftSection);
        RemoveControlPoint(rightSection);
        return m_sections[leftSection];
    }

    /// <summary>
    /// Walks the sections until their running length reaches trackDistance. With lengths 10 and 20,
    /// a distance of 10 returns section 0, 15 returns section 1, and 35 returns null. A distance of
    /// zero or less also returns null, because the loop never runs.
    /// </summary>
    public TrackEditorSplineSection FindSectionAtDistance(float trackDistance)
    {
        float length = 0.0f;
        int i = 0;
        TrackEditorSplineSection result = null;
        while(trackDistance > length && i < Sections.Count)
        {
            result = Sections[i] as TrackEditorSplineSection;
            length += result.Length;
            ++i;
        }
        return trackDistance <= length ? result : null;
    }

    /// <summary>
    /// Splits the section at its middle and marks the new joint as a helper.
    /// </summary>
    public void InsertSectionHelperPoint(int sectionIndex)
    {
        int controlPointsPerCurveCount = m_trackSpline.ControlPointsPerCurveCount - 1;
        TrackEditorSelectable helperPoint = SplitSection(sectionIndex);
        helperPoint.IsHelper = true;
    }
    
    /// <summary>
    /// index is the helper joint's Bezier control point. The joint is moved to the midpoint of its
    /// two tangents, making it a smooth pass-through. Its normal becomes the average of the
    /// neighbouring joints' normals, each first rotated from that neighbour's section direction
    /// into this joint's outgoing direction.
    /// </summary>
    public void UpdateHelperPoint(int index, bool enforceTangents = false)
    {
        int pointId = m_trackSpline.ComputePointIndex(index) / (m_trackSpline.ControlPointsPerCurveCount - 1);

        m_trackSpline.SetControlPoint(index, Vector3.Lerp(m_trackSpline.GetControlPoint(index-1),
                                                          m_trackSpline.GetControlPoint(index+1), 0.5f), false, false);
        if(enforceTangents)
        {
            m_trackSpline.EnforceModeAroundPoint(index);
        }

        // Control point indices of the previous and next joints; the three direction vectors are
        // the tangents leaving the previous joint, leaving this joint and arriving at the next
        // joint.
        int leftSectionIndex = index - (m_trackSpline.ControlPointsPerCurveCount - 1);
        int rightSectionIndex = index + (m_trackSpline.ControlPointsPerCurveCount - 1);
        Vector3 leftSectionDirection = (m_trackSpline.GetControlPoint(leftSectionIndex + 1) - m_trackSpline.GetControlPoint(leftSectionIndex)).normalized;
        Vector3 currSectionDirection = (m_trackSpline.GetControlPoint(index + 1) - m_trackSpline.GetControlPoint(index)).normalized;
        Vector3 rightSectionDirection = (m_trackSpline.GetControlPoint(rightSectionIndex) - m_trackSpline.GetControlPoint(rightSectionIndex - 1)).normalized;

        Vector3 newNormalLeft = Quaternion.FromToRotation(leftSectionDirection, currSectionDirection) * m_trackSpline.GetNormal(pointId - 1);
        Vector3 newNormalRight = Quaternion.FromToRotation(rightSectionDirection, currSectionDirection) * m_trackSpline.GetNormal(pointId + 1);

        m_trackSpline.SetNormal(pointId, Vector3.Slerp(newNormalLeft, newNormalRight, 0.5f));

        // Refreshes the line and mesh of neighbouring sections, but not colliders.
        RefreshRenderPointsAroundSection(pointId, true, false, true, true, true);
    }

    /// <summary>
    /// Moves the control point at Bezier index index, passing both tangent flags to the Bezier.
    /// When enforceAllTangents is set, the mode is also enforced around the point. Nearby sections
    /// are then refreshed.
    /// </summary>
    public void UpdateControlPoint(int index, Vector3 pos, bool moveNeighbourTangents = false, bool enforceAllTangents = false)
    {
        int pointId = m_trackSpline.ComputePointIndex(index) / (m_trackSpline.ControlPointsPerCurveCount - 1);

        m_trackSpline.SetControlPoint(index, pos, moveNeighbourTangents, enforceAllTangents);
        if (enforceAllTangents)
        {
            m_trackSpline.EnforceModeAroundPoint(index);
        }

        RefreshRenderPointsAroundSection(pointId, true, false, true, true, true);
    }

    /// <summary>
    /// Snapshots the vectors from the tangent's two neighbouring joints before and after the move.
    /// Each side's wide refresh runs only if that angle changed by more than 0.1 degree. With
    /// stride 2, tangent 5 maps to section 2.
    /// </summary>
    public void UpdateTangentPoint(int index, Vector3 pos)
    {
        Vector3 cp = m_trackSpline.GetControlPoint(index);
        Vector3 l1 = cp - m_trackSpline.GetControlPoint(index - 1);
        Vector3 r1 = cp - m_trackSpline.GetControlPoint(index + 1);

        m_trackSpline.SetControlPoint(index, pos, false, false);

        Vector3 newCp = m_trackSpline.GetControlPoint(index);
        Vector3 l2 = newCp - m_trackSpline.GetControlPoint(index - 1);
        Vector3 r2 = newCp - m_trackSpline.GetControlPoint(index + 1);
        RefreshRenderPointsAroundSection(m_trackSpline.ComputePointIndex(index) / (m_trackSpline.ControlPointsPerCurveCount - 1), true, false, true,
                                         Vector3.Angle(l1, l2) > 0.1f, Vector3.Angle(r1, r2) > 0.1f);
    }

    /// <summary>
    /// pointIndex is a control point index; dividing by the stride gives the joint, for example 6
    /// becomes joint 3 with stride 2. Only meshes are refreshed, not lines.
    /// </summary>
    public void UpdateNormal(int pointIndex, Vector3 normal)
    {
        int normalIndex = pointIndex / (m_trackSpline.ControlPointsPerCurveCount - 1);
        m_trackSpline.SetNormal(normalIndex, normal);

        RefreshRenderPointsAroundSection(normalIndex, false, false, true, true, true);
    }

    /// <summary>
    /// Same indexing as UpdateNormal, but composes rot with the current normal instead of replacing
    /// it.
    /// </summary>
    public void RotateNormal(int pointIndex, Quaternion rot)
    {
        int normalIndex = pointIndex / (m_trackSpline.ControlPointsPerCurveCount - 1);
        Vector3 normal = m_trackSpline.GetNormal(normalIndex);
        m_trackSpline.SetNormal(normalIndex, rot * normal);

        RefreshRenderPointsAroundSection(normalIndex, false, false, true, true, true);
    }

    /// <summary>
    /// Curvature is clamped to [-180, 180]. At a limit, only a change back inward is accepted: 170
    /// + 20 gives 180, then +5 returns false and -5 gives 175. A zero change at a limit also
    /// returns false.
    /// </summary>
    public bool AddCurvature(int pointIndex, float curvatureAngle)
    {
        bool done = true;

        int curvatureIndex = pointIndex / (m_trackSpline.ControlPointsPerCurveCount - 1);
        float curv = m_trackSpline.GetCurvature(curvatureIndex);
        if(Mathf.Abs(curv) < 180.0f || 
           (curv <= -180.0f && curvatureAngle > 0.0f) ||
           (curv >= 180.0f && curvatureAngle < 0.0f))
        {
            m_trackSpline.SetCurvature(curvatureIndex, Mathf.Max(-180.0f, Mathf.Min(180.0f, curv + curvatureAngle)));
            RefreshRenderPointsAroundSection(curvatureIndex, false, false, true, true, true);
        }
        else
        {
            done = false;
        }

        return done;
    }

    /// <summary>
    /// Width is clamped to [4, 20] with the same limit rule; &amp;&amp; binds tighter than ||, so
    /// the first clause is the open range. 19 + 3 gives 20, then +1 returns false and -1 gives 19.
    /// </summary>
    public bool AddWidth(int pointIndex, float increment)
    {
        bool done = true;

        int widthIndex = pointIndex / (m_trackSpline.ControlPointsPerCurveCount - 1);
        float width = m_trackSpline.GetWidth(widthIndex);
        if (width > 4.0f && width < 20.0f ||
           (width <= 4.0f && increment > 0.0f) ||
           (width >= 20.0f && increment < 0.0f))
        {
            m_trackSpline.SetWidth(widthIndex, Mathf.Max(4.0f, Mathf.Min(20.0f, width + increment)));
            RefreshRenderPointsAroundSection(widthIndex, false, false, true, true, true);
        }
        else
        {
            done = false;
        }

        return done;
        
    }

    // private functions
    private void CreateSpline(out GameObject splineObject)
    {
        // The new object is a child of this one at the world origin; its QuadraticBezier component
        // is assignable to the Bezier fields.
        splineObject = new GameObject();
        splineObject.name = "SplineObject";
        splineObject.AddComponent<QuadraticBezier>();
        splineObject.transform.parent = transform;
        splineObject.transform.position = Vector3.zero;
    }

    /// <summary>
    /// Closes an open track. The old end becomes a middle joint, a helper joint is appended halfway
    /// between the two ends, and a closing section links it to joint 0. The tangents on both sides
    /// are then bent toward the gap. End positions and tangent vectors are read before any of this
    /// changes them.
    /// </summary>
    public void LoopSpline()
    {
        Vector3 firstPointPos = m_trackSpline.GetControlPoint(0);
        Vector3 lastPointPos = m_trackSpline.GetControlPoint(m_trackSpline.ControlPointCount - 1);
        Vector3 firstTangent = m_trackSpline.GetControlPoint(1) - firstPointPos;
        Vector3 lastTangent = m_trackSpline.GetControlPoint(m_trackSpline.ControlPointCount - 2) - lastPointPos;
        SetupMiddlePoint(m_controlPoints.Count - 1);
        AppendPoint((firstPointPos + lastPointPos) * 0.5f);
        m_trackSpline.Loop = true;

        TrackEditorSplinePoint firstPoint = m_controlPoints[0] as TrackEditorSplinePoint;
        TrackEditorSplinePoint lastPoint = m_controlPoints[m_controlPoints.Count - 1] as TrackEditorSplinePoint;
        lastPoint.RightNeighbour = firstPoint;
        firstPoint.LeftNeighbour = lastPoint;

        TrackEditorSplineSection lastSection = AddSection(lastPoint, firstPoint) as TrackEditorSplineSection;

        lastPoint.IsHelper = true;
        Vector3 lastPointMiddleVec = (firstPointPos + lastPointPos) * 0.5f - lastPointPos;
        // Each new tangent length is half the half-gap divided by the cosine of its angle to the
        // gap, with the cosine floored at 0.5. For a half-gap of 10, an aligned tangent gets
        // length 5, and any angle of 60 degrees or more is capped at 10.
        Vector3 firstTangentDir = -lastTangent.normalized * 0.5f * lastPointMiddleVec.magnitude / Mathf.Max(Mathf.Cos(Vector3.Angle(-lastTangent, lastPointMiddleVec) * Mathf.Deg2Rad), 0.5f);
        Vector3 lastTangentDir = -firstTangent.normalized * 0.5f * lastPointMiddleVec.magnitude / Mathf.Max(Mathf.Cos(Vector3.Angle(-firstTangent, -lastPointMiddleVec) * Mathf.Deg2Rad), 0.5f);
        m_trackSpline.SetControlPoint(m_trackSpline.ControlPointCount - 3, lastPointPos + firstTangentDir, false, false);
        m_trackSpline.SetControlPoint(m_trackSpline.ControlPointCount - 1, firstPointPos + lastTangentDir, false, false);
        UpdateHelperPoint(lastPoint.PointIndex, false);
        // Keeps the helper selectable on the Bezier point that UpdateHelperPoint just moved.
        lastPoint.transform.position = m_trackSpline.GetControlPoint(lastPoint.PointIndex);

        ((lastSection.LeftNeighbour as TrackEditorSplineSection).FirstPoint as TrackEditorSplinePoint).InvalidateOriginalTangents();
        (lastSection.LastPoint as TrackEditorSplinePoint).InvalidateOriginalTangents();
    }

    /// <summary>
    /// Reverses LoopSpline. The last two sections are merged, which drops the helper joint, and the
    /// remaining closing section is removed. The wraparound links at both ends are then cleared
    /// before a full refresh.
    /// </summary>
    public void UnloopSpline()
    {
        MergeSections(m_sections.Count - 2, m_sections.Count - 1);
        RemoveSection(m_sections.Count - 1);
        m_trackSpline.Loop = false;
        TrackEditorSelectable firstPoint = m_controlPoints[0];
        TrackEditorSelectable lastPoint = m_controlPoints[m_controlPoints.Count - 1];
        firstPoint.LeftNeighbour = null;
        lastPoint.RightNeighbour = null;
        TrackEditorSelectable firstSection = m_sections[0];
        TrackEditorSelectable lastSection = m_sections[m_sections.Count - 1];
        firstSection.LeftNeighbour = null;
        lastSection.RightNeighbour = null;
        (firstSection as TrackEditorSplineSection).FirstPoint = firstPoint;
        (lastSection as TrackEditorSplineSection).LastPoint = lastPoint;
        RefreshAllRenderPoints();
    }

    public TrackEditorSplinePoint FindClosestControlPoint(Vector3 pos)
    {
        // find closest control point manually since the mouse ray for a line mesh collider is always off to some degree
        float minDist = float.MaxValue;
        TrackEditorSplinePoint closestCP = null;
        foreach(TrackEditorSplinePoint cp in ControlPoints)
        {
            // Squared distance gives the same ordering without a square root; null is returned
            // when there are no joints.
            float dist = (cp.transform.position - pos).sqrMagnitude;
            if(dist < minDist)
            {
                minDist = dist;
                closestCP = cp;
            }
        }

        return closestCP;
    }
    
    /// <summary>
    /// Both preview calls are forwarded unchanged to TrackManager.
    /// </summary>
    public void SyncEditorPreviews()
    {
        TrackManager.ForceEditorPreviews_Sync();
    }

    public void ClearEditorPreviewRequests()
    {
        TrackManager.ClearEditorPreviewRequests();
    }

    /// <summary>
    /// Clears the TrackManager's modifier save data, then has each section register its own in
    /// track order; OnSave does the same.
    /// </summary>
    public void OnPlay()
    {
        TrackManager.ClearModifierSaveData();
        for (int i = 0; i < Sections.Count; ++i)
        {
            (Sections[i] as TrackEditorSplineSection).RegisterModifierSaveData();
        }
    }

    public void OnSave()
    {
        TrackManager.ClearModifierSaveData();
        for (int i = 0; i < Sections.Count; ++i)
        {
            (Sections[i] as TrackEditorSplineSection).RegisterModifierSaveData();
        }
    }
    
    // spline refresh management
    public void RefreshAllRenderPoints()
    {
        // Refreshes line, collider and mesh for every section, without priority.
        foreach (var s in m_sections)
        {
            RefreshSectionRenderPoints((s as TrackEditorSplineSection).SectionIndex, true, true, true, false);
        }
    }

    /// <summary>
    /// Refreshes the immediate neighbours at priority, then four sections each way without
    /// priority. For section 5 that is 4..6, then 1..9; with refreshLeft false it is 5..6, then
    /// 5..9. Indices for which ComputeCurveIndex returns a negative value are skipped.
    /// </summary>
    public void RefreshRenderPointsAroundSection(int sectionIndex, bool refreshLine, bool refreshCollider, bool refreshMesh,
                                                 bool refreshLeft = true, bool refreshRight = true)
    {
        int iLeft = refreshLeft ? sectionIndex - 1 : sectionIndex;
        int iRight = refreshRight ? sectionIndex + 1 : sectionIndex;
        for (int i = iLeft; i <= iRight; ++i)
        {
            RefreshSectionRenderPoints(i, refreshLine, refreshCollider, refreshMesh, true);
        }

        iLeft = refreshLeft ? sectionIndex - 4 : sectionIndex;
        iRight = refreshRight ? sectionIndex + 4 : sectionIndex;
        for (int i = iLeft; i <= iRight; ++i)
        {
            RefreshSectionRenderPoints(i, refreshLine, refreshCollider, refreshMesh, false);
        }
    }

    public void RefreshSectionRenderPoints(int sectionIndex, bool refreshLine, bool refreshCollider, bool refreshMesh, bool prioritize)
    {
        // Section indices are passed through ComputeCurveIndex; a negative result means no section
        // is refreshed.
        sectionIndex = m_trackSpline.ComputeCurveIndex(sectionIndex);
        if (sectionIndex >= 0)
        {
            m_sections[sectionIndex].RefreshRenderPoints(refreshLine, refreshCollider, refreshMesh, prioritize);
        }
    }
    
    // selectable management
    public TrackEditorSelectable CreateSelectable(TrackEditorSelectable prefab, Vector3 pos, TrackEditorSelectable leftNeighbour, TrackEditorSelectable rightNeighbour)
    {
        // Instantiates the prefab as a child at pos and wires the spline, editor and canvas
        // references. Any non-null neighbour is linked in both directions.
        TrackEditorSelectable selectable = Instantiate(prefab);
        selectable.transform.parent = transform;
        selectable.transform.position = pos;

        selectable.TrackSpline = m_trackSpline;
        selectable.TrackEditorSpline = this;
        selectable.Canvas = Canvas;
        selectable.TrackEditor = TrackEditor;
        if (leftNeighbour != null)
        {
            selectable.LeftNeighbour = leftNeighbour;
            leftNeighbour.RightNeighbour = selectable;
        }
        if (rightNeighbour != null)
        {
            selectable.RightNeighbour = rightNeighbour;
            rightNeighbour.LeftNeighbour = selectable;
        }

        return selectable;
    }

    private TrackEditorSelectable AddSection(TrackEditorSelectable firstPoint, TrackEditorSelectable lastPoint)
    {
        return InsertSection(m_sections.Count, firstPoint, lastPoint);
    }

    /// <summary>
    /// Removes and destroys the section, then decrements later SectionIndex values so each stays
    /// equal to its list index; neighbour links are left unchanged.
    /// </summary>
    private void RemoveSection(int index)
    {
        TrackEditorSelectable toDestroy = m_sections[index];
        m_sections.Remove(toDestroy);
        toDestroy.Destroy();

        for (int i = index; i < m_sections.Count; ++i)
        {
            (m_sections[i] as TrackEditorSplineSection).SectionIndex--;
        }
    }

    /// <summary>
    /// Reuses a given section or creates one from the prefab. The left neighbour is the previous
    /// entry, or the last one for index 0 in a loop. The right neighbour is the entry now at index,
    /// wrapping to 0 when appending in a loop. A reused section gets no new neighbour links. Later
    /// SectionIndex values are then incremented.
    /// </summary>
    private TrackEditorSelectable InsertSection(int index, TrackEditorSelectable firstPoint, TrackEditorSelectable lastPoint, TrackEditorSelectable section = null)
    {
        TrackEditorSplineSection sectionAsSection = section as TrackEditorSplineSection;
        if (sectionAsSection == null)
        {
            sectionAsSection = CreateSelectable(m_sectionPrefab, Vector3.zero,
                (index > 0 || Loop) ? m_sections[index > 0 ? index - 1 : m_sections.Count + index - 1] : null,
                (index < m_sections.Count || Loop) ? m_sections[index < m_sections.Count ? index : index % m_sections.Count] : null) as TrackEditorSplineSection;
        }
        sectionAsSection.SectionIndex = index;
        sectionAsSection.FirstPoint = firstPoint;
        sectionAsSection.LastPoint = lastPoint;
        m_sections.Insert(index, sectionAsSection);

        for (int i = index + 1; i < m_sections.Count; ++i)
        {
            (m_sections[i] as TrackEditorSplineSection).SectionIndex++;
        }
        return sectionAsSection;
    }

    private TrackEditorSelectable AddControlPoint(Vector3 pos, TrackEditorSelectable prefab = null)
    {
        return InsertControlPoint(m_controlPoints.Count, pos, prefab);
    }

    /// <summary>
    /// Same neighbour rules as InsertSection. PointIndex is the joint index times the stride,
    /// passed through ComputePointIndex, and later joints shift up by one stride. With stride 2,
    /// inserting at 3 gives PointIndex 6 and moves the old 6 to 8. Callers such as AppendSection
    /// and SplitSection change the Bezier before calling this.
    /// </summary>
    private TrackEditorSelectable InsertControlPoint(int index, Vector3 pos, TrackEditorSelectable prefab = null, TrackEditorSelectable controlPoint = null)
    {
        TrackEditorSplinePoint cpAsCP = controlPoint as TrackEditorSplinePoint;
        if(cpAsCP == null)
        {
            cpAsCP = CreateSelectable(prefab != null ? prefab : m_controlPointPrefab, pos,
                (index > 0 || Loop) ? m_controlPoints[index > 0 ? index - 1 : m_controlPoints.Count + index - 1] : null,
                (index < m_controlPoints.Count || Loop) ? m_controlPoints[index < m_controlPoints.Count ? index : index % m_controlPoints.Count] : null) as TrackEditorSplinePoint;
        }
        cpAsCP.PointIndex = m_trackSpline.ComputePointIndex(index * (m_trackSpline.ControlPointsPerCurveCount - 1));
        m_controlPoints.Insert(index, cpAsCP);

        for (int i = index + 1; i < m_controlPoints.Count; ++i)
        {
            (m_controlPoints[i] as TrackEditorSplinePoint).PointIndex = m_trackSpline.ComputePointIndex((m_controlPoints[i] as TrackEditorSplinePoint).PointIndex + (m_trackSpline.ControlPointsPerCurveCount - 1));
        }
        return cpAsCP;
    }

    /// <summary>
    /// Removes and destroys the joint, then shifts later PointIndex values down by one stride;
    /// neighbour links are not repaired here.
    /// </summary>
    private void RemoveControlPoint(int index)
    {
        TrackEditorSelectable toDestroy = m_controlPoints[index];
        m_controlPoints.Remove(toDestroy);
        toDestroy.Destroy();

        for (int i = index; i < m_controlPoints.Count; ++i)
        {
            (m_controlPoints[i] as TrackEditorSplinePoint).PointIndex = m_trackSpline.ComputePointIndex((m_controlPoints[i] as TrackEditorSplinePoint).PointIndex - (m_trackSpline.ControlPointsPerCurveCount - 1));
        }
    }
}
