/*
 * Places an ornament on one border of a track and turns it to face along the track. It drops the
 * ornament to terrain height when it has a TerrainObject child. When placed with geometry or
 * colliders, it tests the ornament against the track and may slide it sideways until it clears.
 * The two ComputeTransform coroutines differ in how the point is found and in when they flip the
 * ornament. Callers wait for IsComputingTransform to be false, then read HasValidPosition.
 */
using System.Collections;
using UnityEngine;
using Utils;

public class TrackOrnament_Simple : ITrackOrnament
{
    #region Private Properties
    /// <summary>
    /// Scratch buffer for the eight corners of one box, shared by all instances because it is
    /// static. Intersects reads it right after filling it, with no yield in between.
    /// </summary>
    private static Vector3[] m_intersectionVertices = new Vector3[8];
    #endregion

    #region Private Variables
    private bool m_isComputingTransform;
    private bool m_isComputingGeometryPosition;
    /// <summary>
    /// False until a transform computation finishes.
    /// </summary>
    private bool m_hasValidPosition;
    #endregion

    #region ITrackOrnament Implementation

    public override IEnumerator ComputeTransformAtTime(TrackDecorator decorator, Track track, TrackSection section, float t,
        TrackSectionMesh.ETrackSide trackSide, EnvironmentManager environmentManager)
    {
        // Set before any work so a caller sees the ornament as busy at once. It is cleared only at
        // the very end.
        m_isComputingTransform = true;

        TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
        track.GetProceduralBorderData_Time(section.LocalToGlobalT(t), trackSide, ref trackData);

        Vector3 lookDir = trackData.TrackDirection;
        // Without twist, the look direction is flattened onto the horizontal plane. For example,
        // (0, 0.6, 0.8) becomes (0, 0, 0.8). A vertical track has no horizontal part (a dot
        // product of ±1), so world right is used instead.
        if (!m_followTrackTwist)
        {
            lookDir = Mathf.Abs(Vector3.Dot(trackData.TrackDirection, Vector3.up)) < 1.0f ?
                      Vector3.ProjectOnPlane(trackData.TrackDirection, Vector3.up) : Vector3.right;
        }

        Quaternion rotation = new Quaternion();
        rotation.SetLookRotation(lookDir, m_followTrackTwist ? trackData.TrackNormal : Vector3.up);
        transform.rotation = rotation;
        transform.position = trackData.TrackProjection;

        // isUpright is true when the track normal points partly upward. The ornament is turned
        // 180° about world up on the right side of an upright track or on the left side of an
        // upside-down one.
        bool isUpright = Vector3.Dot(trackData.TrackNormal, Vector3.up) > 0.0f;
        if (trackSide == TrackSectionMesh.ETrackSide.Right && isUpright ||
            trackSide == TrackSectionMesh.ETrackSide.Left && !isUpright)
        {
            transform.Rotate(Vector3.up, 180.0f);
        }

        // Terrain snapping happens before the geometry test, so the test sees the ornament at
        // terrain height.
        ComputeTerrainPosition(environmentManager);

        if (m_placeWithGeometry || m_placeWithColliders)
        {
            // StartCoroutine runs ComputeGeometryPosition up to its first yield immediately, so
            // its flag is already true when the wait loop below checks it. Running on the
            // decorator lets TerminateDecoration stop it.
            decorator.StartCoroutine(ComputeGeometryPosition(decorator, track));
            while (m_isComputingGeometryPosition)
            {
                yield return null;
            }
        }
        else
        {
            // Without geometry or collider placement, any spot counts as valid.
            m_hasValidPosition = true;
        }

        m_isComputingTransform = false;
    }

    public override IEnumerator ComputeTransformAtDistance(TrackDecorator decorator, Track track, TrackSection section, float distance,
        TrackSectionMesh.ETrackSide trackSide, EnvironmentManager environmentManager)
    {
        m_isComputingTransform = true;

        TrackProceduralData.TrackData trackData = new TrackProceduralData.TrackData();
        track.GetProceduralBorderData_Distance(section.LocalToGlobalDistance(distance), trackSide, ref trackData);

        Vector3 lookDir = trackData.TrackDirection;
        if (!m_followTrackTwist)
        {
            lookDir = Mathf.Abs(Vector3.Dot(trackData.TrackDirection, Vector3.up)) < 1.0f ?
                      Vector3.ProjectOnPlane(trackData.TrackDirection, Vector3.up) : Vector3.right;
        }

        Quaternion rotation = new Quaternion();
        rotation.SetLookRotation(lookDir, m_followTrackTwist ? trackData.TrackNormal : Vector3.up);
        transform.rotation = rotation;
        // Unlike the time-based version, this uses ClosestBorderProjection and flips on the right
        // side only, ignoring whether the track is upside down.
        transform.position = trackData.ClosestBorderProjection;

        if (trackSide == TrackSectionMesh.ETrackSide.Right)
        {
            transform.Rotate(Vector3.up, 180.0f);
        }

        ComputeTerrainPosition(environmentManager);

        if (m_placeWithGeometry || m_placeWithColliders)
        {
            decorator.StartCoroutine(ComputeGeometryPosition(decorator, track));
            while (m_isComputingGeometryPosition)
            {
                yield return null;
            }
        }
        else
        {
            m_hasValidPosition = true;
        }
        m_isComputingTransform = false;
    }

    public override bool IsComputingTransform()
    {
        return m_isComputingTransform;
    }

