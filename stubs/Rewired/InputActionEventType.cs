// Stand-in for Rewired's InputActionEventType (the plug-in can't be had here), with Rewired's numbering,
// since the game casts raw numbers into it. ActionState.Fires says which ones fire and when; the
// others are declared for the numbering only and never fire.
namespace Rewired
{
    public enum InputActionEventType
    {
        Update = 0,
        ButtonPressed = 1,
        ButtonJustPressed = 2,
        ButtonJustReleased = 3,
        ButtonPressedForTime = 4,
        ButtonPressedForTimeJustReleased = 5,
        ButtonJustPressedForTime = 6,
        ButtonSinglePressed = 7,
        ButtonJustSinglePressed = 8,
        ButtonDoublePressed = 9,
        ButtonJustDoublePressed = 10,
        ButtonShortPressed = 11,
        ButtonJustShortPressed = 12,
        ButtonLongPressed = 13,
        ButtonJustLongPressed = 14,
        ButtonLongPressJustReleased = 15,
        NegativeButtonPressed = 16,
        NegativeButtonJustPressed = 17,
        NegativeButtonJustReleased = 18,
        Axis = 23,
        AxisActive = 24,
        AxisInactive = 25
    }
}
