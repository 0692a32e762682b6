// SKELETON: to be written for real.
using System;
using UnityEngine;

public class TerrainObject : MonoBehaviour
{
    [Serializable]
    public class TerrainObjectSaveData
    {
    }
}
