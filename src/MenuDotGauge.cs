using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of dots showing a ship's rating: the first Value dots are filled.
/// </summary>
public class MenuDotGauge : MonoBehaviour
{
    [SerializeField] private Image[] m_dots = null;
    [SerializeField] private Color m_filledColor = Color.white;
    [SerializeField] private Color m_emptyColor = new Color(1.0f, 1.0f, 1.0f, 0.25f);

    public int Value
    {
        set
        {
            for (int i = 0; i < m_dots.Length; ++i)
            {
                m_dots[i].color = i < value ? m_filledColor : m_emptyColor;
            }
        }
    }
}
