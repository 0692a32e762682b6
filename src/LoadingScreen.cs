/*
 * Show, Hide and UpdateProgress reach the screen through a static field that holds the most
 * recently awakened instance. While no instance is alive, each of them returns without doing
 * anything.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The loading screen the scene holds, shown and hidden from anywhere through the static calls.
/// </summary>
public class LoadingScreen : MonoBehaviour
{
    [SerializeField] private GameObject m_screen = null;
    [SerializeField] private Text m_text = null;
    [SerializeField] private Image m_progressBar = null;

    private static LoadingScreen s_instance;

    private void Awake()
    {
        s_instance = this;
        m_screen.SetActive(false);
    }

    private void OnDestroy()
    {
        // Only the instance held in the field clears it, so destroying an older copy leaves a
        // newer one reachable.
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public static void Show(string text, bool showProgress)
    {
        if (s_instance == null)
        {
            return;
        }
        s_instance.m_screen.SetActive(true);
        s_instance.m_text.text = text;
        s_instance.m_progressBar.gameObject.SetActive(showProgress);
        // Each time the screen is shown, the bar starts empty, whether it is visible or not.
        UpdateProgress(0.0f);
    }

    public static void Hide()
    {
        if (s_instance != null)
        {
            s_instance.m_screen.SetActive(false);
        }
    }

    public static void UpdateProgress(float progress)
    {
        if (s_instance != null)
        {
            s_instance.m_progressBar.fillAmount = Mathf.Clamp01(progress);
        }
    }
}
