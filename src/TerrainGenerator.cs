// SKELETON: to be written for real.
using System;
using System.Collections;
using UnityEngine;

public class TerrainGenerator : MonoBehaviour
{
    public float TrackMaskHeightOffset { get { throw new NotImplementedException(); } }
    public bool Continuous { get; set; }
    public bool DeepYield { set { } }
    public float GenerationProgress { get { throw new NotImplementedException(); } }
    public void StartGenerate(Heightmap trackHeightmap) { throw new NotImplementedException(); }
    public bool IsGenerating() { throw new NotImplementedException(); }
    public void BeginGenerate() { throw new NotImplementedException(); }
    public void EndGenerate(bool clearTerrainData) { throw new NotImplementedException(); }
    public void TerminateGeneration() { throw new NotImplementedException(); }
    public void ClearProcedural(bool clearTerrainChunks) { throw new NotImplementedException(); }
    public float GetHeight(float x, float z) { throw new NotImplementedException(); }
}
