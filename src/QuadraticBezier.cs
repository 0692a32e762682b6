/*
 * Computes points, derivatives and closest-point queries on a chain of quadratic Bézier sections
 * that share end points, so section i starts at control point 2i. The single-section closest-time
 * search solves a cubic and moves its ref index by -2 or +2 when the start or end point was
 * nearer, asking the caller to search that neighbouring section. The directional FindClosestTime,
 * the per-GameObject _Cache methods and the global searches all use that signal. The global
 * searches first skip sections whose control legs are far from the point, then keep the nearest
 * result. Each query has a _ThreadSafe twin that reads points through the _ThreadSafe accessors,
 * applies no transform and writes roots into its own list.
 */
using System.Collections.Generic;
using UnityEngine;
using Utils;

[System.Serializable]
public class QuadraticBezier : Bezier
{
    /// <summary>
    /// Search state per GameObject for the _Cache queries, kept out of serialization. Each entry
    /// remembers the section start index to search next and the last global time; only Reset clears
    /// it.
    /// </summary>
    [System.NonSerialized]
    private Dictionary<GameObject, CacheData> m_lastSplineSearchIndex = new Dictionary<GameObject, CacheData>();
    /// <summary>
    /// Receives the roots of the cubic in FindClosestTime, and a cubic has at most three. The list
    /// is reused on every call, so all plain query methods share it, while the _ThreadSafe variants
    /// write into m_threadSafeSolutions instead.
    /// </summary>
    private List<float> m_solutions = new List<float>(3);
    private List<float> m_threadSafeSolutions = new List<float>(3);

    /// <summary>
    /// RefIndex is a control-point index of a section start, possibly moved by ±2 after a search;
    /// Time is the global time returned by the last search.
    /// </summary>
    private class CacheData
    {
        public float Time
        {
            get;
            set;
        }

        public int RefIndex
        {
            get;
            set;
        }
    }
    
    public QuadraticBezier()
    {
        // Three points per section with shared ends: section i uses points 2i, 2i+1 and 2i+2, so
        // moving between sections is always a step of 3 - 1 = 2 control points.
        ControlPointsPerCurveCount = 3;
    }

    #region Cache
    /// <summary>
    /// Forgets every GameObject's position, so the next _Cache call for any object starts again at
    /// index 0 with time 0.
    /// </summary>
    public override void Reset()
    {
        m_lastSplineSearchIndex.Clear();
    }
    #endregion

    #region Computation
    public override Vector3 GetPoint(int startIndex, float t)
    {
        // Clamping means any t outside [0, 1], including cubic roots from FindClosestTime,
        // evaluates exactly to P0 or P2. The result is in the spline's local space.
        t = Mathf.Clamp01(t);
        float oneMinusT = 1.0f - t;
        return oneMinusT * oneMinusT * GetControlPoint(startIndex) +
            2.0f * t * oneMinusT * GetControlPoint(startIndex + 1) +
            t * t * GetControlPoint(startIndex + 2);
    }

    /// <summary>
    /// Gets the point thread safe.
    /// </summary>
    /// <returns>The point thread safe.</returns>
    /// <param name="t">T.</param>
    public override Vector3 GetPoint_ThreadSafe(int startIndex, float t)
    {
        t = Mathf.Clamp01(t);
        float oneMinusT = 1.0f - t;
        return oneMinusT * oneMinusT * GetControlPoint_ThreadSafe(startIndex) +
            2.0f * t * oneMinusT * GetControlPoint_ThreadSafe(startIndex + 1) +
            t * t * GetControlPoint_ThreadSafe(startIndex + 2);
    }

    /// <summary>
    /// Computes 2(1-t)(P1-P0) + 2t(P2-P1) in local space; unlike GetPoint, t is not clamped here.
    /// </summary>
    public override Vector3 GetFirstDerivative(int startIndex, float t)
    {
        return 2.0f * (1.0f - t) * (GetControlPoint(startIndex + 1) - GetControlPoint(startIndex)) +
            2.0f * t * (GetControlPoint(startIndex + 2) - GetControlPoint(startIndex + 1));
    }

    /// <summary>
    /// Does not depend on t: 2(P0 - 2P1 + P2), which is twice the c vector built in
    /// FindClosestTime.
    /// </summary>
    public override Vector3 GetSecondDerivative(int startIndex, float t)
    {
        return 2.0f * (GetControlPoint(startIndex)) - 4.0f * (GetControlPoint(startIndex + 1)) + 2.0f * (GetControlPoint(startIndex + 2));
    }

