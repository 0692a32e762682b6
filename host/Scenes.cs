using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The scenes' content, built in code: the plainest set of objects and serialized values that lets
/// the game's code run. The engine loads a scene by name through the builder registered here.
/// </summary>
public static class Scenes
{
    public const string Splash = "Splash";
    public const string Main = "Main";
    public const string DefaultTracksBundleName = "tracks";

    // The main scene's settings, set from the host's command line.
    public static bool EnableMarketingMode;
    public static bool EnableEditor = true;

    public static void RegisterAll()
    {
        EngineHost.RegisterScene(Splash, BuildSplash);
        EngineHost.RegisterScene(Main, BuildMain);
    }

    private static void BuildSplash()
    {
        Canvas canvas = Ui.Canvas("Canvas");
        Image image = Ui.Image("SplashImage", canvas.transform);

        SplashScreen splash = new GameObject("SplashScreen").AddComponent<SplashScreen>();
        Inspector.Set(splash, "m_splashImage", image);
        Inspector.Set(splash, "m_loadLevel", Main);
    }

    // The front end, the editor and the race, joined by the scene director. The profile manager
    // comes first, so that its Start makes the profile the director's Start loads.
    private static void BuildMain()
    {
        Ui.EventSystem();
        Transform canvas = Ui.Canvas("Canvas").transform;
        Dialogs.Build(canvas);
        Dialogs.BuildLoadingScreen(canvas);

        PlayerProfileManager profiles = new GameObject("PlayerProfileManager").AddComponent<PlayerProfileManager>();
        Inspector.Set(profiles, "m_playerProfileName", "Player");

        ShipDefinitionList ships = Menus.Ships();
        GameObject directorObject = new GameObject("SceneDirector");
        directorObject.SetActive(false);
        SceneDirector director = directorObject.AddComponent<SceneDirector>();
        Inspector.Set(director, "m_trackManager", Tracks.TrackManager());
        Inspector.Set(director, "m_trackEditorPrefab", Editor.Prefab());
        Inspector.Set(director, "m_raceManagerPrefab", Race.RaceManagerPrefab(ships));
        Inspector.Set(director, "m_playerProfileManager", profiles);
        Inspector.Set(director, "m_mainMenuManager", MainMenu.Build(canvas, ships));
        Inspector.Set(director, "m_defaultTracksBundleName", DefaultTracksBundleName);
        Inspector.Set(director, "m_enableMarketingMode", EnableMarketingMode);
        Inspector.Set(director, "m_enableEditor", EnableEditor);
        directorObject.SetActive(true);
    }
}
