/*
 * One row of the list dialog. It turns UI events into three callbacks: gaining EventSystem
 * selection reports a highlight, and a click confirms with a joystick or keyboard but only selects
 * otherwise. Two pointer-downs within 0.3 seconds also confirm. Each callback may be null and is
 * then skipped.
 */
using Rewired;
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class ItemListButton: MonoBehaviour, IPointerDownHandler, ISelectHandler
{
    private bool m_selected;

    private const float m_dbClickDelay = 0.3f;
    private float m_lastClickTime = 0f;
    private bool m_clickedOnce = false;

    public delegate void OnSelectedAction(ItemListButton item);

    public delegate void OnHighlightedAction(ItemListButton item);

    public delegate void OnValidatedAction(ItemListButton item);

    public OnHighlightedAction OnHighlighted { get; set; }

    public OnSelectedAction OnSelected { get; set; }

    public OnValidatedAction OnValidated { get; set; }

    public Player Player { get; set; }

    public int Index { get; set; }

    public bool Selected
    {
        get
        {
            return m_selected;
        }

        set
        {
            m_selected = value;
        }
    }

    public object AttachedObject { get; set; }

    /// <summary>
    /// The first press arms the double click and stamps the time. The second press confirms only if
    /// Update has not disarmed it in between.
    /// </summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        if (m_clickedOnce)
        {
            m_clickedOnce = false;
            Validate();
        }
        else
        {
            m_clickedOnce = true;
            m_lastClickTime = Time.time;
        }
    }

    public void Update()
    {
        // After 0.3 s without a second press the armed state lapses, so the next press starts
        // over.
        if (m_clickedOnce && ((Time.time - m_lastClickTime) > m_dbClickDelay))
        {
            m_clickedOnce = false;
        }
    }

    public void Select()
    {
        if (OnSelected != null)
        {
            OnSelected(this);
        }
    }

    public void Validate()
    {
        if (OnValidated != null)
        {
            OnValidated(this);
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        if (OnHighlighted != null)
        {
            OnHighlighted(this);
        }
    }

    public void OnClick()
    {
        // Player must be set before a click, because the last active controller decides whether a
        // click confirms or only selects.
        if (Player.controllers.GetLastActiveController().type == ControllerType.Joystick || Player.controllers.GetLastActiveController().type == ControllerType.Keyboard)
        {
            Validate();
        }
        else
        {
            Select();
        }
    }
}
