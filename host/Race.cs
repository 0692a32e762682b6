/*
 * Builds the race's prefabs in code and fills each component's serialized private fields by name
 * through Inspector.Set, so the strings must match the field names of the receiving component.
 * RaceManagerPrefab gathers the camera manager, HUD, minimap and ghost prefabs under one
 * RaceManager. AddShipPrefabs is called once for each ShipDefinition that Menus.Ship creates, and
 * writes the new prefabs back into that definition. The same ShipDefinitionList goes to both the
 * RaceManager and the ghost's player. Units and Particles build a new object on every call, so no
 * two prefabs share a TextUnits or a particle prefab.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The race's objects, built in code: the RaceManager prefab with the camera manager and its cameras,
/// the HUD with its minimap, and the ghost; and per ship definition the ship and its model. The
/// plainest content that lets the race run, with only the serialized values the code reads.
/// </summary>
public static class Race
{
    //------------------------------------------------------------------------------------------------------------------
    #region Race manager

    // The prefab the scene director instantiates for each race; the ships come from the definitions.
    public static RaceManager RaceManagerPrefab(ShipDefinitionList ships)
    {
        // The prefab object comes from the host with the RaceManager as its only added component;
        // every reference below points to a separate prefab built for this race manager.
        RaceManager race = EngineHost.CreatePrefab("RaceManager").AddComponent<RaceManager>();
        Inspector.Set(race, "m_shipDefinitionList", ships);
        Inspector.Set(race, "m_cameraManagerPrefab", CameraManagerPrefab());
        Inspector.Set(race, "m_shipHUDPrefab", HUDPrefab());
        // The minimap is the preview prefab that Tracks builds.
        Inspector.Set(race, "m_minimapPrefab", Tracks.PreviewPrefab());
        // GhostPrefab returns the recorder, so this field holds the GhostRecorder; the GhostPlayer
        // sits on the same object.
        Inspector.Set(race, "m_ghostPrefab", GhostPrefab(ships));
        return race;
    }

    // The ghost: its recorder and player share one GhostData; the model goes under the pivot.
    private static GhostRecorder GhostPrefab(ShipDefinitionList ships)
    {
        GameObject prefab = EngineHost.CreatePrefab("Ghost");
        GhostRecorder recorder = prefab.AddComponent<GhostRecorder>();
        GhostPlayer player = prefab.AddComponent<GhostPlayer>();
        // SetParent with worldPositionStays false keeps the pivot at the prefab's origin with no
        // rotation, which is where the ghost's model is placed.
        GameObject pivot = new GameObject("Pivot");
        pivot.transform.SetParent(prefab.transform, false);
        Inspector.Set(player, "m_pivot", pivot.transform);
        Inspector.Set(player, "m_material", new Material("Ghost"));
        Inspector.Set(player, "m_shipDefinitionList", ships);
        return recorder;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Ships

    // The ship a definition spawns, tuned from its ratings, and the model its ghost shows.
    public static void AddShipPrefabs(ShipDefinition definition)
    {
        // The animator is built first because ShipPrefab stores it in m_animatorPrefab; the
        // definition then holds both the animator and the ship.
        ShipAnimator animator = AnimatorPrefab(definition.name);
        definition.shipAnimatorPrefab = animator;
        definition.shipPrefab = ShipPrefab(definition, animator);
    }

    private static ShipBehavior ShipPrefab(ShipDefinition definition, ShipAnimator animator)
    {
        // Named after the definition, e.g. "Arrow", so each ship has its own prefab object.
        GameObject prefab = EngineHost.CreatePrefab(definition.name);
        GameObject pivot = new GameObject("Pivot");
        pivot.transform.SetParent(prefab.transform, false);
        ShipBehavior ship = prefab.AddComponent<ShipBehavior>();
        Inspector.Set(ship, "m_pivot", pivot.transform);
        Inspector.Set(ship, "m_animatorPrefab", animator);
        // Each ship gets its own ShipAudio prefab.
        Inspector.Set(ship, "m_audioPrefab", EngineHost.CreatePrefab("ShipAudio").AddComponent<ShipAudio>());
        // A fresh TextUnits for this ship, separate from the HUD's.
        Inspector.Set(ship, "m_textUnitsAsset", Units());

        // Top speed from the speed rating, push from the acceleration, grip from the grip, and what
        // a hit costs from the body.
        Inspector.Set(ship, "m_thrustCurve", AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f));
        // Each speed point adds 4: Arrow (4) gets 46, Bulwark (2) 38 and Comet (5) 50.
        Inspector.Set(ship, "m_speedMax", 30.0f + 4.0f * definition.speed);
        // Each acceleration point adds 0.25: Bulwark (2) gets 1.0, Arrow (3) 1.25 and Comet (4)
        // 1.5.
        Inspector.Set(ship, "m_thrust", 0.5f + 0.25f * definition.accel);
        Inspector.Set(ship, "m_mass", 10.0f);
        Inspector.Set(ship, "m_drag", 1.0f);
        Inspector.Set(ship, "m_brake", 4.0f);
        Inspector.Set(ship, "m_slide", 2.0f);
        Inspector.Set(ship, "m_boost", 2.0f);
        // Grip 3 gives 4 and grip 2 gives 3.
        Inspector.Set(ship, "m_grip", 1.0f + definition.grip);
        Inspector.Set(ship, "m_turnRateMax", 120.0f);
        // Each body point takes 0.04 off: Bulwark (5) pays 0.1 per hit, Arrow (2) 0.22 and Comet
        // (1) 0.26. The cost stays above zero only for a body of 7 or less.
        Inspector.Set(ship, "m_energyHitCost", 0.3f - 0.04f * definition.body);
        Inspector.Set(ship, "m_energyBoostCost", 0.3f);
        Inspector.Set(ship, "m_energyBoostDuration", 1.5f);
        return ship;
    }

    // The model with its colour, the sparks, the smoke, the wobble of a hit, the shadow and the seat
    // of the on-board camera.
    private static ShipAnimator AnimatorPrefab(string name)
    {
        // Named after the ship with "Animator" added, e.g. "ArrowAnimator".
        GameObject prefab = EngineHost.CreatePrefab(name + "Animator");
        ShipAnimator animator = prefab.AddComponent<ShipAnimator>();

        // The wobbler, mesh and renderer go on the Model child. The shadow, camera seat and smoke
        // origin are its siblings under the animator's root.
        GameObject model = new GameObject("Model");
        model.transform.SetParent(prefab.transform, false);
        model.AddComponent<MeshFilter>();
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        // Each ship gets its own material named after it.
        renderer.sharedMaterial = new Material(name);
        ShipWobbler wobbler = model.AddComponent<ShipWobbler>();
        Inspector.Set(wobbler, "m_pushAngleMax", 10.0f);
        Inspector.Set(wobbler, "m_angularDamping", 0.2f);
        Inspector.Set(wobbler, "m_angularSpringConstant", 0.02f);

        GameObject shadow = new GameObject("Shadow");
        shadow.transform.SetParent(prefab.transform, false);
        shadow.AddComponent<Projector>();
        GameObject seat = new GameObject("OnBoardCamera");
        seat.transform.SetParent(prefab.transform, false);
        // The seat sits 0.5 above and 0.5 in front of the animator's origin, in its local space.
        seat.transform.localPosition = new Vector3(0.0f, 0.5f, 0.5f);
        GameObject smokeOrigin = new GameObject("SmokeOrigin");
        smokeOrigin.transform.SetParent(prefab.transform, false);

        // m_model receives the MeshRenderer, not the Model object.
        Inspector.Set(animator, "m_model", renderer);
        Inspector.Set(animator, "m_wobbler", wobbler);
        Inspector.Set(animator, "m_shadowProjector", shadow.GetComponent<Projector>());
        // An array with one seat.
        Inspector.Set(animator, "m_onBoardCameraTransform", new[] { seat.transform });
        // Each call builds a new particle prefab, so every ship animator has its own sparks and
        // smoke prefabs.
        Inspector.Set(animator, "m_sparksParticleSystemPrefab", Particles("Sparks"));
        Inspector.Set(animator, "m_smokeParticleSystemPrefab", Particles("Smoke"));
        Inspector.Set(animator, "m_smokeOriginTransform", smokeOrigin.transform);
        Inspector.Set(animator, "m_yawRotationSmoothing", 10.0f);
        Inspector.Set(animator, "m_pitchRotationSmoothing", 10.0f);
        Inspector.Set(animator, "m_rollRotationSmoothing", 10.0f);
        Inspector.Set(animator, "m_yawMax", 10.0f);
        Inspector.Set(animator, "m_pitchMax", 5.0f);
        Inspector.Set(animator, "m_rollMax", 20.0f);
        Inspector.Set(animator, "m_collisionBlinkRate", 10);
        Inspector.Set(animator, "m_collisionBlinkDuration", 0.5f);
        return animator;
    }

    private static TextUnits Units()
    {
        TextUnits units = ScriptableObject.CreateInstance<TextUnits>();
        units.name = "TextUnits";
        Inspector.Set(units, "m_worldScaleFactor", 3.6f);
        return units;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Cameras

    // One prefab per view; the cinematic views follow each other after the finish.
    private static CameraManager CameraManagerPrefab()
    {
        // The manager holds one prefab for each camera type. All of them except the fixed camera
        // come from View, with a Camera on the root.
        CameraManager manager = EngineHost.CreatePrefab("CameraManager").AddComponent<CameraManager>();
        Inspector.Set(manager, "m_cameraGameplayPrefab", GameplayCameraPrefab());
        // The follow, on-board, close and helicopter views each last between 3 and 5.
        Inspector.Set(manager, "m_cameraFollowPrefab", View<CameraFollow>("CameraFollow", 3.0f, 5.0f));
        Inspector.Set(manager, "m_cameraFixePrefab", FixedCameraPrefab());
        Inspector.Set(manager, "m_cameraOnBoardPrefab", View<CameraOnBoard>("CameraOnBoard", 3.0f, 5.0f));
        Inspector.Set(manager, "m_cameraClosePrefab", View<CameraClose>("CameraClose", 3.0f, 5.0f));
        Inspector.Set(manager, "m_cameraHelicopterPrefab", View<CameraHelicopter>("CameraHelicopter", 3.0f, 5.0f));
        // Equal bounds make the intro's length fixed at 2. Its two waypoints are given in local
        // coordinates.
        CameraIntro intro = View<CameraIntro>("CameraIntro", 2.0f, 2.0f);
        Inspector.Set(intro, "m_localWaypoints", new List<Vector3> { new Vector3(0.0f, 8.0f, 25.0f), new Vector3(12.0f, 4.0f, 5.0f) });
        Inspector.Set(manager, "m_cameraIntroPrefab", intro);
        // Zero durations, its own canvas prefab and an offset behind and above. The update type is
        // set from the enum value's name.
        CameraMarketing marketing = View<CameraMarketing>("CameraMarketing", 0.0f, 0.0f);
        Inspector.Set(marketing, "m_hudCanvasPrefab", Ui.Prefab("MarketingCanvas").AddComponent<Canvas>());
        Inspector.Set(marketing, "m_defaultOffset", new Vector3(0.0f, 3.0f, -8.0f));
        Inspector.SetEnum(marketing, "m_updateType", "FixedUpdate");
        Inspector.Set(manager, "m_cameraMarketingPrefab", marketing);
        // Five of the types are in the pool. Gameplay, intro and marketing are never drawn from
        // it.
        Inspector.Set(manager, "m_cinematicCameraRandomPool", new[]
        {
            CameraManager.ECameraType.Follow, CameraManager.ECameraType.Fixe, CameraManager.ECameraType.Close,
            CameraManager.ECameraType.OnBoard, CameraManager.ECameraType.Helicopter,
        });
        return manager;
    }

    // Behind the ship, with three views to cycle through and eased into, a field of view that widens
    // with speed, the boost streaks and the radial blur.
    private static CameraGameplay GameplayCameraPrefab()
    {
        // Zero durations, as with the marketing view.
        CameraGameplay gameplay = View<CameraGameplay>("CameraGameplay", 0.0f, 0.0f);
        Inspector.Set(gameplay, "m_cameraSwitchSmoothing", 5.0f);
        Inspector.Set(gameplay, "m_fovMax", 80.0f);
        // The first two views sit behind and above at 7 and then 11 back. The third sits half a
        // unit ahead and is the only one whose last flag is set.
        Inspector.Set(gameplay, "m_cameras", new List<CameraGameplay.SCameraDefinition>
        {
            new CameraGameplay.SCameraDefinition(5.0f, 20.0f, new Vector3(0.0f, 2.5f, -7.0f), false),
            new CameraGameplay.SCameraDefinition(5.0f, 25.0f, new Vector3(0.0f, 4.0f, -11.0f), false),
            new CameraGameplay.SCameraDefinition(10.0f, 10.0f, new Vector3(0.0f, 1.0f, 0.5f), true),
        });
        // The blur goes on the camera's own object.
        gameplay.gameObject.AddComponent<RadialBlur>();
        GameObject streaks = new GameObject("BoostStreaks");
        streaks.transform.SetParent(gameplay.transform, false);
        CameraBoostStreaks boostStreaks = streaks.AddComponent<CameraBoostStreaks>();
        // The particle system sits on the same child as the component that drives it.
        Inspector.Set(boostStreaks, "m_streaks", streaks.AddComponent<ParticleSystem>());
        Inspector.Set(gameplay, "m_cameraBoostStreaks", boostStreaks);
        return gameplay;
    }

    // Beside the track; its camera, on a child, shakes as the ships go by close to it.
    private static CameraFixe FixedCameraPrefab()
    {
        // Unlike View, this puts the Camera and its shaker on a child and leaves the root with
        // only CameraFixe. That is why this view has its own builder.
        GameObject prefab = EngineHost.CreatePrefab("CameraFixe");
        GameObject lens = new GameObject("Camera");
        lens.transform.SetParent(prefab.transform, false);
        lens.AddComponent<Camera>();
        lens.AddComponent<EZCameraShake.CameraShaker>();
        CameraFixe fixe = prefab.AddComponent<CameraFixe>();
        Inspector.Set(fixe, "m_durationMin", 3.0f);
        Inspector.Set(fixe, "m_durationMax", 5.0f);
        return fixe;
    }

    // A camera and its view, lasting between the two durations.
    private static T View<T>(string name, float durationMin, float durationMax) where T : ICameraCustom
    {
        // The Camera and the view share one object, which is what the view's durations are set on.
        GameObject prefab = EngineHost.CreatePrefab(name);
        prefab.AddComponent<Camera>();
        T view = prefab.AddComponent<T>();
        Inspector.Set(view, "m_durationMin", durationMin);
        Inspector.Set(view, "m_durationMax", durationMax);
        return view;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region HUD

    // The gameplay panel with its texts and energy gauge, the finished and crashed panels, and the
    // minimap's image.
    private static ShipHUD HUDPrefab()
    {
        GameObject prefab = Ui.Prefab("ShipHUD");
        // The HUD prefab is its own canvas.
        prefab.AddComponent<Canvas>();
        ShipHUD hud = prefab.AddComponent<ShipHUD>();

        GameObject gameplay = Ui.Object("Gameplay", prefab.transform);
        // A grid lays out the children of the gameplay panel.
        gameplay.AddComponent<GridLayoutGroup>();
        Inspector.Set(hud, "m_gameplayPanel", gameplay);
        Inspector.Set(hud, "m_countdownText", Ui.Text("Countdown", prefab.transform));
        GameObject ranking = Ui.Object("Ranking", gameplay.transform);
        Inspector.Set(hud, "m_rankingPanel", ranking);
        Inspector.Set(hud, "m_rankingNumberText", Ui.Text("Number", ranking.transform));
        Inspector.Set(hud, "m_rankingTotalText", Ui.Text("Total", ranking.transform));
        foreach (string field in new[] { "m_speedText", "m_speedUnitText", "m_lapNumberText", "m_raceTimeText", "m_lapTimeText",
            "m_bestLapTimeText", "m_prevTimeText1", "m_prevTimeText2", "m_prevTimeText3", "m_relativeTimeText" })
        {
            // Each object is named after its field without the "m_" prefix, e.g. "m_speedText"
            // becomes "speedText".
            Inspector.Set(hud, field, Ui.Text(field.Substring(2), gameplay.transform));
        }
        // These three texts are fixed captions, unlike the fields above, which are left empty.
        Inspector.Set(hud, "m_bestLapTimeTitleText", Ui.Text("bestLapTimeTitleText", gameplay.transform, "BEST LAP"));
        Inspector.Set(hud, "m_wrongWayText", Ui.Text("wrongWayText", gameplay.transform, "WRONG WAY"));
        Inspector.Set(hud, "m_boostUnlockedText", Ui.Text("boostUnlockedText", gameplay.transform, "BOOST UNLOCKED"));
        Inspector.Set(hud, "m_displayPreviousLaps", true);

        EnergyGauge gauge = Ui.Object("EnergyGauge", gameplay.transform).AddComponent<EnergyGauge>();
        Inspector.Set(gauge, "m_gaugeImage", Ui.Image("Gauge", gauge.transform));
        Inspector.Set(gauge, "m_gaugeFeedbackImage", Ui.Image("Feedback", gauge.transform));
        Inspector.Set(hud, "m_energyGauge", gauge);

        // The finished and crashed panels and the countdown hang from the root, outside the
        // gameplay panel.
        GameObject finished = Ui.Object("Finished", prefab.transform);
        Inspector.Set(hud, "m_finishedPanel", finished);
        Inspector.Set(hud, "m_finishedRankingText", Ui.Text("FinishedRanking", finished.transform));
        Inspector.Set(hud, "m_crashedPanel", Ui.Object("Crashed", prefab.transform));
        // The minimap's RawImage sits inside the gameplay panel.
        Inspector.Set(hud, "m_minimapImage", Ui.Object("Minimap", gameplay.transform).AddComponent<RawImage>());
        // Another new TextUnits with the same factor as each ship's.
        Inspector.Set(hud, "m_textUnits", Units());
        return hud;
    }

    #endregion

    //------------------------------------------------------------------------------------------------------------------
    #region Helpers

    private static ParticleSystem Particles(string name)
    {
        // A new prefab on every call, holding only a ParticleSystem.
        return EngineHost.CreatePrefab(name).AddComponent<ParticleSystem>();
    }

    #endregion
}
