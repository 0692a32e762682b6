using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The front end's menu pages and the assets they use, built in code for the main menu scene: the
/// plainest content that lets each page run as the game uses it. Each page is made under its own
/// inactive root, with every serialized value set; showing the page (SetActive) wakes it up, as when
/// the engine loads a scene. The listeners the inspector would hold are persistent listeners.
/// </summary>
public static class Menus
{
    private const int GaugeDots = 5;

    //------------------------------------------------------------------------------------------------------------------
    #region Assets

    // Glyphs of the actions the pages show: submit, cancel, previous and next tab.
    public static ActionGlyphMap GlyphMap()
    {
        ActionGlyphMap map = ScriptableObject.CreateInstance<ActionGlyphMap>();
        map.name = "ActionGlyphMap";
        Inspector.SetList(map, "m_glyphs",
            ActionGlyphs(RewiredActions.Submit, "A", "Enter"),
            ActionGlyphs(RewiredActions.Cancel, "B", "Esc"),
            ActionGlyphs(RewiredActions.Menu_Previous, "LB", "Q"),
            ActionGlyphs(RewiredActions.Menu_Next, "RB", "E"));
        return map;
    }

    public static ShipDefinitionList Ships()
    {
        ShipDefinitionList ships = ScriptableObject.CreateInstance<ShipDefinitionList>();
        ships.name = "ShipDefinitionList";
        Inspector.Set(ships, "m_ships", new List<ShipDefinition>
        {
            Ship("Arrow", 4, 3, 2, 3),
            Ship("Bulwark", 2, 2, 5, 3),
            Ship("Comet", 5, 4, 1, 2),
        });
        return ships;
    }

    private static object[] ActionGlyphs(int actionId, string joystickText, string keyboardText)
    {
        return new object[]
        {
            "actionId", actionId,
            "joystick", new ActionGlyphMap.GlyphDefinition { text = joystickText },
            "keyboard", new ActionGlyphMap.GlyphDefinition { text = keyboardText },
        };
    }

