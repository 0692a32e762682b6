/*
 * Builds the track's prefab tree by plain factory methods that each make an object, add the
 * components and set their serialized fields by name through Inspector. TrackManager is the entry
 * point: it calls TrackPrefab, DecoratorPrefab and EnvironmentPrefab, which in turn call the
 * smaller builders in the Helpers region. Three constants are shared by several builders: the
 * layer goes on the manager, the LOD geometry and the section triggers; each Resources prefix goes
 * both into a registration key and into the field of the component that is given that prefix.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The track's objects, built in code: the TrackManager with its prefabs (spline, track and its
/// sections, decorator with its rule groups and ornaments, environment with terrain, metadata), and
/// the preview prefab the menus and the HUD show a track with. The plainest content that lets the
/// generation, decoration and preview run, with only the serialized values the code reads.
/// Ornaments and terrain objects are registered in Resources, where saved tracks find them again.
/// </summary>
public static class Tracks
{
    /// <summary>
    /// With the trailing slash, a registration key reads as "Ornaments/Pylon", and the decorator's
    /// m_ornamentsResourcesPath gets this same prefix.
    /// </summary>
    public const string OrnamentsPath = "Ornaments/";
    public const string TerrainObjectsPath = "TerrainObjects/";
    /// <summary>
    /// The track mesh layer given to the manager, the layer of each LOD geometry object and the
    /// layer of the section trigger all come from this one value.
    /// </summary>
    public const int TrackLayer = 8;

    //------------------------------------------------------------------------------------------------------------------
    #region Track manager

    // A TrackManager whose Start, at the next frame, makes its spline, track, decorator and environment.
    public static TrackManager TrackManager(Transform parent = null)
    {
        GameObject go = new GameObject("TrackManager");
        // With no parent the manager stays a scene root; passing false to SetParent keeps its
        // local position instead of its world position.
        if (parent != null)
            go.transform.SetParent(parent, false);
        TrackManager manager = go.AddComponent<TrackManager>();
        // The spline prefab is a bare object that holds only the QuadraticBezier component.
        Inspector.Set(manager, "m_splinePrefab", EngineHost.CreatePrefab("Spline").AddComponent<QuadraticBezier>());
        Inspector.Set(manager, "m_trackPrefab", TrackPrefab());
        Inspector.Set(manager, "m_trackDecoratorPrefab", DecoratorPrefab());
        Inspector.Set(manager, "m_environmentManagerPrefab", EnvironmentPrefab());
        Inspector.Set(manager, "m_trackMetadataPrefab", EngineHost.CreatePrefab("TrackMetadata").AddComponent<TrackMetadata>());
        Inspector.Set(manager, "m_trackMeshLayer", TrackLayer);
        return manager;
    }

    private static Track TrackPrefab()
    {
        Track track = EngineHost.CreatePrefab("Track").AddComponent<Track>();
        // One boost pad prefab is made and handed to both the section prefab and the track's
        // modifier table, so both fields point at the same object.
        TrackModifierBoostPad boostPad = BoostPadPrefab();
        Inspector.Set(track, "m_sectionPrefab", SectionPrefab(boostPad));
        Inspector.Set(track, "m_startLinePrefab", ExtremityLinePrefab("StartLine"));
        Inspector.Set(track, "m_finishLinePrefab", ExtremityLinePrefab("FinishLine"));
        // The modifier table pairs a modifier type with its prefab; BoostPad is the only entry.
        Inspector.Set(track, "m_modifierPrefabs", new[]
        {
            new TrackModifier.TrackModifierEntry { m_type = TrackModifier.EModifierType.BoostPad, m_prefab = boostPad },
        });
        return track;
    }

    private static TrackSection SectionPrefab(TrackModifierBoostPad boostPad)
    {
        TrackSection section = EngineHost.CreatePrefab("TrackSection").AddComponent<TrackSection>();

        TrackSectionMesh mesh = EngineHost.CreatePrefab("TrackSectionMesh").AddComponent<TrackSectionMesh>();
        // Two levels of detail: LOD0 uses simplification 1 and LOD1 uses 2, the same ratio on both
        // axes.
        Inspector.Set(mesh, "m_geomPrefabLOD", new[] { GeometryPrefab("LOD0", 1), GeometryPrefab("LOD1", 2) });
        Inspector.Set(mesh, "m_numTransversalSubdivisions", 4);
        // A straight curve from (0,0) to (1,1), so each input maps to itself: 0.5 gives 0.5.
        Inspector.Set(mesh, "m_curvatureSmoothCurve", AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f));

        // The trigger gets its MeshCollider and the track layer first; the TrackSectionTrigger
        // component is added to this same object when the field is set below.
        GameObject trigger = EngineHost.CreatePrefab("TrackSectionTrigger");
        trigger.AddComponent<MeshCollider>();
        trigger.layer = TrackLayer;

        Inspector.Set(section, "m_meshPrefab", mesh);
        Inspector.Set(section, "m_triggerPrefab", trigger.AddComponent<TrackSectionTrigger>());
        Inspector.Set(section, "m_borderPrefab", Renderable("TrackSectionBorder", "Border").AddComponent<TrackSectionBorder>());
        Inspector.Set(section, "m_boostPadPrefab", boostPad);
        return section;
    }

    private static TrackSectionGeometry GeometryPrefab(string name, int simplification)
    {
        // Renderable is called without a parent, so each LOD is its own prefab root, using the
        // "Track" material.
        TrackSectionGeometry geometry = Renderable(name, "Track").AddComponent<TrackSectionGeometry>();
        geometry.gameObject.layer = TrackLayer;
        Inspector.Set(geometry, "m_longitudinalSimplificationRatio", simplification);
        Inspector.Set(geometry, "m_transversalSimplificationRatio", simplification);
        return geometry;
    }

    private static TrackModifierBoostPad BoostPadPrefab()
    {
        TrackModifierBoostPad boostPad = Renderable("BoostPad", "BoostPad").AddComponent<TrackModifierBoostPad>();
        // OnEnter is the scope the boost pad's modifier gets here.
        Inspector.Set(boostPad, "m_scope", TrackModifier.EScope.OnEnter);
        return boostPad;
    }

    // A line across the track: its two anchors and the span between them.
    private static TrackOrnament_ExtremityLine ExtremityLinePrefab(string name)
    {
        GameObject prefab = EngineHost.CreatePrefab(name);
        TrackOrnament_ExtremityLine line = prefab.AddComponent<TrackOrnament_ExtremityLine>();
        // A 16-unit span, the same width the gantry ornament uses.
        OverpassParts(line, 16.0f);
        return line;
    }

    private static void OverpassParts(TrackOrnament_Overpass overpass, float span)
    {
        // With a span of 16 the anchors sit at x = -8 and x = +8, and the span group sits 6 units
        // above the centre.
        GameObject left = Renderable("LeftAnchor", "Anchor", overpass.transform);
        left.transform.localPosition = new Vector3(-span * 0.5f, 0.0f, 0.0f);
        GameObject right = Renderable("RightAnchor", "Anchor", overpass.transform);
        right.transform.localPosition = new Vector3(span * 0.5f, 0.0f, 0.0f);
        GameObject middle = Renderable("Span", "Span", overpass.transform);
        middle.transform.localPosition = new Vector3(0.0f, 6.0f, 0.0f);
        Inspector.Set(overpass, "m_leftAnchor", left);
        Inspector.Set(overpass, "m_rightAnchor", right);
        Inspector.Set(overpass, "m_middleGroup", middle);
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Decoration

    // Light ornaments along the whole track; heavy ones on straight lines, turns and zig-zags. Both rule
    // sets run in every pass: each pass keeps the ornaments of its weight.
    private static TrackDecorator DecoratorPrefab()
    {
        TrackDecorator decorator = EngineHost.CreatePrefab("TrackDecorator").AddComponent<TrackDecorator>();
        Inspector.Set(decorator, "m_ornamentsResourcesPath", OrnamentsPath);

        // The pylon is light, with no collider; the billboard and the tower are heavy; the gantry
        // is built with overpass parts instead.
        ITrackOrnament pylon = SimpleOrnament("Pylon", false);
        ITrackOrnament billboard = SimpleOrnament("Billboard", true);
        ITrackOrnament tower = SimpleOrnament("Tower", true);
        ITrackOrnament gantry = GantryOrnament("Gantry");

        // The first Child call with a "Rules/" path makes the shared Rules node; this rule spawns
        // on both sides, every 40 units.
        TrackOrnamentSpawningRule_RepeatOver everyFewMetres = Child<TrackOrnamentSpawningRule_RepeatOver>(decorator, "Rules/RepeatOver");
        Inspector.Set(everyFewMetres, "m_trackSide", TrackOrnamentSpawningRule_RepeatOver.ETrackSide.Both);
        Inspector.Set(everyFewMetres, "m_repeatDistance", 40.0f);
        // The same WithinSection rule object is used by both the Turns group and the StraightLines
        // group below.
        TrackOrnamentSpawningRule_OneTime middleOfRun = Child<TrackOrnamentSpawningRule_OneTime>(decorator, "Rules/OneTimeWithin");
        Inspector.Set(middleOfRun, "m_posType", TrackOrnamentSpawningRule_OneTime.EPositionType.WithinSection);
        TrackOrnamentSpawningRule_OneTime beforeRun = Child<TrackOrnamentSpawningRule_OneTime>(decorator, "Rules/OneTimeBefore");
        Inspector.Set(beforeRun, "m_posType", TrackOrnamentSpawningRule_OneTime.EPositionType.BeforeSection);

        TrackDecorationCondition_IsTurn leftTurn = Turn(decorator, "Conditions/LeftTurn", "Left");
        TrackDecorationCondition_IsTurn rightTurn = Turn(decorator, "Conditions/RightTurn", "Right");
        TrackDecorationCondition_IsZigZag zigZag = Child<TrackDecorationCondition_IsZigZag>(decorator, "Conditions/ZigZag");
        // Each object array gives field names, each followed by its value; here the zig-zag
        // condition is given the left and right turn conditions made just above.
        Inspector.SetList(zigZag, "m_turnConditions", new object[] { "m_leftTurnCondition", leftTurn, "m_rightTurnCondition", rightTurn });

        // Two rule sets, both with pass All: the first holds only the whole-track pylon group, the
        // second the three groups keyed on track shape.
        Inspector.SetList(decorator, "m_ruleSet",
            new object[] { "m_decorationPass", TrackDecorator.EDecorationPass.All, "m_ruleGroups", new List<TrackDecorationRuleGroup>
            {
                RuleGroup(decorator, "WholeTrack", everyFewMetres, Child<TrackDecorationCondition_AllTrack>(decorator, "Conditions/AllTrack"), pylon),
            } },
            new object[] { "m_decorationPass", TrackDecorator.EDecorationPass.All, "m_ruleGroups", new List<TrackDecorationRuleGroup>
            {
                RuleGroup(decorator, "ZigZags", beforeRun, zigZag, tower),
                RuleGroup(decorator, "Turns", middleOfRun, Turn(decorator, "Conditions/Turn", "Both"), billboard),
                RuleGroup(decorator, "StraightLines", middleOfRun, Child<TrackDecorationCondition_IsStraightLine>(decorator, "Conditions/StraightLine"), gantry),
            } });
        return decorator;
    }

    private static TrackDecorationRuleGroup RuleGroup(TrackDecorator decorator, string name, ITrackOrnamentSpawningRule rule, ITrackDecorationCondition condition, ITrackOrnament ornament)
    {
        // Each group sits on its own child under RuleGroups. Since Child always adds a new
        // component, reusing a name would put two groups on one object.
        TrackDecorationRuleGroup group = Child<TrackDecorationRuleGroup>(decorator, "RuleGroups/" + name);
        Inspector.Set(group, "m_spawningRule", rule);
        // A single condition entry whose ornament list holds the one ornament; the left-side and
        // right-side lists are left empty.
        Inspector.SetList(group, "m_conditions", new object[]
        {
            "m_condition", condition,
            "m_ornaments", new List<ITrackOrnament> { ornament },
            "m_leftSideOrnaments", new List<ITrackOrnament>(),
            "m_rightSideOrnaments", new List<ITrackOrnament>(),
        });
        return group;
    }

    private static TrackDecorationCondition_IsTurn Turn(TrackDecorator decorator, string path, string direction)
    {
        // The direction is set from its enum name ("Left", "Right" or "Both"), so the "Both" turn
        // used by the Turns group is a third condition object, apart from the two given to the
        // zig-zag.
        TrackDecorationCondition_IsTurn turn = Child<TrackDecorationCondition_IsTurn>(decorator, path);
        Inspector.SetEnum(turn, "m_direction", direction);
        return turn;
    }

    // An ornament beside the track; a heavy one is placed with its box collider, away from the track.
    private static ITrackOrnament SimpleOrnament(string name, bool heavy)
    {
        GameObject prefab = EngineHost.CreatePrefab(name);
        Renderable("Model", name, prefab.transform);
        TrackOrnament_Simple ornament = prefab.AddComponent<TrackOrnament_Simple>();
        if (heavy)
        {
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            // A 6 by 8 by 2 box centred at (-6, 4, 0) spans x from -9 to -3 and y from 0 to 8: it
            // rests on the ornament's local floor, off to its left.
            box.size = new Vector3(6.0f, 8.0f, 2.0f);
            box.center = new Vector3(-6.0f, 4.0f, 0.0f);
            Inspector.Set(ornament, "m_placeWithColliders", true);
            Inspector.Set(ornament, "m_adjustIfMisplaced", true);
        }
        // Registered under the prefix the decorator is given, e.g. "Ornaments/Tower", after its
        // components are in place.
        Resources.Register(OrnamentsPath + name, prefab);
        return ornament;
    }

    private static ITrackOrnament GantryOrnament(string name)
    {
        GameObject prefab = EngineHost.CreatePrefab(name);
        TrackOrnament_Overpass gantry = prefab.AddComponent<TrackOrnament_Overpass>();
        // The gantry uses the same parts and 16-unit span as the start and finish lines.
        OverpassParts(gantry, 16.0f);
        Resources.Register(OrnamentsPath + name, prefab);
        return gantry;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Environment

    private static EnvironmentManager EnvironmentPrefab()
    {
        EnvironmentManager environment = EngineHost.CreatePrefab("EnvironmentManager").AddComponent<EnvironmentManager>();
        // The sky and the terrain generator are bare prefabs that hold only their one component.
        Inspector.Set(environment, "m_uSkyProPrefab", EngineHost.CreatePrefab("uSkyPro").AddComponent<uSkyPro>());
        Inspector.Set(environment, "m_terrainGeneratorPrefab", EngineHost.CreatePrefab("TerrainGenerator").AddComponent<TerrainGenerator>());
        Inspector.Set(environment, "m_terrainObjectsResourcesPath", TerrainObjectsPath);
        TerrainDecorator decorator = EngineHost.CreatePrefab("TerrainDecorator").AddComponent<TerrainDecorator>();
        // Rock is built with size 4 and Tree with size 2.
        Inspector.Set(decorator, "m_terrainObjectPrefabs", new List<TerrainObject> { TerrainObjectPrefab("Rock", 4.0f), TerrainObjectPrefab("Tree", 2.0f) });
        Inspector.Set(environment, "m_terrainDecoratorPrefab", decorator);
        return environment;
    }

    // Scenery the terrain decorator scatters off the track, with the box it takes up.
    private static TerrainObject TerrainObjectPrefab(string name, float size)
    {
        GameObject prefab = Renderable(name, name);
        // The box is twice as tall as it is wide: Rock gives 4 by 8 by 4, Tree 2 by 4 by 2,
        // centred on the object's origin.
        prefab.AddComponent<BoxCollider>().size = new Vector3(size, size * 2.0f, size);
        Resources.Register(TerrainObjectsPath + name, prefab);
        return prefab.AddComponent<TerrainObject>();
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Preview

    // The tube a track's metadata is shown with, seen by its own orthographic camera.
    public static TrackPreview PreviewPrefab()
    {
        GameObject prefab = EngineHost.CreatePrefab("TrackPreview");
        // m_loop is set to true on the preview's spline.
        Inspector.Set(prefab.AddComponent<QuadraticBezier>(), "m_loop", true);
        prefab.AddComponent<MeshFilter>();
        prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material("TrackPreview");
        TrackPreview preview = prefab.AddComponent<TrackPreview>();

        // The camera is a child of the preview, so it is part of the same prefab tree.
        Camera camera = new GameObject("PreviewCamera").AddComponent<Camera>();
        camera.transform.SetParent(prefab.transform, false);
        camera.orthographic = true;
        // A 256 by 256 texture with a 16-bit depth buffer; the preview is given this same texture
        // in m_targetTexture below.
        camera.targetTexture = new RenderTexture(256, 256, 16);
        Inspector.Set(preview, "m_trackingCamera", camera);
        Inspector.Set(preview, "m_targetTexture", camera.targetTexture);
        // Follow is off, and the offset puts the camera 5 units above.
        Inspector.Set(preview, "m_trackingCameraFollow", false);
        Inspector.Set(preview, "m_trackingCameraOffset", new Vector3(0.0f, 5.0f, 0.0f));
        Inspector.Set(preview, "m_finishLinePrefab", Renderable("FinishLineMarker", "Marker"));
        Inspector.Set(preview, "m_playerOwnerPrefab", Renderable("PlayerMarker", "Marker"));
        Inspector.Set(preview, "m_otherPlayerPrefab", Renderable("OtherPlayerMarker", "Marker"));
        Inspector.Set(preview, "m_aiPrefab", Renderable("AIMarker", "Marker"));
        return preview;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Helpers

    // An object with a mesh filter and a renderer with its placeholder material: a prefab without a parent.
    private static GameObject Renderable(string name, string material, Transform parent = null)
    {
        // A part under a parent is a plain object inside that prefab; only a root is made with
        // CreatePrefab. Each call makes a new material, named by the string passed in.
        GameObject go = parent == null ? EngineHost.CreatePrefab(name) : new GameObject(name);
        if (parent != null)
            go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(material);
        return go;
    }

    // A component on a child object of a prefab, found by a path of names that is made as needed.
    private static T Child<T>(Component prefab, string path) where T : Component
    {
        Transform current = prefab.transform;
        // Each name in the path is looked up among the current object's children and made if
        // missing, so "Rules/RepeatOver" and then "Rules/OneTimeWithin" share the one Rules node
        // made by the first call.
        foreach (string name in path.Split('/'))
        {
            Transform next = current.Find(name);
            if (next == null)
            {
                next = new GameObject(name).transform;
                next.SetParent(current, false);
            }
            current = next;
        }
        // A new component is added on each call, even when the path already existed.
        return current.gameObject.AddComponent<T>();
    }

    #endregion
}
