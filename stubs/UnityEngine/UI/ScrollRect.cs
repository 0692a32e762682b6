// Stand-in for UnityEngine.UI.ScrollRect (the engine can't be had here): a scroll view, with no
// scrolling; it keeps the content it would scroll.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour
    {
        [SerializeField] private RectTransform m_Content;

        public RectTransform content
        {
            get { return m_Content; }
            set { m_Content = value; }
        }
    }
}
