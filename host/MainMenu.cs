using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The main menu, built in code for the main scene: the MainMenuManager with its four pages (start,
/// pilot selection, race settings, track selection), made with the page builders of Menus. The
/// manager's root stays inactive until the scene director shows it, having handed it the track
/// manager and the default tracks bundle; the scene gives the dialogs and the loading screen
/// (Dialogs) and an EventSystem.
/// </summary>
public static class MainMenu
{
    private const float ItemHeight = 60.0f;
    private const float ItemSpacing = 20.0f;
    private const float ListViewHeight = 400.0f;

    //------------------------------------------------------------------------------------------------------------------
    // The manager under the canvas, inactive, with its pages; the ships are the ones pilots pick from.
    public static MainMenuManager Build(Transform canvas, ShipDefinitionList ships)
    {
        ActionGlyphMap glyphs = Menus.GlyphMap();
        MenuNavigationPanel navigationPanel = Menus.NavigationPanelPrefab(glyphs);

        GameObject root = Ui.InactiveRoot("MainMenu", canvas);
        MainMenuManager manager = root.AddComponent<MainMenuManager>();
        Inspector.Set(manager, "m_startPage", Menus.StartPage(root.transform, manager.DisplayPilotSelectionPage, manager.StartEditor));
        Inspector.Set(manager, "m_pilotSelectionPage", Menus.PilotSelectionPage(root.transform, ships));
        Inspector.Set(manager, "m_raceSettingsPage", Menus.RaceSettingsPage(root.transform, navigationPanel, manager.DisplayPilotSelectionPage));
        Inspector.Set(manager, "m_trackSelectionPage", TrackSelectionPage(root.transform, glyphs, navigationPanel, manager.DisplayRaceSettingsPage));
        return manager;
    }

    //------------------------------------------------------------------------------------------------------------------
    // Tabs for the bundled and the user's tracks, the list in its scroll view, the preview's picture,
    // the track's name and length; the bar's submit confirms the focused track.
    private static MenuTrackSelection TrackSelectionPage(Transform parent, ActionGlyphMap glyphs, MenuNavigationPanel navigationPanel, UnityEngine.Events.UnityAction onCancel)
    {
        GameObject page = Ui.InactiveRoot("TrackSelection", parent);
        MenuTrackSelection selection = page.AddComponent<MenuTrackSelection>();
        Menus.Navigation(page, navigationPanel, "Track selection", selection.OnValidate, onCancel);
        MenuTabs tabs = Menus.TabBar(page.transform, glyphs, "TRACKS", selection.OnBundledTracks, "MY TRACKS", selection.OnUserTracks);

        ScrollRect scrollView = Ui.Object("ScrollView", page.transform).AddComponent<ScrollRect>();
        scrollView.GetComponent<RectTransform>().sizeDelta = new Vector2(400.0f, ListViewHeight);
        GameObject list = Ui.Object("List", scrollView.transform);
        list.AddComponent<VerticalLayoutGroup>().spacing = ItemSpacing;

        TrackPreview preview = Object.Instantiate(Tracks.PreviewPrefab());
        preview.transform.SetParent(page.transform, false);
        Ui.Object("Preview", page.transform).AddComponent<RawImage>().texture = preview.TargetTexture;

        Inspector.Set(selection, "m_itemPrefab", ItemPrefab());
        Inspector.Set(selection, "m_textUnitsAsset", TextUnits());
        Inspector.Set(selection, "m_listPanel", list);
        Inspector.Set(selection, "m_scrollView", scrollView);
        Inspector.Set(selection, "m_menuTabs", tabs);
        Inspector.Set(selection, "m_previewObject", preview);
        Inspector.Set(selection, "m_trackNameText", Ui.Text("Name", page.transform));
        Inspector.Set(selection, "m_trackLengthText", Ui.Text("Length", page.transform));
        return selection;
    }

    // The page shows a track's length in thousands of world units, tenths kept.
    private static TextUnits TextUnits()
    {
        TextUnits units = ScriptableObject.CreateInstance<TextUnits>();
        units.name = "TextUnits";
        Inspector.Set(units, "m_distance", "km");
        return units;
    }

    // A track's button with its label; the page listens to its selection through the event trigger.
    private static Button ItemPrefab()
    {
        GameObject prefab = Ui.Prefab("TrackItem");
        prefab.GetComponent<RectTransform>().sizeDelta = new Vector2(400.0f, ItemHeight);
        prefab.AddComponent<Image>();
        Button button = prefab.AddComponent<Button>();
        prefab.AddComponent<EventTrigger>();
        Ui.Text("Text", prefab.transform);
        return button;
    }
}
