// Stand-in for UnityEngine.Resources (the engine can't be had here): Load returns what the host
// registered under that path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>();

        // The host's part: the asset found under a path of a Resources folder, without extension.
        public static void Register(string path, Object asset)
        {
            s_assets[path] = asset;
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            Object asset;
            if (s_assets.TryGetValue(path, out asset) && asset != null && systemTypeInstance.IsInstanceOfType(asset))
                return asset;
            return null;
        }
    }
}
