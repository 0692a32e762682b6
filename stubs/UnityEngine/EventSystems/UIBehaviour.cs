// Stand-in for UnityEngine.EventSystems.UIBehaviour (the engine can't be had here): the base of the UI
// components, with the engine's overridable messages and IsActive.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        // Enabled on an object active in the running scene (a prefab the host keeps never is).
        public virtual bool IsActive()
        {
            return this != null && enabled && gameObject.IsLive;
        }
    }
}
