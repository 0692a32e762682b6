/*
 * Abstract spline component that stores a chain of Bezier curves as one control point array.
 * Neighbouring curves share their joint point, and separate per-joint arrays hold normals,
 * curvatures, widths and tangent modes. Evaluation methods turn a global parameter in [0,1] into a
 * curve start index and a local t, call the subclass's virtual point, derivative and closest-point
 * methods, and map the results through the component's transform. Editing methods insert, append,
 * split, merge and remove curves while keeping the point array and the per-joint arrays in step,
 * and EnforceMode rewrites neighbouring tangents when AutoEnforce is on. PrepareThreadSafeData
 * snapshots points and widths for the _ThreadSafe readers, and the save-data methods move the
 * arrays in and out of a versioned record.
 */
using UnityEngine;
using Utils;
using System;
using System.Collections.Generic;

/// <summary>
/// Reads transform and defines Awake; subclasses supply the actual curve math by overriding the
/// virtual methods at the end of the class.
/// </summary>
public abstract class Bezier : SaveDataContainer<Bezier.BezierSaveData> 
{
    #region Types
    /// <summary>
    /// Tangent rule applied around one joint by EnforceMode; one mode is stored per joint, so each
    /// joint can follow a different rule.
    /// </summary>
    public enum ControlPointMode 
    {
        /// <summary>
        /// EnforceMode returns without moving anything for this mode.
        /// </summary>
        Free,
        /// <summary>
        /// The enforced tangent is turned to point straight away from the fixed tangent through the
        /// joint, but it keeps its own distance from the joint.
        /// </summary>
        Aligned,
        /// <summary>
        /// EnforceMode has no separate branch for this mode, so the enforced tangent becomes the
        /// joint plus the fixed tangent's offset to it: joint (0,0,0) with fixed tangent (-1,0,0)
        /// puts the enforced tangent at (1,0,0).
        /// </summary>
        Mirrored,
        /// <summary>
        /// Same direction as Aligned, but the length comes from the closest points between the
        /// joint's ray and the ray from the control point two steps away through the enforced
        /// tangent.
        /// </summary>
        Projected
    }

    /// <summary>
    /// Serializable copy of the spline arrays, filled by BuildSaveData and read by SetFromSaveData;
    /// fields missing from older records are replaced with defaults on load.
    /// </summary>
    [Serializable]
    public class BezierSaveData : SaveableObject
    {
        public Vector3[]            m_points;
        /// <summary>
        /// SetFromSaveData reads m_normals only from records with a serialized version above 0,
        /// m_curvatures above 1, m_widths above 2 and m_preview above 3.
        /// </summary>
        public Vector3[]            m_normals;
        public float[]              m_curvatures;
        public float[]              m_widths;
        public ControlPointMode[]   m_modes;
        public bool                 m_loop;
        public bool                 m_preview;

        #region SaveableObject

        public override int GetCurrentVersionNumber() 
        {
            // With thresholds 0 to 3 in SetFromSaveData, version 4 is the first in which every
            // field of the record is read back.
            return 4;
        }

        #endregion
    }
    #endregion


    #region Constants
    private const ControlPointMode  m_defaultMode = ControlPointMode.Aligned;
    #endregion


    #region Serialized Fields
    /// <summary>
    /// Curve k uses indices k*(n-1) through k*(n-1)+(n-1), where n is m_controlPointsPerCurveCount,
    /// so the last point of one curve is the first point of the next. With n = 4 and two open
    /// curves there are 7 points, with joints at 0, 3 and 6. In a loop the closing joint is not
    /// stored, and index Length wraps to 0 through ComputePointIndex.
    /// </summary>
    [SerializeField] Vector3[]              m_points;
    /// <summary>
    /// Normals, curvatures, widths and modes hold one entry per joint, indexed by curve index, so
    /// curve k blends entries k and k+1.
    /// </summary>
    [SerializeField] Vector3[]              m_normals;
    [SerializeField] float[]                m_curvatures;
    /// <summary>
    /// Defaults to 16 per joint when built by Awake, SetInitialCurve or an old save record.
    /// </summary>
    [SerializeField] float[]                m_widths;
    [SerializeField] ControlPointMode[]     m_modes;
    /// <summary>
    /// Setting this through the Loop property also resizes m_points; writing the field directly
    /// does not.
    /// </summary>
    [SerializeField] protected bool         m_loop;
    /// <summary>
    /// In preview mode m_curvatures and m_widths are not maintained: curvature getters return 0,
    /// width getters return 16, and the setters and removers for those arrays do nothing.
    /// </summary>
    [SerializeField] protected bool         m_preview;
    #endregion


    #region Member Variables
    /// <summary>
    /// Copies of m_points and m_widths made by PrepareThreadSafeData; the _ThreadSafe readers use
    /// only these, so they see the spline as it was at the last snapshot.
    /// </summary>
    protected Vector3[]             m_threadSafePoints;
    protected float[]               m_threadSafeWidths;

    /// <summary>
    /// Points per curve, both end joints included; consecutive curves start n-1 points apart.
    /// Changing it does not reshape any existing array.
    /// </summary>
    protected int                   m_controlPointsPerCurveCount = 4;
    #endregion    


    #region Properties
    public Vector3[] ControlPoints 
    {
        get { return m_points; }
    }

    public Vector3[] Normals 
    {
        get { return m_normals; }
    }

    /// <summary>
    /// Reports 0 after ClearPoints, because the array is then null.
    /// </summary>
    public int ControlPointCount 
    {
        get { return m_points != null ? m_points.Length : 0; }
    }

    /// <summary>
    /// Open spline with 7 points and n = 4 gives (7-1)/3 = 2 curves; a loop with 6 points gives 6/3
    /// = 2, because its closing curve ends at point 0 again.
    /// </summary>
    public int CurveCount 
    {
        get { return m_points != null ? (Loop ? m_points.Length : m_points.Length - 1)/(m_controlPointsPerCurveCount - 1) : 0; }
    }

    /// <summary>
    /// EnforceMode returns at once unless this is true, so edits and mode changes leave tangents
    /// untouched while it is false; only the class itself can read it.
    /// </summary>
    public bool AutoEnforce {private get; set;}

    /// <summary>
    /// Switching on appends n-2 tangent points for the closing curve and copies joint 0's data into
    /// the last joint entry; switching off removes those n-2 points again.
    /// </summary>
    public bool Loop 
    {
        get{ return m_loop; }

        set 
        {
            // The early return keeps repeated assignment from growing or shrinking m_points twice.
            if(m_loop == value)
                return;

            m_loop = value;

            if (value) 
            {
                // The last joint entry now stands for the same joint as entry 0, so normal and
                // mode are copied; curvature and width are copied only outside preview mode, where
                // those arrays exist.
                m_normals[m_normals.Length - 1] = m_normals[0];
                m_modes[m_modes.Length - 1] = m_modes[0];

                if(!m_preview)
                {
                    m_curvatures[m_curvatures.Length - 1] = m_curvatures[0];
                    m_widths[m_widths.Length - 1] = m_widths[0];
                }

                // With n = 4 and 4 points the array grows to 6, and the loop below fills indices 4
                // and 5 with the midpoint of point 0 and point 3, the old last joint. The closing
                // curve is then 3,4,5,0, with both tangents halfway along its chord.
                Array.Resize(ref m_points, m_points.Length + m_controlPointsPerCurveCount - 2);                    

                for(int i = m_controlPointsPerCurveCount - 2; i > 0; --i)
                {
                    m_points[m_points.Length - i] 
                                = (m_points[0] + m_points[m_points.Length - (m_controlPointsPerCurveCount - 1)]) * 0.5f;
                }
            }
            else if(ControlPointCount >= m_controlPointsPerCurveCount - 2) 
            {
                // Drops the n-2 closing tangents, so the last stored point is a joint again: with
                // n = 4, 6 points shrink back to 4.
                Array.Resize(ref m_points, m_points.Length - (m_controlPointsPerCurveCount - 2));
            }
        }
    }

    public int ControlPointsPerCurveCount
    {
        get { return m_controlPointsPerCurveCount; }
        set 
        {
            // Values below 2 are refused with an error and leave the count unchanged; accepted
            // values affect the next index calculation without resizing any array.
            if(value < 2)
            {
                Debug.LogError("Invalid control points number for bezier curve. Must be at least 2.");
                return;
            }
            
            m_controlPointsPerCurveCount = value;
        }
    }
    #endregion


    #region SaveDataContainer
    public override int GetFileCompatibilityVersion()
    {
        return 0;
    }

