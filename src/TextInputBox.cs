/*
 * Asks the player for a line of text, with OK allowed only while the text is not empty, and runs
 * the caller's OK or Cancel action before destroying itself. Show wires the buttons, focuses the
 * input field and sets the default text. OnTextChanged keeps OK's interactable state in step with
 * the text. A gamepad action opens an on-screen keyboard, and while it is open this box's own
 * Rewired input is switched off. The keyboard's validate and cancel callbacks switch that input
 * back on, and validation also copies the typed text into the field.
 */
using Rewired;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

using Random = UnityEngine.Random;
using HeathenEngineering.OSK.v2;

public class TextInputBox : MenuBase
{
    [SerializeField] private GameObject     m_panel = null;
	
	[SerializeField] private Text		    m_text = null;
	[SerializeField] private Image		    m_icon = null;

    [SerializeField] private InputField     m_textInput = null;
    [SerializeField] private Button         m_okButton = null;
    [SerializeField] private Button         m_cancelButton = null;

    [SerializeField] private OnScreenKeyboard m_virtualKeyboardPrefab = null;
    
    private UnityAction m_okEvent = null;
    private UnityAction m_cancelEvent = null;

    /// <summary>
    /// Created by OnVirtualKeyboard. While it is non-null, Update ignores the pad's submit and
    /// cancel buttons.
    /// </summary>
    private OnScreenKeyboard m_virtualKeyboard = null;

    ///////////////////////////////////////////////////////////////////////////

    public string Text
    {
        // Reads the field live, so it gives the text as it was when the OK action runs, before
        // Close destroys the box.
        get { return m_textInput.text; }
    }

    protected override void Update()
    {
        base.Update();

        // Reacts to return for OK and esc for Cancel; the pad's buttons only while the on-screen
        // keyboard is closed, as they are its own while it is open.
        if (Input.anyKeyDown)
        {
            if (Input.GetKeyDown(KeyCode.Return) || (Input.GetKeyDown(KeyCode.JoystickButton0) && m_virtualKeyboard == null))
            {
                // Pressing through the button keeps the empty-text rule, because a
                // non-interactable Button ignores the submit.
                m_okButton.OnSubmit(null);
            }
            else if (Input.GetKeyDown(KeyCode.Escape) || (Input.GetKeyDown(KeyCode.JoystickButton1) && m_virtualKeyboard == null))
            {
                m_cancelButton.OnSubmit(null);
            }
        }
    }

    protected override void DoSetupInputs()
    {
        Player.controllers.maps.SetMapsEnabled(true, RewiredMaps.TextInputBox);

        Player.AddInputEventDelegate(OnSubmit, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.GenericDialog_Ok);
        Player.AddInputEventDelegate(OnCancel, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.GenericDialog_Cancel);
        Player.AddInputEventDelegate(OnVirtualKeyboard, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.GenericDialog_OptionalAction1);
    }

    protected override void DoResetInputs()
    {
        Player.RemoveInputEventDelegate(OnSubmit);
        Player.RemoveInputEventDelegate(OnCancel);
        Player.RemoveInputEventDelegate(OnVirtualKeyboard);

        Player.controllers.maps.SetMapsEnabled(false, RewiredMaps.TextInputBox);
    }
    
    public void Show(string text, Sprite iconImage, UnityAction okButtonEvent, UnityAction cancelButtonEvent, Player player, string defaultText = "")
    {
        m_panel.SetActive(true);

        m_okEvent = okButtonEvent;
        // Set directly from the default text: an empty default starts with OK disabled until the
        // player types.
        m_okButton.interactable = defaultText.Length > 0;
        m_okButton.onClick.RemoveAllListeners();
        // A null event adds no listener.
        if (okButtonEvent != null)
            m_okButton.onClick.AddListener(okButtonEvent);
        // Close goes after the caller's action, so that action can still read Text before the box
        // is destroyed.
        m_okButton.onClick.AddListener(Close);
        
        m_cancelEvent = cancelButtonEvent;
        m_cancelButton.onClick.RemoveAllListeners();
        if (cancelButtonEvent != null)
            m_cancelButton.onClick.AddListener(cancelButtonEvent);
        m_cancelButton.onClick.AddListener(Close);

        m_textInput.onValueChanged.RemoveAllListeners();
        m_textInput.onValueChanged.AddListener(OnTextChanged);

        // Selecting the field and faking a click activates it, so typing goes into it straight
        // away.
        EventSystem.current.SetSelectedGameObject(m_textInput.gameObject, null);
        m_textInput.OnPointerClick(new PointerEventData(EventSystem.current));

        m_textInput.text = defaultText;
        m_text.text = text;

        // With an icon given, only the sprite is set and the icon's visibility is left as it is.
        // With none, the icon is hidden.
        if (iconImage != null)
        {
            m_icon.sprite = iconImage;
        }
        else
        {
            m_icon.gameObject.SetActive(false);
        }

        m_okButton.gameObject.SetActive(true);
        m_cancelButton.gameObject.SetActive(true);

        Player = player;
    }

    private void Close()
    {
        m_panel.SetActive(false);
        Destroy(gameObject);
    }

    void OnTextChanged(string text)
    {
        // The one place where typing changes whether OK can be used. OnSubmit reads the same flag.
        m_okButton.interactable = text.Length > 0;
    }

    private void OnOk(string result)
    {
        // on empty name, don't accept anything
        if (result.Length == 0)
        {
            return;
        }

        // Call ok event
        if (m_okEvent != null)
        {
            m_okEvent.Invoke();
        }
        Close();
    }

    private void OnSubmit(InputActionEventData inputData)
    {
        // on empty name, don't accept anything
        if (m_okButton.interactable)
        {
            // Call ok event
            if (m_okEvent != null)
            {
                m_okEvent.Invoke();
            }
            Close();
        }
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

    private void OnVirtualKeyboard(InputActionEventData inputData)
    {
        // This box's delegates and map are switched off first, so its Ok, Cancel and keyboard
        // actions don't fire while the keyboard uses the same player.
        DoResetInputs();

        m_virtualKeyboard = Instantiate<OnScreenKeyboard>(m_virtualKeyboardPrefab);
        m_virtualKeyboard.transform.SetParent(transform);
        m_virtualKeyboard.transform.position = transform.position;
        // The keyboard reads the same player as this box.
        m_virtualKeyboard.Player = Player;

        m_virtualKeyboard.OnValidate = OnValidateVirtualKeyboard;
        m_virtualKeyboard.OnCancel = OnCancelVirtualKeyboard;
    }

    private void OnValidateVirtualKeyboard(string text)
    {
        DoSetupInputs();
        
        // OnTextChanged is called explicitly afterwards, so OK's state matches the text that was
        // entered.
        m_textInput.text = text;
        OnTextChanged(m_textInput.text);
    }

    private void OnCancelVirtualKeyboard()
    {
        // Only input is restored; the field keeps its previous text.
        DoSetupInputs();
    }
}
