using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Base of the dialogs and editor panels that one player drives. Setting the player resets the old
/// player's inputs, then sets up the new one's; inputs are reset again when the menu is disabled or
/// destroyed. Mouse- and gamepad-specific elements follow the player's last active controller.
/// </summary>
public class MenuBase : MonoBehaviour
{
    private Player m_player;
    private Button m_baseDefaultButton;
    private Button m_currentDefaultButton;
    private bool m_setupOnFocus;
    private ControllerType? m_shownControllerType;
    private readonly List<UIBehaviour> m_mouseSpecificElements = new List<UIBehaviour>();
    private readonly List<UIBehaviour> m_gamepadSpecificElements = new List<UIBehaviour>();

    #region Properties

    //------------------------------------------------------------------------------------------------------------------
    public Player Player
    {
        get { return m_player; }
        set
        {
            if (m_player != null)
            {
                DoResetInputs();
            }
            m_player = value;
            if (m_player != null)
            {
                OnSetPlayer();
                DoSetupInputs();
            }
        }
    }

    /// <summary>
    /// The button selected by SelectDefaultButton while it is interactable.
    /// </summary>
    public Button CurrentDefaultButton
    {
        set { m_currentDefaultButton = value; }
    }

    /// <summary>
    /// The button selected by SelectDefaultButton when the current one is missing or not interactable.
    /// </summary>
    public Button BaseDefaultButton
    {
        set { m_baseDefaultButton = value; }
    }

    /// <summary>
    /// When set, the default button is selected whenever nothing is selected while the player uses a
    /// keyboard or a gamepad.
    /// </summary>
    public bool SetupOnFocus
    {
        set { m_setupOnFocus = value; }
    }

    #endregion

    #region Unity messages

    //------------------------------------------------------------------------------------------------------------------
    protected virtual void Start()
    {
    }

    protected virtual void OnEnable()
    {
    }

    protected virtual void OnDisable()
    {
        if (m_player != null)
        {
            DoResetInputs();
        }
    }

    private void OnDestroy()
    {
        if (m_player != null)
        {
            DoResetInputs();
        }
    }

    protected virtual void Update()
    {
        if (m_player == null)
        {
            return;
        }

        Controller controller = m_player.controllers.GetLastActiveController();
        if (controller == null)
        {
            return;
        }

        if (controller.type != m_shownControllerType)
        {
            m_shownControllerType = controller.type;
            ShowInputSpecificElements(controller.type != ControllerType.Joystick, controller.type == ControllerType.Joystick);
        }

        if (m_setupOnFocus && controller.type != ControllerType.Mouse && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == null)
        {
            SelectDefaultButton();
        }
    }

    #endregion

    #region Inputs

    //------------------------------------------------------------------------------------------------------------------
    protected virtual void OnSetPlayer()
    {
    }

    protected virtual void DoSetupInputs()
    {
    }

    protected virtual void DoResetInputs()
    {
    }

    #endregion

    #region Input specific elements

    //------------------------------------------------------------------------------------------------------------------
    protected void AddMouseSpecificElements(List<UIBehaviour> elements)
    {
        m_mouseSpecificElements.AddRange(elements);
    }

    protected void AddGamepadSpecificElements(List<UIBehaviour> elements)
    {
        m_gamepadSpecificElements.AddRange(elements);
    }

    protected void AddMouseSpecificElement(UIBehaviour element)
    {
        m_mouseSpecificElements.Add(element);
    }

    protected void AddGamepadSpecificElement(UIBehaviour element)
    {
        m_gamepadSpecificElements.Add(element);
    }

    protected virtual void ShowInputSpecificElements(bool showMouseElements, bool showGamepadElements)
    {
        foreach (UIBehaviour element in m_mouseSpecificElements)
        {
            if (element != null)
            {
                element.enabled = showMouseElements;
            }
        }
        foreach (UIBehaviour element in m_gamepadSpecificElements)
        {
            if (element != null)
            {
                element.enabled = showGamepadElements;
            }
        }
    }

    #endregion

    #region Default button

    //------------------------------------------------------------------------------------------------------------------
    protected void SelectDefaultButton()
    {
        Button button = m_currentDefaultButton != null && m_currentDefaultButton.interactable ? m_currentDefaultButton : m_baseDefaultButton;
        if (button != null)
        {
            button.Select();
        }
    }

    #endregion
}
