/*
 * Lets the player step through a list of ship definitions, showing the current ship's name, icon
 * and preview on every bound widget, plus four stat gauges. Next and Previous first move UI
 * selection to a fixed item, or clear it. They then change the index, stopping at the ends or
 * wrapping when m_loop is set, and refresh the display. Value exposes the index, not the
 * definition.
 */
using Rewired;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuOptionList_ShipDefinition : MonoBehaviour
{
	[SerializeField]
	private ShipDefinitionList m_options;
	
	/// <summary>
	/// This is not range-checked. Start uses it directly as the first index.
	/// </summary>
	[SerializeField]
	private int m_defaultOptionIndex;
	
	[SerializeField]
	private bool m_loop;

	[SerializeField]
	private List<Text> m_shipNameText;

	[SerializeField]
	private List<Image> m_shipIcon;

	[SerializeField]
	private List<Image> m_shipPreview;

	[SerializeField]
	private MenuDotGauge m_shipSpeedGauge;

	[SerializeField]
	private MenuDotGauge m_shipAccelGauge;

	[SerializeField]
	private MenuDotGauge m_shipBodyGauge;

	[SerializeField]
	private MenuDotGauge m_shipGripGauge;

	[SerializeField]
	private Selectable m_selectableItem;

	private int m_optionIndex;
	
	public int Value { get { return m_optionIndex; } }

	private void Start()
	{
		m_optionIndex = m_defaultOptionIndex;
		RefreshContent();
	}

	public void Next()
	{
		// Focus goes to m_selectableItem before the index changes. Without that item, the
		// selection is cleared.
		if (m_selectableItem != null)
		{
			m_selectableItem.Select();
		}
		else
		{
			EventSystem.current.SetSelectedGameObject(null);
		}

		// Example with 3 options at index 2: Next stays at 2, unless looping, which moves it to 0.
		if (m_optionIndex + 1 < m_options.Count)
		{
			m_optionIndex++;
			RefreshContent();
		}
		else if (m_loop)
		{
			m_optionIndex = 0;
			RefreshContent();
		}
	}

	public void Previous()
	{
		if (m_selectableItem != null)
		{
			m_selectableItem.Select();
		}
		else
		{
			EventSystem.current.SetSelectedGameObject(null);
		}

		if (m_optionIndex > 0)
		{
			m_optionIndex--;
			RefreshContent();
		}
		else if (m_loop)
		{
			// Previous at index 0 with looping wraps to the last option.
			m_optionIndex = m_options.Count - 1;
			RefreshContent();
		}
	}

	/// <summary>
	/// Each widget list or gauge may be unset and is then skipped, but every entry inside a list is
	/// written to.
	/// </summary>
	private void RefreshContent()
	{
		if (m_shipNameText != null)
		{
			foreach (Text text in m_shipNameText)
				text.text = m_options[m_optionIndex].name;
		}
		if (m_shipIcon != null)
		{
			foreach(Image image in m_shipIcon)
				image.sprite = m_options[m_optionIndex].icon;
		}
		if (m_shipPreview != null)
		{
			foreach (Image image in m_shipPreview)
				image.sprite = m_options[m_optionIndex].preview;
		}

		if (m_shipSpeedGauge != null)
		{
			m_shipSpeedGauge.Value = m_options[m_optionIndex].speed;
		}
		if (m_shipAccelGauge != null)
		{
			m_shipAccelGauge.Value = m_options[m_optionIndex].accel;
		}
		if (m_shipBodyGauge != null)
		{
			m_shipBodyGauge.Value = m_options[m_optionIndex].body;
		}
		if (m_shipGripGauge != null)
		{
			m_shipGripGauge.Value = m_options[m_optionIndex].grip;
		}
	}
}
