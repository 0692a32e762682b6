// SKELETON: to be written for real.
using System;
using System.Collections;
using UnityEngine;

public class TerrainDecorator : MonoBehaviour
{
    public TerrainGenerator TerrainGenerator { set { } }
    public bool Continuous { get; set; }
    public bool DeepYield { set { } }
    public float DecorationProgress { get { throw new NotImplementedException(); } }
    public bool IsBeginGenerateDone { get { throw new NotImplementedException(); } }
    public void BuildSaveDataFromTerrainObjects(EnvironmentManager.EnvironmentSaveData saveData) { throw new NotImplementedException(); }
    public void SpawnTerrainObjectsFromSaveData(EnvironmentManager.EnvironmentSaveData saveData, string resourcesPath) { throw new NotImplementedException(); }
    public void StartDecorate(Heightmap trackHeightmap) { throw new NotImplementedException(); }
    public bool IsDecorating() { throw new NotImplementedException(); }
    public IEnumerator BeginGenerate() { throw new NotImplementedException(); }
    public void EndGenerate(bool clear) { throw new NotImplementedException(); }
    public void TerminateDecoration() { throw new NotImplementedException(); }
    public void ClearProcedural(bool clearTerrainObjects) { throw new NotImplementedException(); }
    public void CheckIntersectionWithOrnament(ITrackOrnament ornament) { throw new NotImplementedException(); }
}
