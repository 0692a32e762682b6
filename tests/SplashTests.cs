using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class SplashTests : EngineTest
{
    private const string MainNotLoaded = "Error: Scene 'Main' couldn't be loaded";

    [Fact]
    public void StartOnAPadFadesOutThenLoadsTheMainScene()
    {
        Scenes.RegisterAll();
        Joystick pad = InputHost.PlugJoystick();
        SceneManager.LoadScene(Scenes.Splash);
        EngineHost.Step(40);
        Image image = Object.FindObjectsOfType<Image>().Single();
        Assert.Equal(1.0f, image.canvasRenderer.GetAlpha());

        // Another action does nothing.
        int system = ReInput.players.GetSystemPlayer().id;
        InputHost.SetButton(system, RewiredActions.Submit, true, pad);
        EngineHost.Step(40);
        Assert.Equal(1.0f, image.canvasRenderer.GetAlpha());
        Assert.DoesNotContain(Log, line => line.StartsWith(MainNotLoaded));

        InputHost.SetButton(system, RewiredActions.Default_Start, true, pad);
        EngineHost.Step(15);
        Assert.InRange(image.canvasRenderer.GetAlpha(), 0.4f, 0.6f);
        EngineHost.Step(16);
        Assert.Equal(0.0f, image.canvasRenderer.GetAlpha());
        Assert.DoesNotContain(Log, line => line.StartsWith(MainNotLoaded));
        EngineHost.Step(1);
        Assert.Contains(Log, line => line.StartsWith(MainNotLoaded));
    }
}