    #region FindClosestPoint

    /// <summary>
    /// Follows a GameObject along the spline between calls. It searches the cached section, then
    /// stores the index that the search moved by ±2 when an end point was nearest, so the next call
    /// looks at the neighbouring section. Returns a global time.
    /// </summary>
    public override float FindClosestSplineData_Cache(GameObject gameObject, ref Vector3 closestPoint, ref Vector3 closestDirection,
        ref Vector3 closestNormal, ref float closestCurvature, ref float closestWidth)
    {
        if (!m_lastSplineSearchIndex.ContainsKey(gameObject))
        {
            m_lastSplineSearchIndex[gameObject] = new CacheData() { RefIndex = 0, Time = 0.0f };
        }
        CacheData cache = m_lastSplineSearchIndex[gameObject];

        // An index past the last control point, for example after points were removed, restarts
        // the search at index 0 in both loop and open modes.
        if (cache.RefIndex > ControlPointCount - 1)
        {
            cache.RefIndex = 0;
            cache.Time = 0.0f;
        }

        // On a looped spline, walking off either end wraps around: past the end goes to index 0
        // with time 0, and below zero goes to ControlPointCount - 2 with time 1.
        if (Loop)
        {
            if (cache.RefIndex > ControlPointCount - 2)
            {
                cache.RefIndex = 0;
                cache.Time = 0.0f;
            }
            else if (cache.RefIndex < 0)
            {
                cache.RefIndex = ControlPointCount - 2;
                cache.Time = 1.0f;
            }
        }
        else if (cache.RefIndex < 0 ||
                 cache.RefIndex == ControlPointCount - 1)
        {
            // On an open spline the object has walked off an end (-2 before the first section or
            // ControlPointCount - 1 after the last). No search runs, the stored time is returned
            // and the ref outputs stay as the caller set them.
            return cache.Time;
        }

        // FindClosestSplineData evaluates its outputs on the index passed in but moves storeIndex,
        // so the cache records the next section to try, not the one just evaluated.
        int storeIndex = cache.RefIndex;
        float result = FindClosestSplineData(gameObject.transform.position, ref storeIndex, ref closestPoint, ref closestDirection, ref closestNormal, ref closestCurvature, ref closestWidth);

        cache.RefIndex = storeIndex;
        cache.Time = result;

        return result;
    }

    /// <summary>
    /// Finds the closest spline point, globally
    /// </summary>
    /// <returns>The closest point gloabl.</returns>
    public override float FindClosestSplineData_Global(Vector3 point, ref int closestIndex, ref Vector3 closestPoint, ref Vector3 closestDirection, 
        ref Vector3 closestNormal, ref float closestCurvature, ref float closestWidth, float maxDistance)
    {
        // Squared so it can be compared with sqrMagnitude without square roots; a negative
        // maxDistance therefore acts like its absolute value.
        float sqrMaxDistance = maxDistance * maxDistance;

        Vector3 nearestPoint = Vector3.zero;
        Vector3 nearestDir = Vector3.zero;
        Vector3 nearestNor = Vector3.up;
        float nearestCurv = 0.0f;
        float nearestWidth = 0.0f;
        float minDist = float.MaxValue;
        float returnTime = 0.0f;

        for (int i = 0; i < CurveCount; i++)
        {
            // The control points are taken to world space because point is a world position here.
            int controlStartIndex = i * (m_controlPointsPerCurveCount - 1);
            Vector3 controlPoint0 = transform.TransformPoint(GetControlPoint(controlStartIndex));
            Vector3 controlPoint1 = transform.TransformPoint(GetControlPoint(controlStartIndex + 1));
            Vector3 controlPoint2 = transform.TransformPoint(GetControlPoint(controlStartIndex + 2));

            Vector3 nearestCandidate0 = controlPoint0 + Vector3.Project(point - controlPoint0, controlPoint1 - controlPoint0);               // Closest point on left segment
            Vector3 nearestCandidate1 = controlPoint1 + Vector3.Project(point - controlPoint1, controlPoint2 - controlPoint1);               // Closest point on right segment

            // A section is skipped only when both projections are farther than maxDistance.
            // Vector3.Project is not clamped to the leg, so each candidate lies on the infinite
            // line through two control points. Example: maxDistance 5 gives 25, so a candidate 4
            // units away (16) keeps the section.
            if ((nearestCandidate0 - point).sqrMagnitude > sqrMaxDistance)                  // If the left projection candidate is too far away from the point
            {
                if ((nearestCandidate1 - point).sqrMagnitude > sqrMaxDistance)              // If the right projection candidate is too far away, go to next section !
                {
                    continue;
                }
            }

            // controlStartIndex comes back moved by -2 or +2 when an end point was nearest, so
            // closestIndex can name a neighbouring section start.
            float retTime = FindClosestSplineData(point, ref controlStartIndex, ref nearestPoint, ref nearestDir, ref nearestNor, ref nearestCurv, ref nearestWidth);

            // Sections are compared by true distance. If no section passes the cull, 0 is returned
            // and every ref output keeps the caller's value.
            float candidateDist = Vector3.Distance(point, nearestPoint);
            if (candidateDist < minDist)
            {
                minDist = candidateDist;
                closestPoint = nearestPoint;
                closestDirection = nearestDir;
                closestNormal = nearestNor;
                closestCurvature = nearestCurv;
                closestWidth = nearestWidth;
                closestIndex = controlStartIndex;
                returnTime = retTime;
            }
        }

        return returnTime;
    }

