// Stand-in for UnityEngine.UI.Image (the engine can't be had here): a Graphic that shows a sprite,
// kept as data.
namespace UnityEngine.UI
{
    public class Image : Graphic
    {
        [SerializeField] private Sprite m_Sprite;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }
    }
}
