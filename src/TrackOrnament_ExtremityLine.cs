/*
 * An overpass variant whose trigger collider forwards enter and exit events to subscribers,
 * passing the other collider's game object. With no subscribers, nothing happens.
 * UpdateColliderSize sets the box's x size to the current span between the two anchors and keeps
 * its y and z sizes.
 */
using UnityEngine;

[RequireComponent(typeof(BoxCollider))]
public class TrackOrnament_ExtremityLine : TrackOrnament_Overpass
{
    public delegate void OnLineTriggerEnterAction(GameObject gameObject);
    public event OnLineTriggerEnterAction OnLineTriggerEnter;

    public delegate void OnLineTriggerExitAction(GameObject gameObject);
    public event OnLineTriggerExitAction OnLineTriggerExit;

    public void UpdateColliderSize()
    {
        var collider = GetComponent<BoxCollider>();
        collider.size = new Vector3(Span, collider.size.y, collider.size.z);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (OnLineTriggerEnter != null) { OnLineTriggerEnter(other.gameObject); }
    }

    private void OnTriggerExit(Collider other)
    {
        if (OnLineTriggerExit != null) { OnLineTriggerExit(other.gameObject); }
    }
}