    /// <summary>
    /// Finds the closest point and related data in a thread safe way, by searching in every section of the spline.
    /// </summary>
    /// <returns>The time alongside the section closest to point.</returns>
    /// <c>point</c> The point we are searching the closest point to.
    /// <c>closestIndex</c>: section index of the resulting line segment where <c>closestPoint</c> belongs.
    /// <c>closestPoint</c>: The point on the spline closest to point <c>point</c>.
    /// <c>closestWidth</c>: The spline's width at <c>closestPoint</c>.
    /// <c>multipleSections</c>: Set when another, non adjacent section is about as close to <c>point</c>.
    /// <c>maxDistance</c>: Estimate of the maximum distance at which the resulting point is.
    public override float FindClosestSplineData_Global_ThreadSafe(Vector3 point, ref int closestIndex, ref Vector3 closestPoint,
        ref float closestWidth, ref bool multipleSections, float maxDistance)
    {
        // Uses the same cull and selection as FindClosestSplineData_Global, but with untransformed
        // _ThreadSafe control points and only point and width as outputs; it also flags competing
        // sections.
        float sqrMaxDistance = maxDistance * maxDistance;

        Vector3 nearestPoint = Vector3.zero;
        float nearestWidth = 0.0f;
        float minDist = float.MaxValue;
        float returnTime = 0.0f;

        // Holds one entry per section: the distance of its nearest point, or -1 when it was
        // culled. The array is allocated on every call.
        float[] candidates = new float[CurveCount];

        for (int i = 0; i < CurveCount; i++)
        {
            int controlStartIndex = i * (m_controlPointsPerCurveCount - 1);
            Vector3 controlPoint0 = GetControlPoint_ThreadSafe(controlStartIndex);
            Vector3 controlPoint1 = GetControlPoint_ThreadSafe(controlStartIndex + 1);
            Vector3 controlPoint2 = GetControlPoint_ThreadSafe(controlStartIndex + 2);

            Vector3 nearestCandidate0 = controlPoint0 + Vector3.Project(point - controlPoint0, controlPoint1 - controlPoint0);               // Closest point on left segment
            Vector3 nearestCandidate1 = controlPoint1 + Vector3.Project(point - controlPoint1, controlPoint2 - controlPoint1);               // Closest point on right segment

            if ((nearestCandidate0 - point).sqrMagnitude > sqrMaxDistance)                  // If the left projection candidate is too far away from the point
            {
                if ((nearestCandidate1 - point).sqrMagnitude > sqrMaxDistance)              // If the right projection candidate is too far away, go to next section !
                {
                    candidates[i] = -1.0f;
                    continue;
                }
            }

            float retTime = FindClosestSplineData_ThreadSafe(point, ref controlStartIndex, ref nearestPoint, ref nearestWidth);

            float candidateDist = Vector3.Distance(point, nearestPoint);
            if (candidateDist < minDist)
            {
                minDist = candidateDist;
                closestPoint = nearestPoint;
                closestWidth = nearestWidth;
                closestIndex = controlStartIndex;
                returnTime = retTime;
            }
            candidates[i] = candidateDist;
        }

        for (int i = 0; i < candidates.Length; i++)
        {
            int controlStartIndex = i * (m_controlPointsPerCurveCount - 1);

            int startIndex = ComputePointIndex(controlStartIndex - (m_controlPointsPerCurveCount - 1));
            int endIndex = ComputePointIndex(controlStartIndex + (m_controlPointsPerCurveCount - 1));
            // multipleSections is raised when a non-culled section has a nearest distance within
            // 0.05 of the best, unless that section is the winning index or a section on either
            // side of it (found through ComputePointIndex). Example: a best of 1.00 and a distant
            // section at 1.03 set the flag; 1.06 does not.
            if (candidates[i] >= 0.0f && closestIndex != controlStartIndex && 
                closestIndex != startIndex && closestIndex != endIndex &&
                Mathf.Abs(candidates[i] - minDist) < 0.05f)
            {
                // The flag is only ever set to true, so the caller must initialise it to false.
                multipleSections = true;
                break;
            }
        }

        return returnTime;
    }

