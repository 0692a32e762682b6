// Stand-in for UnityEngine.EventSystems.BaseEventData (the engine can't be had here): the data sent
// with an event. The game only creates it and hands it on, so it holds nothing.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }
}
