/*
 * Same stepping behavior as the ship list, but over inspector-defined value/label pairs, showing
 * the current label in one Text. Value returns the chosen pair's integer, not its index.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MenuOptionList_Text : MonoBehaviour
{
	[SerializeField]
	private List<Option> m_options;

	[SerializeField]
	private int m_defaultOptionIndex;

	[SerializeField]
	private bool m_loop;
	
	[SerializeField]
	private Text m_valueText;

	[SerializeField]
	private Selectable m_selectableItem;

	[SerializeField]
	private Selectable m_minusButton;

	[SerializeField]
	private Selectable m_plusButton;
	
	private int m_optionIndex;

	public int Value { get { return m_options[m_optionIndex].value; } }

	/// <summary>
	/// Runs in Awake, so Value is ready before other components' Start methods read it.
	/// </summary>
	private void Awake()
	{
		m_optionIndex = m_defaultOptionIndex;
		RefreshContent();
	}

	/// <summary>
	/// Only the minus and plus buttons change. Next and Previous still step when called directly.
	/// </summary>
	public void SetInteractable(bool interactable)
	{
		m_minusButton.interactable = interactable;
		m_plusButton.interactable = interactable;
	}

	public void Next()
	{
		if (m_selectableItem != null)
		{
			m_selectableItem.Select();
		}
		else
		{
			EventSystem.current.SetSelectedGameObject(null);
		}

		// Example with 4 options at index 3: Next stays at 3, unless looping, which moves it to 0.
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
			m_optionIndex = m_options.Count - 1;
			RefreshContent();
		}
	}

	private void RefreshContent()
	{
		if (m_valueText != null)
		{
			m_valueText.text = m_options[m_optionIndex].text;
		}
	}

	/// <summary>
	/// Pairs the integer reported through Value with the label shown for it.
	/// </summary>
	[System.Serializable]
	private struct Option
	{
		public int value;
		public string text;
	}
}