    public override float FindClosestSplineData(Vector3 point, ref int refIndex, ref Vector3 closestPoint, ref Vector3 closestDirection,
        ref Vector3 closestNormal, ref float closestCurvature, ref float closestWidth)
    {
        // storeIndex keeps the searched section because FindClosestTime may move refIndex by ±2,
        // and the outputs must be evaluated on the section that was actually searched.
        int storeIndex = refIndex;
        // The float literal selects the single-section overload, and -1 turns off its maxDistance
        // limit.
        float time = FindClosestTime(point, ref refIndex, -1.0f);
        
        closestPoint = transform.TransformPoint(GetPoint(storeIndex, time));
        // TransformPoint of a vector minus transform.position applies rotation and scale but not
        // translation, which turns the local derivative into a world-space tangent before it is
        // normalised.
        closestDirection = transform.TransformPoint(GetFirstDerivative(storeIndex, time)) - transform.position;
        closestNormal = transform.TransformDirection(GetNormal(storeIndex, time));
        closestCurvature = GetCurvature(storeIndex, time);
        closestWidth = GetWidth(storeIndex, time);

        closestDirection.Normalize();

        // Turns the section-local time into a time along the whole spline, using the section
        // index.
        return LocalToGlobalT(storeIndex, time);
    }

    public override float FindClosestSplineData_ThreadSafe(Vector3 point, ref int refIndex, ref Vector3 closestPoint,
        ref float closestWidth)
    {
        // Same steps as FindClosestSplineData without any transform; refIndex is still moved by ±2
        // for the caller.
        int storeIndex = refIndex;
        float time = FindClosestTime_ThreadSafe(point, ref refIndex, -1.0f);
        
        closestPoint = GetPoint_ThreadSafe(storeIndex, time);
        closestWidth = GetWidth_ThreadSafe(storeIndex, time);

        return LocalToGlobalT(storeIndex, time);
    }

    #endregion

    #region FindClosestTime

    /// <summary>
    /// Handles the cache like FindClosestSplineData_Cache but searches only the time. maxDistance
    /// is passed on to the single-section search, where exceeding it pushes the result to the
    /// section's end.
    /// </summary>
    public override float FindClosestTime_Cache(GameObject gameObject, int startIndex, float maxDistance = -1.0f)
    {
        if (!m_lastSplineSearchIndex.ContainsKey(gameObject))
        {
            m_lastSplineSearchIndex[gameObject] = new CacheData() { RefIndex = 0, Time = 0.0f };
        }
        CacheData cache = m_lastSplineSearchIndex[gameObject];

        if (cache.RefIndex > ControlPointCount - 1)
        {
            cache.RefIndex = 0;
            cache.Time = 0.0f;
        }

        if (Loop)
        {
            if (cache.RefIndex > ControlPointCount - 2)
            {
                cache.RefIndex = 0;
                cache.Time = 0.0f;
            }
            else if (cache.RefIndex < 0)
            {
                cache.RefIndex = ControlPointCount - 2;
                cache.Time = 1.0f;
            }
        }
        else if (cache.RefIndex < 0 ||
                 cache.RefIndex == ControlPointCount - 1)
        {
            return cache.Time;
        }

        int storeIndex = cache.RefIndex;
        float result = FindClosestTime(gameObject.transform.position, ref storeIndex, maxDistance);

        cache.RefIndex = storeIndex;
        cache.Time = result;

        return result;
    }

