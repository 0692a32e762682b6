// Part of the Rewired stand-in, not a Rewired type: one AddInputEventDelegate registration of a player.
using System;

namespace Rewired
{
    internal sealed class InputEventRegistration
    {
        public Action<InputActionEventData> callback;
        public UpdateLoopType updateLoop;
        public InputActionEventType eventType;
        public int actionId;
        // arguments[0] of the registration, the hold time of ButtonPressedForTime(JustReleased).
        public float seconds;
        // Set when removed, so that a removal during dispatch stops it firing in that frame too.
        public bool removed;
    }
}
