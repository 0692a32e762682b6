using System.Linq;
using System.Reflection;
using Rewired.Dev;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The track editor's objects, built in code: the TrackEditor prefab that SceneDirector instantiates,
/// with its camera, grid plane, spline and its selectables, canvas (tool bar, preset browser, options,
/// camera and help panels), tool groups with their tools and buttons, validator, decorator and preset
/// database. The plainest content that lets every part of the editor run, with only the serialized values the
/// code reads. The instance is then given a started TrackManager (Tracks.TrackManager) and a
/// SceneDirector; its message boxes go through the UiManager of Dialogs.Build.
/// </summary>
public static class Editor
{
    public const int SelectablesLayer = 9;
    public const int GridLayer = 10;
    public const int ModifiersLayer = 11;

    // The actions of each tool of the select group, in its order: Move, Rotate, Distort, Width, Edit,
    // Modifiers and Play.
    private static readonly int[][] s_toolActions =
    {
        new[] { RewiredActions.Editor_MoveHorizontal, RewiredActions.Editor_ElevateUp, RewiredActions.Editor_ElevateDown, RewiredActions.Editor_SnapToGrid },
        new[] { RewiredActions.Editor_RotateLeft, RewiredActions.Editor_RotateRight, RewiredActions.Editor_SlopeUp, RewiredActions.Editor_SlopeDown },
        new[] { RewiredActions.Editor_CurveUp, RewiredActions.Editor_CurveDown, RewiredActions.Editor_TwistLeft, RewiredActions.Editor_TwistRight },
        new[] { RewiredActions.Editor_IncreaseTrackWidth, RewiredActions.Editor_DecreaseTrackWidth },
        new[] { RewiredActions.Editor_Delete, RewiredActions.Editor_SplitSection, RewiredActions.Editor_CutSection },
        new[] { RewiredActions.Editor_AddBoostPad, RewiredActions.Editor_MoveModifierUp, RewiredActions.Editor_MoveModifierDown, RewiredActions.Editor_MoveModifierLeft, RewiredActions.Editor_MoveModifierRight, RewiredActions.Editor_Delete },
        new[] { RewiredActions.Editor_PlayTrack, RewiredActions.Editor_PlayTrack_QuickTest },
    };

    //------------------------------------------------------------------------------------------------------------------
    #region Track editor

    public static TrackEditor Prefab()
    {
        TrackEditor editor = EngineHost.CreatePrefab("TrackEditor").AddComponent<TrackEditor>();
        TrackEditorTrackModifier boostPad = BoostPadPrefab();
        TrackEditorPresetDatabase presets = PresetDatabase();

        Inspector.Set(editor, "m_cameraPrefabs", new[] { CameraPrefab() });
        Inspector.Set(editor, "m_gridPlanePrefab", GridPrefab());
        Inspector.Set(editor, "m_splinePrefab", SplinePrefab(boostPad));
        Inspector.Set(editor, "m_canvasPrefab", CanvasPrefab(presets));
        Inspector.Set(editor, "m_trackValidatorPrefab", EngineHost.CreatePrefab("TrackValidator").AddComponent<TrackValidator>());
        Inspector.Set(editor, "m_terrainDecoratorPrefab", EngineHost.CreatePrefab("TrackEditorDecorator").AddComponent<TrackEditorDecorator>());
        Inspector.Set(editor, "m_presetDatabase", presets);
        Inspector.Set(editor, "m_editorSelectablesLayerMask", (LayerMask)(1 << SelectablesLayer));
        Inspector.Set(editor, "m_gridPlaneLayerMask", (LayerMask)(1 << GridLayer));

        // The select group follows the draw group once the track is closed, and after a redrawn cut;
        // the draw group follows it once the track is cleared.
        TrackEditorEditTool edit = Tool<TrackEditorEditTool>("EditTool");
        TrackEditorToolGroup select = ToolGroup("SelectToolGroup", false, true,
            Tool<TrackEditorMoveTool>("MoveTool"), Tool<TrackEditorRotateTool>("RotateTool"), Tool<TrackEditorDistortTool>("DistortTool"),
            Tool<TrackEditorWidthTool>("WidthTool"), edit, ModifiersTool(boostPad), Tool<TrackEditorPlayTool>("PlayTool"),
            Tool<TrackEditorOptionsTool>("OptionsTool"), Tool<TrackEditorHelpTool>("HelpTool"));
        TrackEditorToolGroup draw = ToolGroup("DrawToolGroup", true, false,
            Tool<TrackEditorSplineSampleTool>("SampleTool"), Tool<TrackEditorPresetTool>("PresetTool"),
            Tool<TrackEditorOptionsTool>("OptionsTool"), Tool<TrackEditorHelpTool>("HelpTool"));
        Inspector.Set(draw, "m_nextToolGroupPrefab", select);
        Inspector.Set(select, "m_nextToolGroupPrefab", draw);
        Inspector.Set(editor, "m_drawToolGroupPrefab", draw);
        Inspector.Set(editor, "m_selectToolGroupPrefab", select);

        // The cut-and-redraw group, entered from the edit tool.
        TrackEditorToolGroup_SubSpline redraw = ToolGroup<TrackEditorToolGroup_SubSpline>("RedrawToolGroup", false, false,
            Tool<TrackEditorSectionSampleTool>("SectionSampleTool"), Tool<TrackEditorPresetTool>("PresetTool"));
        Inspector.Set(redraw, "m_nextToolGroupPrefab", select);
        Inspector.Set(edit, "m_breakToolGroupPrefab", redraw);
        return editor;
    }

