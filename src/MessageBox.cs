/*
 * Shows a modal message with an icon and up to four buttons chosen by a flag mode, runs the
 * caller's action for the chosen answer, then destroys itself. Show hides every button and its
 * panel, records the buttons and panels the mode uses, and then ShowInputSpecificElements reveals
 * either those buttons or those panels, depending on whether the last active controller is a
 * gamepad. Answers arrive three ways: clicks through each button's onClick, Rewired actions
 * through OnSubmit/OnCancel/OnX, and raw keys in Update. Every path ends in Close, which destroys
 * the box.
 */
using System.Collections.Generic;

using Rewired;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

using Random = UnityEngine.Random;


public class MessageBox : MenuBase
{
    [System.Flags]
	private enum EButton
	{
		Yes = 1 << 0,
		No = 1 << 1,
        Ok = 1 << 2,
        Cancel = 1 << 3
	}

    /// <summary>
    /// Each mode's value is an OR of EButton flags, so ModeIncludesButton can test it bitwise:
    /// YesNoCancel is 1|2|8 = 11.
    /// </summary>
    public enum EButtonMode
    {
        Ok = EButton.Ok,
        OkCancel = EButton.Ok | EButton.Cancel,
        YesNo = EButton.Yes | EButton.No,
        YesNoCancel = EButton.Yes | EButton.No | EButton.Cancel,
    }

    public enum EMessageType
	{
		Info,
		Warning,
		Error
	}
    
	[SerializeField] private GameObject m_panel = null;

	[SerializeField] private Text		m_text = null;
	[SerializeField] private Image		m_icon = null;

    /// <summary>
    /// Buttons 1 to 4 are tied to Yes, No, Ok and Cancel in that order by Show. Each panel is shown
    /// in place of its button when a gamepad is active.
    /// </summary>
    [SerializeField] private Button m_button1 = null;
    [SerializeField] private Button m_button2 = null;
    [SerializeField] private Button m_button3 = null;
    [SerializeField] private Button m_button4 = null;
    [SerializeField] private UIBehaviour m_panel1 = null;
    [SerializeField] private UIBehaviour m_panel2 = null;
    [SerializeField] private UIBehaviour m_panel3 = null;
    [SerializeField] private UIBehaviour m_panel4 = null;

    [SerializeField] private Sprite		m_infoIcon = null;
	[SerializeField] private Sprite		m_warningIcon = null;
	[SerializeField] private Sprite		m_errorIcon = null;
    
    /// <summary>
    /// Set by Show according to the mode: submit is Yes/Ok, cancel is Cancel or, in YesNo, No. The
    /// X action is No, and only in YesNoCancel.
    /// </summary>
    private UnityAction m_submitEvent = null;
    private UnityAction m_cancelEvent = null;
    private UnityAction m_xEvent = null;

    private EButtonMode m_mode = EButtonMode.Ok;

    /// <summary>
    /// Only the buttons and panels the current mode uses, rebuilt by each Show and read by
    /// ShowInputSpecificElements.
    /// </summary>
    private List<Button> m_activeButtons = new List<Button>();
    private List<UIBehaviour> m_activePanels = new List<UIBehaviour>();

    ///////////////////////////////////////////////////////////////////////////

    protected override void DoSetupInputs()
    {
        // OnX is hooked only if m_xEvent is already set when this runs, so in YesNoCancel the No
        // shortcut exists only after Show has assigned it.
        Player.controllers.maps.SetMapsEnabled(true, RewiredMaps.MessageBox);

        Player.AddInputEventDelegate(OnSubmit, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.GenericDialog_Ok);
        Player.AddInputEventDelegate(OnCancel, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.GenericDialog_Cancel);
        if (m_xEvent != null)
        {
            Player.AddInputEventDelegate(OnX, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.GenericDialog_OptionalAction1);
        }
    }

    protected override void DoResetInputs()
    {
        Player.RemoveInputEventDelegate(OnSubmit);
        Player.RemoveInputEventDelegate(OnCancel);
        Player.RemoveInputEventDelegate(OnX);

        Player.controllers.maps.SetMapsEnabled(false, RewiredMaps.MessageBox);
    }