    /// <summary>
    /// Assigns array references rather than copying contents, so the record and this spline share
    /// the same arrays until one side reassigns them.
    /// </summary>
    public override void BuildSaveData(ref BezierSaveData saveData)
    {
        saveData.m_points = m_points;
        saveData.m_normals = m_normals;
        saveData.m_curvatures = m_curvatures;
        saveData.m_widths = m_widths;
        saveData.m_modes = m_modes;
        saveData.m_loop = m_loop;
        saveData.m_preview = m_preview;
    }

    /// <summary>
    /// A non-null record replaces every array and upgrades older versions field by field; a null
    /// record builds one default curve instead.
    /// </summary>
    public override void SetFromSaveData(BezierSaveData saveData)
    {
        if(saveData != null)
        {
            // These fields are read from every version; the later fallbacks are sized from
            // m_modes, which has one entry per joint.
            m_points = saveData.m_points;
            m_modes = saveData.m_modes;
            m_loop = saveData.m_loop;

            if(saveData.GetSerializedVersionNumber() > 0)
            {
                m_normals = saveData.m_normals;
            }
            else
            {
                // Records older than version 1 carry no normals, so every joint gets Vector3.up.
                m_normals = new Vector3[m_modes.Length];
                for(int i = 0; i < m_normals.Length; ++i)
                {
                    m_normals[i] = Vector3.up;
                }
            }

            if(saveData.GetSerializedVersionNumber() > 1)
            {
                m_curvatures = saveData.m_curvatures;
            }
            else
            {
                // Before version 2, curvature is zero at every joint.
                m_curvatures = new float[m_modes.Length];
                for(int i = 0; i < m_curvatures.Length; ++i)
                {
                    m_curvatures[i] = 0;
                }
            }

            if(saveData.GetSerializedVersionNumber() > 2)
            {
                m_widths = saveData.m_widths;
            }
            else
            {
                // Before version 3, every joint gets width 16, the same default Awake uses.
                m_widths = new float[m_modes.Length];
                for(int i = 0; i < m_widths.Length; ++i)
                {
                    m_widths[i] = 16f;
                }
            }

            // Cleared first, so a record without the field never keeps a preview flag from earlier
            // state.
            m_preview = false;
            if(saveData.GetSerializedVersionNumber() > 3)
            {
                m_preview = saveData.m_preview;
            }
        }
        else
        {
            //Setting up initial curve
            Vector3[] points = new Vector3[m_controlPointsPerCurveCount];
            // Evenly spaced points on the x axis: with n = 4 they sit at x = 1, 11, 21 and 31.
            for(int i = 0; i < m_controlPointsPerCurveCount; ++i)
            {
                points[i] =  new Vector3(i * 10 + 1, 0f, 0f);      
            }
            // SetInitialCurve refuses arrays whose length differs from n; this array is built with
            // exactly n points.
            SetInitialCurve(points);
        }  
    }
    #endregion


    #region Constructor / Destructor
    protected Bezier()
    {

    }

    /// <summary>
    /// Builds the same single default curve as SetFromSaveData(null): n points along x and two
    /// joints, both Aligned with normal up.
    /// </summary>
    public void Awake() 
    {
        m_points = new Vector3[m_controlPointsPerCurveCount];
        for(int i = 0; i < m_controlPointsPerCurveCount; ++i)
        {
            m_points[i] =  new Vector3(i * 10 + 1, 0f, 0f);            
        }

        m_normals = new Vector3[] { Vector3.up, Vector3.up };
        m_modes = new ControlPointMode[] {
            ControlPointMode.Aligned,
            ControlPointMode.Aligned
        };

        // Curvature and width arrays are created only outside preview; both joints start with
        // curvature 0.
        if(!m_preview)
        {
            m_curvatures = new float[2];
            m_widths = new float[] { 16.0f, 16.0f };
        }
    }
    #endregion


    #region Public Member functions
    /// <summary>
    /// Splits global t into a curve start index and local t, evaluates the subclass's local point
    /// and maps it to world space. With three curves, t = 0.5 lands on curve 1 at local t 0.5.
    /// </summary>
    public Vector3 GetPoint(float t) 
    {
        int index;
        GlobalToLocalT(out index, ref t);

        return transform.TransformPoint(GetPoint(index, t));
    }

    /// <summary>
    /// No transform is applied, so the result stays in the spline's local space.
    /// </summary>
    public Vector3 GetPoint_ThreadSafe(float t) 
    {
        int index;
        GlobalToLocalT(out index, ref t);

        return GetPoint_ThreadSafe(index, t);
    }

    /// <summary>
    /// Transforming the derivative as a point and then subtracting the position applies rotation
    /// and scale without translation, giving a world-space tangent vector.
    /// </summary>
    public Vector3 GetVelocity(float t) 
    {
        int index;
        GlobalToLocalT(out index, ref t);

        return transform.TransformPoint(GetFirstDerivative(index, t)) - transform.position;
    }

    /// <summary>
    /// Delegates to the index overload, which applies the same rotation and scale to the second
    /// derivative.
    /// </summary>
    public Vector3 GetAcceleration(float t) 
    {
        int index;
        GlobalToLocalT(out index, ref t);

        return GetAcceleration(index, t);
    }

    //Global
    public Vector3 GetNormal(float t) 
    {
        // The local normal from the index overload is rotated into world space by
        // TransformDirection.
        int index;
        GlobalToLocalT(out index, ref t);

        return transform.TransformDirection(GetNormal(index, t));
    }

    //Local
    public Vector3 GetNormal(int startIndex, float t) 
    {
        // With n = 4, start index 6 belongs to curve 2.
        int curveIndex = startIndex / (m_controlPointsPerCurveCount - 1);

        // Tangent leaving this curve's start joint, and tangent arriving at its end joint.
        Vector3 leftLocalUp = GetControlPoint(startIndex + 1) - GetControlPoint(startIndex);
        Vector3 rightLocalUp = GetControlPoint(startIndex + ControlPointsPerCurveCount - 1) - GetControlPoint(startIndex + ControlPointsPerCurveCount - 2);

        Vector3 interpolatedDir = GetDirection(startIndex, t);

        // Each joint normal is first rotated from its joint's tangent onto the direction at t, so
        // both normals follow the curve before the slerp blends them, weighting the start joint by
        // 1-t and the end joint by t.
        Vector3 lerpedLeftNormal = Quaternion.FromToRotation(leftLocalUp, interpolatedDir) * m_normals[curveIndex];
        // On a loop the last curve ends at joint 0, so its end normal comes from entry 0; every
        // other curve uses the next entry.
        Vector3 lerpedRightNormal = Quaternion.FromToRotation(rightLocalUp, interpolatedDir) * ((curveIndex < CurveCount - 1 && Loop) || (curveIndex <= CurveCount - 1 && !Loop) ? m_normals[curveIndex + 1] : m_normals[0]);

        return Vector3.Slerp(lerpedLeftNormal, lerpedRightNormal, t);
    }
    
    //Local
    public Vector3 GetNormal(int index) 
    {
        // Indices outside the array go through ComputeCurveIndex, which wraps them on a loop and
        // yields -1 on an open spline.
        index = index >= 0 && index < m_normals.Length ? index : ComputeCurveIndex(index);
        return m_normals[index];
    }

    //Local
    public void SetNormal(int index, Vector3 normal) 
    {
        index = index >= 0 && index < m_normals.Length ? index : ComputeCurveIndex(index);
        m_normals[index] = normal;
    }

    public float GetCurvature(float t)
    {
        // Preview splines keep no curvature array, so they report 0.
        if(m_preview) return 0;

        int index;
        GlobalToLocalT(out index, ref t);

        return GetCurvature(index, t);
    }

    public float GetCurvature(int startIndex, float t) 
    {
        if(m_preview) return 0;

        int curveIndex = startIndex / (m_controlPointsPerCurveCount - 1);

        // Linear blend of the two joint values, e.g. 2 and 4 at t = 0.25 give 2.5, followed by the
        // same dead zone that applies to stored values.
        float curvature = Mathf.Lerp(GetCurvature(curveIndex), GetCurvature(curveIndex + 1), t);

        // Magnitudes below 0.1 count as no curvature, so 0.05 or -0.09 come back as 0.
        if(Mathf.Abs(curvature) < 0.1f) curvature = 0;
        return curvature;
    }

    public float GetCurvature(int index) 
    {
        if(m_preview) return 0;

        index = index >= 0 && index < m_normals.Length ? index : ComputeCurveIndex(index);

        float curvature = m_curvatures[index];
        if(Mathf.Abs(curvature) < 0.1f) curvature = 0;

        return curvature;
    }