    // Looks down on the track at 45 degrees from behind.
    private static TrackEditorCamera CameraPrefab()
    {
        GameObject prefab = EngineHost.CreatePrefab("EditorCamera");
        prefab.AddComponent<Camera>();
        TrackEditorCamera camera = prefab.AddComponent<TrackEditorCamera>();
        Inspector.SetEnum(camera, "m_viewType", "Orthogonal");
        Inspector.Set(camera, "m_defaultPosition", new Vector3(0.0f, 350.0f, -150.0f));
        Inspector.Set(camera, "m_defaultTarget", new Vector3(0.0f, 200.0f, 0.0f));
        Inspector.Set(camera, "m_viewTransitionCurve", AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f));
        Inspector.Set(camera, "m_gridMaterial", new Material("EditorGrid"));
        return camera;
    }

    // The plane the cursor is cast on: the tools keep hits on objects named "GridPlane".
    private static TrackEditorGrid GridPrefab()
    {
        GameObject prefab = EngineHost.CreatePrefab("GridPlane");
        prefab.layer = GridLayer;
        Mesh plane = Quad(5000.0f);
        prefab.AddComponent<MeshFilter>().sharedMesh = plane;
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material("EditorGrid");
        prefab.AddComponent<MeshCollider>().sharedMesh = plane;
        return prefab.AddComponent<TrackEditorGrid>();
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Spline and selectables

    private static TrackEditorSpline SplinePrefab(TrackEditorTrackModifier boostPad)
    {
        TrackEditorSpline spline = EngineHost.CreatePrefab("TrackEditorSpline").AddComponent<TrackEditorSpline>();
        Inspector.Set(spline, "m_controlPointPrefab", PointPrefab());
        Inspector.Set(spline, "m_sectionPrefab", SectionPrefab(boostPad));
        return spline;
    }

    // A ball picked by its sphere.
    private static TrackEditorSplinePoint PointPrefab()
    {
        GameObject prefab = EngineHost.CreatePrefab("SplinePoint");
        prefab.layer = SelectablesLayer;
        prefab.AddComponent<MeshFilter>();
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material("EditorPoint", "_Color");
        prefab.AddComponent<SphereCollider>().radius = 2.0f;
        Legends(prefab);
        return prefab.AddComponent<TrackEditorSplinePoint>();
    }

    // A tube along the curve, picked by its mesh collider; the track section under it shows its
    // material.
    private static TrackEditorSplineSection SectionPrefab(TrackEditorTrackModifier boostPad)
    {
        GameObject prefab = EngineHost.CreatePrefab("SplineSection");
        prefab.layer = SelectablesLayer;
        prefab.AddComponent<MeshFilter>();
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material("EditorSection", "_Color", "_Color2", "_LimitMin", "_LimitMax", "_Alpha");
        prefab.AddComponent<LineRenderer>();
        Legends(prefab);
        TrackEditorSplineSection section = prefab.AddComponent<TrackEditorSplineSection>();
        Inspector.Set(section, "m_meshMaterial", new Material("Track"));
        Inspector.Set(section, "m_meshMaterialDisabled", new Material("TrackDisabled"));
        Inspector.Set(section, "m_meshMaterialPreview", new Material("TrackPreview"));
        Inspector.Set(section, "m_modifierEditorPrefab", boostPad);
        Inspector.Set(section, "m_curvatureSmoothCurve", AnimationCurve.Linear(-1.0f, -1.0f, 1.0f, 1.0f));
        return section;
    }

    // A boost pad as the editor shows it: a box on the modifiers layer.
    private static TrackEditorTrackModifier BoostPadPrefab()
    {
        GameObject prefab = EngineHost.CreatePrefab("EditorBoostPad");
        prefab.layer = ModifiersLayer;
        Vector3 size = new Vector3(4.0f, 0.5f, 6.0f);
        prefab.AddComponent<MeshFilter>().sharedMesh = Box(size);
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material("EditorBoostPad", "_Color");
        prefab.AddComponent<BoxCollider>().size = size;
        return prefab.AddComponent<TrackEditorTrackModifier>();
    }

    // A legend per tool of the select group, disabled until the selectable is selected in that tool: a
    // row per action, by its friendly name.
    private static void Legends(GameObject prefab)
    {
        foreach (int[] actions in s_toolActions)
        {
            TrackEditorGlobalLegend legend = prefab.AddComponent<TrackEditorGlobalLegend>();
            legend.enabled = false;
            Inspector.Set(legend, "m_items", actions.Select(action => new TrackEditorLegendBlock.SLegendItemData { m_text = typeof(RewiredActions).GetFields()
                .First(field => (int)field.GetValue(null) == action).GetCustomAttribute<ActionIdFieldInfoAttribute>().friendlyName }).ToList());
        }
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Tools

    private static TrackEditorToolGroup ToolGroup(string name, bool startup, bool allowPlay, params TrackEditorTool[] tools)
    {
        return ToolGroup<TrackEditorToolGroup>(name, startup, allowPlay, tools);
    }

    // Each tool with its toggle in the tool bar; the first is the default one.
    private static T ToolGroup<T>(string name, bool startup, bool allowPlay, params TrackEditorTool[] tools) where T : TrackEditorToolGroup
    {
        T group = EngineHost.CreatePrefab(name).AddComponent<T>();
        TrackEditorToolButton[] buttons = new TrackEditorToolButton[tools.Length];
        for (int i = 0; i < tools.Length; ++i)
        {
            GameObject button = Ui.Prefab(tools[i].name + "Button");
            button.AddComponent<Image>();
            buttons[i] = button.AddComponent<TrackEditorToolButton>();
        }
        Inspector.Set(group, "m_isStartupGroup", startup);
        Inspector.Set(group, "m_toolPrefabs", tools);
        Inspector.Set(group, "m_toolButtonPrefabs", buttons);
        Inspector.Set(group, "m_allowPlay", allowPlay);
        Inspector.Set(group, "m_allowNew", true);
        Inspector.Set(group, "m_allowLoad", true);
        return group;
    }

    // The brush tools draw with a brush object; the cursor tools show a cursor for the gamepad.
    private static T Tool<T>(string name) where T : TrackEditorTool
    {
        T tool = EngineHost.CreatePrefab(name).AddComponent<T>();
        if (tool is TrackEditorBrushTool)
            Inspector.Set(tool, "m_brushPrefab", EngineHost.CreatePrefab("Brush"));
        if (tool is TrackEditorCursorTool)
        {
            GameObject cursor = Ui.Prefab("Cursor");
            cursor.AddComponent<Image>();
            Inspector.Set(tool, "m_cursorPrefab", cursor);
        }
        return tool;
    }

    private static TrackEditorModifiersTool ModifiersTool(TrackEditorTrackModifier boostPad)
    {
        TrackEditorModifiersTool tool = Tool<TrackEditorModifiersTool>("ModifiersTool");
        Inspector.Set(tool, "m_modifiersLayerMask", (LayerMask)(1 << ModifiersLayer));
        Inspector.Set(tool, "m_modifierEditorPrefab", boostPad);
        return tool;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Canvas

    private static TrackEditorMainCanvas CanvasPrefab(TrackEditorPresetDatabase presets)
    {
        GameObject prefab = Ui.Prefab("TrackEditorCanvas");
        prefab.AddComponent<Canvas>();
        TrackEditorMainCanvas canvas = prefab.AddComponent<TrackEditorMainCanvas>();

        // Icons, the cursor and the tools' legends go in Panel/EditorPanel.
        GameObject editorPanel = Ui.Object("EditorPanel", Ui.Object("Panel", prefab.transform).transform);
        Inspector.Set(canvas, "m_editorPanel", editorPanel);
        TrackEditorLegendBlock legend = Ui.Object("Legend", prefab.transform).AddComponent<TrackEditorLegendBlock>();
        Inspector.Set(legend, "m_itemPrefab", LegendItemPrefab());
        Inspector.Set(canvas, "m_legendPanel", legend);
        GameObject toolButtons = Ui.Object("ToolButtons", prefab.transform);
        toolButtons.AddComponent<HorizontalLayoutGroup>();
        toolButtons.AddComponent<ToggleGroup>();
        Inspector.Set(canvas, "m_toolButtonsPanel", toolButtons);
        Inspector.Set(canvas, "m_presetBrowser", PresetBrowser(prefab.transform, presets));
        Inspector.Set(canvas, "m_optionsPanel", OptionsPanel(prefab.transform));
        Inspector.Set(canvas, "m_cameraPanel", CameraPanel(prefab.transform));
        GameObject help = Ui.Object("Help", prefab.transform);
        help.SetActive(false);
        Inspector.Set(canvas, "m_helpPanel", help);
        Inspector.Set(canvas, "m_tooltipText", Ui.Text("Tooltip", prefab.transform));
        return canvas;
    }

    // A row of the legend: its text, the mouse's and the pad's icons, a separator and alternate icons.
    private static TrackEditorLegendItem LegendItemPrefab()
    {
        GameObject prefab = Ui.Prefab("LegendItem");
        TrackEditorLegendItem item = prefab.AddComponent<TrackEditorLegendItem>();
        Inspector.Set(item, "m_text", Ui.Text("Text", prefab.transform));
        Inspector.Set(item, "m_mouseImage", Ui.Image("MouseIcon", prefab.transform));
        Inspector.Set(item, "m_gamepadImage", Ui.Image("GamepadIcon", prefab.transform));
        Inspector.Set(item, "m_separatorText", Ui.Text("Separator", prefab.transform));
        Inspector.Set(item, "m_altMouseImage", Ui.Image("AltMouseIcon", prefab.transform));
        Inspector.Set(item, "m_altGamepadImage", Ui.Image("AltGamepadIcon", prefab.transform));
        return item;
    }

    // Hidden until the preset tool opens it; a button per category or preset goes in its list.
    private static TrackEditorPresetBrowser PresetBrowser(Transform canvas, TrackEditorPresetDatabase presets)
    {
        GameObject go = Ui.Object("PresetBrowser", canvas);
        go.SetActive(false);
        TrackEditorPresetBrowser browser = go.AddComponent<TrackEditorPresetBrowser>();
        GameObject list = Ui.Object("List", go.transform);
        list.AddComponent<VerticalLayoutGroup>();
        GameObject item = Ui.Prefab("PresetItem");
        item.AddComponent<Image>();
        item.AddComponent<Button>();
        Ui.Text("Text", item.transform);
        Inspector.Set(browser, "m_presetDatabase", presets);
        Inspector.Set(browser, "m_listPanel", list.transform);
        Inspector.Set(browser, "m_itemButtonPrefab", item.GetComponent<Button>());
        return browser;
    }

    // Hidden until the options tool opens it.
    private static TrackEditorOptionsPanel OptionsPanel(Transform canvas)
    {
        GameObject go = Ui.Object("Options", canvas);
        go.SetActive(false);
        TrackEditorOptionsPanel options = go.AddComponent<TrackEditorOptionsPanel>();
        Button play = Ui.Button("Play", go.transform, "Play");
        play.onClick.AddPersistentListener(options.OnClick_Play);
        Button load = Ui.Button("Load", go.transform, "Load");
        load.onClick.AddPersistentListener(options.OnClick_Load);
        Button save = Ui.Button("Save", go.transform, "Save");
        save.onClick.AddPersistentListener(options.OnClick_Save);
        Button clear = Ui.Button("New", go.transform, "New");
        clear.onClick.AddPersistentListener(options.OnClick_Clear);
        Button exit = Ui.Button("Exit", go.transform, "Exit");
        exit.onClick.AddPersistentListener(options.OnClick_Exit);
        Inspector.Set(options, "m_playButton", play);
        Inspector.Set(options, "m_loadButton", load);
        Inspector.Set(options, "m_saveButton", save);
        Inspector.Set(options, "m_newButton", clear);
        Inspector.Set(options, "m_exitButton", exit);
        Inspector.Set(options, "m_loadIcon", Art("LoadIcon"));
        Inspector.Set(options, "m_saveIcon", Art("SaveIcon"));
        return options;
    }

    private static TrackEditorCameraPanel CameraPanel(Transform canvas)
    {
        TrackEditorCameraPanel panel = Ui.Object("CameraMode", canvas).AddComponent<TrackEditorCameraPanel>();
        Inspector.Set(panel, "m_rotationIcon", Ui.Image("Rotation", panel.transform).gameObject);
        GameObject translation = Ui.Image("Translation", panel.transform).gameObject;
        translation.SetActive(false);
        Inspector.Set(panel, "m_translationIcon", translation);
        return panel;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Presets

    // Two categories of two-curve pieces, each a helper point then a point, 16 wide. Mirroring turns
    // a preset's local height over, so the climb mirrors to a descent and the flat pieces keep their
    // names.
    private static TrackEditorPresetDatabase PresetDatabase()
    {
        TrackEditorPresetDatabase database = EngineHost.CreatePrefab("PresetDatabase").AddComponent<TrackEditorPresetDatabase>();
        TrackEditorPresetCategory straights = Category(database, "Straights",
            Preset("Straight", "Straight", new Vector3(0, 0, 10), new Vector3(0, 0, 20), new Vector3(0, 0, 30), new Vector3(0, 0, 40)),
            Preset("Climb", "Descent", new Vector3(0, 0, 10), new Vector3(0, 2.5f, 20), new Vector3(0, 5, 30), new Vector3(0, 5, 40)));
        TrackEditorPresetCategory turns = Category(database, "Turns",
            Preset("Right turn", "Right turn", new Vector3(0, 0, 16.57f), new Vector3(11.72f, 0, 28.28f), new Vector3(23.43f, 0, 40), new Vector3(40, 0, 40)),
            Preset("Left turn", "Left turn", new Vector3(0, 0, 16.57f), new Vector3(-11.72f, 0, 28.28f), new Vector3(-23.43f, 0, 40), new Vector3(-40, 0, 40)));
        Inspector.Set(database, "m_repository", new[] { straights, turns });
        return database;
    }

    private static TrackEditorPresetCategory Category(TrackEditorPresetDatabase database, string name, params TrackEditorPreset[] presets)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(database.transform, false);
        TrackEditorPresetCategory category = go.AddComponent<TrackEditorPresetCategory>();
        Inspector.Set(category, "m_displayName", name);
        Inspector.Set(category, "m_mirrorDisplayName", name);
        Inspector.Set(category, "m_presets", presets);
        foreach (TrackEditorPreset preset in presets)
            preset.transform.SetParent(go.transform, false);
        return category;
    }

    // Points after the start at the origin, heading +z with +y up.
    private static TrackEditorPreset Preset(string name, string mirrorName, params Vector3[] points)
    {
        GameObject go = new GameObject(name);
        TrackEditorPreset preset = go.AddComponent<TrackEditorPreset>();
        Bezier bezier = go.GetComponent<QuadraticBezier>();
        bezier.SetInitialCurve(new[] { Vector3.zero, points[0], points[1] });
        for (int i = 2; i + 1 < points.Length; i += 2)
            bezier.AppendCurve(new[] { points[i], points[i + 1] }, Vector3.up, 0.0f, 16.0f);
        Inspector.Set(preset, "m_displayName", name);
        Inspector.Set(preset, "m_mirrorDisplayName", mirrorName);
        return preset;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Helpers

    // A square facing up, the size given from its center to each side.
    private static Mesh Quad(float halfSize)
    {
        Mesh mesh = new Mesh();
        mesh.vertices = new[] { new Vector3(-halfSize, 0, -halfSize), new Vector3(-halfSize, 0, halfSize), new Vector3(halfSize, 0, halfSize), new Vector3(halfSize, 0, -halfSize) };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }

    // A box centred on its origin, for the bounds of its renderer.
    private static Mesh Box(Vector3 size)
    {
        Vector3 half = size * 0.5f;
        Mesh mesh = new Mesh();
        Vector3[] vertices = new Vector3[8];
        for (int corner = 0; corner < 8; ++corner)
            vertices[corner] = new Vector3((corner & 1) != 0 ? half.x : -half.x, (corner & 2) != 0 ? half.y : -half.y, (corner & 4) != 0 ? half.z : -half.z);
        mesh.vertices = vertices;
        mesh.triangles = new[]
        {
            0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2,
            1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3,
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Sprite Art(string name)
    {
        Sprite sprite = new Sprite();
        sprite.name = name;
        return sprite;
    }

    #endregion
}
