// Stand-in for UnityEngine.UI.Text (the engine can't be had here): a Graphic that shows a string, kept
// as data.
namespace UnityEngine.UI
{
    public class Text : Graphic
    {
        [SerializeField] private string m_Text = string.Empty;

        public string text
        {
            get { return m_Text; }
            set { m_Text = value ?? string.Empty; }
        }
    }
}
