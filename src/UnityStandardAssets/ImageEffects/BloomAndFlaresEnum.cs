/*
 * Bloom and lens flare option enums. Explicit values keep each stored integer setting mapped to
 * the same member.
 */
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;
using StateMachine;

namespace UnityStandardAssets.ImageEffects
{
    public enum BloomScreenBlendMode 
    {
        Screen = 0,
        Add = 1,
    }

    public enum HDRBloomMode  
    {
        Auto = 0,
        On = 1,
        Off = 2,
    }

    public enum TweakMode34 
    {
        Basic = 0,
        Complex = 1,
    }

    public enum LensflareStyle34
    {
        Ghosting = 0,
        Anamorphic = 1,
        Combined = 2,
    }
}
