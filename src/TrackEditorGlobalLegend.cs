using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The legend rows a selected element shows for one tool: enabling it pushes its rows on the editor
/// canvas' legend stack, disabling it pops them. A selectable holds one per tool index and enables
/// the current tool's while it is selected, so the component starts disabled.
/// </summary>
public class TrackEditorGlobalLegend : MonoBehaviour
{
    [SerializeField] private List<TrackEditorLegendBlock.SLegendItemData> m_items = new List<TrackEditorLegendBlock.SLegendItemData>();

    private TrackEditorMainCanvas m_canvas;

    private void OnEnable()
    {
        m_canvas = FindObjectOfType<TrackEditorMainCanvas>();
        if (m_canvas != null)
        {
            m_canvas.PushLegend(m_items);
        }
    }

    private void OnDisable()
    {
        if (m_canvas != null)
        {
            m_canvas.PopLegend();
            m_canvas = null;
        }
    }
}
