// Stand-in for UnityEngine.TextAsset (the engine can't be had here): a file's bytes in an asset bundle.
namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_bytes;

        internal TextAsset(byte[] bytes)
        {
            m_bytes = bytes;
        }

        public byte[] bytes
        {
            get { return m_bytes; }
        }
    }
}