    public void SetCurvature(int index, float curvature) 
    {  
        if(m_preview) return;

        // Because snapping happens before storing, small values set here read back as exactly 0
        // from every getter.
        if(Mathf.Abs(curvature) < 0.1f) curvature = 0;
        index = index >= 0 && index < m_normals.Length ? index : ComputeCurveIndex(index);

        m_curvatures[index] = curvature;
    }

    //Global
    public float GetWidth(float t)
    {
        // Preview splines report a fixed width of 16, the same value used as the default when
        // widths are created.
        if(m_preview) return 16;

        int index;
        GlobalToLocalT(out index, ref t);

        return GetWidth(index, t);
    }

    //Local
    public float GetWidth(int startIndex, float t) 
    {
        if(m_preview) return 16;

        int curveIndex = startIndex / (m_controlPointsPerCurveCount - 1);

        // Linear blend of the start and end joint widths: 10 and 20 at t = 0.3 give 13.
        float width = Mathf.Lerp(GetWidth(curveIndex), GetWidth(curveIndex + 1), t);

        return width;
    }

    //Local
    public float GetWidth_ThreadSafe(int startIndex, float t) 
    {
        if(m_preview) return 16;

        int curveIndex = startIndex / (m_controlPointsPerCurveCount - 1);

        // Reads the width snapshot, so it matches GetWidth only if PrepareThreadSafeData has run
        // since the widths last changed.
        return Mathf.Lerp(GetWidth_ThreadSafe(curveIndex), GetWidth_ThreadSafe(curveIndex + 1), t);
    }

    //Local
    public float GetWidth(int index) 
    {
        if(m_preview) return 16;

        index = index >= 0 && index < m_normals.Length ? index : ComputeCurveIndex(index);

        return m_widths[index];
    }

    //Local
    public float GetWidth_ThreadSafe(int index) 
    {
        if(m_preview) return 16;

        index = index >= 0 && index < m_normals.Length ? index : ComputeCurveIndex(index);

        // m_threadSafeWidths stays null until PrepareThreadSafeData first runs.
        return m_threadSafeWidths[index];
    }

    //Local
    public void SetWidth(int index, float width) 
    {   
        // Ignored in preview mode, where no width array is kept.
        if(m_preview) return;

        index = index >= 0 && index < m_normals.Length ? index : ComputeCurveIndex(index);
        m_widths[index] = width;
    }

    public Vector3 GetDirection(float t) 
    {
        // Unit-length world direction at global t.
        return GetVelocity(t).normalized;
    }

    public Vector3 GetDirection(int startIndex, float t)
    {
        // Unlike GetDirection(float), this vector is not normalized; its length depends on the
        // control point spacing and the transform's scale.
        return transform.TransformPoint(GetFirstDerivative(startIndex, t)) - transform.position;
    }

    public Vector3 GetAcceleration(int startIndex, float t)
    {
        return transform.TransformPoint(GetSecondDerivative(startIndex, t)) - transform.position;
    }

    public float LocalToGlobalT(int refIndex, float t)
    {
        // Inverse of GlobalToLocalT. The integer division turns refIndex, wrapped by
        // ComputePointIndex, into its curve number; local t is added and the sum is divided by the
        // curve count. With n = 4, three curves, refIndex 6 and t = 0.5: (0.5 + 2) / 3 ≈ 0.833.
        return (t + (ComputePointIndex(refIndex) / (m_controlPointsPerCurveCount - 1))) / CurveCount;
    }

    public void GlobalToLocalT(out int curveIndex, ref float t)
    {
        // Returns the start point index of the curve containing global t, and rewrites t as the
        // position within that curve.
        curveIndex = 0;

        // t = 1 would scale to CurveCount, one curve past the end, so it is mapped to local t = 1
        // on the last curve. With n = 4 that curve starts at Length-3 on a loop and at Length-4 on
        // an open spline.
        if(t >= 1f)
        {
            t = 1f;
            curveIndex = Loop ? m_points.Length - (m_controlPointsPerCurveCount - 1) : m_points.Length - m_controlPointsPerCurveCount;
        }
        else
        {
            // Negative t clamps to 0. Example: three curves and t = 0.5 give 1.5, so curve 1 at
            // local t 0.5, and with n = 4 start index 3.
            t = Mathf.Clamp01(t) * CurveCount;

            curveIndex = (int)t;
            t -= curveIndex;

            curveIndex *= m_controlPointsPerCurveCount - 1;
        }
    }

    public int ComputePointIndex(int index) 
    {
        // Valid indices pass through unchanged.
        if(index < ControlPointCount && index >= 0)
            return index;

        // On a loop with 9 points, 9 maps to 0 and -1 maps to 8; negative values are wrapped only
        // once, so -10 stays negative. Open splines return -1 for any index out of range.
        if(m_loop) 
            return index >= ControlPointCount && ControlPointCount != 0 ? index % ControlPointCount : ControlPointCount + index;

        return -1;
    }

    public int ComputePointIndexFromSection(int sectionIndex)
    {
        // Start point of a section: with n = 4, section 2 starts at point 6, wrapped as
        // ComputePointIndex does.
        return ComputePointIndex(sectionIndex * (ControlPointsPerCurveCount - 1));
    }

    //If loop is not on, returns -1 if the index if out of range
    public int ComputeCurveIndex(int index) 
    {
        // Same wrapping rule as ComputePointIndex, applied to the curve count instead of the point
        // count.
        if(index < CurveCount && index >= 0)
            return index;

        if(m_loop) 
            return index >= CurveCount ? index % CurveCount : CurveCount + index;

        return -1;
    }

    public Vector3 GetControlPoint(int index) 
    {
        try
        {
            // An index that maps to -1, or a null array, raises an exception that is caught here,
            // so such reads return Vector3.zero instead of failing.
            return m_points[ComputePointIndex(index)];
        }
        catch(Exception)
        {
        }

        return Vector3.zero;
    }

    public Vector3 GetControlPoint_ThreadSafe(int index) 
    {
        try
        {
            // Reads the snapshot from PrepareThreadSafeData, with the same wrapping and the same
            // zero fallback.
            return m_threadSafePoints[ComputePointIndex(index)];
        }
        catch(Exception)
        {
        }

        return Vector3.zero;
    }

    /// <summary>
    /// When moveNeighbourTangents is set and the point is a joint, both of its tangents move by the
    /// same delta, so the shape around the joint travels with it.
    /// </summary>
    public void SetControlPoint(int index, Vector3 point, bool moveNeighbourTangents = false, bool enforceSplineTangents = false) 
    {
        if(moveNeighbourTangents)
        {
            // Only joints, at multiples of n-1, carry neighbour tangents; moving a tangent point
            // never drags other points here.
            if(index % (m_controlPointsPerCurveCount - 1) == 0)
            {
                // Delta is measured from the point's current position, before the point is
                // overwritten below.
                Vector3 delta = point - m_points[index];
                if (m_loop) 
                {
                    // In a loop, no duplicate end point is stored, so joint 0's left tangent is the
                    // last point and moves with it.
                    if (index == 0) 
                    {
                        m_points[1] += delta;
                        m_points[m_points.Length - 1] += delta;
                    }
                    else if (index == m_points.Length - 1)
                    {
                        m_points[0] = point;
                        m_points[1] += delta;
                        m_points[index - 1] += delta;
                    }
                    else 
                    {
                        m_points[index - 1] += delta;
                        m_points[index + 1] += delta;
                    }
                }
                else 
                {
                    // On an open spline the first and last joints have only one tangent each, so
                    // the missing side is skipped.
                    if (index > 0) 
                    {
                        m_points[index - 1] += delta;
                    }
                    if (index + 1 < m_points.Length) 
                    {
                        m_points[index + 1] += delta;
                    }
                }
            }
        }

        // The index goes through ComputePointIndex, so on a loop an index past the end writes the
        // wrapped point.
        m_points[ComputePointIndex(index)] = point;

        // For a joint, EnforceModeAroundPoint re-enforces every joint; for a tangent it walks
        // outward in steps of n-1 on both sides, so corrections ripple toward the ends. With n =
        // 4, editing point 4 keeps it fixed and moves 2 around joint 3. On the right, 5 stays
        // fixed and 7 moves around joint 6, then 8 stays fixed and 10 moves around joint 9.
        // Nothing moves unless AutoEnforce is set.
        if(enforceSplineTangents) EnforceModeAroundPoint(index);
    }

