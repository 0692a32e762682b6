/*
 * Collects race settings from four option lists and hands their values to OnComplete, passing the
 * random track option as a bool. Each frame it also tells the sibling MenuNavigation whether to
 * show its main submit text, based on the random track choice.
 */
using UnityEngine;

[RequireComponent(typeof(MenuNavigation))]
public class MenuRaceCustomization : MonoBehaviour
{
    public delegate void RaceCustomizationCompleteAction(int laps, int CPUNumber, int difficultyIndex, bool randomTrack);

    [SerializeField]
    private MenuOptionList_Text m_lapCountOption;
    [SerializeField]
    private MenuOptionList_Text m_numberOfCPUOption;
    [SerializeField]
    private MenuOptionList_Text m_difficultyOption;
    [SerializeField]
    private MenuOptionList_Text m_randomTrackOption;

    /// <summary>
    /// Holds the last applied state, so ShowMainSubmitText is written only when the option changes.
    /// </summary>
    private bool m_randomTrackSelected;

    private MenuNavigation m_menuNavigation;
    public RaceCustomizationCompleteAction OnComplete { private get; set; }

    private void Awake()
    {
        this.m_menuNavigation = base.GetComponent<MenuNavigation>();
    }

    private void Update()
    {
        if (this.m_randomTrackOption.Value == 0 && this.m_randomTrackSelected)
        {
            this.m_randomTrackSelected = false;
            // Option value 0 means no random track, which shows the main submit text.
            this.m_menuNavigation.ShowMainSubmitText = true;
        }
        else if (this.m_randomTrackOption.Value == 1 && !this.m_randomTrackSelected)
        {
            // Value 1 selects a random track and hides the main submit text.
            this.m_randomTrackSelected = true;
            this.m_menuNavigation.ShowMainSubmitText = false;
        }
    }

    public void OnValidate()
    {
        if (this.OnComplete != null)
        {
            // Any nonzero random track value counts as true here, while Update reacts only to 0
            // and 1.
            this.OnComplete(this.m_lapCountOption.Value, this.m_numberOfCPUOption.Value, this.m_difficultyOption.Value, this.m_randomTrackOption.Value != 0);
        }
    }
}
