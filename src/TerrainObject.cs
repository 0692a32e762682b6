using System;
using UnityEngine;

/// <summary>
/// Marks an object that stands on the terrain: the terrain decorator scatters and saves these, and
/// an ornament with one in its children is dropped to the terrain height.
/// </summary>
public class TerrainObject : MonoBehaviour
{
    /// <summary>
    /// One saved terrain object: world position, euler angles, local scale and a prefab path
    /// relative to the environment's terrain objects resources path.
    /// </summary>
    [Serializable]
    public class TerrainObjectSaveData
    {
        public string m_prefabPath;
        public Vector3 m_position;
        public Vector3 m_angles;
        public Vector3 m_scale;
    }

    /// <summary>
    /// The name of the prefab this object was made from; saved as is and appended to the
    /// resources path when loading.
    /// </summary>
    public string PrefabPath { get; set; }
}