    /// <param name="point">Point.</param>
    /// <param name="startIndex">Control point index, global to the spline.</param>
    /// <param name="direction">Direction. -1 or 1</param>
    /// <param name="maxDistance">Max distance before stop searching.</param>
    public override float FindClosestTime(Vector3 point, ref int startIndex, int direction, float maxDistance = -1.0f)
    {
        // Turns the incoming section number into a control-point index: section 3 becomes 6. On
        // return startIndex is a section number again.
        startIndex = startIndex * (m_controlPointsPerCurveCount - 1);
        int initialStartIndex = startIndex;
        int refIndex = initialStartIndex;
        bool initialDir = direction == 1;
        bool dir = direction == 1;
        // After this call refIndex is unchanged if the nearest point is inside the section, or
        // moved by -2 or +2 if the start or end was nearer.
        float result = FindClosestTime(point, ref refIndex, maxDistance);

        // Walks section by section while the last search asked to leave its section. The first
        // step follows the caller's direction, whichever neighbour the search pointed to.
        while (refIndex != startIndex && refIndex != initialStartIndex)
        {
            if (dir)
            {
                startIndex = ComputePointIndex(startIndex + (m_controlPointsPerCurveCount - 1));
            }
            else
            {
                startIndex = ComputePointIndex(startIndex - (m_controlPointsPerCurveCount - 1));
            }

            // Stops at the ends of an open spline, where no further segment exists; the result
            // stays on the end segment just searched.
            if (ComputePointIndex(startIndex) < 0 || ComputePointIndex(startIndex) >= ControlPointCount - 1)
            {
                refIndex = dir ? ControlPointCount - m_controlPointsPerCurveCount : 0;
                break;
            }

            refIndex = startIndex;
            result = FindClosestTime(point, ref refIndex, maxDistance);

            // A start index of 0 modulo the spline's span (CurveCount * 2 points) means the walk
            // wrapped to the first section, so it stops there.
            if (startIndex % (CurveCount * (m_controlPointsPerCurveCount - 1)) == 0)
            {
                refIndex = startIndex;
                break;
            }

            // dir becomes false when the search just run asked to go back. If that reverses the
            // initial direction, refIndex is set to the current section, which also ends the loop
            // because refIndex then equals startIndex.
            dir = refIndex >= startIndex;

            if (dir != initialDir)
            {
                refIndex = startIndex;
            }
        }
        startIndex = refIndex / (m_controlPointsPerCurveCount - 1);

        // Global time = (local t + section number) / CurveCount, where integer division turns the
        // control index into the section number. Example: CurveCount 4, refIndex 4 (section 2) and
        // local t 0.5 give (0.5 + 2) / 4 = 0.625.
        return (result + ComputePointIndex(refIndex) / (m_controlPointsPerCurveCount - 1)) / CurveCount;
    }

    /// <param name="point">Point.</param>
    /// <param name="startIndex">Control point index, global to the spline.</param>
    public override float FindClosestTime_ThreadSafe(Vector3 point, ref int startIndex, int direction, float maxDistance = -1.0f)
    {
        // Walks sections with the same step, stop and direction rules as the directional
        // FindClosestTime, using the _ThreadSafe single-section search.
        startIndex = startIndex * (m_controlPointsPerCurveCount - 1);
        int initialStartIndex = startIndex;
        int refIndex = initialStartIndex;
        bool initialDir = direction == 1;
        bool dir = direction == 1;
        float result = FindClosestTime_ThreadSafe(point, ref refIndex, maxDistance);

        while (refIndex != startIndex && refIndex != initialStartIndex)
        {
            if (dir)
            {
                startIndex = ComputePointIndex(startIndex + (m_controlPointsPerCurveCount - 1));
            }
            else
            {
                startIndex = ComputePointIndex(startIndex - (m_controlPointsPerCurveCount - 1));
            }

            if (ComputePointIndex(startIndex) < 0 || ComputePointIndex(startIndex) >= ControlPointCount - 1)
            {
                refIndex = dir ? ControlPointCount - m_controlPointsPerCurveCount : 0;
                break;
            }

            refIndex = startIndex;
            result = FindClosestTime_ThreadSafe(point, ref refIndex, maxDistance);

            if (startIndex % (CurveCount * (m_controlPointsPerCurveCount - 1)) == 0)
            {
                refIndex = startIndex;
                break;
            }

            dir = refIndex >= startIndex;

            if (dir != initialDir)
            {
                refIndex = startIndex;
            }
        }
        startIndex = refIndex / (m_controlPointsPerCurveCount - 1);
        
        return (result + ComputePointIndex(refIndex) / (m_controlPointsPerCurveCount - 1)) / CurveCount;
    }

