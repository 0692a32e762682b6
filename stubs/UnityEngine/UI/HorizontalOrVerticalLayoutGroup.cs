// Stand-in for UnityEngine.UI.HorizontalOrVerticalLayoutGroup (the engine can't be had here): a layout
// group in one line; it keeps the spacing between children.
namespace UnityEngine.UI
{
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] private float m_Spacing = 0.0f;

        public float spacing
        {
            get { return m_Spacing; }
            set { m_Spacing = value; }
        }
    }
}
