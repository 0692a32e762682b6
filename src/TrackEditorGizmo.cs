using UnityEngine;

/// <summary>
/// Handle drawn on a track element; it keeps the canvas its selectable shows its icons on.
/// </summary>
public class TrackEditorGizmo : MonoBehaviour
{
    public Canvas Canvas { get; set; }
}
