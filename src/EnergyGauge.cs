/*
 * Draws an energy bar by scaling the main image along x to a 0..1 fraction, with a second image
 * that briefly marks the amount just lost. UpdateEnergy sets the scale and colour, then starts
 * EnergyGaugeFeedback with the change. A loss grows the feedback image and holds it for the
 * display duration; a gain resets it at once. The fade-out coroutine then lowers its alpha to zero
 * and resets it. The main colour blends the locked or unlocked colour toward the alarm colour by
 * AlarmRatio.
 */
using UnityEngine;
using UnityEngine.UI;

public class EnergyGauge : MonoBehaviour
{
    [Header("References")]
    [SerializeField] Image m_gaugeImage;
    [SerializeField] Image m_gaugeFeedbackImage;
    /// <summary>
    /// Counts loss feedbacks still waiting out their display time. The fade starts only when the
    /// last one ends, so quick successive losses show as one growing mark.
    /// </summary>
    int m_lossesOnDisplay = 0;
    bool m_isBoostUnlocked = false;
    float m_alarmRatio = 0f;

    [Header("Parameters")]
    [SerializeField, Range(0f, 10f)] float m_gaugeFeedbackDisplayDuration = 1;
    [SerializeField, Range(0f, 10f)] float m_gaugeFeedbackFadeOutDuration = 0.2f;
    [SerializeField] Color m_gaugeLockedColor = Color.grey;
    [SerializeField] Color m_gaugeUnlockedColor = Color.green;
    [SerializeField] Color m_gaugeFeedbackColor = Color.yellow;
    [SerializeField] Color m_gaugeAlarmColor = Color.red;

    float m_percentage = 1.0f;
    public bool IsBoostUnlocked { set { m_isBoostUnlocked = value; UpdateMainGaugeColor(); } }
    public float AlarmRatio { get { return m_alarmRatio; } set { m_alarmRatio = value; UpdateMainGaugeColor(); } }

    void Awake()
    {
        m_lossesOnDisplay = 0;
        // Starting at 0 makes the first UpdateEnergy with any positive value count as a change.
        m_percentage = 0f;
    }

    public void UpdateEnergy(float percentage)
    {
        percentage = Mathf.Clamp01(percentage);
        if (m_percentage != percentage)
        {
            m_percentage = percentage;
            // Measured against the bar's previous scale, so going from 0.8 to 0.5 gives -0.3.
            var diff = m_percentage - m_gaugeImage.rectTransform.localScale.x;
            m_gaugeImage.rectTransform.localScale = new Vector3(m_percentage, 1, 1);
            UpdateMainGaugeColor();
            StartCoroutine(EnergyGaugeFeedback(diff));
        }
    }

    System.Collections.IEnumerator EnergyGaugeFeedback(float diff)
    {
        // A coroutine can be stopped by name only if it was started by name, which is why the fade
        // below is started with a string.
        StopCoroutine("EnergyGaugeFeedbackFadeOut");
        m_gaugeFeedbackImage.rectTransform.anchoredPosition = new Vector3(m_gaugeFeedbackImage.rectTransform.anchoredPosition.x, 0, 0);
        if (diff < 0)
        {
            m_gaugeFeedbackImage.color = m_gaugeFeedbackColor;
            // The x scale adds up the losses: from 0 after a reset, losses of 0.3 and then 0.1
            // give -0.3 and then -0.4.
            m_gaugeFeedbackImage.rectTransform.localScale = new Vector3(m_gaugeFeedbackImage.rectTransform.localScale.x + diff, 1, 1);
            ++m_lossesOnDisplay;
            yield return new WaitForSeconds(m_gaugeFeedbackDisplayDuration);
            --m_lossesOnDisplay;
        }
        else
        {
            ResetGaugeFeedbackSizeAndPosition();
        }

        // A gain starts the fade straight away. A loss starts it only once no other loss is still
        // on display.
        if (m_lossesOnDisplay == 0 || diff > 0) // Don't start with every new event
            StartCoroutine("EnergyGaugeFeedbackFadeOut");
    }

    System.Collections.IEnumerator EnergyGaugeFeedbackFadeOut()
    {
        float counter = 0;
        while (counter < m_gaugeFeedbackFadeOutDuration)
        {
            counter += Time.deltaTime;
            m_gaugeFeedbackImage.color = new Color(m_gaugeFeedbackImage.color.r, m_gaugeFeedbackImage.color.g, m_gaugeFeedbackImage.color.b, 1f - (counter / m_gaugeFeedbackFadeOutDuration));
            yield return null;
        }
        ResetGaugeFeedbackSizeAndPosition();
    }

    void ResetGaugeFeedbackSizeAndPosition()
    {
        var posX = m_gaugeImage.rectTransform.localPosition.x - (m_gaugeImage.rectTransform.localScale.x * m_gaugeImage.rectTransform.rect.width) /*local scale unit, absolute translation required*/;
        m_gaugeFeedbackImage.rectTransform.localPosition = new Vector3(posX, 0, 0);
        m_gaugeFeedbackImage.rectTransform.localScale = new Vector3(0, 1, 1);
    }

    void UpdateMainGaugeColor()
    {
        // AlarmRatio 0 gives the base colour, 1 gives the alarm colour, and 0.5 gives the halfway
        // mix.
        m_gaugeImage.color = Color.Lerp(m_isBoostUnlocked ? m_gaugeUnlockedColor : m_gaugeLockedColor, m_gaugeAlarmColor, AlarmRatio);
    }
}
