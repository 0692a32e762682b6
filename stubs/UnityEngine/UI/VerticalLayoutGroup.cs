// Stand-in for UnityEngine.UI.VerticalLayoutGroup (the engine can't be had here): children in a column,
// not laid out here; see HorizontalOrVerticalLayoutGroup.
namespace UnityEngine.UI
{
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
