using System;
using System.Collections.Generic;
using Rewired;
using UnityEngine;

/// <summary>
/// A block of legend rows, each an input icon for the mouse and one for the gamepad (with optional
/// alternates) and what the input does; the rows follow the player's active controller.
/// </summary>
public class TrackEditorLegendBlock : MonoBehaviour
{
    [Serializable]
    public struct SLegendItemData
    {
        public Sprite m_mouseIcon;
        public Sprite m_gamepadIcon;
        public string m_separator;
        public Sprite m_altMouseIcon;
        public Sprite m_altGamepadIcon;
        public string m_text;
    }

    [SerializeField] private TrackEditorLegendItem m_itemPrefab = null;

    private Player m_player;
    private List<TrackEditorLegendItem> m_items = new List<TrackEditorLegendItem>();

    public Player Player
    {
        set
        {
            m_player = value;
            for (int i = 0; i < m_items.Count; ++i)
            {
                m_items[i].Player = m_player;
            }
        }
    }

    /// <summary>
    /// Replaces the rows with one per entry, in order.
    /// </summary>
    public void RefreshItems(List<SLegendItemData> items)
    {
        for (int i = 0; i < m_items.Count; ++i)
        {
            Destroy(m_items[i].gameObject);
        }
        m_items.Clear();

        for (int i = 0; i < items.Count; ++i)
        {
            TrackEditorLegendItem item = Instantiate(m_itemPrefab);
            item.GetComponent<RectTransform>().SetParent(transform, false);
            item.Player = m_player;
            item.Setup(items[i].m_mouseIcon, items[i].m_gamepadIcon, items[i].m_separator, items[i].m_altMouseIcon, items[i].m_altGamepadIcon, items[i].m_text);
            m_items.Add(item);
        }
    }
}
