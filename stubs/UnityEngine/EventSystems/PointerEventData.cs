// Stand-in for UnityEngine.EventSystems.PointerEventData (the engine can't be had here): a pointer
// event's screen position, button, and the objects it entered and pressed, as PointerHost fills them.
namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
            button = InputButton.Left;
        }

        public Vector2 position { get; set; }

        public InputButton button { get; set; }

        public GameObject pointerEnter { get; set; }

        public GameObject pointerPress { get; set; }

        public int clickCount { get; set; }
    }
}
