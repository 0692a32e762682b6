// Stand-in for UnityEngine.Canvas (the engine can't be had here): the root of a UI, drawn by nobody;
// it keeps whether it is enabled. worldCamera (TrackEditor.cs:528, TrackEditorSelectable.cs:466) waits
// for the Camera stand-in: [SerializeField] private Camera m_Camera behind a worldCamera property.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
    }
}