    public override bool HasValidPosition()
    {
        return m_hasValidPosition;
    }
    #endregion

    #region Protected Methods
    /// <summary>
    /// Asks the track to test either the child MeshRenderer or, for collider placement, the box
    /// colliders on this object (falling back to its children). It then waits on the track's busy
    /// flag and reads LastIntersectResult.
    /// </summary>
    private IEnumerator ComputeGeometryPosition(TrackDecorator decorator, Track track)
    {
        m_isComputingGeometryPosition = true;

        bool hasValidPosition = true;
        if (m_placeWithGeometry || m_placeWithColliders)
        {
            // With adjustment, each overlap moves the ornament against its local right by
            // curDistance, which grows 10, 20, 30, 40. After four failed tries it has moved 100
            // units in total, and if it still overlaps, the position is marked invalid.
            float curDistance = 10.0f;
            if (m_adjustIfMisplaced)
            {
                if (m_placeWithGeometry)
                {
                    decorator.StartCoroutine(track.Intersects(GetComponentInChildren<MeshRenderer>()));
                }
                else if (m_placeWithColliders)
                {
                    BoxCollider[] boxColliders = GetComponents<BoxCollider>();
                    if (boxColliders == null || boxColliders.Length == 0)
                    {
                        boxColliders = GetComponentsInChildren<BoxCollider>();
                    }

                    decorator.StartCoroutine(track.Intersects(boxColliders, decorator));
                }

                while (track.IsComputingIntersection)
                {
                    yield return null;
                }

                while (track.LastIntersectResult && curDistance <= 40.0f)
                {
                    // Steps add up rather than replace, since each one starts from where the
                    // previous step left the ornament.
                    transform.position = transform.position - (transform.right * curDistance);

                    curDistance += 10.0f;

                    if (m_placeWithGeometry)
                    {
                        decorator.StartCoroutine(track.Intersects(GetComponentInChildren<MeshRenderer>()));
                    }
                    else if (m_placeWithColliders)
                    {

                        BoxCollider[] boxColliders = GetComponents<BoxCollider>();
                        if (boxColliders == null || boxColliders.Length == 0)
                        {
                            boxColliders = GetComponentsInChildren<BoxCollider>();
                        }

                        decorator.StartCoroutine(track.Intersects(boxColliders, decorator));
                    }

                    while (track.IsComputingIntersection)
                    {
                        yield return null;
                    }
                }

                // Invalid when the ornament still overlaps the track after the last step.
                if (track.LastIntersectResult)
                {
                    hasValidPosition = false;
                }
            }
            else
            {
                if (m_placeWithGeometry)
                {
                    decorator.StartCoroutine(track.Intersects(GetComponentInChildren<MeshRenderer>()));
                }
                else if (m_placeWithColliders)
                {
                    BoxCollider[] boxColliders = GetComponents<BoxCollider>();
                    if (boxColliders == null || boxColliders.Length == 0)
                    {
                        boxColliders = GetComponentsInChildren<BoxCollider>();
                    }

                    decorator.StartCoroutine(track.Intersects(boxColliders, decorator));
                }

                while (track.IsComputingIntersection)
                {
                    yield return null;
                }

                if (track.LastIntersectResult)
                {
                    hasValidPosition = false;
                }
            }
        }

        // Both results are published together, so a waiting caller reads HasValidPosition only
        // after it is final.
        m_hasValidPosition = hasValidPosition;         
        m_isComputingGeometryPosition = false;
    }


    /// <summary>
    /// Runs only when both ornaments are placed with colliders. Each corner of each of the other
    /// ornament's boxes is tested for lying inside each of this ornament's oriented boxes, and all
    /// loops stop at the first hit. The test is one-way, so A against B can differ from B against
    /// A.
    /// </summary>
    public override IEnumerator Intersects(ITrackOrnament ornament)
    {
        IsComputingIntersection = true;
        LastOrnamentIntersects = false;

        if (m_placeWithColliders && ornament.PlaceWithColliders)
        {
            BoxCollider[] ownBoxes = GetComponentsInChildren<BoxCollider>();
            BoxCollider[] otherBoxes = ornament.GetComponentsInChildren<BoxCollider>();

            for (int i = 0; i < ownBoxes.Length && !LastOrnamentIntersects; ++i)
            {
                for (int j = 0; j < otherBoxes.Length && !LastOrnamentIntersects; ++j)
                {
                    GeomHelper.BuildVerticesFromBoxCollider(otherBoxes[j], ref m_intersectionVertices);

                    for (int k = 0; k < m_intersectionVertices.Length && !LastOrnamentIntersects; ++k)
                    {
                        if (GeomHelper.PointInOABB(m_intersectionVertices[k], ownBoxes[i]))
                        {
                            LastOrnamentIntersects = true;
                        }
                    }
                }
            }

            // The only yield is in the collider case. Otherwise the coroutine finishes at once and
            // reports no overlap.
            yield return null;
        }

        IsComputingIntersection = false;
    }

    /// <summary>
    /// Only the height changes: y is replaced by the terrain height at the current x and z.
    /// </summary>
    private void ComputeTerrainPosition(EnvironmentManager environmentManager)
    {
        if (GetComponentInChildren<TerrainObject>() != null)
        {
            Vector3 currentPos = transform.position;
            currentPos.y = environmentManager.GetTerrainHeight(currentPos.x, currentPos.z);
            transform.position = currentPos;
        }
    }
    #endregion
}
