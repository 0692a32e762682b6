// SKELETON: to be written for real.
using System;
using UnityEngine;

public class GameObjectTracker : MonoBehaviour
{
    public enum ECollisionState { Enter, Stay, Exit }

    public interface ITrackingObject
    {
        GameObject GetGameObject();
        float GetRadius();
        void OnBorderCollide(int colliderId, Vector3 contactPoint, Vector3 contactNormal, ECollisionState collisionState, float friction);
        void OnObjectCollide(int colliderId, Vector3 contactPoint, Vector3 contactNormal, Vector3 contactVelocity, ECollisionState collisionState, float friction);
    }

    public void RegisterTrackingObject(ITrackingObject trackingObject) { throw new NotImplementedException(); }
    public bool GetOffsetTrackingData(GameObject trackedObject, int indexOffset, float transversalRatio, out TrackProceduralData.TrackData trackData) { throw new NotImplementedException(); }
    public float GetCompletion(GameObject trackedObject) { throw new NotImplementedException(); }
}
