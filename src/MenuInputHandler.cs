/*
 * Tracks which kind of device (mouse, keyboard or joystick) last drove the menu, and on each
 * change reconfigures the UI and raises one event, passing the previous kind. OnEnable marks the
 * state dirty, so the first Update after enabling always runs a switch. Update polls Rewired's
 * last active controller every frame. Going to mouse makes the CanvasGroup block raycasts, shows
 * the cursor and hovers whatever is under it. Going to keyboard or joystick stops the raycast
 * blocking and selects the item under the pointer or the default item. When raycast blocking is
 * on, Start adds the CanvasGroup these switches toggle.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuInputHandler : MonoBehaviour
{
	/// <summary>
	/// The argument is the kind that was active before the switch, because m_controllerType is only
	/// overwritten after the event has fired.
	/// </summary>
	public delegate void InputSwitchEvent(ControllerType previousType);
	public event InputSwitchEvent OnSwitchToJoystick;
	public event InputSwitchEvent OnSwitchToKeyboard;
	public event InputSwitchEvent OnSwitchToMouse;

	[SerializeField]
	private Selectable m_defaultItem;

	[SerializeField]
	private bool m_keepPreviousSelectedItem;

	/// <summary>
	/// When set, a device change counts only if neither the stored kind nor the new kind is
	/// Keyboard.
	/// </summary>
	[SerializeField]
	private bool m_ignoreKeyboard;

	[SerializeField]
	private bool m_blocksRaycasts = true;
		
	private ControllerType m_controllerType;
	private bool m_isDirty;

	public Selectable DefaultItem { set { m_defaultItem = value; } }
		
	public bool Joystick { get { return m_controllerType == ControllerType.Joystick; } }
	public bool Keyboard { get { return m_controllerType == ControllerType.Keyboard; } }
	public bool Mouse { get { return m_controllerType == ControllerType.Mouse; } }

	private void OnEnable()
	{
		m_isDirty = true;

		if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null && !m_keepPreviousSelectedItem)
		{
			EventSystem.current.SetSelectedGameObject(null, new BaseEventData(EventSystem.current));
		}

		// Recorded after the dirty flag, so the first Update passes this type as the previous one
		// to the switch events; before any device is used, the type is kept.
		Controller lastActiveController = ReInput.controllers.GetLastActiveController();
		if (lastActiveController != null)
			m_controllerType = lastActiveController.type;
	}

	private void Start()
	{
		// Comparing the component to false uses Unity's object-to-bool conversion, so this is true
		// when no CanvasGroup exists. It starts non-blocking and is toggled by the switch methods.
		if (m_blocksRaycasts && GetComponent<CanvasGroup>() == false)
		{
			CanvasGroup canvasGroup = gameObject.AddComponent<CanvasGroup>();
			canvasGroup.interactable = true;
			canvasGroup.blocksRaycasts = false;
			canvasGroup.ignoreParentGroups = false;
		}

		if (m_defaultItem != null)
		{
			m_defaultItem.Select();
		}
	}

	private void Update()
	{
		Controller controller = ReInput.controllers.GetLastActiveController();
		// Controllers not assigned to any player are ignored, so input from them never switches
		// the menu.
		if (controller != null && ReInput.controllers.IsControllerAssigned(controller.type, controller.id))
		{
			// Example with m_ignoreKeyboard set: stored Mouse and new Joystick marks dirty. Stored
			// Mouse and new Keyboard does not, and neither does stored Keyboard with new Joystick.
			m_isDirty = m_isDirty || ((m_ignoreKeyboard == false && controller.type != m_controllerType)	
									|| (m_ignoreKeyboard && controller.type != m_controllerType && m_controllerType != ControllerType.Keyboard && controller.type != ControllerType.Keyboard));

			if (m_isDirty)
			{
				switch (controller.type)
				{
				case ControllerType.Mouse:
					SwitchToMouse();

					if (OnSwitchToMouse != null)
					{
						OnSwitchToMouse(m_controllerType);
					}
					break;
				case ControllerType.Keyboard:
					if (m_ignoreKeyboard == false)
					{
						SwitchToJoystickOrKeyboard(controller.type);

						if (OnSwitchToKeyboard != null)
						{
							OnSwitchToKeyboard(m_controllerType);
						}
					}
					break;
				case ControllerType.Joystick:
					SwitchToJoystickOrKeyboard(controller.type);

					if (OnSwitchToJoystick != null)
					{
						OnSwitchToJoystick(m_controllerType);
					}
					break;
				}

				// This is written after the events, and it is written even when the keyboard
				// branch did nothing because keyboard is ignored.
				m_controllerType = controller.type;
				m_isDirty = false;					
			}
		}
	}

	private void SwitchToMouse()
	{
		if (m_blocksRaycasts)
		{
			CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
			if (canvasGroup != null)
			{
				canvasGroup.blocksRaycasts = true;
			}
		}

		if (Cursor.visible == false)
		{
			Cursor.visible = true;
		}

		// The selection is cleared, then every Selectable under the cursor gets a pointer-enter,
		// so the hovered item highlights at once.
		if (EventSystem.current.currentSelectedGameObject != null)
		{
			EventSystem.current.SetSelectedGameObject(null, new BaseEventData(EventSystem.current));
		}
		
		PointerEventData eventData = new PointerEventData(EventSystem.current);
		eventData.position = Input.mousePosition;

		List<RaycastResult> results = new List<RaycastResult>();
		EventSystem.current.RaycastAll(eventData, results);
		foreach (RaycastResult result in results)
		{
			Selectable selectable = result.gameObject.GetComponent<Selectable>();
			if (selectable != null)
			{
				selectable.OnPointerEnter(eventData);
			}
		}
	}

	private void SwitchToJoystickOrKeyboard(ControllerType type)
	{
		if (m_blocksRaycasts)
		{
			CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
			if (canvasGroup != null)
			{
				canvasGroup.blocksRaycasts = false;
			}
		}

		// Only a joystick hides the cursor. Keyboard leaves it visible.
		if (type == ControllerType.Joystick && Cursor.visible == true)
		{
			Cursor.visible = false;
		}

		PointerEventData eventData = new PointerEventData(EventSystem.current);
		eventData.position = Input.mousePosition;

		List<RaycastResult> results = new List<RaycastResult>();
		EventSystem.current.RaycastAll(eventData, results);
		// Each Selectable under the pointer has its hover cleared and is then selected. If several
		// are hit, the last one in the raycast results ends up selected.
		foreach (RaycastResult result in results)
		{
			Selectable selectable = result.gameObject.GetComponent<Selectable>();
			if (selectable != null)
			{
				selectable.OnPointerExit(eventData);
				selectable.Select();
			}
		}

		// This falls back to the default item only when nothing under the pointer took the
		// selection.
		if (EventSystem.current.currentSelectedGameObject == null && m_defaultItem != null)
		{
			EventSystem.current.SetSelectedGameObject(m_defaultItem.gameObject, new BaseEventData(EventSystem.current));
		}
	}
}
