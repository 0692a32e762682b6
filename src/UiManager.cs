/*
 * Each Show call instantiates the matching prefab as a child of this object and passes the
 * caller's player, text and callbacks straight on to the new box's Show. ShowItemListBox and
 * ShowTextInputBox return the new box so the caller can keep hold of it, while ShowMessageBox
 * returns nothing. Other code reaches the manager through the static Instance.
 */
using Rewired;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Opens the dialog boxes: each call makes a fresh box from its prefab, since a box destroys itself
/// once answered, and hands it the caller's arguments.
/// </summary>
public class UiManager : MonoBehaviour
{
    [SerializeField] private MessageBox m_messageBoxPrefab = null;
    [SerializeField] private ItemListBox m_itemListBoxPrefab = null;
    [SerializeField] private TextInputBox m_textInputBoxPrefab = null;

    /// <summary>
    /// Awake sets this to the instance that woke last. OnDestroy clears it only while it still
    /// points to that same object, so destroying an older instance leaves a newer one registered.
    /// </summary>
    public static UiManager Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void ShowMessageBox(Player player, string text, MessageBox.EButtonMode buttonMode, MessageBox.EMessageType messageType, UnityAction buttonYesOkEvent = null, UnityAction buttonNoEvent = null, UnityAction buttonCancelEvent = null)
    {
        MessageBox messageBox = CreateBox(m_messageBoxPrefab);
        messageBox.Show(text, buttonMode, messageType, player, buttonYesOkEvent, buttonNoEvent, buttonCancelEvent);
    }

    public ItemListBox ShowItemListBox(Player player, string text, Sprite icon, UnityAction okButtonEvent, UnityAction cancelButtonEvent, string[] items, string emptyListText)
    {
        ItemListBox itemListBox = CreateBox(m_itemListBoxPrefab);
        itemListBox.Show(text, icon, okButtonEvent, cancelButtonEvent, items, emptyListText, player);
        return itemListBox;
    }

    public TextInputBox ShowTextInputBox(Player player, string text, Sprite icon, UnityAction okButtonEvent, UnityAction cancelButtonEvent, string defaultText)
    {
        TextInputBox textInputBox = CreateBox(m_textInputBoxPrefab);
        textInputBox.Show(text, icon, okButtonEvent, cancelButtonEvent, player, defaultText);
        return textInputBox;
    }

    private T CreateBox<T>(T prefab) where T : MenuBase
    {
        T box = Instantiate(prefab);
        // Passing false keeps the prefab's local position, rotation and scale relative to the new
        // parent rather than its world pose.
        box.transform.SetParent(transform, false);
        return box;
    }
}
