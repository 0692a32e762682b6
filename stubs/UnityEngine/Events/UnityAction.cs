// Stand-in for UnityEngine.Events.UnityAction (the engine can't be had here): the callbacks that
// UnityEvents take, with no argument or one.
namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);
}