    //Aligns the modes of key points that are not adjacent to the passed point
    public void EnforceModeAroundPoint(int index)
    {
        //if the point is a key point (adjacent to 2 curves)
        if(index % (m_controlPointsPerCurveCount - 1) == 0)
        {
            //update all modes
            for(int i = 0; i < m_points.Length; i += (m_controlPointsPerCurveCount - 1))
                EnforceMode(i);
        }
        else 
        {
            //update the control points outward the curve
            //and update the key points next to the index

            //update key point to the right
            for(int i = index + 1; i < m_points.Length; i += (m_controlPointsPerCurveCount - 1))
                EnforceMode(i, true, false);

            //update key point to the left
            for(int i = index - 1; i >= 0; i -= (m_controlPointsPerCurveCount - 1))
                EnforceMode(i, false, true);
        }      
    }

    //index 0 refers to the first curve (2nd curve of the spline, 1st is at -1)
    public ControlPointMode GetControlPointMode(int index) 
    {
        // Argument i reads the mode of the joint that point i+1 belongs to: with n = 4, index 2
        // gives point 3 and joint 1, and index 5 gives point 6 and joint 2.
        return m_modes[ComputePointIndex(index + 1) / (m_controlPointsPerCurveCount - 1)];
    }

    //index 0 refers to the first curve (2nd curve of the spline, 1st is at -1)
    public void SetControlPointMode(int index, ControlPointMode mode) 
    {
        // Same i+1 mapping as GetControlPointMode.
        int modeIndex = ComputePointIndex(index + 1) / (m_controlPointsPerCurveCount - 1);

        m_modes[modeIndex] = mode;

        // On a loop the first and last mode entries describe the same joint, so setting either one
        // updates both.
        if(m_loop) 
        {
            if (modeIndex == 0) 
            {
                m_modes[m_modes.Length - 1] = mode;
            }
            else if (modeIndex == m_modes.Length - 1) 
            {
                m_modes[0] = mode;
            }
        }
        
        //Enforce modes of overlapping points
        for(int i = 1; i < m_points.Length - 1; i += (m_controlPointsPerCurveCount - 1)) 
        {
            // Visits points 1, 1+(n-1) and so on, stopping before the last point. Each is treated
            // as the fixed tangent leaving a joint, and the tangent arriving at that joint is
            // moved; with n = 4, point 4 stays fixed and point 2 moves around joint 3.
            EnforceMode(i);
        }
    }
    #endregion


    #region Helper Functions

    //By default index is used as middle control point, if force are true
    //the runtime is overriden by the passed parameter (if the 2)
    private void EnforceMode(int index, bool forceAscending = false, bool forceDescending = false) 
    {
        // Does nothing unless AutoEnforce is true.
        if(!AutoEnforce) return;

        // Maps the passed point to its joint: with n = 4, points 2, 3 and 4 all give (index+1)/3 =
        // 1, the joint at point 3.
        int modeIndex = (index + 1) / (m_controlPointsPerCurveCount - 1);
        ControlPointMode mode = m_modes[modeIndex];

        //No enforced mode, or one of the middle point on a bezier
        if (mode == ControlPointMode.Free || (!m_loop && (modeIndex == 0 || modeIndex == m_modes.Length - 1))) 
            return;

        // Open splines skip their first and last joints in the check above, since those have one
        // tangent only; middleIndex is the joint's position in m_points.
        int middleIndex = modeIndex * (m_controlPointsPerCurveCount - 1);
        int fixedIndex, enforcedIndex, oppositeOppositeIndex = -1;

        //By default index is used as middle control point
        //if force are true, than the lookup index changes
        //so the runtime is overriden by the passed parameter (if the 2)
        if(forceAscending || (!forceDescending && index <= middleIndex))
        {
            // Ascending case: the tangent before the joint stays and the one after is rewritten.
            // It is chosen when forceAscending is set, or when neither flag is set and the passed
            // index is at or before the joint; otherwise the roles swap. The index adjustments
            // wrap neighbours of the first and last joints to the other end of the array.
            fixedIndex = middleIndex - 1;

            if (fixedIndex < 0) 
                fixedIndex = m_points.Length - 2;

            enforcedIndex = middleIndex + 1;

            if (enforcedIndex >= m_points.Length) 
                enforcedIndex = 1;

            // Control point two steps past the joint on the enforced side; only Projected mode
            // reads it.
            oppositeOppositeIndex = middleIndex + 2;

            if (oppositeOppositeIndex >= m_points.Length) 
                oppositeOppositeIndex -= m_points.Length - 1;
        }
        else
        {
            fixedIndex = middleIndex + 1;

            if (fixedIndex >= m_points.Length) 
                fixedIndex = 1;

            enforcedIndex = middleIndex - 1;

            if (enforcedIndex < 0) 
                enforcedIndex = m_points.Length - 2;

            oppositeOppositeIndex = middleIndex - 2;

            if (oppositeOppositeIndex < 0) 
                oppositeOppositeIndex += m_points.Length - 1;
        }

        Vector3 middle = m_points[middleIndex];
        // Offset from the fixed tangent to the joint. Mirrored mode uses it as is, placing the
        // enforced tangent at 2*middle - fixed.
        Vector3 enforcedTangent = middle - m_points[fixedIndex];

        if (mode == ControlPointMode.Aligned) 
        {
            // Keeps the enforced tangent's current distance but takes the fixed side's direction:
            // joint (0,0,0), fixed (-1,0,0) and enforced (0,2,0) give (2,0,0).
            enforcedTangent = enforcedTangent.normalized * Vector3.Distance(middle, m_points[enforcedIndex]);
        }
        else if(mode == ControlPointMode.Projected)
        {
            // Direction from the point beyond the enforced tangent toward the enforced tangent;
            // the closest points between this ray and the joint's ray decide how far out the
            // tangent is placed.
            Vector3 exceedingTangent = m_points[enforcedIndex] - m_points[oppositeOppositeIndex];

            //Project the exceeding tangent onto the reversed default tangent
            enforcedTangent = enforcedTangent.normalized * Vector3.Distance(middle, m_points[enforcedIndex]);

            Vector3 closest_on_first;
            Vector3 closest_on_second;
            // When the helper returns true, the tangent moves to the closest point on the joint's
            // ray; otherwise the Aligned length computed above stays.
            if(GeomHelper.ComputeClosestPointsOnTwoRays(out closest_on_first,
                                                        out closest_on_second,
                                                        new Ray(middle, enforcedTangent),
                                                        new Ray(m_points[oppositeOppositeIndex], exceedingTangent)))
            {
                enforcedTangent = closest_on_first - middle;
            }
        }
        
        // Only this one point is written; the fixed tangent and the joint never move.
        m_points[enforcedIndex] = middle + enforcedTangent;
    }

    public void PrepareThreadSafeData()
    {
        // Clones copy the Vector3 and float values, so later edits do not reach the _ThreadSafe
        // readers until this runs again; both m_points and m_widths must exist when it is called.
        m_threadSafePoints = m_points.Clone() as Vector3[];
        m_threadSafeWidths = m_widths.Clone() as float[];
    }

    private void CopyArray<T>(T[] srcArray, ref T[] dstArray)
    {
        // Reuses the destination when its length already matches and allocates otherwise; either
        // way the destination gets its own storage, separate from the source.
        if(dstArray == null || dstArray.Length != srcArray.Length)
        {
            dstArray = new T[srcArray.Length];            
        }

        srcArray.CopyTo(dstArray, 0);
    }

