using UnityEngine;

/// <summary>
/// A boost pad as the editor shows it: a box on the modifiers layer placed on a section at
/// Coordinates (x along the section, y across it, both ratios). Baking writes it into the section's
/// modifier data, which is what a race and a save read; unbaking takes it out while it moves. When
/// the spline changes under it, it is detached with its distance along the track and reattached to
/// the section found at that distance. A pad that overlaps another is invalid.
/// </summary>
public class TrackEditorTrackModifier : MonoBehaviour
{
    [SerializeField] private Color m_color = Color.white;
    [SerializeField] private Color m_highlightColor = Color.yellow;
    [SerializeField] private Color m_selectColor = Color.green;
    [SerializeField] private Color m_invalidColor = Color.red;

    private TrackModifier.EModifierType m_type = TrackModifier.EModifierType.BoostPad;
    private bool m_isBaked;
    private bool m_invalid;
    private bool m_highlighted;
    private bool m_selected;
    private float m_trackDistance;

    public TrackEditorSpline TrackSpline { private get; set; }

    public TrackEditorSplineSection Section { get; set; }

    public Vector2 Coordinates { get; set; }

    public bool Invalid
    {
        get { return m_invalid; }
    }

    public bool Highlighted
    {
        set { m_highlighted = value; RefreshVisual(); }
    }

    public bool Selected
    {
        set { m_selected = value; RefreshVisual(); }
    }

    private void Start()
    {
        RefreshVisual();
    }

    public void SetValidity(bool valid)
    {
        m_invalid = !valid;
        RefreshVisual();
    }

    public void BakeToTrack(TrackEditorSplineSection section, TrackModifier.EModifierType type, Vector2 coordinates)
    {
        UnbakeFromTrack();
        Section = section;
        Coordinates = coordinates;
        m_type = type;
        Section.BakeModifier(this, m_type, Coordinates);
        m_isBaked = true;
    }

    /// <summary>
    /// Bakes the pad again where it stands now.
    /// </summary>
    public void BakeToTrack()
    {
        if (Section != null)
        {
            BakeToTrack(Section, m_type, Coordinates);
        }
    }

    public void UnbakeFromTrack()
    {
        if (m_isBaked && Section != null)
        {
            Section.UnbakeModifier(this);
        }
        m_isBaked = false;
    }

    /// <summary>
    /// The section's own lists are cleared by the section. The pad keeps its distance along the track
    /// for ReattachToTrack; one whose section goes away is hidden until then, one whose section is
    /// only split stays where it is.
    /// </summary>
    public void DetachFromTrack(bool keepVisible)
    {
        if (Section != null)
        {
            m_trackDistance = Section.ComputeStartDistance() + Coordinates.x * Section.Length;
        }
        m_isBaked = false;
        Section = null;
        gameObject.SetActive(keepVisible);
    }

    /// <summary>
    /// False when the track no longer reaches the pad's distance.
    /// </summary>
    public bool ReattachToTrack()
    {
        TrackEditorSplineSection section = TrackSpline.FindSectionAtDistance(m_trackDistance);
        if (section == null || section.Length <= 0.0f)
        {
            return false;
        }

        float lengthRatio = Mathf.Clamp01((m_trackDistance - section.ComputeStartDistance()) / section.Length);
        section.RefreshModifierPosition(this, lengthRatio, Coordinates.y);
        BakeToTrack(section, m_type, Coordinates);
        gameObject.SetActive(true);
        return true;
    }

    private void RefreshVisual()
    {
        Renderer padRenderer = GetComponent<Renderer>();
        if (padRenderer != null)
        {
            padRenderer.material.color = m_invalid ? m_invalidColor : (m_selected ? m_selectColor : (m_highlighted ? m_highlightColor : m_color));
        }
    }
}
