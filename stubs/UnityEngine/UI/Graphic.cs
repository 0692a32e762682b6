// Stand-in for UnityEngine.UI.Graphic (the engine can't be had here): the base of the UI's visible
// elements, drawn by nobody. It keeps its color, and CrossFadeAlpha fades its CanvasRenderer's alpha
// over time as the engine's tween does, frame by frame in a coroutine.
using System.Collections;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        private const double TimeEpsilon = 1e-6;

        [SerializeField] private Color m_Color = Color.white;

        private Coroutine m_AlphaTween;

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                if (renderer == null)
                    renderer = gameObject.AddComponent<CanvasRenderer>();
                return renderer;
            }
        }

        // The texture drawn; none unless a subclass has one.
        public virtual Texture mainTexture
        {
            get { return null; }
        }

        //--------------------------------------------------------------------------------------------------------------
        // Fades the CanvasRenderer's alpha to the target over duration seconds of game time (of real time
        // with ignoreTimeScale), replacing a fade under way. With no duration, or on an object not active
        // in the running scene, the alpha is set at once.
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            CanvasRenderer renderer = canvasRenderer;
            if (m_AlphaTween != null)
            {
                StopCoroutine(m_AlphaTween);
                m_AlphaTween = null;
            }
            float from = renderer.GetAlpha();
            if (from == alpha)
                return;
            if (duration <= 0.0f || !gameObject.IsLive)
            {
                renderer.SetAlpha(alpha);
                return;
            }
            m_AlphaTween = StartCoroutine(AlphaTween(renderer, from, alpha, duration, ignoreTimeScale));
        }

        private IEnumerator AlphaTween(CanvasRenderer renderer, float from, float to, float duration, bool ignoreTimeScale)
        {
            double elapsed = 0.0;
            while (true)
            {
                yield return null;
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                if (elapsed + TimeEpsilon >= duration)
                    break;
                renderer.SetAlpha(Mathf.Lerp(from, to, (float)(elapsed / duration)));
            }
            renderer.SetAlpha(to);
            m_AlphaTween = null;
        }
    }
}