    //Copy the spline, or a section of it if indices are valid
    public void CopyTo(ref Bezier bezier, int startIndex = -1, int endIndex = -1)
    {
        //By default, the whole spline is copied
        if(startIndex == -1 && endIndex == -1) 
        {
            // With both indices left at -1 the whole spline is copied, reusing the target's arrays
            // where the lengths match.
            CopyArray(m_points, ref bezier.m_points);                
            CopyArray(m_normals, ref bezier.m_normals);

            // In preview mode the target's curvature and width arrays are left as they are.
            if(!m_preview) {
                CopyArray(m_curvatures, ref bezier.m_curvatures);
                CopyArray(m_widths, ref bezier.m_widths);
            }

            CopyArray(m_modes, ref bezier.m_modes);

            bezier.m_loop = m_loop;
            bezier.m_preview = m_preview;
        }
        else if(endIndex < startIndex)
        {
            // endIndex below startIndex describes a range that wraps past the end of a looped
            // spline; on an open spline this case copies nothing.
            if(Loop)
            {
                startIndex = Mathf.Max(0, startIndex);
                endIndex = Mathf.Min(m_points.Length - 1, endIndex);

                // Points from startIndex to the end, then 0 through endIndex: with 9 points, start
                // 6 and end 3, size = 9-6+3+1 = 7, giving points 6,7,8,0,1,2,3.
                int size = m_points.Length - startIndex + endIndex + 1;
                
                int j = 0;
                bezier.m_points = new Vector3[size];
                for(int i = startIndex; i < m_points.Length; ++i)
                {
                    bezier.m_points[j] = m_points[i];
                    j++;
                }
                for(int i = 0; i <= endIndex; ++i)
                {
                    bezier.m_points[j] = m_points[i];
                    j++;
                }

                j = 0;
                // Joint arrays get size/(n-1)+1 entries. They are filled from the joint after
                // startIndex's curve up to the array end, then from joint 0 through the joint
                // after endIndex's curve.
                bezier.m_normals = new Vector3[size / (ControlPointsPerCurveCount - 1) + 1];
                for(int i = startIndex / (ControlPointsPerCurveCount - 1) + 1; i < m_normals.Length; ++i)
                {
                    bezier.m_normals[j] = m_normals[i];
                    j++;
                }
                for(int i = 0; i <= (endIndex / (ControlPointsPerCurveCount - 1)) + 1; ++i)
                {
                    bezier.m_normals[j] = m_normals[i];
                    j++;
                }

                if(!m_preview) 
                {
                    j = 0;
                    bezier.m_curvatures = new float[size / (ControlPointsPerCurveCount - 1) + 1];
                    for(int i = startIndex / (ControlPointsPerCurveCount - 1) + 1; i < m_curvatures.Length; ++i)
                    {
                        bezier.m_curvatures[j] = m_curvatures[i];
                        j++;
                    }
                    for(int i = 0; i <= (endIndex / (ControlPointsPerCurveCount - 1)) + 1; ++i)
                    {
                        bezier.m_curvatures[j] = m_curvatures[i];
                        j++;
                    }

                    j = 0;
                    bezier.m_widths = new float[size / (ControlPointsPerCurveCount - 1) + 1];
                    for(int i = startIndex / (ControlPointsPerCurveCount - 1) + 1; i < m_widths.Length; ++i)
                    {
                        bezier.m_widths[j] = m_widths[i];
                        j++;
                    }
                    for(int i = 0; i <= (endIndex / (ControlPointsPerCurveCount - 1)) + 1; ++i)
                    {
                        bezier.m_widths[j] = m_widths[i];
                        j++;   
                    }
                }

                j = 0;
                bezier.m_modes = new ControlPointMode[size / (ControlPointsPerCurveCount - 1) + 1];
                for(int i = startIndex / (ControlPointsPerCurveCount - 1) + 1; i < m_modes.Length; ++i)
                {
                    bezier.m_modes[j] = m_modes[i];
                    j++;
                }
                for(int i = 0; i <= (endIndex / (ControlPointsPerCurveCount - 1)) + 1; ++i)
                {
                    bezier.m_modes[j] = m_modes[i];
                    j++;
                }

                // The copied section is stored as an open spline even though the source is looped.
                bezier.m_loop = false;
                bezier.m_preview = m_preview;
            }    
        }
        else
        {
            // Forward range clamped to the point array: with n = 4, start 3 and end 9 give 7
            // points and joint arrays of 7/3+1 = 3 entries, filled from joints 1 to 3.
            startIndex = Mathf.Max(0, startIndex);
            endIndex = Mathf.Min(m_points.Length - 1, endIndex);

            bezier.m_points = new Vector3[endIndex - startIndex + 1];
            int j = 0;
            for(int i = startIndex; i <= endIndex; ++i)
            {
                bezier.m_points[j] = m_points[i];
                j++;
            }
            
            j = 0;
            bezier.m_normals = new Vector3[(endIndex - startIndex + 1) / (ControlPointsPerCurveCount - 1) + 1];
            for(int i = startIndex / (ControlPointsPerCurveCount - 1); i <= endIndex / (ControlPointsPerCurveCount - 1); ++i)
            {
                bezier.m_normals[j] = m_normals[i];
                j++;
            }

            if(!m_preview) 
            {
                j = 0;
                bezier.m_curvatures = new float[(endIndex - startIndex + 1) / (ControlPointsPerCurveCount - 1) + 1];
                for(int i = startIndex / (ControlPointsPerCurveCount - 1); i <= endIndex / (ControlPointsPerCurveCount - 1); ++i)
                {
                    bezier.m_curvatures[j] = m_curvatures[i];
                    j++;
                }

                j = 0;
                bezier.m_widths = new float[(endIndex - startIndex + 1) / (ControlPointsPerCurveCount - 1) + 1];
                for(int i = startIndex / (ControlPointsPerCurveCount - 1); i <= endIndex / (ControlPointsPerCurveCount - 1); ++i)
                {
                    bezier.m_widths[j] = m_widths[i];
                    j++;
                }
            }

            j = 0;
            bezier.m_modes = new ControlPointMode[(endIndex - startIndex + 1) / (ControlPointsPerCurveCount - 1) + 1];
            for(int i = startIndex / (ControlPointsPerCurveCount - 1); i <= endIndex / (ControlPointsPerCurveCount - 1); ++i)
            {
                bezier.m_modes[j] = m_modes[i];
                j++;
            }

            bezier.m_loop = false;
            bezier.m_preview = m_preview;
        }
    }

    #region Trick Builder functions

    public void SetInitialCurve(Vector3[] points)
    {
        // Needs exactly one curve's worth of points; any other length is logged and leaves the
        // spline unchanged.
        if(points.Length != m_controlPointsPerCurveCount) 
        {
            Debug.LogError("New curve format doesn't match the spline type.");
            return;
        }

        // The input is cloned, so the caller can reuse its own array.
        m_points = points.Clone() as Vector3[];

        // One curve has two joints, so each per-joint array gets two entries.
        m_normals = new Vector3[] { Vector3.up, Vector3.up };

        if(!m_preview) 
        {
            m_curvatures = new float[2];
            m_widths = new float[] { 16.0f, 16.0f };
        }

        m_modes = new ControlPointMode[] { ControlPointMode.Aligned, ControlPointMode.Aligned};
    }

    public void SetPreviewData(Vector3[] points, Vector3[] normals)
    {
        // Points and normals are cloned from the caller, modes are rebuilt as Aligned with one per
        // joint, and curvatures and widths are left alone because preview mode stops reading them.
        // With n = 4 and 7 points there are (7-1)/3+1 = 3 modes.
        m_points = points.Clone() as Vector3[];
        m_normals = normals.Clone() as Vector3[];

        m_modes = new ControlPointMode[(m_points.Length - 1) / (m_controlPointsPerCurveCount - 1) + 1];
        for(int i = 0; i < m_modes.Length; ++i)
            m_modes[i] = ControlPointMode.Aligned;

        m_preview = true;
    }

    public void AppendCurve()
    {
        //Append the points of a new curve, each one offset from the previous last point
        Vector3 point = m_points[m_points.Length - 1];
        // Adds n-1 points after the current last point, each one unit further along x: with n = 4
        // and a last point at (31,0,0) the new points are (32,0,0), (33,0,0) and (34,0,0).
        Array.Resize(ref m_points, m_points.Length + m_controlPointsPerCurveCount - 1);

        for(int i = m_controlPointsPerCurveCount - 1; i > 0; --i)
        {
            point.x += 1;

            m_points[m_points.Length - i] = point;
        }

        Array.Resize(ref m_normals, m_normals.Length + 1);
        // The new joint copies the previous last joint's normal here, and its curvature, width and
        // mode below.
        m_normals[m_normals.Length - 1] = m_normals[m_normals.Length - 2];

        if(!m_preview) 
        {
            Array.Resize(ref m_curvatures, m_curvatures.Length + 1);
            m_curvatures[m_curvatures.Length - 1] = m_curvatures[m_curvatures.Length - 2];
            Array.Resize(ref m_widths, m_widths.Length + 1);
            m_widths[m_widths.Length - 1] = m_widths[m_widths.Length - 2];
        }

        Array.Resize(ref m_modes, m_modes.Length + 1);
        m_modes[m_modes.Length - 1] = m_modes[m_modes.Length - 2];

        // On a loop the new last point is replaced by point 0 and the new joint entry by joint 0's
        // data, then the tangents around joint 0 are re-enforced.
        if (Loop) 
        {
            m_points[m_points.Length - 1] = m_points[0];
            m_normals[m_normals.Length - 1] = m_normals[0];

            if(!m_preview) 
            {
                m_curvatures[m_curvatures.Length - 1] = m_curvatures[0];
                m_widths[m_widths.Length - 1] = m_widths[0];
            }

            m_modes[m_modes.Length - 1] = m_modes[0];
            EnforceMode(0);
        }

        //Enforce modes of overlapping points
        for(int i = 1; i < m_points.Length - 1; i += (m_controlPointsPerCurveCount - 1)) 
        {
            // Same pass as in SetControlPointMode: the tangent leaving each joint stays and the
            // one arriving there is moved.
            EnforceMode(i);
        }
    }

