/*
 * Displays one entry of the track editor legend: a label with mouse and gamepad icons, optional
 * alternate icons and an optional separator text. Setup fills the images and texts and records
 * whether any alternate icon was given. It then registers the elements with the base menu's
 * mouse-specific and gamepad-specific lists and shows the set that matches the last active
 * controller. Start performs the same registration using the stored flag, which is false if Setup
 * has not run yet. Nothing is registered unless a gamepad image is assigned; the mouse image and
 * separator are optional.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TrackEditorLegendItem : MenuBase
{
    [SerializeField] private Text m_text = null;
    [SerializeField] private Image m_mouseImage = null;
    [SerializeField] private Image m_gamepadImage = null;
    [SerializeField] private Text m_separatorText = null;
    [SerializeField] private Image m_altMouseImage = null;
    [SerializeField] private Image m_altGamepadImage = null;

    /// <summary>
    /// True when Setup received at least one alternate icon; decides whether the alternate images
    /// are registered beside the main ones.
    /// </summary>
    private bool m_useAltIcons = false;

    /// <summary>
    /// Registers the elements when the menu starts, testing the images' current sprites and the
    /// separator's current text instead of Setup's arguments.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        if (m_gamepadImage != null)
        {
            if (m_mouseImage != null)
            {
                if (m_useAltIcons)
                {
                    AddMouseSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_mouseImage, m_altMouseImage });
                }
                else
                {
                    AddMouseSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_mouseImage });
                }

                if (m_useAltIcons)
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_gamepadImage, m_altGamepadImage });
                }
                else
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_gamepadImage });
                }
            }
            else
            {
                // Without a mouse image the entry is gamepad-only, so the label, and the separator
                // when assigned, are also placed in the gamepad-specific list.
                if (m_useAltIcons)
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_gamepadImage, m_altGamepadImage });
                }
                else
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_gamepadImage });
                }

                if (m_separatorText != null)
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_text, m_separatorText });
                }
                else
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_text });
                }
            }

            // A non-empty separator goes to one side only when just that side has an alternate
            // icon. For example, an alternate gamepad sprite with no alternate mouse sprite adds
            // it to the gamepad list. If both or neither are set, it is not added to either list
            // here.
            if (m_separatorText != null && !string.IsNullOrEmpty(m_separatorText.text))
            {
                if (m_altMouseImage.sprite == null && m_altGamepadImage.sprite != null)
                {
                    AddGamepadSpecificElement(m_separatorText);
                }
                else if (m_altMouseImage.sprite != null && m_altGamepadImage.sprite == null)
                {
                    AddMouseSpecificElement(m_separatorText);
                }
            }
        }
    }

    /// <summary>
    /// Assigns the sprites and texts, then registers elements as Start does, but tests the passed
    /// alternate icons and separator string rather than the images.
    /// </summary>
    public void Setup(Sprite mouseIcon, Sprite gamepadIcon, string separatorText, Sprite altMouseIcon, Sprite altGamepadIcon, string text)
    {
        if (m_mouseImage != null)
        {
            m_mouseImage.sprite = mouseIcon;
        }
        m_gamepadImage.sprite = gamepadIcon;
        if (m_separatorText != null)
        {
            m_separatorText.text = separatorText;
        }
        m_altMouseImage.sprite = altMouseIcon;
        m_altGamepadImage.sprite = altGamepadIcon;
        m_text.text = text;
        // Either alternate icon is enough: altMouseIcon null and altGamepadIcon set still gives
        // true, so both alternate images are registered.
        m_useAltIcons = (altMouseIcon != null || altGamepadIcon != null);

        if (m_gamepadImage != null)
        {
            if (m_mouseImage != null)
            {
                if (m_useAltIcons)
                {
                    AddMouseSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_mouseImage, m_altMouseImage });
                }
                else
                {
                    AddMouseSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_mouseImage });
                }

                if (m_useAltIcons)
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_gamepadImage, m_altGamepadImage });
                }
                else
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_gamepadImage });
                }
            }
            else
            {
                if (m_useAltIcons)
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_gamepadImage, m_altGamepadImage });
                }
                else
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_gamepadImage });
                }

                if (m_separatorText != null)
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_text, m_separatorText });
                }
                else
                {
                    AddGamepadSpecificElements(new List<UnityEngine.EventSystems.UIBehaviour>() { m_text });
                }
            }

            if (m_separatorText != null && !string.IsNullOrEmpty(separatorText))
            {
                if (altMouseIcon == null && altGamepadIcon != null)
                {
                    AddGamepadSpecificElement(m_separatorText);
                }
                else if (altMouseIcon != null && altGamepadIcon == null)
                {
                    AddMouseSpecificElement(m_separatorText);
                }
            }
        }

        // Chooses the visible set from the last active controller: a Joystick shows the gamepad
        // elements, any other type shows the mouse elements, and with no player the mouse elements
        // are shown.
        if (Player != null)
        {
            ShowInputSpecificElements(Player.controllers.GetLastActiveController().type != Rewired.ControllerType.Joystick, Player.controllers.GetLastActiveController().type == Rewired.ControllerType.Joystick);
        }
        else
        {
            ShowInputSpecificElements(true, false);
        }
    }
}
