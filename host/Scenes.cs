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

    public static void RegisterAll()
    {
        EngineHost.RegisterScene(Splash, BuildSplash);
    }

    private static void BuildSplash()
    {
        Canvas canvas = Ui.Canvas("Canvas");
        Image image = Ui.Image("SplashImage", canvas.transform);

        SplashScreen splash = new GameObject("SplashScreen").AddComponent<SplashScreen>();
        Inspector.Set(splash, "m_splashImage", image);
        Inspector.Set(splash, "m_loadLevel", Main);
    }
}
