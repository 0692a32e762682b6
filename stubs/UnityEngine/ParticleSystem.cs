// Stand-in for UnityEngine.ParticleSystem (the engine can't be had here): play state and start values
// as data; no particles are simulated, so none are ever alive.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        [SerializeField] private bool m_Loop = true;
        [SerializeField] private Color m_StartColor = Color.white;
        [SerializeField] private float m_StartLifetime = 5.0f;
        private bool m_playing;

        public bool isPlaying
        {
            get { return m_playing; }
        }

        public bool isStopped
        {
            get { return !m_playing; }
        }

        public int particleCount
        {
            get { return 0; }
        }

        public bool loop
        {
            get { return m_Loop; }
            set { m_Loop = value; }
        }

        public Color startColor
        {
            get { return m_StartColor; }
            set { m_StartColor = value; }
        }

        public float startLifetime
        {
            get { return m_StartLifetime; }
            set { m_StartLifetime = value; }
        }

        public void Play()
        {
            m_playing = true;
        }

        public void Stop()
        {
            m_playing = false;
        }
    }
}
