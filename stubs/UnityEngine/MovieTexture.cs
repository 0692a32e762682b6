// Stand-in for UnityEngine.MovieTexture (the engine can't be had here): a blank placeholder that only
// keeps whether it loops and plays.
namespace UnityEngine
{
    public sealed class MovieTexture : Texture
    {
        private bool m_Loop;
        private bool m_IsPlaying;

        public bool loop
        {
            get { return m_Loop; }
            set { m_Loop = value; }
        }

        public bool isPlaying
        {
            get { return m_IsPlaying; }
        }

        public void Play()
        {
            m_IsPlaying = true;
        }

        public void Stop()
        {
            m_IsPlaying = false;
        }
    }
}
