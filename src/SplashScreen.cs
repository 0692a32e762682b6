/*
 * Shows a splash image that fades in, waits for the Start action, and loads the configured scene
 * once the image has faded out. Start assigns every connected joystick to the Rewired system
 * player, so a press from any of them is heard. OnDestroy removes the input handler.
 */
using Rewired;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class SplashScreen : MonoBehaviour
{
    [SerializeField] private Image m_splashImage;
    [SerializeField] private string m_loadLevel = string.Empty;

    private void Start()
    {
        for (int i = 0; i < ReInput.controllers.Joysticks.Count; i++)
        {
            ReInput.players.GetSystemPlayer().controllers.AddController<Joystick>(ReInput.controllers.Joysticks[i].id, true);
        }

        ReInput.players.GetSystemPlayer().AddInputEventDelegate(OnStart, UpdateLoopType.Update, InputActionEventType.ButtonJustPressed, RewiredActions.Default_Start);
        // Starts fully transparent, so the 0.5 second cross-fade begins from invisible.
        m_splashImage.canvasRenderer.SetAlpha(0f);
        FadeIn();
    }

    private void OnDestroy()
    {
        ReInput.players.GetSystemPlayer().RemoveInputEventDelegate(OnStart);
    }

    private void FadeIn()
    {
        m_splashImage.CrossFadeAlpha(1f, 0.5f, false);
    }

    private void FadeOut()
    {
        m_splashImage.CrossFadeAlpha(0f, 0.5f, false);
    }

    private void OnStart(InputActionEventData inputData)
    {
        // One press starts the load; a second one during the fade is not heard.
        ReInput.players.GetSystemPlayer().RemoveInputEventDelegate(OnStart);
        StartCoroutine(StartLoad());
    }

    private IEnumerator StartLoad()
    {
        FadeOut();

        // Waits exactly as long as the fade-out lasts, so the scene loads once the image has
        // reached zero alpha.
        yield return new WaitForSeconds(0.5f);

        SceneManager.LoadScene(m_loadLevel);
    }
}
