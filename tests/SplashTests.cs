/*
 * Drives the splash scene with a simulated joystick: the splash image stays opaque until the Start
 * action arrives on the system player, then fades over about thirty steps, and the main scene's
 * SceneDirector appears one step after the fade ends.
 */
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class SplashTests : EngineTest
{
    [Fact]
    public void StartOnAPadFadesOutThenLoadsTheMainScene()
    {
        Scenes.RegisterAll();
        Joystick pad = InputHost.PlugJoystick();
        SceneManager.LoadScene(Scenes.Splash);
        // Forty steps let the splash settle fully visible before any input.
        EngineHost.Step(40);
        Image image = Object.FindObjectsOfType<Image>().Single();
        Assert.Equal(1.0f, image.canvasRenderer.GetAlpha());

        // Another action does nothing.
        int system = ReInput.players.GetSystemPlayer().id;
        // Submit on the same pad is expected to leave the splash untouched.
        InputHost.SetButton(system, RewiredActions.Submit, true, pad);
        EngineHost.Step(40);
        Assert.Equal(1.0f, image.canvasRenderer.GetAlpha());
        InputHost.SetButton(system, RewiredActions.Default_Start, true, pad);
        EngineHost.Step(15);
        // About halfway through the fade, the alpha sits near 0.5.
        Assert.InRange(image.canvasRenderer.GetAlpha(), 0.4f, 0.6f);
        EngineHost.Step(16);
        Assert.Equal(0.0f, image.canvasRenderer.GetAlpha());
        Assert.Empty(Object.FindObjectsOfType<SceneDirector>());
        // The scene change comes one step after the alpha reaches zero.
        EngineHost.Step(1);
        Assert.Single(Object.FindObjectsOfType<SceneDirector>());
    }
}