    //Overriden version allowing the user to pass curve geometry specifications
    public void AppendCurve(Vector3[] points, Vector3 normal, float curvature, float width)
    {
        // Expects n-1 points, the curve without its start joint, since that joint is the current
        // last point. One joint entry is added from the arguments, its mode is copied from the
        // previous joint, and no tangents are enforced.
        if(points.Length != m_controlPointsPerCurveCount - 1) 
        {
            Debug.LogError("New curve format doesn't match the spline type.");
            return;
        }
            
        //Append all points
        Array.Resize(ref m_points, m_points.Length + points.Length);
        for(int i = 0; i < points.Length; ++i)
        {
            m_points[m_points.Length - points.Length + i] = points[i];
        }

        Array.Resize(ref m_normals, m_normals.Length + 1);
        m_normals[m_normals.Length - 1] = normal;

        if(!m_preview) 
        {
            Array.Resize(ref m_curvatures, m_curvatures.Length + 1);
            m_curvatures[m_curvatures.Length - 1] = curvature;
            Array.Resize(ref m_widths, m_widths.Length + 1);
            m_widths[m_widths.Length - 1] = width;
        }

        Array.Resize(ref m_modes, m_modes.Length + 1);
        m_modes[m_modes.Length - 1] = m_modes[m_modes.Length - 2];
    }

    public void InsertCurve(int index, Vector3[] points, Vector3 normal, float curvature, float width)
    {
        // Expects a full curve of n points, both joints included. The array grows by n-1 and
        // everything from index*(n-1) moves right by n-1; the n points are then written from
        // there, so the first overwrites the joint already in place and the last lands on that
        // joint's shifted copy.
        int nPoints = m_controlPointsPerCurveCount - 1;
        if(points.Length != m_controlPointsPerCurveCount) 
        {
            Debug.LogError("New curve format doesn't match the spline type.");
            return;
        }

        // index*(n-1) must not lie past the last point.
        if(index * nPoints > m_points.Length - 1)
        {
            Debug.LogError("Invalid control point index.");
            return;
        }

        int startIndex = index * nPoints;

        //Add new empty cell at the end
        Array.Resize(ref m_points, m_points.Length + m_controlPointsPerCurveCount - 1);

        //Shift remaining cells by the size (nPoints) count
        for(int i = m_points.Length - 1; i >= startIndex + nPoints; --i)
        {
            // With n = 4, 7 points and index 1, the array grows to 10 and points 3..6 move to 6..9
            // before the new curve is written to 3..6.
            m_points[i] = m_points[i - nPoints];
        }

        //Insert new elements in the array
        for(int i = startIndex, j = 0; i < startIndex + points.Length; ++i, ++j)
        {
            m_points[i] = points[j];
        }

        Array.Resize(ref m_normals, m_normals.Length + 1);

        //Shift array to the right of 1
        for(int i = m_normals.Length - 1; i >= index + 1; --i)
        {
            m_normals[i] = m_normals[i - 1];
        }
        
        // The new joint entry goes at index and pushes the existing one to index+1; its mode is
        // always Aligned.
        m_normals[index] = normal;

        if(!m_preview) 
        {
            Array.Resize(ref m_curvatures, m_curvatures.Length + 1);
            //Shift array to the right of 1
            for(int i = m_curvatures.Length - 1; i >= index + 1; --i)
            {
                m_curvatures[i] = m_curvatures[i - 1];
            }
            m_curvatures[index] = curvature;

            Array.Resize(ref m_widths, m_widths.Length + 1);
            //Shift array to the right of 1
            for(int i = m_widths.Length - 1; i >= index + 1; --i)
            {
                m_widths[i] = m_widths[i - 1];
            }
            m_widths[index] = width;
        }

        Array.Resize(ref m_modes, m_modes.Length + 1);
        //Shift array to the right of 1
        for(int i = m_modes.Length - 1; i >= index + 1; --i)
        {
            m_modes[i] = m_modes[i - 1];
        }

        m_modes[index] = ControlPointMode.Aligned;
    }

    //Return a float representing the time at the designated ratio of the curve distance
    //If two consecutive control points of the curve overlap, returns 0
    public float FindTimeAtCurveRatio(int index, float ratio)
    {        
        // Measures the curve by stepping along it with the subclass's closest-point search, finds
        // the point at the wanted share of that length and asks FindClosestTime for its time, so
        // ratio is a share of arc length rather than of t.
        int startIndex = index * (m_controlPointsPerCurveCount - 1);

        //Test if curve is valid first
        for(int i = startIndex + 1; i < startIndex + m_controlPointsPerCurveCount; ++i)
        {
            // Two consecutive control points closer than 0.01 make the curve unusable for this
            // walk, so 0 is returned.
            if(Vector3.Distance(m_points[ComputePointIndex(i)], m_points[ComputePointIndex(i - 1)]) < 0.01f)
                return 0;
        }
        
        int curSplineIndex = startIndex;

        Vector3 curPos = GetPoint(startIndex, 0);
        Vector3 curDir = transform.InverseTransformDirection(GetDirection(startIndex, 0).normalized);
        Vector3 curNormal = Vector3.up;
        float curve = 0f;
        float width = 0f;

        //We lookup the distance for the curve and collected the position of the points in world space
        List<Vector3> distancePoints = new List<Vector3>();
        // Positions are kept in local space: each step probes 5 units ahead along the current
        // direction, snaps to the spline in world space and converts the result back.
        float length = 0;
        distancePoints.Add(curPos);

        // The walk ends once the search lands on another curve.
        while(curSplineIndex == startIndex)
        {
            Vector3 lastPos = curPos;                
            FindClosestSplineData(transform.TransformPoint(curPos + curDir * 5f),
                                            ref curSplineIndex,
                                            ref curPos, 
                                            ref curDir, 
                                            ref curNormal, 
                                            ref curve, 
                                            ref width);

            curPos = transform.InverseTransformPoint(curPos);
            curDir = transform.InverseTransformDirection(curDir);

            //if the searching algorithm is caught in an infinite loop, get out
            if(curSplineIndex == startIndex && Vector3.Distance(lastPos, curPos) < 0.05f) break;

            // The curve length is the sum of the chords between recorded positions.
            length += Vector3.Distance(distancePoints[distancePoints.Count - 1], curPos);
            distancePoints.Add(curPos);
        }

        // Example: chords of 4, 4 and 2 give length 10, and ratio 0.5 targets 5, which falls 1
        // unit into the second chord.
        float targetLength = length * ratio;
        float accLength = 0;
        // Fallback used when no chord passes the target, for instance ratio 1, where the last
        // chord ends exactly on the target.
        Vector3 targetPoint = GetPoint(startIndex, ratio);

        //Computes the position on the curve at the passed distance ratio by browsing the segmented curve lookup
        for(int i = 1; i < distancePoints.Count; ++i)
        {
            float curSegLength = Vector3.Distance(distancePoints[i - 1], distancePoints[i]);
            
            if(accLength + curSegLength > targetLength)
            {
                targetPoint = distancePoints[i - 1] + (distancePoints[i] - distancePoints[i - 1]).normalized * (targetLength - accLength);
                break;
            }

            accLength += curSegLength;
        }

        return FindClosestTime(targetPoint, ref startIndex, -1f);
    }

    public float ComputeCurveDistance(Vector3 point1, int refIndex1, Vector3 point2, int refIndex2, float maxWidth)
    {
        float length = 0;

        // Both points are projected onto the spline as times, the smaller first. The length sums
        // chords between samples at t1, t1+0.01 and so on while below t2, stepping global t. Each
        // step covers 0.01*CurveCount of one curve's parameter, so splines with more curves are
        // sampled more coarsely.
        float t1 = FindClosestTime(point1, ref refIndex1, 1, maxWidth);
        float t2 = FindClosestTime(point2, ref refIndex2, 1, maxWidth);

        if(t1 > t2)
        {
            float temp = t1;
            t1 = t2;
            t2 = temp;
        }

        Vector3 curPos = GetPoint(t1);

        const float step = 0.01f;
        float t;
        for(t = t1; t < t2; t += step)
        {
            Vector3 nextPos = GetPoint(t);

            length += Vector3.Distance(curPos, nextPos);

            curPos = nextPos;
        }

        return length;
    }

