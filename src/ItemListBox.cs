/*
 * A modal dialog that shows a text, an optional icon and a scrollable list of strings, and reports
 * the result through OK and Cancel callbacks. Show rebuilds the list from item-prefab rows, links
 * them with explicit up/down navigation and points every row's delegates back at this box. Rows
 * then report highlight, selection and confirmation here: highlighting scrolls the list, and
 * confirming or cancelling runs the caller's callback and destroys the dialog. Input comes from a
 * Rewired cancel action and from raw Unity keys polled in Update.
 */
using Rewired;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ItemListBox: MenuBase
{
    [SerializeField]
    private ItemListButton m_itemPrefab;

    [SerializeField]
    private GameObject m_panel;

    [SerializeField]
    private GameObject m_listPanel;

    [SerializeField]
    private ScrollRect m_scrollView;

    [SerializeField]
    private Text m_text;

    [SerializeField]
    private Image m_icon;

    [SerializeField]
    private Button m_okButton;

    [SerializeField]
    private Button m_cancelButton;

    private ItemListButton m_selectedItem;

    private ItemListButton m_highlightedItem;

    private UnityAction m_okEvent;
    private UnityAction m_cancelEvent;

    public string SelectedItem
    {
        // Reads the label of the selected row. It is empty when nothing has been selected,
        // including after a highlight that was never committed by RefreshSelectedItem or a
        // confirm.
        get { return (m_selectedItem != null) ? m_selectedItem.GetComponentInChildren<Text>().text : string.Empty; }
    }

    protected override void DoSetupInputs()
    {
        Player.controllers.maps.SetMapsEnabled(true, RewiredMaps.ItemListBox);

        // Cancel fires on release of the action. The delegate is removed again in DoResetInputs,
        // keeping registration paired with the map being enabled.
        Player.AddInputEventDelegate(OnCancel, UpdateLoopType.Update, InputActionEventType.ButtonJustReleased, RewiredActions.GenericDialog_Cancel);
    }

    protected override void DoResetInputs()
    {
        Player.RemoveInputEventDelegate(OnCancel);

        Player.controllers.maps.SetMapsEnabled(false, RewiredMaps.ItemListBox);
    }

    protected override void OnSetPlayer()
    {
        base.OnSetPlayer();

        var itemListButtons = GetComponentsInChildren<ItemListButton>();
        foreach (var itemListButton in itemListButtons)
        {
            itemListButton.Player = Player;
        }
    }

    protected override void Update()
    {
        base.Update();

        if (Input.anyKeyDown)
        {
            // Calling OnSubmit on a Button fires its onClick listeners, so these keys go down the
            // same path as clicking OK or Cancel.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.JoystickButton0))
            {
                m_okButton.OnSubmit(null);
            }
            else if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.JoystickButton1))
            {
                m_cancelButton.OnSubmit(null);
            }
        }
    }

    public void Show(string text, Sprite iconImage, UnityAction okButtonEvent, UnityAction cancelButtonEvent, string[] items, string emptyListText, Player player)
    {
        m_panel.SetActive(true);

        m_okEvent = okButtonEvent;
        // The old listeners are cleared so that calling Show again does not stack callbacks. The
        // caller's callback is added before Close, so it runs while the dialog still exists.
        m_okButton.onClick.RemoveAllListeners();
        m_okButton.onClick.AddListener(okButtonEvent);
        m_okButton.onClick.AddListener(Close);

        m_cancelEvent = cancelButtonEvent;
        m_cancelButton.onClick.RemoveAllListeners();
        m_cancelButton.onClick.AddListener(cancelButtonEvent);
        m_cancelButton.onClick.AddListener(Close);

        // The old rows are copied out before destroying. Destroy takes effect at the end of the
        // frame, so the old rows stay children until then.
        var children = new List<GameObject>();

        foreach (Transform child in m_listPanel.transform)
        {
            children.Add(child.gameObject);
        }

        children.ForEach(child => UnityEngine.Object.Destroy(child));

        // An empty list gets a single placeholder row showing emptyListText. That row has no
        // delegates, so interacting with it does nothing, and no default button is set.
        if (items.Length == 0)
        {
            var emptyItem = UnityEngine.Object.Instantiate<ItemListButton>(m_itemPrefab);
            emptyItem.transform.SetParent(m_listPanel.transform, false);

            emptyItem.Player = Player;
            emptyItem.GetComponentInChildren<Text>().text = emptyListText;
        }
        else
        {
            ItemListButton first = null;
            Button last = null;

            var index = 0;
            foreach (var itemName in items)
            {
                var item = UnityEngine.Object.Instantiate<ItemListButton>(m_itemPrefab);
                item.transform.SetParent(m_listPanel.transform, false);

                item.Player = Player;
                item.Index = index;
                item.GetComponentInChildren<Text>().text = itemName;
                item.OnSelected = SetSelectedItem;
                item.OnHighlighted = SetHighlightedItem;
                item.OnValidated = OnValidateItem;

                // Navigation is explicit: each row's up points to the previous row, and the
                // previous row's down is patched to point here. For three rows A, B, C this gives
                // A↔B↔C, with nothing above A or below C, so there is no wrap-around.
                var itemNavigation = new Navigation();
                itemNavigation.mode = Navigation.Mode.Explicit;
                itemNavigation.selectOnUp = last ? last : null;
                item.GetComponent<Button>().navigation = itemNavigation;

                if (last)
                {
                    var lastNavigation = last.navigation;
                    lastNavigation.selectOnDown = item.GetComponent<Button>();
                    last.navigation = lastNavigation;
                }

                if (first == null)
                {
                    first = item;
                }

                last = item.GetComponent<Button>();
                ++index;
            }

            // The first row becomes the default focus both for the menu and for its input handler.
            CurrentDefaultButton = first.GetComponent<Button>();
            GetComponent<MenuInputHandler>().DefaultItem = first.GetComponent<Button>();
        }

        m_text.text = text;
        // A null icon hides the icon object instead of leaving an old sprite.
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

    public void RefreshSelectedItem()
    {
        // Commits whatever row is currently highlighted as the selection. A null highlight clears
        // it.
        SetSelectedItem(m_highlightedItem);
    }

    private void Close()
    {
        m_panel.SetActive(false);

        UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// Keeps at most one row flagged Selected. Passing the current row is a no-op, and null clears
    /// the selection.
    /// </summary>
    private void SetSelectedItem(ItemListButton item)
    {
        if (m_selectedItem == item)
        {
            return;
        }

        if (m_selectedItem != null)
        {
            m_selectedItem.Selected = false;
        }

        m_selectedItem = item;

        if (m_selectedItem != null)
        {
            m_selectedItem.Selected = true;
        }
    }

    /// <summary>
    /// Scrolls the list so the newly highlighted row stays visible. The first highlight, with the
    /// previous index at -1, is treated like moving up.
    /// </summary>
    private void SetHighlightedItem(ItemListButton item)
    {
        if (m_highlightedItem == item)
        {
            return;
        }

        var previouslySelectedIndex = -1;
        if (m_highlightedItem != null)
        {
            previouslySelectedIndex = m_highlightedItem.Index;
        }

        m_highlightedItem = item;

        if (m_highlightedItem != null)
        {
            var newIndex = m_highlightedItem.Index;

            var isSelectDown = ((previouslySelectedIndex >= 0) && (newIndex > previouslySelectedIndex));

            var rect = m_highlightedItem.GetComponent<RectTransform>();
            var scrollRect = m_scrollView.GetComponent<RectTransform>();
            var listRect = m_listPanel.GetComponent<RectTransform>();
            // Row pitch is the row height plus the layout spacing. For example, 30 + 10 = 40, and
            // a 200-high viewport then shows floor(200/40) = 5 rows.
            var itemHeight = rect.sizeDelta.y + m_listPanel.GetComponent<VerticalLayoutGroup>().spacing;
            var itemsVisible = Mathf.FloorToInt(scrollRect.sizeDelta.y / itemHeight);

            if (isSelectDown)
            {
                // Moving down, if the row's offset from the viewport top exceeds the viewport
                // height, the list is shifted so the row is last visible. With newIndex 7 and 5
                // visible rows, firstIndex = 8 − 5 = 3, so the list y becomes 3 × 40 = 120.
                if (Mathf.Abs(rect.anchoredPosition.y + listRect.anchoredPosition.y) > scrollRect.sizeDelta.y)
                {
                    var firstIndex = (newIndex + 1) - itemsVisible;
                    listRect.anchoredPosition = new Vector2(listRect.anchoredPosition.x, firstIndex * itemHeight);
                }
            }
            else
            {
                // Moving up, if the row sits at or above the viewport top, the list is shifted so
                // that row is first. For index 2 the list y becomes 2 × 40 = 80.
                if (rect.anchoredPosition.y + listRect.anchoredPosition.y >= 0)
                {
                    listRect.anchoredPosition = new Vector2(listRect.anchoredPosition.x, newIndex * itemHeight);
                }
            }
        }
    }

    /// <summary>
    /// A confirmed row becomes the selection before the OK callback runs, so the callback can read
    /// SelectedItem.
    /// </summary>
    private void OnValidateItem(ItemListButton item)
    {
        SetSelectedItem(item);

        if (m_okEvent != null)
        {
            m_okEvent();
        }

        Close();
    }

    private void OnSubmit(InputActionEventData inputData)
    {
        if (m_okEvent != null)
        {
            m_okEvent();
        }

        Close();
    }

    /// <summary>
    /// Called from the Rewired cancel action. It mirrors the Cancel button: callback first, then
    /// the dialog is destroyed.
    /// </summary>
    private void OnCancel(InputActionEventData inputData)
    {
        if (m_cancelEvent != null)
        {
            m_cancelEvent();
        }

        Close();
    }
}