    private static ShipDefinition Ship(string name, int speed, int accel, int body, int grip)
    {
        ShipDefinition ship = new ShipDefinition
        {
            name = name,
            icon = new Sprite { name = name + " icon" },
            preview = new Sprite { name = name + " preview" },
            speed = speed,
            accel = accel,
            body = body,
            grip = grip,
        };
        Race.AddShipPrefabs(ship);
        return ship;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Navigation bar

    // The bar MenuNavigation instantiates: submit and cancel buttons with their label and glyph, and a
    // title.
    public static MenuNavigationPanel NavigationPanelPrefab(ActionGlyphMap glyphs)
    {
        GameObject prefab = Ui.Prefab("NavigationPanel");
        MenuNavigationPanel panel = prefab.AddComponent<MenuNavigationPanel>();
        Button submit = Ui.Button("Submit", prefab.transform, "");
        Glyph("Glyph", submit.transform, glyphs, RewiredActions.Submit);
        Button cancel = Ui.Button("Cancel", prefab.transform, "");
        Glyph("Glyph", cancel.transform, glyphs, RewiredActions.Cancel);
        Inspector.Set(panel, "m_submitButton", submit);
        Inspector.Set(panel, "m_submitText", submit.transform.Find("Text").GetComponent<Text>());
        Inspector.Set(panel, "m_cancelButton", cancel);
        Inspector.Set(panel, "m_cancelText", cancel.transform.Find("Text").GetComponent<Text>());
        Inspector.Set(panel, "m_titleText", Ui.Text("Title", prefab.transform));
        return panel;
    }

    // The MenuNavigation (and the MenuInputHandler it requires) of a page not shown yet: its bar, title
    // and the actions of submit and cancel; a null action leaves that button hidden.
    public static MenuNavigation Navigation(GameObject page, MenuNavigationPanel navigationPanel, string title, UnityAction onSubmit, UnityAction onCancel, Selectable defaultItem = null)
    {
        MenuNavigation navigation = page.GetComponent<MenuNavigation>();
        if (navigation == null)
            navigation = page.AddComponent<MenuNavigation>();
        Inspector.Set(navigation, "m_navigationPanelPrefab", navigationPanel);
        Inspector.Set(navigation, "m_onSubmit", ClickedEvent(onSubmit));
        Inspector.Set(navigation, "m_onCancel", ClickedEvent(onCancel));
        Inspector.Set(navigation, "m_titleText", title);
        Inspector.Set(page.GetComponent<MenuInputHandler>(), "m_defaultItem", defaultItem);
        return navigation;
    }

    private static MenuGlyph Glyph(string name, Transform parent, ActionGlyphMap glyphs, int actionId)
    {
        MenuGlyph glyph = Ui.Object(name, parent).AddComponent<MenuGlyph>();
        Inspector.Set(glyph, "m_actionGlyphMapAsset", glyphs);
        Inspector.Set(glyph, "m_frame", Ui.Image("Frame", glyph.transform));
        Inspector.Set(glyph, "m_icon", Ui.Image("Icon", glyph.transform));
        Inspector.Set(glyph, "m_text", Ui.Text("Text", glyph.transform));
        Inspector.Set(glyph, "m_action", actionId);
        return glyph;
    }

    private static Button.ButtonClickedEvent ClickedEvent(UnityAction call)
    {
        Button.ButtonClickedEvent clicked = new Button.ButtonClickedEvent();
        if (call != null)
            clicked.AddPersistentListener(call);
        return clicked;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Pages

    // Play and Create reach the page's owner; Play has the pad's focus and the stick moves down the
    // buttons. The feedback and company buttons open their pages.
    public static MenuStart StartPage(Transform parent, UnityAction onPlay, UnityAction onCreate)
    {
        GameObject page = Ui.InactiveRoot("Start", parent);
        MenuStart start = page.AddComponent<MenuStart>();
        RawImage movie = Ui.Object("Movie", page.transform).AddComponent<RawImage>();
        movie.texture = new MovieTexture();
        Button play = Ui.Button("Play", page.transform, "PLAY");
        play.onClick.AddPersistentListener(onPlay);
        Button create = Ui.Button("Create", page.transform, "CREATE");
        create.onClick.AddPersistentListener(onCreate);
        Button feedback = Ui.Button("Feedback", page.transform, "FEEDBACK");
        feedback.onClick.AddPersistentListener(start.DisplayFeedbackForm);
        Ui.Button("Company", page.transform, "COMPANY").onClick.AddPersistentListener(start.DisplayCompanyPage);
        Inspector.Set(start, "m_createButton", create);
        Inspector.Set(start, "m_feedbackButton", feedback);
        Inspector.Set(start, "m_enableFeedback", true);
        Inspector.Set(start, "m_feedbackFormUrl", "https://example.com/feedback");
        Inspector.Set(start, "m_companyUrl", "https://example.com/");
        Inspector.Set(start, "m_backgroundMovie", movie);
        Inspector.Set(page.AddComponent<MenuInputHandler>(), "m_defaultItem", play);
        return start;
    }

    // One panel a player, indexed by player id.
    public static MenuPilotSelection PilotSelectionPage(Transform parent, ShipDefinitionList ships)
    {
        GameObject page = Ui.InactiveRoot("PilotSelection", parent);
        MenuPilotSelection selection = page.AddComponent<MenuPilotSelection>();
        List<MenuPilotSelectionPlayerPanel> panels = new List<MenuPilotSelectionPlayerPanel>();
        for (int i = 0; i < 4; ++i)
            panels.Add(PlayerPanel("Player" + (i + 1), page.transform, ships));
        Inspector.Set(selection, "m_playerPanel", panels);
        return selection;
    }

    // Laps, CPU count, difficulty and random track; the bar's submit validates the settings.
    public static MenuRaceCustomization RaceSettingsPage(Transform parent, MenuNavigationPanel navigationPanel, UnityAction onCancel)
    {
        GameObject page = Ui.InactiveRoot("RaceSettings", parent);
        MenuRaceCustomization race = page.AddComponent<MenuRaceCustomization>();
        Selectable[] items =
        {
            TextOption(race, "m_lapCountOption", "Laps", page.transform, 1, new[] { 1, 3, 5 }, new[] { "1", "3", "5" }),
            TextOption(race, "m_numberOfCPUOption", "Cpu", page.transform, 3, new[] { 0, 1, 2, 3 }, new[] { "0", "1", "2", "3" }),
            TextOption(race, "m_difficultyOption", "Difficulty", page.transform, 1, new[] { 0, 1, 2 }, new[] { "Easy", "Medium", "Hard" }),
            TextOption(race, "m_randomTrackOption", "RandomTrack", page.transform, 0, new[] { 0, 1 }, new[] { "No", "Yes" }),
        };
        // The stick goes up and down the options.
        for (int i = 0; i < items.Length; ++i)
        {
            UnityEngine.UI.Navigation navigation = items[i].navigation;
            navigation.selectOnUp = i > 0 ? items[i - 1] : null;
            navigation.selectOnDown = i + 1 < items.Length ? items[i + 1] : null;
            items[i].navigation = navigation;
        }
        Navigation(page, navigationPanel, "Race settings", race.OnValidate, onCancel, items[0]);
        return race;
    }

    // Two tabs between the previous and next glyphs, put in a page not shown yet. Each tab's onSelect
    // calls its action; a click on a tab moves to it (the first tab is the previous one, the second the
    // next, since a persistent listener here can't hold SelectTab's index).
    public static MenuTabs TabBar(Transform parent, ActionGlyphMap glyphs, string firstTab, UnityAction onFirstTab, string secondTab, UnityAction onSecondTab)
    {
        GameObject bar = Ui.Object("Tabs", parent);
        MenuTabs tabs = bar.AddComponent<MenuTabs>();
        Glyph("Previous", bar.transform, glyphs, RewiredActions.Menu_Previous);
        Button first = Ui.Button("FirstTab", bar.transform, firstTab);
        first.onClick.AddPersistentListener(tabs.SelectTab, 0);
        Button second = Ui.Button("SecondTab", bar.transform, secondTab);
        second.onClick.AddPersistentListener(tabs.SelectTab, 1);
        Glyph("Next", bar.transform, glyphs, RewiredActions.Menu_Next);
        Inspector.SetList(tabs, "m_tabs",
            new object[] { "selectable", first, "onSelect", ClickedEvent(onFirstTab) },
            new object[] { "selectable", second, "onSelect", ClickedEvent(onSecondTab) });
        return tabs;
    }

    private static MenuPilotSelectionPlayerPanel PlayerPanel(string name, Transform parent, ShipDefinitionList ships)
    {
        GameObject go = Ui.Object(name, parent);
        MenuPilotSelectionPlayerPanel panel = go.AddComponent<MenuPilotSelectionPlayerPanel>();
        GameObject pressStart = Ui.Object("PressStart", go.transform);
        Ui.Text("Text", pressStart.transform, "PRESS START");
        GameObject shipSelection = Ui.Object("ShipSelection", go.transform);
        GameObject ready = Ui.Object("Ready", go.transform);
        Ui.Text("Text", ready.transform, "READY");
        Inspector.Set(panel, "m_pressStartPanel", pressStart);
        Inspector.Set(panel, "m_shipSelectionPanel", shipSelection);
        Inspector.Set(panel, "m_readyPanel", ready);
        Inspector.Set(panel, "m_titleText", Ui.Text("Title", go.transform));
        Inspector.Set(panel, "m_shipOption", ShipOption(shipSelection.transform, ships));
        return panel;
    }

    private static MenuOptionList_ShipDefinition ShipOption(Transform parent, ShipDefinitionList ships)
    {
        MenuOptionList_ShipDefinition option = Ui.Object("Ship", parent).AddComponent<MenuOptionList_ShipDefinition>();
        Transform optionTransform = option.transform;
        Inspector.Set(option, "m_options", ships);
        Inspector.Set(option, "m_defaultOptionIndex", 0);
        Inspector.Set(option, "m_shipNameText", new List<Text> { Ui.Text("Name", optionTransform) });
        Inspector.Set(option, "m_shipIcon", new List<Image> { Ui.Image("Icon", optionTransform) });
        Inspector.Set(option, "m_shipPreview", new List<Image> { Ui.Image("Preview", optionTransform) });
        Inspector.Set(option, "m_shipSpeedGauge", Gauge("Speed", optionTransform));
        Inspector.Set(option, "m_shipAccelGauge", Gauge("Accel", optionTransform));
        Inspector.Set(option, "m_shipBodyGauge", Gauge("Body", optionTransform));
        Inspector.Set(option, "m_shipGripGauge", Gauge("Grip", optionTransform));
        return option;
    }

    private static MenuDotGauge Gauge(string name, Transform parent)
    {
        MenuDotGauge gauge = Ui.Object(name, parent).AddComponent<MenuDotGauge>();
        Image[] dots = new Image[GaugeDots];
        for (int i = 0; i < dots.Length; ++i)
            dots[i] = Ui.Image("Dot" + i, gauge.transform);
        Inspector.Set(gauge, "m_dots", dots);
        return gauge;
    }

    // The value shown, the item that takes the focus, and minus and plus buttons, set on the page's
    // field; the item is returned. The stick moves the focus from the item to its minus or plus button,
    // whose update while focused changes the value, and the option hands the focus back to the item.
    private static Selectable TextOption(MenuRaceCustomization page, string field, string name, Transform parent, int defaultIndex, int[] values, string[] texts)
    {
        MenuOptionList_Text option = Ui.Object(name, parent).AddComponent<MenuOptionList_Text>();
        Inspector.Set(page, field, option);
        Transform optionTransform = option.transform;
        object[][] entries = new object[values.Length][];
        for (int i = 0; i < values.Length; ++i)
            entries[i] = new object[] { "value", values[i], "text", texts[i] };
        Inspector.SetList(option, "m_options", entries);
        Inspector.Set(option, "m_defaultOptionIndex", defaultIndex);
        Inspector.Set(option, "m_valueText", Ui.Text("Value", optionTransform));
        Selectable item = Ui.Object("Item", optionTransform).AddComponent<Selectable>();
        Inspector.Set(option, "m_selectableItem", item);
        Button minus = Ui.Button("Minus", optionTransform, "-");
        minus.onClick.AddPersistentListener(option.Previous);
        OnUpdateSelected(minus, option.Previous);
        Button plus = Ui.Button("Plus", optionTransform, "+");
        plus.onClick.AddPersistentListener(option.Next);
        OnUpdateSelected(plus, option.Next);
        Inspector.Set(option, "m_minusButton", minus);
        Inspector.Set(option, "m_plusButton", plus);
        item.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit, selectOnLeft = minus, selectOnRight = plus };
        return item;
    }

    private static void OnUpdateSelected(Selectable selectable, UnityAction call)
    {
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = EventTriggerType.UpdateSelected;
        entry.callback.AddPersistentListener(call);
        selectable.gameObject.AddComponent<EventTrigger>().triggers.Add(entry);
    }

    #endregion
}
