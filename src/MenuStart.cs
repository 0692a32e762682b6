/*
 * Drives the start menu: it shows the create and feedback buttons as configured, loops the
 * background movie while the menu is enabled, and opens the configured web pages on request.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuStart : MonoBehaviour
{
    [SerializeField]
    private Button m_createButton;
    [SerializeField]
    private Button m_feedbackButton;
    [SerializeField]
    private bool m_enableFeedback;
    [SerializeField]
    private RawImage m_backgroundMovie;
    [SerializeField]
    private string m_feedbackFormUrl = string.Empty;
    [SerializeField]
    private string m_companyUrl = string.Empty;

    /// <summary>
    /// Write-only; it toggles the create button's object.
    /// </summary>
    public bool EnableEditor
    {
        set { this.m_createButton.gameObject.SetActive(value); }
    }

    private void Awake()
    {
        // The feedback button is optional; when present, its visibility follows m_enableFeedback
        // once, at Awake.
        if (this.m_feedbackButton != null)
        {
            this.m_feedbackButton.gameObject.SetActive(this.m_enableFeedback);
        }
    }

    private void OnEnable()
    {
        if (this.m_backgroundMovie != null)
        {
            this.m_backgroundMovie.gameObject.SetActive(true);
            // The movie plays only when the image's texture is a MovieTexture; any other texture
            // is simply shown.
            MovieTexture movieTexture = this.m_backgroundMovie.mainTexture as MovieTexture;
            if (movieTexture != null)
            {
                movieTexture.loop = true;
                movieTexture.Play();
            }
        }
    }

    private void OnDisable()
    {
        if (this.m_backgroundMovie != null)
        {
            MovieTexture movieTexture = this.m_backgroundMovie.mainTexture as MovieTexture;
            if (movieTexture != null)
            {
                // Stop rewinds the movie, so each enable plays it from the beginning.
                movieTexture.Stop();
            }
            this.m_backgroundMovie.gameObject.SetActive(false);
        }
    }

    public void DisplayFeedbackForm()
    {
        Application.OpenURL(this.m_feedbackFormUrl);
    }

    public void DisplayCompanyPage()
    {
        Application.OpenURL(this.m_companyUrl);
    }
}
