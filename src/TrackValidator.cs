using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Checks the editor's track before it is played: a section is invalid where one of its border points
/// finds its closest spot on the spline elsewhere than beside its own middle, which is what a turn
/// too sharp for the track's width or a section running into another gives. Each invalid section is
/// marked on the canvas by an icon at its first invalid border point.
/// </summary>
public class TrackValidator : MonoBehaviour
{
    [SerializeField] private Image m_invalidIconPrefab = null;

    private List<Vector3> m_invalidPositions = new List<Vector3>();
    private List<Image> m_icons = new List<Image>();

    public Track Track { private get; set; }

    public Canvas Canvas { private get; set; }

    private void LateUpdate()
    {
        // The icons are screen-space and follow the camera.
        for (int i = 0; i < m_icons.Count; ++i)
        {
            Vector3 screenPos = Canvas.worldCamera.WorldToScreenPoint(m_invalidPositions[i]);
            m_icons[i].transform.position = new Vector3(screenPos.x, screenPos.y, 0f);
            m_icons[i].gameObject.SetActive(screenPos.z > 0f);
        }
    }

    private void OnDisable()
    {
        ShowIcons(false);
    }

    /// <summary>
    /// Validates every section as the spline stands now: pending previews are built first, so the
    /// borders checked are the current ones.
    /// </summary>
    public bool IsTrackValid()
    {
        m_invalidPositions.Clear();
        if (Track != null && Track.Sections != null)
        {
            Track.ForceEditorPreviews_Sync();
            List<Vector3> invalidVertices = new List<Vector3>();
            for (int i = 0; i < Track.Sections.Count; ++i)
            {
                TrackSection section = Track.Sections[i];
                if (section == null || section.SectionMesh == null)
                {
                    continue;
                }
                section.TerminateBorderValidation();
                invalidVertices.Clear();
                // The check runs on a worker thread; its coroutine is driven here until it is done.
                IEnumerator validation = section.SectionMesh.ValidateBorderVertices(invalidVertices);
                while (validation.MoveNext())
                {
                }
                if (!section.SectionMesh.LastValidationResult && invalidVertices.Count > 0)
                {
                    m_invalidPositions.Add(section.SectionMesh.transform.TransformPoint(invalidVertices[0]));
                }
            }
        }
        ShowIcons(gameObject.activeInHierarchy);
        return m_invalidPositions.Count == 0;
    }

    /// <summary>
    /// From the last validation.
    /// </summary>
    public bool GetFirstInvalidSectionPos(out Vector3 pos)
    {
        pos = m_invalidPositions.Count > 0 ? m_invalidPositions[0] : Vector3.zero;
        return m_invalidPositions.Count > 0;
    }

    private void ShowIcons(bool show)
    {
        for (int i = 0; i < m_icons.Count; ++i)
        {
            Destroy(m_icons[i].gameObject);
        }
        m_icons.Clear();

        if (show && m_invalidIconPrefab != null && Canvas != null)
        {
            for (int i = 0; i < m_invalidPositions.Count; ++i)
            {
                Image icon = Instantiate(m_invalidIconPrefab);
                icon.rectTransform.SetParent(Canvas.transform, false);
                m_icons.Add(icon);
            }
            LateUpdate();
        }
    }
}
