/*
 * Keeps one tab of a list selected. Start selects the first tab, and Menu_Previous and Menu_Next
 * from any playing player step one tab. SelectTab fires the chosen tab's onSelect event and sets
 * each tab's selectable to selected or deselected.
 */
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class MenuTabs : MonoBehaviour
{
    [System.Serializable]
    private class TabButton
    {
        public Selectable selectable;
        public Button.ButtonClickedEvent onSelect;
    }

    [SerializeField]
    private List<TabButton> m_tabs;
    [SerializeField]
    private ActionGlyphMap m_actionGlyphMapAsset;
    [SerializeField]
    private Image m_previousIcon;
    [SerializeField]
    private Image m_nextIcon;

    private int m_currentTabIndex;

    private void Start()
    {
        this.SelectTab(0);
    }

    private void Update()
    {
        // Only playing players are polled; if two players press Next on the same frame, the
        // selection moves two tabs.
        foreach (Player player in ReInput.players.GetPlayers(true))
        {
            if (player.GetButtonDown(RewiredActions.Menu_Previous))
            {
                this.Previous();
            }
            if (player.GetButtonDown(RewiredActions.Menu_Next))
            {
                this.Next();
            }
        }
    }

    public void Previous()
    {
        // Stepping stops at the first and last tabs, with no wrap around.
        if (this.m_currentTabIndex > 0)
        {
            this.SelectTab(this.m_currentTabIndex - 1);
        }
    }

    public void Next()
    {
        if (this.m_currentTabIndex + 1 < this.m_tabs.Count)
        {
            this.SelectTab(this.m_currentTabIndex + 1);
        }
    }

    public void SelectTab(int index)
    {
        this.m_currentTabIndex = index;

        for (int i = 0; i < this.m_tabs.Count; ++i)
        {
            if (this.m_currentTabIndex == i)
            {
                // onSelect runs only when it has persistent listeners set in the inspector;
                // listeners added only at runtime do not make it fire.
                if (this.m_tabs[i].onSelect.GetPersistentEventCount() > 0)
                {
                    this.m_tabs[i].onSelect.Invoke();
                }
                // Null event data drives the selectable's visual state directly, without changing
                // the EventSystem selection.
                this.m_tabs[i].selectable.OnSelect(null);
            }
            else
            {
                this.m_tabs[i].selectable.OnDeselect(null);
            }
        }
    }
}
