// Stand-in for UnityEngine.AssetBundle (the engine can't be had here): a zip file whose entries are
// the bundle's assets; an entry loads as a TextAsset holding its bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> m_assets = new Dictionary<string, byte[]>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle();
            bundle.name = Path.GetFileNameWithoutExtension(path);
            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Name.Length == 0)
                        continue;
                    using (Stream stream = entry.Open())
                    using (MemoryStream bytes = new MemoryStream())
                    {
                        stream.CopyTo(bytes);
                        bundle.m_assets[entry.FullName.ToLowerInvariant()] = bytes.ToArray();
                    }
                }
            }
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            return new List<string>(m_assets.Keys).ToArray();
        }

        // An asset is found by its path in the bundle or by its file name, with or without extension.
        public T LoadAsset<T>(string name) where T : Object
        {
            string wanted = name.ToLowerInvariant();
            foreach (KeyValuePair<string, byte[]> asset in m_assets)
            {
                if (asset.Key == wanted || Path.GetFileName(asset.Key) == wanted || Path.GetFileNameWithoutExtension(asset.Key) == wanted)
                {
                    if (!typeof(T).IsAssignableFrom(typeof(TextAsset)))
                        return null;
                    TextAsset textAsset = new TextAsset(asset.Value);
                    textAsset.name = Path.GetFileNameWithoutExtension(asset.Key);
                    return (T)(Object)textAsset;
                }
            }
            return null;
        }
    }
}
