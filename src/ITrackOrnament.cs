/*
 * Abstract base for objects placed along a track. A subclass computes its own transform as a
 * coroutine, from a section and either a parameter t or a distance, and reports through flags
 * whether it is still busy and whether the result is valid. The decorator waits for
 * IsComputingIntersection to be false, then reads LastOrnamentIntersects.
 */
using System;
using System.Collections;
using UnityEngine;

public abstract class ITrackOrnament : MonoBehaviour
{
    #region Serialized Variables
    [Serializable]
    public class OrnamentSaveData
    {
        /// <summary>
        /// Saved relative to the decorator's resources folder, which SetFromSaveData prepends when
        /// loading the prefab.
        /// </summary>
        public string m_prefabPath;
        public Vector3 m_position;
        public Vector3 m_angles;
        public Vector3 m_scale;
    }

    [SerializeField]
    protected bool m_placeWithGeometry;
    [SerializeField]
    protected bool m_placeWithColliders;
    [SerializeField]
    protected bool m_followTrackTwist;
    [SerializeField]
    protected bool m_adjustIfMisplaced;

    #endregion

    #region Public Types
    public bool PlaceWithColliders { get { return m_placeWithColliders; } }
    public bool PlaceWithGeometry {  get { return m_placeWithGeometry; } }
    public string PrefabPath { get; set; }
    #endregion

    #region Public Properties
    /// <summary>
    /// Holds the result of the latest Intersects call and is only meaningful once that call has
    /// finished.
    /// </summary>
    public bool LastOrnamentIntersects { get; set; }
    public bool IsComputingIntersection { get; set; }
    #endregion

    #region Public Methods
    public abstract IEnumerator ComputeTransformAtTime(TrackDecorator decorator, Track track, TrackSection section, float t,
        TrackSectionMesh.ETrackSide trackSide, EnvironmentManager environmentManager);

    public abstract IEnumerator ComputeTransformAtDistance(TrackDecorator decorator, Track track, TrackSection section, float distance,
        TrackSectionMesh.ETrackSide trackSide, EnvironmentManager environmentManager);
    public abstract bool IsComputingTransform();
    public abstract bool HasValidPosition();
    #endregion

    public abstract IEnumerator Intersects(ITrackOrnament ornament);
}
