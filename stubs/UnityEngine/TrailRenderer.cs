// Stand-in for UnityEngine.TrailRenderer (the engine can't be had here): the trail's length as data;
// nothing is drawn.
namespace UnityEngine
{
    public class TrailRenderer : Renderer
    {
        [SerializeField] private float m_Time = 5.0f;

        public float time
        {
            get { return m_Time; }
            set { m_Time = value; }
        }
    }
}
