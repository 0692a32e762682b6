// Stand-in for UnityEngine.RenderTexture (the engine can't be had here): a blank placeholder with its
// size.
namespace UnityEngine
{
    public class RenderTexture : Texture
    {
        [SerializeField] private int m_Width = 256;
        [SerializeField] private int m_Height = 256;

        public RenderTexture(int width, int height, int depth)
        {
            m_Width = width;
            m_Height = height;
        }

        public int width
        {
            get { return m_Width; }
        }

        public int height
        {
            get { return m_Height; }
        }
    }
}