    public float ComputeCurveDistance_ThreadSafe(Vector3 point1, int refIndex1, float time1, Vector3 point2, int refIndex2, float maxWidth)
    {
        float length = 0;

        // The first time comes from the caller instead of a search, and every evaluation reads the
        // snapshot arrays.
        float t1 = time1;
        float t2 = FindClosestTime_ThreadSafe(point2, ref refIndex2, 1, maxWidth);

        if(t1 > t2)
        {
            float temp = t1;
            t1 = t2;
            t2 = temp;
        }

        Vector3 curPos = GetPoint_ThreadSafe(t1);

        const float step = 0.01f;
        float t;
        for(t = t1; t < t2; t += step)
        {
            Vector3 nextPos = GetPoint_ThreadSafe(t);

            length += Vector3.Distance(curPos, nextPos);

            curPos = nextPos;
        }

        return length;
    }

    public void InsertSpline(int curveIndex, Bezier spline)
    {
        // Copies the source curve by curve, reading three points and one joint's data from the
        // source and advancing n-1 points per curve.
        if(curveIndex < CurveCount)
        {
            // Each source curve is inserted at curveIndex, and curveIndex then advances so the
            // later curves follow in order.
            for(int i = 0; i <= spline.ControlPointCount - ControlPointsPerCurveCount; i += ControlPointsPerCurveCount - 1)
            {
                int j = i / (ControlPointsPerCurveCount - 1);

                InsertCurve(curveIndex, 
                            new Vector3[] { spline.m_points[i], spline.m_points[i + 1], spline.m_points[i + 2] },
                            spline.m_normals[j],
                            spline.m_curvatures[j],
                            spline.m_widths[j]);

                curveIndex++;
            }
        }
        else 
        {
            // The spline's first joint is the current last point, so each curve appends the
            // points and joint data after its start joint.
            for(int i = 0; i <= spline.ControlPointCount - ControlPointsPerCurveCount; i += ControlPointsPerCurveCount - 1)
            {
                int j = i / (ControlPointsPerCurveCount - 1);

                // Source joint j+1 is the end of the copied curve, so its data becomes the new
                // last joint here.
                AppendCurve(new Vector3[] { spline.m_points[i + 1], spline.m_points[i + 2] },
                            spline.m_normals[j + 1],
                            spline.m_curvatures[j + 1],
                            spline.m_widths[j + 1]);

                curveIndex++;
            }
        }
    }

    public bool SplitCurve(int index, float ratio)
    {
        int nPoints = m_controlPointsPerCurveCount - 1;

        // On a loop the check is skipped, because indices wrap later.
        if(index * nPoints > m_points.Length - 1 && !m_loop)
        {
            Debug.LogError("Invalid control point index.");
            return false;
        }

        //Compute the time at the required ratio of the curve distance
        float t = FindTimeAtCurveRatio(index, ratio);

        // Works on the three points starting at startIndex; with n = 3 these form a whole
        // quadratic curve.
        int startIndex = index * nPoints;

        Vector3 oldIn = GetControlPoint(startIndex);
        Vector3 oldCenter = GetControlPoint(startIndex + 1);
        Vector3 oldOut = GetControlPoint(startIndex + 2);

        //Compute the new splitting point
        Vector3 newIn = Vector3.Lerp(oldIn, oldCenter, t);
        // de Casteljau split at t: in (0,0,0), center (2,2,0) and out (4,0,0) with t = 0.5 give
        // newIn (1,1,0), newOut (3,1,0) and newCenter (2,1.5,0).
        Vector3 newOut = Vector3.Lerp(oldCenter, oldOut, t);
        Vector3 newCenter = Vector3.Lerp(newIn, newOut, t);

        /* Insert an intermediate curve as follow
         *  O-------C---------O becomes O------O-------C---------O
         */

        //Insert a new curve with new generated points
        InsertCurve(index, 
                    new Vector3[] { oldIn, newIn, newCenter },
                    GetNormal(index),
                    GetCurvature(index),
                    GetWidth(index));

        //adjust original points to form desired curve
        SetControlPoint(startIndex + nPoints, newCenter);
        // After the insertion, the original curve starts at startIndex+nPoints. Its start becomes
        // the split point and its middle becomes newOut, so the two halves share newCenter as
        // their joint.
        SetControlPoint(startIndex + nPoints + 1, newOut);

        //Adjust normal / curvature / width
        Vector3 leftNormal = GetNormal(startIndex / nPoints);
        // Joint index now holds the inserted copy and index+2 the original end joint. The new
        // middle joint index+1 gets their halfway blend: normals are slerped, and curvature and
        // width are averaged, so widths 10 and 20 give 15.
        Vector3 rightNormal = GetNormal((startIndex + nPoints * 2) / nPoints);
        SetNormal((startIndex + nPoints) / nPoints, Vector3.Slerp(leftNormal, rightNormal, 0.5f));

        float leftCurvature = GetCurvature(startIndex / nPoints);
        float rightCurvature = GetCurvature((startIndex + nPoints * 2) / nPoints);
        SetCurvature((startIndex + nPoints) / nPoints, Mathf.Lerp(leftCurvature, rightCurvature, 0.5f));

        float leftWidth = GetWidth(startIndex / nPoints);
        float rightWidth = GetWidth((startIndex + nPoints * 2) / nPoints);
        SetWidth((startIndex + nPoints) / nPoints, Mathf.Lerp(leftWidth, rightWidth, 0.5f));

        //Enforce modes of overlapping points
        for(int i = 0; i < m_points.Length; i += (m_controlPointsPerCurveCount - 1)) 
        {
            // Re-enforces at every joint, keeping the arriving tangent and moving the leaving one,
            // since the split moved both a joint and a tangent.
            EnforceMode(i);
        }

        return true;
    }

    public bool MergeCurves(int leftIndex, int rightIndex)
    {
        int nPoints = m_controlPointsPerCurveCount - 1;

        // Only neighbouring curves can merge. RemoveCurve(leftIndex) deletes the n-1 points after
        // the left start, including the shared joint, so the merged curve runs from the left start
        // over the right curve's inner points to its end. The shared joint's data is dropped.
        if(leftIndex * nPoints > m_points.Length - 1 || rightIndex * nPoints > m_points.Length - 1
            || rightIndex != leftIndex + 1)
        {
            Debug.LogError("Invalid control point index.");
            return false;
        }

        RemoveCurve(leftIndex);

        return true;
    }
    #endregion


    public void RemoveFirstCurve()
    {
        // Removing index 0 n-1 times drops the first curve's start and inner points, so its end
        // joint becomes point 0; joint entry 0 is removed with it.
        for(int i = 0; i < m_controlPointsPerCurveCount - 1; ++i)
        {
            RemovePoint(0);
        }

        RemoveNormal(0);
        RemoveCurvature(0);
        RemoveWidth(0);
        RemoveMode(0);
    }

    public void RemoveLastCurve()
    {
        // Trims the last n-1 points and one entry from each joint array; curvature and width are
        // trimmed only outside preview.
        Array.Resize(ref m_points, m_points.Length - (m_controlPointsPerCurveCount - 1));
        Array.Resize(ref m_normals, m_normals.Length - 1);

        if(!m_preview) 
        {
            Array.Resize(ref m_curvatures, m_curvatures.Length - 1);
            Array.Resize(ref m_widths, m_widths.Length - 1);
        }

        Array.Resize(ref m_modes, m_modes.Length - 1);
    }

    public void RemoveCurve(int index)
    {
        // Removes the inner points and end joint of this curve, so the next curve now starts at
        // this curve's start joint: with n = 3, removing curve 0 from points 0..4 leaves 0,3,4.
        int startIndex = index * (m_controlPointsPerCurveCount - 1);

        for(int i = 0; i < m_controlPointsPerCurveCount - 1; ++i)
        {
            RemovePoint(startIndex + 1);
        }

        RemoveNormal(index + 1);
        RemoveCurvature(index + 1);
        RemoveWidth(index + 1);
        RemoveMode(index + 1);
    }

