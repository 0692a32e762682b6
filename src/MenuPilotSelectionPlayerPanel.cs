/*
 * Shows one player's slot in one of three states (press start, ship selection or ready) by
 * switching which child panel is active. Ship browsing is passed to a ship option list, whose
 * Value is read back as the chosen ship index.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuPilotSelectionPlayerPanel : MonoBehaviour
{
    [SerializeField]
    private GameObject m_pressStartPanel;
    [SerializeField]
    private GameObject m_shipSelectionPanel;
    [SerializeField]
    private GameObject m_readyPanel;
    [SerializeField]
    private Text m_titleText;
    [SerializeField]
    private MenuOptionList_ShipDefinition m_shipOption;

    public int ShipDefinitionIndex
    {
        get
        {
            return m_shipOption.Value;
        }
    }

    /// <summary>
    /// Each enable resets the slot to press start.
    /// </summary>
    private void OnEnable()
    {
        this.DisplayPressStart();
    }

    public void DisplayPressStart()
    {
        this.m_pressStartPanel.SetActive(true);
        this.m_shipSelectionPanel.SetActive(false);
        this.m_readyPanel.SetActive(false);
        this.m_titleText.gameObject.SetActive(false);
    }

    public void DisplayShipSelection(string playerDescription, string controllerDescription)
    {
        this.m_pressStartPanel.SetActive(false);
        this.m_shipSelectionPanel.SetActive(true);
        this.m_readyPanel.SetActive(false);
        this.m_titleText.gameObject.SetActive(true);

        this.m_titleText.text = playerDescription;
    }

    /// <summary>
    /// The title text is left as the previous display set it, so after ship selection it stays
    /// visible.
    /// </summary>
    public void DisplayReady()
    {
        this.m_pressStartPanel.SetActive(false);
        this.m_shipSelectionPanel.SetActive(false);
        this.m_readyPanel.SetActive(true);
    }

    public void NextShip()
    {
        this.m_shipOption.Next();
    }

    public void PreviousShip()
    {
        this.m_shipOption.Previous();
    }
}
