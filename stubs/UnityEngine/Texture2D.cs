// Stand-in for UnityEngine.Texture2D (the engine can't be had here): a blank placeholder; pixels are
// not kept and the PNG it encodes is empty.
namespace UnityEngine
{
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public byte[] EncodeToPNG()
        {
            return new byte[0];
        }
    }
}
