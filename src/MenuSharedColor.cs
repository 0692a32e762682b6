/*
 * Applies one color per group to a list of UI graphics, scaling each graphic's alpha by its own
 * opacity. This runs once at Start, both in play mode and in the editor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode] // to show same graphics in Editor as in build
public class MenuSharedColor : MonoBehaviour
{
    [System.Serializable]
    private struct GraphicOpacity
    {
        public Graphic graphic;
        [SerializeField, Range(0.0f, 1.0f)]
        public float opacity;
    }

    [System.Serializable]
    private struct GraphicsColor
    {
        public List<GraphicOpacity> graphics;
        public Color color;
    }

    [SerializeField]
    private List<GraphicsColor> m_graphics;

    private void Start()
    {
        foreach (GraphicsColor graphicsColor in m_graphics)
        {
            foreach (GraphicOpacity graphicOpacity in graphicsColor.graphics)
            {
                // For example, a color alpha of 0.8 with opacity 0.5 gives alpha 0.4; the RGB
                // values are copied unchanged.
                graphicOpacity.graphic.color = new Color(graphicsColor.color.r, graphicsColor.color.g, graphicsColor.color.b, graphicsColor.color.a * graphicOpacity.opacity);
            }
        }
    }

}
