/*
 * Holds the on-screen keyboard key that was pressed, as one argument object.
 */
using UnityEngine;

namespace HeathenEngineering.OSK.v2
{
    public class OnScreenKeyboardArguments
    {
        public OnScreenKeyboardKey KeyPressed;

        public OnScreenKeyboardArguments(OnScreenKeyboardKey KeyPressed)
        {
            this.KeyPressed = KeyPressed;
        }
    }
}
