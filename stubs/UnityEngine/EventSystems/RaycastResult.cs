// Stand-in for UnityEngine.EventSystems.RaycastResult (the engine can't be had here): an object under
// the pointer, as EventSystem.RaycastAll reports it.
namespace UnityEngine.EventSystems
{
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
