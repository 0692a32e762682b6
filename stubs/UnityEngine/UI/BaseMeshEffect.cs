// Stand-in for UnityEngine.UI.BaseMeshEffect (the engine can't be had here): the base of effects on a
// Graphic's mesh (shadow, outline), which nothing draws here; only its enabled state counts.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class BaseMeshEffect : UIBehaviour
    {
    }
}
