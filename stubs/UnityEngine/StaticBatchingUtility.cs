// Stand-in for UnityEngine.StaticBatchingUtility (the engine can't be had here): batching is a
// rendering matter, so Combine only marks the objects under the root static.
namespace UnityEngine
{
    public static class StaticBatchingUtility
    {
        public static void Combine(GameObject staticBatchRoot)
        {
            foreach (Transform t in staticBatchRoot.GetComponentsInChildren<Transform>(true))
                t.gameObject.isStatic = true;
        }

        public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
        {
            foreach (GameObject go in gos)
                go.isStatic = true;
        }
    }
}