    /// <param name="point">Point.</param>
    /// <param name="refIndex">Control lindex, local to a section of the spline, because we need to read it.</param>
    public override float FindClosestTime(Vector3 point, ref int refIndex, float maxDistance = -1.0f)
    {
        // Cache the points
        Vector3 P0 = transform.TransformPoint(GetControlPoint(refIndex));
        Vector3 P1 = transform.TransformPoint(GetControlPoint(refIndex + 1));
        Vector3 P2 = transform.TransformPoint(GetControlPoint(refIndex + 2));

        // Compute the polynom coefficients
        Vector3 a = P0 - point;
        // With a = P0 - point, b = P1 - P0 and c = P2 - 2P1 + P0, the curve minus the point is a +
        // 2tb + t²c. Setting the derivative of its squared length to zero gives c·c t³ + 3 b·c t²
        // + (2 b·b + a·c) t + a·b = 0, whose coefficients follow.
        Vector3 b = P1 - P0;
        Vector3 c = P2 - P1 - b;
        float cubicCoefficient = Vector3.Dot(c, c);
        float quadraticCoefficient = 3.0f * Vector3.Dot(b, c);
        float linearCoefficient = 2.0f * Vector3.Dot(b, b) + Vector3.Dot(a, c);
        float constantCoefficient = Vector3.Dot(a, b);
        
        // Solve  the polynom, factorize it to the form:
        // t^3 + rt^2 + st + o = 0 where r, s and o are the coefficients divided by the cubic one
        MathHelper.SolveThirdDegreeEquation(cubicCoefficient, quadraticCoefficient, linearCoefficient, constantCoefficient, ref m_solutions);
        
        // Start doing some computations
        float sqrStartDist = Vector3.SqrMagnitude(point - P0);
        float sqrEndDist = Vector3.SqrMagnitude(point - P2);
        float minSqrDist = float.MaxValue;
        float minT = 0.0f;

        // Each root is evaluated in world space. A root outside [0, 1] is clamped by GetPoint onto
        // P0 or P2, so its distance equals an end distance and cannot pass the strict test below.
        for (int i = 0, size = m_solutions.Count; i < size; ++i)
        {
            float t = m_solutions[i];
            Vector3 candidatePos = transform.TransformPoint(GetPoint(refIndex, t));
            float sqrDist = Vector3.SqrMagnitude(point - candidatePos);
            if (sqrDist < minSqrDist)
            {
                minSqrDist = sqrDist;
                minT = t;
            }
        }

        // Found a correct solution between both extremum points
        if (minSqrDist < float.MaxValue && minSqrDist < sqrStartDist && minSqrDist < sqrEndDist)
        {
            // An interior minimum beyond a positive maxDistance is treated as if the end were
            // nearest: t becomes 1 and refIndex points to the next section.
            if (maxDistance > 0.0f && minSqrDist > maxDistance * maxDistance)
            {
                minT = 1.0f;
                refIndex += 2;
            }
        }
        // If the minimum point is one of the extremum points
        else
        {
            // Either an end point is nearest or no root was found. If the start is nearer,
            // refIndex moves back one section with t 0, unless a positive maxDistance is exceeded,
            // in which case it moves forward with t 1.
            if (sqrStartDist < sqrEndDist)
            {
                if (maxDistance < 0 || sqrStartDist < maxDistance * maxDistance)
                {
                    minT = 0.0f;
                    refIndex -= 2;
                }
                else
                {
                    minT = 1.0f;
                    refIndex += 2;
                }
            }
            else
            {
                // The end is nearer or tied with the start, so t is 1 and refIndex points to the
                // next section.
                minT = 1.0f;
                refIndex += 2;
            }
        }
        return minT;
    }