    protected override void Update()
    {
        base.Update();

        // Reacts to return for submit and esc for cancel
        if (Input.anyKeyDown)
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0))
            {
                // Enter prefers Ok and falls back to Yes. Escape prefers Cancel and falls back to
                // No. In YesNoCancel, for example, Escape presses Cancel, not No.
                if (ModeIncludesButton(m_mode, EButton.Ok))
                {
                    m_button3.OnSubmit(null);
                }
                else if (ModeIncludesButton(m_mode, EButton.Yes))
                {
                    m_button1.OnSubmit(null);
                }
            }
            else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton1))
            {
                if (ModeIncludesButton(m_mode, EButton.Cancel))
                {
                    m_button4.OnSubmit(null);
                }
                else if (ModeIncludesButton(m_mode, EButton.No))
                {
                    m_button2.OnSubmit(null);
                }
            }
        }
    }

    ///////////////////////////////////////////////////////////////////////////
    
    public void Show(string text, EButtonMode mode, EMessageType messageType, Player player, UnityAction buttonYesOkEvent = null, UnityAction buttonNoEvent = null, UnityAction buttonCancelEvent = null)
    {
        m_panel.SetActive(true);

        m_activeButtons.Clear();
        m_activePanels.Clear();

        // Ok shares buttonYesOkEvent with Yes, since no mode has both.
        SetupButton(ref m_button1, m_panel1, mode, EButton.Yes, "Yes", buttonYesOkEvent);
        SetupButton(ref m_button2, m_panel2, mode, EButton.No, "No", buttonNoEvent);
        SetupButton(ref m_button3, m_panel3, mode, EButton.Ok, "Ok", buttonYesOkEvent);
        SetupButton(ref m_button4, m_panel4, mode, EButton.Cancel, "Cancel", buttonCancelEvent);

        // Setup actions per mode
        switch (mode)
        {
            case EButtonMode.Ok:
                // In Ok mode the cancel action keeps whatever value it already had, because only
                // submit is assigned here.
                m_submitEvent = buttonYesOkEvent;
                break;
            case EButtonMode.OkCancel:
                m_submitEvent = buttonYesOkEvent;
                m_cancelEvent = buttonCancelEvent;
                break;
            case EButtonMode.YesNo:
                m_submitEvent = buttonYesOkEvent;
                m_cancelEvent = buttonNoEvent;
                break;
            case EButtonMode.YesNoCancel:
                m_submitEvent = buttonYesOkEvent;
                m_xEvent = buttonNoEvent;
                m_cancelEvent = buttonCancelEvent;
                break;
        }

        m_text.text = text;
        
        switch (messageType)
        {
            case EMessageType.Info:
                m_icon.sprite = m_infoIcon;
                break;
            case EMessageType.Warning:
                m_icon.sprite = m_warningIcon;
                break;
            case EMessageType.Error:
                m_icon.sprite = m_errorIcon;
                break;
        }
        m_icon.gameObject.SetActive(true);

        m_mode = mode;
        Player = player;

        // The two flags are complementary, so exactly one set of elements is revealed: the buttons
        // for mouse or keyboard, or the panels for a gamepad.
        ShowInputSpecificElements(Player.controllers.GetLastActiveController().type != ControllerType.Joystick, Player.controllers.GetLastActiveController().type == ControllerType.Joystick);
    }

    private void Close()
    {
        m_panel.SetActive(false);
        Destroy(gameObject);
    }

    void SetupButton(ref Button button, UIBehaviour panel, EButtonMode mode, EButton buttonToCheck, string text, UnityAction buttonEvent)
    {
        // Old listeners are always cleared, so a button the new mode leaves out keeps none.
        button.onClick.RemoveAllListeners();
        if (ModeIncludesButton(mode, buttonToCheck))
        {
            if (buttonEvent != null)
            {
                button.onClick.AddListener(buttonEvent);
            }
            // Close is added after the caller's action, so the action runs before the box is
            // destroyed.
            button.onClick.AddListener(Close);
            button.GetComponentInChildren<Text>().text	= text;
            m_activeButtons.Add(button);
            m_activePanels.Add(panel);
        }
        // Everything starts hidden here, including the buttons in use; ShowInputSpecificElements
        // decides later which ones to show.
        button.gameObject.SetActive(false);
        panel.gameObject.SetActive(false);
    }

    bool ModeIncludesButton(EButtonMode mode, EButton buttonToCheck)
    {
        // Example: YesNo (3) & Ok (4) is 0, so false. OkCancel (12) & Cancel (8) is 8, so true.
        return (((int) mode) & ((int) buttonToCheck)) > 0;
    }

    protected override void ShowInputSpecificElements(bool showMouseElements, bool showGamepadElements)
    {
        if (showMouseElements)
        {
            foreach (var button in m_activeButtons)
            {
                button.gameObject.SetActive(true);
            }
            foreach (var panel in m_activePanels)
            {
                panel.gameObject.SetActive(false);
            }
        }
        else if (showGamepadElements)
        {
            foreach (var button in m_activeButtons)
            {
                button.gameObject.SetActive(false);
            }
            foreach (var panel in m_activePanels)
            {
                panel.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// The Rewired Ok action runs the stored submit action directly rather than pressing a button,
    /// and then closes.
    /// </summary>
    private void OnSubmit(InputActionEventData inputData)
    {
        // Call submit event
        if (m_submitEvent != null)
        {
            m_submitEvent.Invoke();
        }
        Close();
    }

    private void OnCancel(InputActionEventData inputData)
    {
        // Call cancel event
        if (m_cancelEvent != null)
        {
            m_cancelEvent.Invoke();
        }
        Close();
    }

    private void OnX(InputActionEventData inputData)
    {
        // Call X event
        if (m_xEvent != null)
        {
            m_xEvent.Invoke();
        }
        Close();
    }
}
