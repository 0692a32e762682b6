using HeathenEngineering.OSK.v2;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The dialogs' content, built in code for the scenes that open them (the main menu, the editor):
/// the UiManager with its three box prefabs, and the loading screen. Each box's panel holds what the
/// box shows; the box fills in the texts and wires the buttons itself when it is shown.
/// </summary>
public static class Dialogs
{
    // The UiManager under the canvas, and an EventSystem if the scene has none yet: the boxes select
    // their fields and items through it.
    public static UiManager Build(Transform canvas)
    {
        if (EventSystem.current == null)
        {
            Ui.EventSystem();
        }

        GameObject root = Ui.InactiveRoot("UiManager", canvas);
        UiManager uiManager = root.AddComponent<UiManager>();
        Inspector.Set(uiManager, "m_messageBoxPrefab", MessageBoxPrefab());
        Inspector.Set(uiManager, "m_textInputBoxPrefab", TextInputBoxPrefab());
        Inspector.Set(uiManager, "m_itemListBoxPrefab", ItemListBoxPrefab());
        root.SetActive(true);
        return uiManager;
    }

    // The loading screen under the canvas; it hides its screen when it wakes up.
    public static LoadingScreen BuildLoadingScreen(Transform canvas)
    {
        GameObject root = Ui.InactiveRoot("LoadingScreen", canvas);
        LoadingScreen loadingScreen = root.AddComponent<LoadingScreen>();
        GameObject screen = Ui.Object("Screen", root.transform);
        Inspector.Set(loadingScreen, "m_screen", screen);
        Inspector.Set(loadingScreen, "m_text", Ui.Text("Text", screen.transform));
        Inspector.Set(loadingScreen, "m_progressBar", Ui.Image("ProgressBar", screen.transform));
        root.SetActive(true);
        return loadingScreen;
    }

    //------------------------------------------------------------------------------------------------------------------
    // Four buttons for mouse and keyboard, labelled by the box, and a gamepad panel beside each.
    private static MessageBox MessageBoxPrefab()
    {
        GameObject prefab = Ui.Prefab("MessageBox");
        MessageBox box = prefab.AddComponent<MessageBox>();
        Transform panel = Panel(box, prefab.transform);

        string[] buttons = { "Yes", "No", "Ok", "Cancel" };
        for (int i = 0; i < buttons.Length; ++i)
        {
            Inspector.Set(box, "m_button" + (i + 1), Ui.Button(buttons[i], panel, string.Empty));
            Inspector.Set(box, "m_panel" + (i + 1), Ui.Image(buttons[i] + "Pad", panel));
        }

        Inspector.Set(box, "m_infoIcon", Art("InfoIcon"));
        Inspector.Set(box, "m_warningIcon", Art("WarningIcon"));
        Inspector.Set(box, "m_errorIcon", Art("ErrorIcon"));
        return box;
    }

    private static TextInputBox TextInputBoxPrefab()
    {
        GameObject prefab = Ui.Prefab("TextInputBox");
        TextInputBox box = prefab.AddComponent<TextInputBox>();
        Transform panel = Panel(box, prefab.transform);

        Inspector.Set(box, "m_textInput", Ui.Object("InputField", panel).AddComponent<InputField>());
        Inspector.Set(box, "m_okButton", Ui.Button("Ok", panel, "Ok"));
        Inspector.Set(box, "m_cancelButton", Ui.Button("Cancel", panel, "Cancel"));
        Inspector.Set(box, "m_virtualKeyboardPrefab", KeyboardPrefab());
        return box;
    }

    // A few keys; the first is selected when the keyboard opens.
    private static OnScreenKeyboard KeyboardPrefab()
    {
        GameObject prefab = Ui.Prefab("OnScreenKeyboard");
        OnScreenKeyboard keyboard = prefab.AddComponent<OnScreenKeyboard>();
        Inspector.Set(keyboard, "m_text", Ui.Text("Text", prefab.transform));
        Inspector.Set(keyboard, "m_firstKey", Key("A", KeyClass.String, "a", prefab.transform));
        Key("B", KeyClass.String, "b", prefab.transform);
        Key("C", KeyClass.String, "c", prefab.transform);
        Key("Shift", KeyClass.Shift, string.Empty, prefab.transform);
        Key("Backspace", KeyClass.Backspace, string.Empty, prefab.transform);
        Key("Return", KeyClass.Return, string.Empty, prefab.transform);
        Inspector.Set(keyboard, "m_mapCategory", RewiredMaps.VirtualKeyboard);
        Inspector.Set(keyboard, "m_submitAction", RewiredActions.GenericDialog_Ok);
        Inspector.Set(keyboard, "m_cancelAction", RewiredActions.GenericDialog_Cancel);
        return keyboard;
    }

    private static OnScreenKeyboardKey Key(string name, KeyClass type, string value, Transform keyboard)
    {
        OnScreenKeyboardKey key = Ui.Object(name, keyboard).AddComponent<OnScreenKeyboardKey>();
        Inspector.Set(key, "m_type", type);
        Inspector.Set(key, "m_value", value);
        return key;
    }

    // The items go in the list panel, inside the scroll view; the MenuInputHandler selects the first
    // one and lets the mouse through only while it is in use.
    private static ItemListBox ItemListBoxPrefab()
    {
        GameObject prefab = Ui.Prefab("ItemListBox");
        ItemListBox box = prefab.AddComponent<ItemListBox>();
        prefab.AddComponent<MenuInputHandler>();
        Transform panel = Panel(box, prefab.transform);

        ScrollRect scrollView = Ui.Object("ScrollView", panel).AddComponent<ScrollRect>();
        GameObject list = Ui.Object("List", scrollView.transform);
        list.AddComponent<VerticalLayoutGroup>();
        Inspector.Set(box, "m_scrollView", scrollView);
        Inspector.Set(box, "m_listPanel", list);
        Inspector.Set(box, "m_okButton", Ui.Button("Ok", panel, "Ok"));
        Inspector.Set(box, "m_cancelButton", Ui.Button("Cancel", panel, "Cancel"));
        Inspector.Set(box, "m_itemPrefab", ItemPrefab());
        return box;
    }

    // A click on an item goes to ItemListButton.OnClick, which picks the item with the mouse and
    // confirms it with the keyboard or a pad; a double click confirms through its pointer down.
    private static ItemListButton ItemPrefab()
    {
        GameObject prefab = Ui.Prefab("Item");
        prefab.AddComponent<Image>();
        Button button = prefab.AddComponent<Button>();
        ItemListButton item = prefab.AddComponent<ItemListButton>();
        Ui.Text("Text", prefab.transform);
        button.onClick.AddPersistentListener(item.OnClick);
        return item;
    }

    //------------------------------------------------------------------------------------------------------------------
    // The panel the box shows, with its text and icon.
    private static Transform Panel(MenuBase box, Transform parent)
    {
        GameObject panel = Ui.Object("Panel", parent);
        Inspector.Set(box, "m_panel", panel);
        Inspector.Set(box, "m_text", Ui.Text("Text", panel.transform));
        Inspector.Set(box, "m_icon", Ui.Image("Icon", panel.transform));
        return panel.transform;
    }

    private static Sprite Art(string name)
    {
        Sprite sprite = new Sprite();
        sprite.name = name;
        return sprite;
    }
}