    /// <param name="point">Point.</param>
    /// <param name="refIndex">Control lindex, local to a section of the spline, because we need to read it.</param>
    public override float FindClosestTime_ThreadSafe(Vector3 point, ref int refIndex, float maxDistance = -1.0f)
    {
        // Cache the points
        Vector3 P0 = GetControlPoint_ThreadSafe(refIndex);
        Vector3 P1 = GetControlPoint_ThreadSafe(refIndex + 1);
        Vector3 P2 = GetControlPoint_ThreadSafe(refIndex + 2);

        // Compute the polynom coefficients
        Vector3 a = P0 - point;
        Vector3 b = P1 - P0;
        Vector3 c = P2 - P1 - b;
        // Builds the same cubic as FindClosestTime from the points returned by
        // GetControlPoint_ThreadSafe, with no transform applied.
        float cubicCoefficient = Vector3.Dot(c, c);
        float quadraticCoefficient = 3.0f * Vector3.Dot(b, c);
        float linearCoefficient = 2.0f * Vector3.Dot(b, b) + Vector3.Dot(a, c);
        float constantCoefficient = Vector3.Dot(a, b);

        // Solve  the polynom, factorize it to the form:
        // t^3 + rt^2 + st + o = 0 where r, s and o are the coefficients divided by the cubic one
        MathHelper.SolveThirdDegreeEquation(cubicCoefficient, quadraticCoefficient, linearCoefficient, constantCoefficient, ref m_threadSafeSolutions);

        // Start doing some computations
        float sqrStartDist = Vector3.SqrMagnitude(point - P0);
        float sqrEndDist = Vector3.SqrMagnitude(point - P2);
        float minSqrDist = float.MaxValue;
        float minT = 0.0f;

        // Roots are read from m_threadSafeSolutions, so this method does not share the list
        // written by the plain FindClosestTime.
        for (int i = 0, size = m_threadSafeSolutions.Count; i < size; ++i)
        {
            float t = m_threadSafeSolutions[i];
            Vector3 candidatePos = GetPoint_ThreadSafe(refIndex, t);
            float sqrDist = Vector3.SqrMagnitude(point - candidatePos);
            if (sqrDist < minSqrDist)
            {
                minSqrDist = sqrDist;
                minT = t;
            }
        }

        // Found a correct solution between both extremum points
        if (minSqrDist < float.MaxValue && minSqrDist < sqrStartDist && minSqrDist < sqrEndDist)
        {
            if (maxDistance > 0.0f && minSqrDist > maxDistance * maxDistance)
            {
                minT = 1.0f;
                refIndex += 2;
            }
        }
        // If the minimum point is one of the extremum points
        else
        {
            if (sqrStartDist < sqrEndDist)
            {
                if (maxDistance < 0 || sqrStartDist < maxDistance * maxDistance)
                {
                    minT = 0.0f;
                    refIndex -= 2;
                }
                else
                {
                    minT = 1.0f;
                    refIndex += 2;
                }
            }
            else
            {
                minT = 1.0f;
                refIndex += 2;
            }
        }
        return minT;
    }

    #endregion

    #endregion

    #region Validation
    /// <param name="sectionIndex">Section index : [0 ; N - 1]. Please be carefull, it's section index and not point index !</param>
    public override bool IsSectionValid(int sectionIndex)
    {
        // sectionIndex times 2 gives the section's first control point: section 2 reads points 4,
        // 5 and 6.
        int realIndex = sectionIndex * (ControlPointsPerCurveCount - 1);
        
        Vector3 diff1 = GetControlPoint(realIndex + 1) - GetControlPoint(realIndex); // Point to tangents'intersection
        Vector3 diff2 = GetControlPoint(realIndex + 1) - GetControlPoint(realIndex + 2); // Point to tangents'intersection

        // Both vectors point away from P1, towards P0 and P2. A dot product above 0.99 means both
        // lie in nearly the same direction from P1, under about 8 degrees apart, so the section
        // folds back on itself and is rejected. A zero-length vector normalises to zero, giving a
        // dot of 0, so coincident points count as valid.
        if (Vector3.Dot(diff1.normalized, diff2.normalized) > 0.99f)
        {
            return false;
        }
        return true;
    }
    #endregion
}
