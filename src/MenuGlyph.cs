/*
 * Shows one action's input glyph as a frame image, an icon image and a text label, fetching the
 * glyph for the serialized action from the glyph map asset whenever it is told whether joystick or
 * keyboard is active.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;

public class MenuGlyph : MonoBehaviour
{
	[SerializeField]
	private ActionGlyphMap m_actionGlyphMapAsset;

	[SerializeField]
	private Image m_icon;

	[SerializeField]
	private Image m_frame;

	[SerializeField]
	private Text m_text;

	[SerializeField, ActionIdProperty(typeof(RewiredActions))]
	private int m_action = RewiredActions.Submit;

	/// <summary>
	/// Each part is hidden when its data is missing, so a glyph can be text only, icon only or any
	/// mix. The icon and the text share the second color.
	/// </summary>
	private void ApplyGlyph(ActionGlyphMap.GlyphDefinition glyph)
	{
		m_frame.sprite = glyph.frame;
		m_frame.color = glyph.color1;
		m_frame.enabled = glyph.frame != null;

		m_icon.sprite = glyph.icon;
		m_icon.color = glyph.color2;
		m_icon.enabled = glyph.icon != null;

		m_text.text = glyph.text;
		m_text.color = glyph.color2;
		m_text.enabled = string.IsNullOrEmpty(glyph.text) == false;
	}
	
	public void DisplayJoystick()
	{
		ApplyGlyph(m_actionGlyphMapAsset.GetJoystickGlyph(m_action));
	}

	public void DisplayKeyboard()
	{
		ApplyGlyph(m_actionGlyphMapAsset.GetKeyboardGlyph(m_action));
	}
}
