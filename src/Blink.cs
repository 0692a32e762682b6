/*
 * Makes every UI Graphic and BaseMeshEffect under this object blink by switching them on and off
 * in a coroutine, shown for one duration and hidden for another. Awake collects the components
 * once, so children added later are not affected. StartBlinking restarts the loop. The loop ending
 * on its own, StopBlinking and OnDisable all go through DoFinish, which raises OnFinished, can
 * leave the graphics shown, and clears IsBlinking.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class Blink : MonoBehaviour
{
    public Action OnFinished;

    [SerializeField] bool m_autoStart = false;
    [SerializeField, Range(0f, 10f)] float m_showDuration = 1F;
    [SerializeField, Range(0f, 10f)] float m_hideDuration = 1F;
    [SerializeField, Range(-1, 100)] int m_blinkNumber = -1;
    [SerializeField] bool m_visibleOnFinished = false;

    Graphic[] m_graphics;
    BaseMeshEffect[] m_effects;
    bool m_isBlinking = false;
    public bool IsBlinking { get { return m_isBlinking; } }

    void Awake()
    {
        m_graphics = GetComponentsInChildren<Graphic>();
        m_effects = GetComponentsInChildren<BaseMeshEffect>();
    }

    void OnEnable()
    {
        if (m_autoStart)
            StartBlinking();
    }

    void OnDisable()
    {
        StopBlinking();
    }

    System.Collections.IEnumerator DoBlink()
    {
        m_isBlinking = true;
        int blinks = 0;
        // The counter only moves when m_blinkNumber is positive. With -1 it never matches, so the
        // loop runs until stopped. With 0 it matches at once, and DoFinish runs with no cycle.
        // With 3 the loop ends after three show/hide cycles, with the graphics hidden.
        while (blinks != m_blinkNumber)
        {
            Show();
            yield return new WaitForSeconds(m_showDuration);
            Hide();
            yield return new WaitForSeconds(m_hideDuration);
            if (m_blinkNumber > 0)
                ++blinks;
        }

        DoFinish();
    }

    /// <summary>
    /// Also runs from StopBlinking and OnDisable, but only while a blink is running.
    /// </summary>
    void DoFinish()
    {
        if (OnFinished != null)
            OnFinished();

        if (m_visibleOnFinished)
            Show();

        m_isBlinking = false;
    }

    void Show()
    {
        foreach (Graphic graphic in m_graphics)
            graphic.enabled = true;

        foreach (BaseMeshEffect effect in m_effects)
            effect.enabled = true;
    }

    void Hide()
    {
        foreach (Graphic graphic in m_graphics)
            graphic.enabled = false;

        foreach (BaseMeshEffect effect in m_effects)
            effect.enabled = false;
    }

    public void StartBlinking()
    {
        // Stops any earlier loop so two loops never toggle the same graphics. The earlier loop's
        // DoFinish is not run here, so OnFinished is not raised for it.
        StopAllCoroutines();
        StartCoroutine(DoBlink());
    }

    public void StopBlinking()
    {
        // The m_isBlinking guard keeps OnFinished from being raised a second time when the loop
        // has already finished on its own.
        if (m_isBlinking)
            DoFinish();
        StopAllCoroutines();
    }
}
