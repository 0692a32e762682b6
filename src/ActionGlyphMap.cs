using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The glyph shown for an action on a joystick and on the keyboard. An action without an entry gets
/// an empty glyph, which shows nothing.
/// </summary>
public class ActionGlyphMap : ScriptableObject
{
    [Serializable]
    public class GlyphDefinition
    {
        public Sprite frame;
        public Color color1 = Color.white;
        public Sprite icon;
        public Color color2 = Color.white;
        public string text = string.Empty;
    }

    [Serializable]
    private class ActionGlyphs
    {
        public int actionId;
        public GlyphDefinition joystick = new GlyphDefinition();
        public GlyphDefinition keyboard = new GlyphDefinition();
    }

    [SerializeField] private List<ActionGlyphs> m_glyphs = new List<ActionGlyphs>();

    public GlyphDefinition GetJoystickGlyph(int actionId)
    {
        ActionGlyphs glyphs = m_glyphs.Find(entry => entry.actionId == actionId);
        return glyphs != null ? glyphs.joystick : new GlyphDefinition();
    }

    public GlyphDefinition GetKeyboardGlyph(int actionId)
    {
        ActionGlyphs glyphs = m_glyphs.Find(entry => entry.actionId == actionId);
        return glyphs != null ? glyphs.keyboard : new GlyphDefinition();
    }
}
