// Stand-in for UnityEngine.Physics (the engine can't be had here): the layer collision matrix as
// state.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        private static readonly HashSet<int> s_ignoredLayerPairs = new HashSet<int>();

        private static int LayerPair(int layer1, int layer2)
        {
            return Mathf.Min(layer1, layer2) * 32 + Mathf.Max(layer1, layer2);
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore)
                s_ignoredLayerPairs.Add(LayerPair(layer1, layer2));
            else
                s_ignoredLayerPairs.Remove(LayerPair(layer1, layer2));
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return s_ignoredLayerPairs.Contains(LayerPair(layer1, layer2));
        }
    }
}
