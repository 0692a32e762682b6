/*
 * Holds references to a navigation bar's submit and cancel buttons, their labels and a title
 * label, exposed read-only so MenuNavigation can fill them in after instantiating the prefab.
 */
using UnityEngine;
using UnityEngine.UI;

public class MenuNavigationPanel : MonoBehaviour
{
	[SerializeField]
	private Button m_submitButton;

	[SerializeField]
	private Text m_submitText;

	[SerializeField]
	private Button m_cancelButton;

	[SerializeField]
	private Text m_cancelText;

	[SerializeField]
	private Text m_titleText;

	public Button SubmitButton { get { return m_submitButton; } }
	public Text SubmitText { get { return m_submitText; } }
	public Button CancelButton { get { return m_cancelButton; } }
	public Text CancelText { get { return m_cancelText; } }
	public Text TitleText { get { return m_titleText; } }
}
