/*
 * Key kinds and the event handler signature that passes the keyboard and its event arguments.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace HeathenEngineering.OSK.v2
{
    public enum KeyClass
    {
        String, Shift, Return, Backspace
    }

    public delegate void KeyboardEventHandler(OnScreenKeyboard sender, OnScreenKeyboardArguments e);
}
