// Stand-in for UnityEngine.CanvasRenderer (the engine can't be had here): nothing is drawn; it keeps
// the alpha a Graphic fades (Graphic.CrossFadeAlpha). Like the engine's, it isn't serialized: a new one
// starts opaque.
namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        private float m_Alpha = 1.0f;

        public void SetAlpha(float alpha)
        {
            m_Alpha = alpha;
        }

        public float GetAlpha()
        {
            return m_Alpha;
        }
    }
}
