// Stand-in for UnityEngine.LineRenderer (the engine can't be had here): the line's points and widths
// as data; nothing is drawn.
namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = new Vector3[2];
        [SerializeField] private float m_StartWidth = 1.0f;
        [SerializeField] private float m_EndWidth = 1.0f;

        public float startWidth
        {
            get { return m_StartWidth; }
        }

        public float endWidth
        {
            get { return m_EndWidth; }
        }

        public void SetWidth(float start, float end)
        {
            m_StartWidth = start;
            m_EndWidth = end;
        }

        public void SetPosition(int index, Vector3 position)
        {
            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return m_Positions[index];
        }
    }
}
