using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using UnityEngine;

/// <summary>
/// A component whose state goes to a save file as one block of type T. A file older than the
/// container's compatibility version holds no block for it, and neither does a file that ends
/// early: the container then gets SetFromSaveData(null).
/// </summary>
public abstract class SaveDataContainer<T> : MonoBehaviour, ISaveDataContainer where T : SaveableObject, new()
{
    public abstract int GetFileCompatibilityVersion();

    public abstract void BuildSaveData(ref T saveData);

    public abstract void SetFromSaveData(T saveData);

    public void Serialize(BinaryFormatter bf, Stream stream)
    {
        T saveData = new T();
        BuildSaveData(ref saveData);
        bf.Serialize(stream, saveData);
    }

    public void Deserialize(BinaryFormatter bf, Stream stream, int fileVersion)
    {
        if (fileVersion < GetFileCompatibilityVersion() || stream.Position >= stream.Length)
        {
            SetFromSaveData(null);
            return;
        }
        SetFromSaveData(bf.Deserialize(stream) as T);
    }
}
