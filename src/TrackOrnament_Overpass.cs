using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Spans the track: the center sits on the center line, the anchors sit on the two border
/// projections, and the middle group is stretched between them. It always reports a valid position
/// and never reports an overlap.
/// </summary>
public class TrackOrnament_Overpass : ITrackOrnament
{
    #region Protected Variables
    [SerializeField]
    private GameObject m_leftAnchor;
    [SerializeField]
    private GameObject m_rightAnchor;
    [SerializeField]
    private GameObject m_middleGroup;
    #endregion

    #region Public Properties

    public float Span {
        get
        {
            return Vector3.Distance(m_leftAnchor.transform.position, m_rightAnchor.transform.position);
        }
    }

    #endregion

    #region ITrackOrnamentImplementation
    /// <summary>
    /// Finishes in one frame. The trackSide argument is ignored because both borders are always
    /// used.
    /// </summary>
    public override IEnumerator ComputeTransformAtTime(TrackDecorator decorator, Track track, TrackSection section, float t, TrackSectionMesh.ETrackSide trackSide, EnvironmentManager environmentManager)
    {
        TrackProceduralData.TrackData trackCenterData = new TrackProceduralData.TrackData();
        track.GetProceduralCenterData_Time(section.LocalToGlobalT(t),
            ref trackCenterData);

        TransformCenter(section, trackCenterData.CenterPosition, trackCenterData.CenterDirection, trackCenterData.TrackNormal);

        TrackProceduralData.TrackData trackLeftBorderData = new TrackProceduralData.TrackData();
        track.GetProceduralBorderData_Time(section.LocalToGlobalT(t), TrackSectionMesh.ETrackSide.Left,
            ref trackLeftBorderData);

        TrackProceduralData.TrackData trackRightBorderData = new TrackProceduralData.TrackData();
        track.GetProceduralBorderData_Time(section.LocalToGlobalT(t), TrackSectionMesh.ETrackSide.Right,
            ref trackRightBorderData);

        TransformElements(trackLeftBorderData.ClosestBorderProjection, trackRightBorderData.ClosestBorderProjection, trackCenterData.CenterDirection, trackCenterData.TrackNormal);

        yield return null;
    }

    public override IEnumerator ComputeTransformAtDistance(TrackDecorator decorator, Track track, TrackSection section, float distance, TrackSectionMesh.ETrackSide trackSide, EnvironmentManager environmentManager)
    {
        TrackProceduralData.TrackData trackCenterData = new TrackProceduralData.TrackData();
        track.GetProceduralCenterData_Distance(section.LocalToGlobalDistance(distance),
            ref trackCenterData);

        TransformCenter(section, trackCenterData.CenterPosition, trackCenterData.CenterDirection, trackCenterData.TrackNormal);

        TrackProceduralData.TrackData trackLeftBorderData = new TrackProceduralData.TrackData();
        track.GetProceduralBorderData_Distance(section.LocalToGlobalDistance(distance), TrackSectionMesh.ETrackSide.Left,
            ref trackLeftBorderData);

        TrackProceduralData.TrackData trackRightBorderData = new TrackProceduralData.TrackData();
        track.GetProceduralBorderData_Distance(section.LocalToGlobalDistance(distance), TrackSectionMesh.ETrackSide.Right,
            ref trackRightBorderData);

        TransformElements(trackLeftBorderData.ClosestBorderProjection, trackRightBorderData.ClosestBorderProjection, trackCenterData.CenterDirection, trackCenterData.TrackNormal);

        yield return null;
    }

    public override bool IsComputingTransform()
    {
        return false;
    }

    public override bool HasValidPosition()
    {
        return true;
    }

    /// <summary>
    /// Leaves IsComputingIntersection false, so callers polling it do not wait.
    /// </summary>
    public override IEnumerator Intersects(ITrackOrnament ornament)
    {
        LastOrnamentIntersects = false;
        yield return null;
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Transforms the center of the overpass (which is placed along the track)
    /// </summary>
    /// <param name="section">The section on which the overpass is placed</param>
    /// <param name="pos">The position at the center of the track</param>
    /// <param name="dir">The direction of the track</param>
    /// <param name="normal">The normal of the track</param>
    private void TransformCenter(TrackSection section, Vector3 pos, Vector3 dir, Vector3 normal)
    {        
        //parent the overpass to the track section
        transform.parent = section.transform;

        transform.position = pos;
        Quaternion rotation = new Quaternion();
        // With m_followTrackTwist the up vector is the track normal, so the overpass banks with
        // the track; otherwise it stays upright.
        rotation.SetLookRotation(dir, m_followTrackTwist ? normal : Vector3.up);
        transform.rotation = rotation;
    }

    /// <summary>
    /// Transforms the anchors and middleGroup of the overpass (making it's mesh fit the track)
    /// </summary>
    /// <param name="leftAnchorPos">The position of the left side closest projection</param>
    /// <param name="rightAnchorPos">The position of the right side closest projection</param>
    /// <param name="dir">The track direction</param>
    /// <param name="normal">The track normal</param>
    private void TransformElements(Vector3 leftAnchorPos, Vector3 rightAnchorPos, Vector3 dir, Vector3 normal)
    {
        //we keep the original span in case we need to adapt the group's scale
        var originalSpan = Vector3.Distance(m_leftAnchor.transform.position, m_rightAnchor.transform.position);

        //we align the anchors with the track
        m_leftAnchor.transform.position = leftAnchorPos;
        m_rightAnchor.transform.position = rightAnchorPos;
        Quaternion rotation = new Quaternion();
        rotation.SetLookRotation(dir, m_followTrackTwist ? normal : Vector3.up);
        m_leftAnchor.transform.rotation = rotation;

        rotation = new Quaternion();
        rotation.SetLookRotation(dir, m_followTrackTwist ? normal : Vector3.up);
        m_rightAnchor.transform.rotation = rotation;

        //we place the group in the middle of the overpass
        Vector3 leftToRightMid = (leftAnchorPos + rightAnchorPos) * 0.5f;
        // Only X and Z move to the midpoint; the middle group keeps its current height.
        m_middleGroup.transform.position = new Vector3(leftToRightMid.x, m_middleGroup.transform.position.y, leftToRightMid.z);

        //we stretch the group to fit the new span
        var span = Vector3.Distance(m_leftAnchor.transform.position, m_rightAnchor.transform.position);
        // The ratio is taken against the anchor distance measured at the start of this call.
        // Example: anchors 10 apart moved to projections 15 apart give an X scale of 1.5.
        float stretch = span / originalSpan;
        m_middleGroup.transform.localScale = new Vector3(stretch, 1f, 1f);

        //we align mesh to the track
        rotation = new Quaternion();
        // Crossing the left-to-right vector with up gives a forward that is perpendicular to the
        // span. Example: left to right along +X with +Y up gives +Z.
        Vector3 lookDir = Vector3.Cross(rightAnchorPos - leftAnchorPos, m_followTrackTwist ? normal : Vector3.up);
        rotation.SetLookRotation(lookDir, m_followTrackTwist ? normal : Vector3.up);
        m_middleGroup.transform.rotation = rotation;
    }
    #endregion
}
