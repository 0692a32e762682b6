/*
 * Lists track names from two sources as buttons under m_listPanel: the tracks in
 * DefaultTracksBundle, and user tracks that TrackManager lists for a null bundle. OnBundledTracks
 * and OnUserTracks switch between the two sources. Focusing a button loads its metadata, builds
 * the preview, fills in the name and length, and scrolls the list to keep the button in view.
 * OnValidate hands the focused button's name, with the bundle or null, to OnComplete. TrackManager
 * and DefaultTracksBundle must be set before the component is enabled.
 */
using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuTrackSelection : MonoBehaviour
{
    /// <summary>
    /// A null bundle means a user track.
    /// </summary>
    public delegate void TrackSelectionCompleteAction(string trackName, AssetBundle tracksBundle);

    [Header("Prefabs")]

    [SerializeField]
    private Button m_itemPrefab;
    [SerializeField]
    private TextUnits m_textUnitsAsset;

    [Header("References")]

    [SerializeField]
    private GameObject m_listPanel;
    [SerializeField]
    private ScrollRect m_scrollView;
    [SerializeField]
    private MenuTabs m_menuTabs;
    [SerializeField]
    private TrackPreview m_previewObject;
    [SerializeField]
    private Text m_trackNameText;
    [SerializeField]
    private Text m_trackLengthText;

    /// <summary>
    /// Read again on each enable, so tracks added while the component was disabled appear next
    /// time.
    /// </summary>
    private string[] m_bundledTracksNames;
    private string[] m_userTracksNames;
    private MenuInputHandler m_menuInputHandler;
    /// <summary>
    /// Decides whether the bundle or null goes with the selected name, both when loading and on
    /// completion.
    /// </summary>
    private bool m_isSelectedTrackBundled;
    /// <summary>
    /// Index in m_currentListItems of the focused button, or -1 when there is none.
    /// </summary>
    private int m_selectedItemIndex = -1;

    private List<GameObject> m_currentListItems = new List<GameObject>();

    public TrackSelectionCompleteAction OnComplete { private get; set; }

    public AssetBundle DefaultTracksBundle { private get; set; }
    public TrackManager TrackManager { private get; set; }

    private void OnEnable()
    {
        if (this.TrackManager == null || this.DefaultTracksBundle == null)
        {
            Debug.LogError("Invalid member in Main Menu Track Selection.");
            return;
        }

        // The names are loaded before SelectTab(0), whose onSelect event may build a list from
        // them; if a member is missing, the method logs and returns before this point.
        this.m_bundledTracksNames = this.TrackManager.ListTrackNames(this.DefaultTracksBundle);
        this.m_userTracksNames = this.TrackManager.ListTrackNames(null);
        // This may be null, and every use checks it.
        this.m_menuInputHandler = base.GetComponent<MenuInputHandler>();

        this.m_menuTabs.SelectTab(0);
    }

    /// <summary>
    /// Destroys the current buttons and resets the default item and the selection, so no index
    /// points into the emptied list.
    /// </summary>
    private void ClearTrackList()
    {
        foreach (GameObject go in this.m_currentListItems)
        {
            Destroy(go);
        }
        this.m_currentListItems.Clear();

        if (this.m_menuInputHandler != null)
        {
            this.m_menuInputHandler.DefaultItem = null;
        }
        this.m_selectedItemIndex = -1;
    }

    public void OnBundledTracks()
    {
        this.m_isSelectedTrackBundled = true;
        this.ClearTrackList();
        this.DisplayTracks(this.m_bundledTracksNames);
    }

    public void OnUserTracks()
    {
        this.m_isSelectedTrackBundled = false;
        this.ClearTrackList();
        this.DisplayTracks(this.m_userTracksNames);
    }

    public void OnValidate()
    {
        // Requires a selection and a non-empty button name; DisplayTracks names each button after
        // its track.
        if (this.OnComplete != null && this.m_selectedItemIndex != -1 && !string.IsNullOrEmpty(m_currentListItems[this.m_selectedItemIndex].name))
        {
            this.OnComplete(this.m_currentListItems[this.m_selectedItemIndex].name, this.m_isSelectedTrackBundled ? this.DefaultTracksBundle : null);
        }
    }

    /// <summary>
    /// Invoked through each button's Select trigger.
    /// </summary>
    public void OnTrackSelected()
    {
        if (EventSystem.current.currentSelectedGameObject != null)
        {
            // Compared before the index updates: an old index below the new one means downward
            // navigation, so from -1 any later button counts as moving down.
            bool isMovingDown = this.m_selectedItemIndex < this.m_currentListItems.IndexOf(EventSystem.current.currentSelectedGameObject);
            this.m_selectedItemIndex = this.m_currentListItems.IndexOf(EventSystem.current.currentSelectedGameObject);

            if (EventSystem.current.currentSelectedGameObject != null)
            {
                RectTransform itemRect = EventSystem.current.currentSelectedGameObject.GetComponent<RectTransform>();
                RectTransform scrollPanel = this.m_scrollView.GetComponent<RectTransform>();
                RectTransform panel = this.m_listPanel.GetComponent<RectTransform>();

                // The row pitch is button height plus layout spacing; for example, a height of 40
                // with spacing 10 gives 50, and a 300 high view then holds 6 rows.
                float itemHeightUnitPixel = itemRect.sizeDelta.y + this.m_listPanel.GetComponent<VerticalLayoutGroup>().spacing;
                int pageItems = Mathf.FloorToInt(scrollPanel.sizeDelta.y / itemHeightUnitPixel);

                if (isMovingDown)
                {
                    // Moving down, an offset from the panel top larger than the view height means
                    // the button left the bottom; the panel moves by newIndex rows, so index 8
                    // with 6 rows per page gives 2 × 50 = 100.
                    if (Mathf.Abs(itemRect.anchoredPosition.y + panel.anchoredPosition.y) > scrollPanel.sizeDelta.y)
                    {
                        int newIndex = m_selectedItemIndex - pageItems;
                        panel.anchoredPosition = new Vector2(panel.anchoredPosition.x, (newIndex) * itemHeightUnitPixel);
                    }
                }
                else
                {
                    // Moving up, a non-negative sum means the button is at or above the view's
                    // top; the panel moves to index × pitch, so index 3 gives 150.
                    if (itemRect.anchoredPosition.y + panel.anchoredPosition.y >= 0.0f)
                    {
                        panel.anchoredPosition = new Vector2(panel.anchoredPosition.x, (this.m_selectedItemIndex) * itemHeightUnitPixel);
                    }
                }
            }

            // Loads metadata for the focused track from the bundle, or with null for user tracks;
            // the preview, name and length below all read TrackManager.TrackMetadata.
            this.TrackManager.LoadTrackMetadata(this.m_currentListItems[this.m_selectedItemIndex].name, this.m_isSelectedTrackBundled ? this.DefaultTracksBundle : null);
            this.m_previewObject.BuildPreview(this.TrackManager.TrackMetadata);
            // Scaled length in thousands, truncated to tenths, e.g. scaled 12345 gives 12.3.
            float length = (int)(this.TrackManager.TrackMetadata.TrackLength * m_textUnitsAsset.WorldScaleFactor / 100.0f) / 10.0f;
            // Distance supplies the unit suffix.
            this.m_trackLengthText.text = "Length: " + length + m_textUnitsAsset.Distance;
            this.m_trackNameText.text = this.TrackManager.TrackMetadata.TrackName;
        }
        else
        {
            // A select event with nothing selected clears the choice, so OnValidate does nothing.
            this.m_selectedItemIndex = -1;
        }
    }

    /// <summary>
    /// Creates one button per name in array order, labelled in upper case and named with the
    /// unchanged track name, which loading and OnValidate use.
    /// </summary>
    private void DisplayTracks(string[] trackNames)
    {
        bool first = true;
        foreach (string name in trackNames)
        {
            Button newItem = Instantiate(this.m_itemPrefab);
            newItem.transform.SetParent(this.m_listPanel.transform, false);
            newItem.GetComponentInChildren<Text>().text = name.ToUpper();
            newItem.name = name;

            // There is a limitation of Unity's UI to enable/disable specific navigation events. So until Unity fix it
            // we have to use an Event Trigger on each button to know when this item get the focus.
            EventTrigger eventTrigger = newItem.GetComponentInParent<EventTrigger>();
            EventTrigger.Entry entry = new EventTrigger.Entry();
            entry.eventID = EventTriggerType.Select;
            entry.callback.AddListener((eventData) => { OnTrackSelected(); });
            eventTrigger.triggers.Add(entry);

            this.m_currentListItems.Add(newItem.gameObject);

            // The first button becomes MenuInputHandler's default item and is selected; without a
            // handler, no button is preselected.
            if (first && this.m_menuInputHandler != null)
            {
                this.m_menuInputHandler.DefaultItem = newItem;
                newItem.Select();
                first = false;
            }
        }
    }
}