    public void ShiftCurvesLeft()
    {
        // Acts only on a non-empty loop. The first curve's n-1 points move to the end, so the
        // spline starts one curve later while keeping the same closed path of points.
        if(!Loop || ControlPointCount == 0)
            return;

        Vector3[] newPointsArray = new Vector3[m_controlPointsPerCurveCount - 1];
        for(int i = 0; i < m_controlPointsPerCurveCount - 1; ++i)
        {
            newPointsArray[i] = m_points[i];
        }

        RemoveFirstCurve();
        // Joint data for the appended curve is read at CurveCount as it stands after the removal,
        // through the getters' range handling.
        AppendCurve(newPointsArray, GetNormal(CurveCount), GetCurvature(CurveCount), GetWidth(CurveCount));
    }

    public void RemovePoint(int index)
    {
        // Shifts later entries left by one and then shrinks, so each removal costs time
        // proportional to the array length.
        for(int i = index; i < m_points.Length-1; ++i)
        {
            m_points[i] = m_points[i + 1];
        }

        Array.Resize(ref m_points, m_points.Length - 1);
    }

    public void RemoveNormal(int index)
    {
        for(int i = index; i < m_normals.Length-1; ++i)
        {
            m_normals[i] = m_normals[i + 1];
        }
        Array.Resize(ref m_normals, m_normals.Length - 1);
    }

    public void RemoveCurvature(int index)
    {
        // Preview splines keep no curvature array, so nothing is removed.
        if(m_preview) return;

        for(int i = index; i < m_curvatures.Length-1; ++i)
        {
            m_curvatures[i] = m_curvatures[i + 1];
        }

        Array.Resize(ref m_curvatures, m_curvatures.Length - 1);
    }
    public void RemoveWidth(int index)
    {
        if(m_preview) return;

        for(int i = index; i < m_widths.Length-1; ++i)
        {
            m_widths[i] = m_widths[i + 1];
        }

        Array.Resize(ref m_widths, m_widths.Length - 1);
    }

    public void RemoveMode(int index)
    {
        for(int i = index; i < m_modes.Length-1; ++i)
        {
            m_modes[i] = m_modes[i + 1];
        }

        Array.Resize(ref m_modes, m_modes.Length - 1);
    }

    public void ChangeGlobalMode(ControlPointMode mode)
    {
        // Only the stored modes change; no tangent moves until an edit triggers enforcement.
        if(m_modes == null) return;

        for(int i = 0; i < m_modes.Length; ++i)
            m_modes[i] = mode;
    }

    public void ClearPoints()
    {
        // Afterwards ControlPointCount and CurveCount report 0, and methods that index the arrays
        // directly need them rebuilt first, for example by SetInitialCurve or SetFromSaveData.
        m_points = null;
        m_normals = null;
        m_curvatures = null;
        m_widths = null;
        m_modes = null;
    }

    //Sum of the angles between curve directions at the control points of a curve.
    public float GetCurveInflexion(int curveIndex)
    {
        // Sums signed turning angles of the control polygon seen from above. Each pair of
        // consecutive segments is projected onto the XZ plane, and the sign comes from the y of a
        // cross product; with n = 4, two turns are measured. Points (0,0,0), (1,0,0) and (1,0,1)
        // turn +90 degrees, and three collinear points add 0.
        Vector3 up = Vector3.up;
        int index = curveIndex * (m_controlPointsPerCurveCount - 1);
        int nextIndex = (curveIndex + 1) * (m_controlPointsPerCurveCount - 1);

        float angle = 0;

        //Project vectors on the y axis
        for(int i = index; i < nextIndex - 1; ++i)
        {
            Vector3 curPoint = GetControlPoint(i) - GetControlPoint(i + 1);
            Vector3 nextPoint = GetControlPoint(i + 2) - GetControlPoint(i + 1);
            
            float angle_inc = Vector3.Angle(Vector3.ProjectOnPlane(curPoint, up), Vector3.ProjectOnPlane(-nextPoint, up));
            angle_inc *= Mathf.Sign(Vector3.Cross(-nextPoint, curPoint).y);

            angle += angle_inc;
        }

        return angle;
    }

    //Returns the distance between the left index and the right index of a curve
    public float GetCurvePointsDistance(int curveIndex)
    {
        // Straight distance between the curve's two joints; on a loop the last curve's end wraps
        // to point 0.
        int index = curveIndex * (m_controlPointsPerCurveCount - 1);
        int nextIndex = (curveIndex + 1) * (m_controlPointsPerCurveCount - 1);

        return Vector3.Distance(GetControlPoint(index), GetControlPoint(nextIndex));
    }
    #endregion

    #region Virtuals
    /// <summary>
    /// These base versions only log an error and return a neutral value. A subclass overrides them
    /// with its own evaluation, and every global-t method above depends on those overrides.
    /// </summary>
    public virtual Vector3 GetPoint(int startIndex, float t) 
    {
        Debug.LogError("Method not implemented!");
        return Vector3.zero;
    }

    public virtual Vector3 GetPoint_ThreadSafe(int startIndex, float t) 
    {
        Debug.LogError("Method not implemented!");
        return Vector3.zero;
    }

    public virtual Vector3 GetFirstDerivative(int startIndex, float t) 
    {
        Debug.LogError("Method not implemented!");
        return Vector3.zero;
    }

    public virtual Vector3 GetSecondDerivative(int startIndex, float t) 
    {
        Debug.LogError("Method not implemented!");
        return Vector3.zero;
    }
    
    /// <summary>
    /// Closest-point queries fill their ref arguments with position, direction, normal, curvature
    /// and width. FindTimeAtCurveRatio uses FindClosestSplineData to walk a curve and converts its
    /// results from world to local space.
    /// </summary>
    public virtual float FindClosestSplineData_Cache(   GameObject gameObject, 
                                                        ref Vector3 closestPoint, 
                                                        ref Vector3 closestDirection, 
                                                        ref Vector3 closestNormal, 
                                                        ref float closestCurvature,
                                                        ref float closestWidth)
    {
        Debug.LogError("Method not implemented!");
        return 0.0f;
	}

    public virtual float FindClosestSplineData_Global(  Vector3 point, 
                                                        ref int closestIndex, 
                                                        ref Vector3 closestPoint, 
                                                        ref Vector3 closestDirection, 
                                                        ref Vector3 closestNormal, 
                                                        ref float closestCurvature,
                                                        ref float closestWidth,
                                                        float maxDistance)
    {
        Debug.LogError("Method not implemented!");
        return 0.0f;
    }

    public virtual float FindClosestSplineData_Global_ThreadSafe(   Vector3 point, 
                                                                    ref int closestIndex, 
                                                                    ref Vector3 closestPoint,
                                                                    ref float closestWidth,
                                                                    ref bool multipleSections,
                                                                    float maxDistance)
    {
        Debug.LogError("Method not implemented!");
        return 0.0f;
    }

    public virtual float FindClosestSplineData(   Vector3 point,
                                                    ref int refIndex, 
                                                    ref Vector3 closestPoint, 
                                                    ref Vector3 closestDirection, 
                                                    ref Vector3 closestNormal,
                                                    ref float closestCurvature,
                                                    ref float closestWidth)
    {
        Debug.LogError("Method not implemented!");
        return 0.0f;
    }

    public virtual float FindClosestSplineData_ThreadSafe(Vector3 point,
                                                    ref int refIndex, 
                                                    ref Vector3 closestPoint, 
                                                    ref float closestWidth)
    {
        Debug.LogError("Method not implemented!");
        return 0.0f;
    }

    public virtual float FindClosestTime_Cache(GameObject gameObject, int startIndex, float maxDistance = -1f)
    {
        Debug.LogError("Method not implemented!");
        return -1.0f;
    }

    /// <summary>
    /// Base version returns -1; ComputeCurveDistance passes the overridden result to GetPoint as
    /// global t.
    /// </summary>
    public virtual float FindClosestTime(Vector3 point, ref int startIndex, int direction, float maxDistance = -1f)
    {
        Debug.LogError("Method not implemented!");
        return -1f;
    }

    public virtual float FindClosestTime_ThreadSafe(Vector3 point, ref int startIndex, int direction, float maxDistance = -1f)
    {
        Debug.LogError("Method not implemented!");
        return -1f;
    }

    public virtual float FindClosestTime(Vector3 point, ref int refIndex, float maxDistance = -1f)
    {
        Debug.LogError("Method not implemented!");
        return -1f;
    }

    public virtual float FindClosestTime_ThreadSafe(Vector3 point, ref int refIndex, float maxDistance = -1f)
    {
        Debug.LogError("Method not implemented!");
        return -1f;
    }

    public virtual void Reset() 
    {
        Debug.LogError("Method not implemented!");
    }

    public virtual bool IsSectionValid(int sectionIndex)
    {
        Debug.LogError("Method not implemented!");
        return false;
    }
    #endregion
}
