// Stand-in for UnityEngine.CanvasGroup (the engine can't be had here): alpha, interactable and
// blocksRaycasts for the UI objects below it. Selectable.IsInteractable and the pointer (PointerHost)
// look up the groups above an object as the engine does, stopping at a group that ignores its parents.
using System;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1.0f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups = false;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = value; }
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public bool blocksRaycasts
        {
            get { return m_BlocksRaycasts; }
            set { m_BlocksRaycasts = value; }
        }

        public bool ignoreParentGroups
        {
            get { return m_IgnoreParentGroups; }
            set { m_IgnoreParentGroups = value; }
        }

        //--------------------------------------------------------------------------------------------------------------
        // True unless an enabled group on the object or above it (up to one that ignores its parents)
        // is not interactable.
        internal static bool AllowsInteraction(Transform transform)
        {
            return AllGroups(transform, group => group.interactable);
        }

        // True unless an enabled group on the object or above it (up to one that ignores its parents)
        // lets raycasts through.
        internal static bool RaycastReaches(Transform transform)
        {
            return AllGroups(transform, group => group.blocksRaycasts);
        }

        private static bool AllGroups(Transform transform, Predicate<CanvasGroup> allows)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled)
                        continue;
                    if (!allows(group))
                        return false;
                    stop |= group.ignoreParentGroups;
                }
                if (stop)
                    break;
            }
            return true;
        }
    }
}
