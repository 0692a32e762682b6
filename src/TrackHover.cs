// SKELETON: to be written for real.
using System;
using UnityEngine;

public class TrackHover : MonoBehaviour
{
    public GameObjectTracker ObjectTracker { set { } }
    public bool Active { set { } }
    public bool Ground { set { } }
    public bool IsWrongWay { get { throw new NotImplementedException(); } }
    public float HoverHeight { get { throw new NotImplementedException(); } }
    public float ColliderRadius { get { throw new NotImplementedException(); } }
    public void ResetToLastSplinePosition() { throw new NotImplementedException(); }
    public void Jump(float speedRatio) { throw new NotImplementedException(); }
}
