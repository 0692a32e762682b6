/*
 * Drives a racing HUD by pushing gameplay values into Unity UI texts, panels and an energy gauge,
 * and owns a minimap instance built from a prefab. Init is meant to run first: it resets the
 * counters and lap lines and, when track metadata is given, instantiates and parents the minimap
 * and shows its render texture. Outside code then calls the Update and Display methods per event,
 * while the minimap methods forward to the instance Init created. Short messages hide themselves
 * after set durations, through Invoke for the boost notice and a coroutine for relative time.
 * Every time string goes through FormatTime, so the unit labels come from m_textUnits.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
 
/// <summary>
/// RequireComponent keeps a GameObjectOverlayManager on this object, which the accessor fetches
/// with GetComponent on every use.
/// </summary>
[RequireComponent(typeof(GameObjectOverlayManager))]
public class ShipHUD : MonoBehaviour 
{
    [Header("Gameplay")]
    [SerializeField] GameObject m_gameplayPanel;
    [SerializeField] Text       m_countdownText;
    [SerializeField] GameObject m_rankingPanel;
    [SerializeField] Text       m_rankingNumberText;
    [SerializeField] Text       m_rankingTotalText;
    [SerializeField] Text       m_speedText;
    [SerializeField] Text       m_speedUnitText;
    [SerializeField] Text       m_lapNumberText;
    [SerializeField] Text       m_raceTimeText;
    [SerializeField] Text       m_lapTimeText;
    [SerializeField] Text       m_bestLapTimeTitleText;
    [SerializeField] Text       m_bestLapTimeText;
    [SerializeField] Text       m_prevTimeText1;
    [SerializeField] Text       m_prevTimeText2;
    [SerializeField] Text       m_prevTimeText3;
    [SerializeField] Text       m_wrongWayText;
    [SerializeField] Text       m_boostUnlockedText;
    [SerializeField] Text       m_relativeTimeText;
    [SerializeField] EnergyGauge m_energyGauge;

    [Header("Finished")]
    [SerializeField] GameObject m_finishedPanel;
    [SerializeField] Text       m_finishedRankingText;

    [Header("Ship Crashed")]
    [SerializeField] GameObject m_crashedPanel;

    [Header("Minimap")]
    [SerializeField] RawImage m_minimapImage;

    [Header("Display Options")]
    [SerializeField] TextUnits m_textUnits;

    /// <summary>
    /// When false, UpdateLaps blanks all three previous-lap lines whatever the lap count.
    /// </summary>
    [SerializeField] bool m_displayPreviousLaps;

    // Minimap instance
    TrackPreview    m_minimapObject;

    [SerializeField, Range(0.0f, 10.0f)] 
    float           m_relativeTimeDisplayDuration = 1.0f;
    [SerializeField] 
    Color           m_relativeTimePositiveColor = Color.green;
    [SerializeField]
    Color           m_relativeTimeNegativeColor = Color.red;

    [SerializeField, Range(0.0f, 10.0f)]
    float           m_boostUnlockedDisplayDuration = 1.0f;

    /// <summary>
    /// Subtracted from both grid cell dimensions and used, truncated to int, as padding on every
    /// side whenever race info is shown.
    /// </summary>
    [SerializeField, Range(0f, 128f)]
    float           m_borderMargin = 30f;

    // Accessors
    public GameObjectOverlayManager GameObjectOverlayManager { get { return GetComponent<GameObjectOverlayManager>(); } }

    public bool Show            { set { this.gameObject.SetActive(value); } }
    public bool ShowFinished    { set { m_finishedPanel.SetActive(value); } }
    public bool ShowCountdown   { set { m_countdownText.gameObject.SetActive(value); } }
    public bool ShowCrashed     { set { m_crashedPanel.SetActive(value); } }
    public bool ShowRaceInfo    
    { 
        set 
        { 
            // The overlay manager and the gameplay panel are shown or hidden together.
            this.GameObjectOverlayManager.Show = value; 
            m_gameplayPanel.SetActive(value);

            if (value)
            {
                // Adapt border margin
                GridLayoutGroup gridLayout = m_gameplayPanel.GetComponent<GridLayoutGroup>();
                Vector2 cellSize = gridLayout.cellSize;
                // GridCellWidth and GridCellHeight must be set before this runs; with width 400
                // and margin 30 the cell width becomes 370.
                cellSize.x = GridCellWidth - m_borderMargin;
                cellSize.y = GridCellHeight - m_borderMargin;
                gridLayout.cellSize = cellSize;

                // The RectOffset returned by padding is edited in place and never assigned back.
                RectOffset margins = gridLayout.padding;
                margins.top = margins.bottom = margins.left = margins.right = (int)m_borderMargin;
            }
        }
    }

    public float GridCellWidth { set; get; }
    public float GridCellHeight { set; get; }

    public void Init(int lapNumber, TrackMetadata metadata, TrackPreview minimapPrefab, GameObject parent)
    {
        m_speedUnitText.text = m_textUnits.Speed;
        UpdateCountdown(string.Empty);
        UpdateSpeed(0);
        UpdateRaceTime(0.0f);
        UpdateLapTime(0.0f);
        UpdateRaceTime(0.0f);
        // An empty lap list shows lap 1, hides the best-lap fields and blanks the previous-lap
        // lines.
        UpdateLaps(new List<float>(), lapNumber);
        // A total of 0 hides the ranking panel until a real ranking arrives.
        UpdateRanking(0, 0);
        m_relativeTimeText.gameObject.SetActive(false);
        m_boostUnlockedText.gameObject.SetActive(false);
        m_wrongWayText.gameObject.SetActive(false);

        // Without metadata no minimap is built and its image is hidden, so the minimap methods
        // below have no instance to act on.
        if (metadata != null)
        {
            // Instantiate and create preview minimap
            m_minimapObject = Instantiate(minimapPrefab);
            m_minimapObject.BuildPreview(metadata);
            m_minimapObject.transform.parent = parent.transform;
            m_minimapImage.texture = m_minimapObject.TargetTexture;
            m_minimapImage.rectTransform.localScale = Vector3.one * m_minimapObject.HUDScale;
        }
        else
        {
            m_minimapImage.gameObject.SetActive(false);
        }
    }
    public void UpdateEnergy(float percentage)
    {
        // The gauge is only updated while it is active in the hierarchy.
        if (m_energyGauge.gameObject.activeInHierarchy)
            m_energyGauge.UpdateEnergy(percentage);
    }
    public void UnlockBoost(bool unlock = true)
    {
        m_energyGauge.IsBoostUnlocked = unlock;

        if (unlock)
        {
            m_boostUnlockedText.gameObject.SetActive(true);
            // Invoke finds the method by its string name, so renaming HideBoostUnlockedText stops
            // the notice from hiding; each unlock schedules its own hide.
            Invoke("HideBoostUnlockedText", m_boostUnlockedDisplayDuration);
        }
    }
    public void HideBoostUnlockedText()
    {
        m_boostUnlockedText.gameObject.SetActive(false);
    }
    public void UpdateRanking(int ranking, int total)
    {
        // Ranking is only shown with at least two racers; UpdateRanking(2, 5) shows "2" and "/5".
        if (total > 1)
        {
            m_rankingPanel.SetActive(true);
            m_rankingNumberText.text = ranking.ToString();
            m_rankingTotalText.text = "/" + total.ToString();
        }
        else
        {
            m_rankingPanel.SetActive(false);
        }
    }
    public void UpdateSpeed(int speed)
    {
        m_speedText.text = speed.ToString();
    }
    public void UpdateRaceTime(float seconds)
    {
        m_raceTimeText.text = FormatTime(seconds);
    }
    public void UpdateLapTime(float seconds)
    {
        m_lapTimeText.text = FormatTime(seconds);
    }
    public void UpdateBestLapTime(float seconds)
    {
        m_bestLapTimeText.text = FormatTime(seconds);
    }
    public void UpdateLaps(List<float> laps, int totalLapNumber)
    {
        // laps holds completed lap times, so the current lap is one more; two completed laps with
        // a total of 3 gives "3/3", and a total of 0 or less gives just "3".
        int lapNumber = laps.Count + 1;

        if (totalLapNumber > 0)
        {
            m_lapNumberText.text = lapNumber.ToString() + "/" + totalLapNumber.ToString();
        }
        else
        {
            m_lapNumberText.text = lapNumber.ToString();
        }

        bool displayBestLap = lapNumber > 1;
        m_bestLapTimeTitleText.enabled = displayBestLap;
        m_bestLapTimeText.enabled = displayBestLap;

        // Up to the three most recent laps are listed oldest first, each labelled with its
        // one-based lap number.
        if (!m_displayPreviousLaps || lapNumber==1)
        {
            m_prevTimeText1.text = 
            m_prevTimeText2.text = 
            m_prevTimeText3.text = string.Empty;
        }
        else if (lapNumber == 2)
        {
            m_prevTimeText1.text = laps.Count + "  " + FormatTime(laps[laps.Count - 1]);
        }
        else if (lapNumber == 3)
        {
            m_prevTimeText1.text = (laps.Count-1) + "  " + FormatTime(laps[laps.Count - 2]);
            m_prevTimeText2.text = (laps.Count) + "  " + FormatTime(laps[laps.Count - 1]);
        }
        else
        {
            // With five completed laps the lines read laps 3, 4 and 5 from laps[2], laps[3] and
            // laps[4].
            m_prevTimeText1.text = (laps.Count-2) + "  " + FormatTime(laps[laps.Count - 3]);
            m_prevTimeText2.text = (laps.Count-1) + "  " + FormatTime(laps[laps.Count - 2]);
            m_prevTimeText3.text = (laps.Count) + "  " + FormatTime(laps[laps.Count - 1]);
        }    
    }
    public void UpdateCountdown(string text)
    {
        m_countdownText.text = text;
    }
    public void UpdateFinished(int ranking)
    {
        if (ranking > 0)
        {
            string position;
            // Values ending in 11 to 13 mod 100 fall through to "TH": 112 gives "112TH", 21 gives
            // "21ST" and 23 gives "23RD".
            int lastDigit = (ranking % 100 >= 11 && ranking % 100 <= 13) ? 0 : ranking % 10;
            switch (lastDigit)
            {
                case 1: position = "ST"; break;
                case 2: position = "ND"; break;
                case 3: position = "RD"; break;
                default: position = "TH"; break;
            }

            m_finishedRankingText.text = ranking.ToString() + position + " POSITION";
        }
        else
        {
            // A ranking of zero or below shows a plain finish message without a position.
            m_finishedRankingText.text = "FINISHED";
        }
    }
    public void UpdateEnergyAlarm(float ratio)
    {
        m_energyGauge.AlarmRatio = ratio;
    }
    public void DisplayWrongWay(bool display)
    {
        // Work is done only when the wrong-way state changes, and any change, on or off, also
        // hides the relative-time and boost texts.
        if (m_wrongWayText.IsActive() != display)
        {
            m_wrongWayText.gameObject.SetActive(display);

            if (m_relativeTimeText.IsActive())
            {
                m_relativeTimeText.gameObject.SetActive(false);
            }

            if (m_boostUnlockedText.IsActive())
            {
                m_boostUnlockedText.gameObject.SetActive(false);
            }
        }

        // The crashed panel wins: wrong-way stays hidden while it is active, so a later true call
        // counts as a change again.
        if (display && m_crashedPanel.gameObject.activeInHierarchy)
        {
            m_wrongWayText.gameObject.SetActive(false);
        }
    }
    public void DisplayRelativeTimeText(float seconds)
    {
        // Each call runs its own coroutine with its own hide timer.
        StartCoroutine(DoDisplayRelativeTimeText(seconds));
    }

    IEnumerator DoDisplayRelativeTimeText(float seconds)
    {
        m_relativeTimeText.gameObject.SetActive(true);
        // Zero counts as not positive, so 0 gets the "-" sign and the negative colour; -1.5 shows
        // "-" with FormatTime(1.5).
        m_relativeTimeText.color = (seconds>0.0f) ? m_relativeTimePositiveColor : m_relativeTimeNegativeColor;
        m_relativeTimeText.text = ((seconds>0.0f) ? "+" : "-") + FormatTime(Mathf.Abs(seconds));
        yield return new WaitForSeconds(m_relativeTimeDisplayDuration);
        m_relativeTimeText.gameObject.SetActive(false);
    }

    string FormatTime(float seconds)
    {
        // The hour, minute and second labels passed here come from m_textUnits.
        return Utils.TextHelper.FormatTime(seconds, m_textUnits.Hours, m_textUnits.Minutes, m_textUnits.Seconds, "---");
    }
    public void RegisterObjectInMinimap(GameObject trackingObject, TrackPreview.ETrackingObjectType type)
    {
        // Forwards to the minimap instance Init created.
        m_minimapObject.RegisterTrackingObject(trackingObject, type);
    }
    public void UnregisterObjectFromMinimap(GameObject trackingObject)
    {
        m_minimapObject.UnregisterTrackingObject(trackingObject);
    }
    public void UpdateMinimap(GameObject trackingObject, float t, float trackDistance, int rank)
    {
        // t, trackDistance and rank are passed through unchanged to the preview's tracking update.
        m_minimapObject.UpdateTrackingObject(trackingObject, t, trackDistance, rank);
    }
    public void DestroyMinimap()
    {
        // Destroys the preview's GameObject, but m_minimapObject still holds the destroyed
        // reference afterwards.
        Destroy(m_minimapObject.gameObject);
    }
}
