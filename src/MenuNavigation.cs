/*
 * Builds a submit/cancel/title navigation panel from a prefab under this object and wires its
 * buttons to serialized events. It also fires those same events when any player presses the submit
 * or cancel action. It subscribes to the sibling MenuInputHandler, so each device switch re-shows
 * the configured buttons and tells every active child MenuGlyph to show joystick or keyboard
 * glyphs. A button is used only if its event has persistent listeners set in the inspector;
 * otherwise it is hidden.
 */
using UnityEngine;
using Rewired;
using UnityEngine.UI;

[RequireComponent(typeof(MenuInputHandler))]
public class MenuNavigation : MonoBehaviour
{	
	[Header("Prefabs")]
	[SerializeField]
	private MenuNavigationPanel m_navigationPanelPrefab;

	[SerializeField]
	private ActionGlyphMap m_actionGlyphMapAsset;

	[SerializeField]
	private Button.ButtonClickedEvent m_onSubmit;

	[SerializeField]
	private Button.ButtonClickedEvent m_onCancel;

	[SerializeField]
	private bool m_hideSubmitFromMouse;
	
	private MenuInputHandler m_menuInputHandler;
	private MenuNavigationPanel m_navigationPanel;

	[Header("Submit Button Setup")]
	[SerializeField]
	private string m_submitText = "OK";

	[SerializeField]
	private string m_submitTextAlt = "GO!";

	[SerializeField, ActionIdProperty(typeof(RewiredActions))]
	private int m_submitAction = RewiredActions.Submit;

	[Header("Cancel Button Setup")]
	[SerializeField]
	private string m_cancelText = "BACK";

	[SerializeField, ActionIdProperty(typeof(RewiredActions))]
	private int m_cancelAction = RewiredActions.Cancel;

	[Header("Others")]
	[SerializeField]
	private string m_titleText = string.Empty;

	/// <summary>
	/// These properties rely on m_navigationPanel, which Awake leaves null when no prefab is
	/// assigned.
	/// </summary>
	public bool IsSubmitButtonActive { get { return m_navigationPanel.SubmitButton.gameObject.activeInHierarchy; } set { m_navigationPanel.SubmitButton.gameObject.SetActive(value); } }
	public bool IsCancelButtonActive { get { return m_navigationPanel.CancelButton.gameObject.activeInHierarchy; } set { m_navigationPanel.CancelButton.gameObject.SetActive(value); } }
	/// <summary>
	/// True shows m_submitText and false shows m_submitTextAlt. Nothing happens when the panel has
	/// no submit label.
	/// </summary>
	public bool ShowMainSubmitText { set { if (m_navigationPanel.SubmitText != null) { m_navigationPanel.SubmitText.text = value ? m_submitText : m_submitTextAlt; } } }

	private void Awake()
	{
		if (m_navigationPanelPrefab == null)
		{
			Debug.LogError("Missing Navigation panel prefab.");
			return;
		}

		m_navigationPanel = Instantiate(m_navigationPanelPrefab);
		m_navigationPanel.transform.SetParent(this.transform, false);

		if (m_navigationPanel.CancelButton != null)
		{
			// GetPersistentEventCount counts only inspector-assigned listeners, so an event with
			// only runtime AddListener listeners leaves the button hidden.
			if (m_onCancel.GetPersistentEventCount() > 0)
			{
				// The button's onClick becomes this same event instance, so clicking and pressing
				// the action run identical listeners.
				m_navigationPanel.CancelButton.onClick = m_onCancel;
				if (m_navigationPanel.CancelText != null)
				{
					m_navigationPanel.CancelText.text = m_cancelText;
				}
			}
			else
			{
				m_navigationPanel.CancelButton.gameObject.SetActive(false);
			}
		}

		if (m_navigationPanel.SubmitButton != null)
		{
			if (m_onSubmit.GetPersistentEventCount() > 0)
			{
				m_navigationPanel.SubmitButton.onClick = m_onSubmit;
				if (m_navigationPanel.SubmitText != null)
				{
					m_navigationPanel.SubmitText.text = m_submitText;
				}
			}
			else
			{
				m_navigationPanel.SubmitButton.gameObject.SetActive(false);
			}
		}

		if (m_navigationPanel.TitleText != null)
		{
			m_navigationPanel.TitleText.text = m_titleText;
		}

		m_menuInputHandler = GetComponent<MenuInputHandler>();
		if (m_menuInputHandler != null)
		{
			m_menuInputHandler.OnSwitchToJoystick += DisplayJoystickGlyphs;
			m_menuInputHandler.OnSwitchToKeyboard += DisplayKeyboardGlyphs;
			if (m_hideSubmitFromMouse)
				m_menuInputHandler.OnSwitchToMouse += DisplayKeyboardGlyphsAndHideSubmitFromMouse;
			else
				m_menuInputHandler.OnSwitchToMouse += DisplayKeyboardGlyphs;

			// Any stored kind other than Joystick, mouse included, starts with keyboard glyphs.
			// Neither handler reads the argument.
			if (m_menuInputHandler.Joystick)
			{
				DisplayJoystickGlyphs(ControllerType.Joystick);
			}
			else
			{
				DisplayKeyboardGlyphs(ControllerType.Keyboard);
			}
		}
	}

	private void Update()
	{
		// The argument true includes Rewired's system player in the list.
		var players = ReInput.players.GetPlayers(true);
		foreach (Player player in players)
		{
			// Within one player, submit takes precedence over cancel in the same frame. If several
			// players press submit, the event is invoked once per player.
			if (player.GetButtonDown(m_submitAction))
			{
				m_onSubmit.Invoke();
			}
			else if (player.GetButtonDown(m_cancelAction))
			{
				m_onCancel.Invoke();
			}
		}
	}
	
	private void DisplayJoystickGlyphs(ControllerType previousType)
	{
		// This re-activates buttons that have listeners, which undoes any earlier hiding,
		// including hiding through IsSubmitButtonActive or from mouse mode.
		if (m_onSubmit.GetPersistentEventCount() > 0)
		{
			m_navigationPanel.SubmitButton.gameObject.SetActive(true);
		}

		if (m_onCancel.GetPersistentEventCount() > 0)
		{
			m_navigationPanel.CancelButton.gameObject.SetActive(true);
		}

		// GetComponentsInChildren skips inactive objects by default, so glyphs under inactive
		// children keep their old look until a later switch.
		var menuGlyphs = GetComponentsInChildren<MenuGlyph>();
		foreach (MenuGlyph menuGlyph in menuGlyphs)
		{
			menuGlyph.DisplayJoystick();
		}
	}

	private void DisplayKeyboardGlyphs(ControllerType previousType)
	{
		if (m_onSubmit.GetPersistentEventCount() > 0)
		{
			m_navigationPanel.SubmitButton.gameObject.SetActive(true);
		}

		if (m_onCancel.GetPersistentEventCount() > 0)
		{
			m_navigationPanel.CancelButton.gameObject.SetActive(true);
		}

		var menuGlyphs = GetComponentsInChildren<MenuGlyph>();
		foreach (MenuGlyph menuGlyph in menuGlyphs)
		{
			menuGlyph.DisplayKeyboard();
		}
	}

	/// <summary>
	/// The order matters: DisplayKeyboardGlyphs re-activates the submit button, so the hide must
	/// come after it.
	/// </summary>
	private void DisplayKeyboardGlyphsAndHideSubmitFromMouse(ControllerType previousType)
	{
		DisplayKeyboardGlyphs(previousType);
		m_navigationPanel.SubmitButton.gameObject.SetActive(false);
	}
}
