// Stand-in for the standard assets' DepthOfField image effect (the engine's image effects can't be had
// here): a placeholder that keeps its focus settings; nothing is drawn.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
    public class DepthOfField : MonoBehaviour
    {
        public Transform focalTransform;
        public float focalSize = 0.05f;
    }
}
