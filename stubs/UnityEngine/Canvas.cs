// Stand-in for UnityEngine.Canvas (the engine can't be had here): the root of a UI, drawn by nobody;
// it keeps whether it is enabled and the camera its world-anchored elements are placed through.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] private Camera m_Camera;

        public Camera worldCamera
        {
            get { return m_Camera; }
            set { m_Camera = value; }
        }
    }
}
