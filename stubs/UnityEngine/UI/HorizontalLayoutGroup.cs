// Stand-in for UnityEngine.UI.HorizontalLayoutGroup (the engine can't be had here): children in a row,
// not laid out here; see HorizontalOrVerticalLayoutGroup.
namespace UnityEngine.UI
{
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }
}
