// Stand-in for UnityEngine.ScriptableObject (the engine can't be had here): a data asset; the host
// makes the game's assets with CreateInstance and sets their serialized fields.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            T asset = (T)Activator.CreateInstance(typeof(T), true);
            Cloner.FillSerializedNulls(asset, 0);
            return asset;
        }
    }
}
