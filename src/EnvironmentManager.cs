/*
 * Owns the terrain generator, terrain decorator and optional sky, which it instantiates as its
 * children, and drives one terrain build through a per-frame state machine. StartGenerate has the
 * track manager write the track into a shared heightmap. Update then starts terrain generation on
 * that heightmap, followed by decoration unless it was skipped. Each stage moves on only when the
 * previous one reports done, and the build returns to Idle after a forced garbage collection. The
 * track manager must be assigned before Start, which creates the instances and the heightmap that
 * later calls use. Saving and loading are delegated to the decorator's terrain objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class EnvironmentManager : SaveDataContainer<EnvironmentManager.EnvironmentSaveData>
{
    /// <summary>
    /// Stages of one build in the order Update walks them; WaitForTerrain is entered only through
    /// StartWaitForTerrain and waits on the generator without decorating afterwards.
    /// </summary>
    private enum EGenerationState { Idle, PrepareHeightmap, GenerateTerrain, WaitForTerrain, DecorateTerrain };

    [SerializeField] private uSkyPro m_uSkyProPrefab;
    [SerializeField] private TerrainGenerator m_terrainGeneratorPrefab;
    [SerializeField] private string m_terrainObjectsResourcesPath = string.Empty;
    [SerializeField] private TerrainDecorator m_terrainDecoratorPrefab;
	
	private uSkyPro m_uSkyProInstance;
    private TerrainGenerator m_terrainGeneratorInstance;
    private TerrainDecorator m_decoratorInstance;

    private Heightmap m_trackMask;
    private EGenerationState m_generationState = EGenerationState.Idle;
    private Heightmap m_trackHeightmap;
    private TrackManager m_trackManager = null;
    /// <summary>
    /// Chosen per build by StartGenerate; when true the build ends as soon as terrain generation
    /// finishes.
    /// </summary>
    private bool m_skipDecoration = false;

    /// <summary>
    /// Also true while the generator runs in continuous mode, even when the state machine itself is
    /// idle.
    /// </summary>
    public bool IsGenerating { get { return m_generationState != EGenerationState.Idle || m_terrainGeneratorInstance.Continuous; } }

    public TrackManager TrackManager { set { m_trackManager = value; } }
    public TerrainGenerator TerrainGenerator { get { return m_terrainGeneratorInstance; } }
    public TerrainDecorator TerrainDecorator { get { return m_decoratorInstance; } }
    public Heightmap TrackHeightmap { get { return m_trackHeightmap; } }

    /// <summary>
    /// This container-level number is separate from the version returned by EnvironmentSaveData
    /// itself.
    /// </summary>
    public override int GetFileCompatibilityVersion() { return 3; }

    public override void BuildSaveData(ref EnvironmentSaveData saveData)
    {
        m_decoratorInstance.BuildSaveDataFromTerrainObjects(saveData);
    }

    public override void SetFromSaveData(EnvironmentSaveData saveData)
    {
        // Null save data leaves the current terrain objects untouched.
        if (saveData != null)
        {
            m_decoratorInstance.SpawnTerrainObjectsFromSaveData(saveData, m_terrainObjectsResourcesPath);
        }
    }

    private void Start()
    {
        // The track manager is set only through the TrackManager property, so it must be assigned
        // before this runs; if any reference is missing, nothing is instantiated and the track
        // heightmap is not created.
        if (m_terrainGeneratorPrefab == null || m_trackManager == null ||
			m_terrainDecoratorPrefab == null || m_uSkyProPrefab == null)
        {
            Debug.LogError("Invalid member in EnvironmentManager instance.");
            return;
        }

        m_terrainGeneratorInstance = Instantiate(m_terrainGeneratorPrefab);
        m_terrainGeneratorInstance.transform.parent = transform;

        m_decoratorInstance = Instantiate(m_terrainDecoratorPrefab);
        m_decoratorInstance.transform.parent = transform;
        m_decoratorInstance.TerrainGenerator = m_terrainGeneratorInstance;

        // A 1200 by 1200 area over 600 by 600 cells gives 2 world units per cell, centred on the
        // origin.
        m_trackHeightmap = new Heightmap(1200.0f, 1200.0f, 600, 600, m_terrainGeneratorPrefab.TrackMaskHeightOffset);
    }

    void Update()
    {
        switch (m_generationState)
        {
            case EGenerationState.PrepareHeightmap:
                {
                    if (!m_trackManager.IsPreparingHeightmap)
                    {
                        Generate();
                    }
                }
                break;
            case EGenerationState.GenerateTerrain:
                {
                    // A continuous generator never counts as finished, so the build stays in this
                    // stage for as long as it is continuous.
                    if (!m_terrainGeneratorInstance.IsGenerating() && !m_terrainGeneratorInstance.Continuous)
                    {
                        if (!m_skipDecoration)
                        {
                            Decorate();
                        }
                        else
                        {
                            GC.Collect();
                            m_generationState = EGenerationState.Idle;
                        }
                    }
                }
                break;
            case EGenerationState.WaitForTerrain:
                {
                    if (!m_terrainGeneratorInstance.IsGenerating() && !m_terrainGeneratorInstance.Continuous)
                    {
                        GC.Collect();
                        m_generationState = EGenerationState.Idle;
                    }
                }
                break;
            case EGenerationState.DecorateTerrain:
                {
                    if (!m_decoratorInstance.IsDecorating())
                    {
                        GC.Collect();
                        m_generationState = EGenerationState.Idle;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Terrain generation itself starts later, from Update, once the track manager stops preparing
    /// the heightmap.
    /// </summary>
    public void StartGenerate(bool skipDecoration)
    {
        m_skipDecoration = skipDecoration;
        m_trackManager.StartWriteTrackToHeightmap(m_trackHeightmap);
        m_generationState = EGenerationState.PrepareHeightmap;
    }

    /// <summary>
    /// Waits on a generation started elsewhere; no decoration follows and the state returns to Idle
    /// when the generator finishes.
    /// </summary>
    public void StartWaitForTerrain()
    {
        m_generationState = EGenerationState.WaitForTerrain;
    }

    private void Generate()
    {
        m_terrainGeneratorInstance.StartGenerate(m_trackHeightmap);
        m_generationState = EGenerationState.GenerateTerrain;
    }

    private void Decorate()
    {
        m_decoratorInstance.StartDecorate(m_trackHeightmap);
        m_generationState = EGenerationState.DecorateTerrain;
    }
	
	/// <summary>
	/// Creates the sky once; later calls do nothing while the instance reference is set.
	/// </summary>
	public void EnableSky()
	{
		if (m_uSkyProInstance == null)
        {
            m_uSkyProInstance = Instantiate(m_uSkyProPrefab);
            m_uSkyProInstance.transform.parent = transform;
        }
	}

    /// <summary>
    /// Every child except the generator and decorator roots is destroyed, which includes the sky
    /// instance when one exists.
    /// </summary>
    public void ClearProcedural(bool clearTerrainChunks, bool clearTerrainObjects)
    {
        List<GameObject> objToDestroy = new List<GameObject>();
        foreach (Transform child in transform)
        {
            if (child != m_terrainGeneratorInstance.transform && child != m_decoratorInstance.transform)
            {
                objToDestroy.Add(child.gameObject);
            }
        }

        objToDestroy.ForEach(child => Destroy(child));
		
		// The sky was among the destroyed children, so the reference is dropped to let EnableSky
		// create a new one.
		m_uSkyProInstance = null;

        // The flags decide whether the generator and the decorator also clear their own chunks and
        // objects.
        m_terrainGeneratorInstance.ClearProcedural(clearTerrainChunks);
        m_decoratorInstance.ClearProcedural(clearTerrainObjects);
    }

    public float GetTerrainHeight(float x, float z)
    {
        return m_terrainGeneratorInstance.GetHeight(x, z);
    }

    /// <summary>
    /// Filled by the decorator in BuildSaveData and read back by it in SetFromSaveData.
    /// </summary>
    [Serializable]
    public class EnvironmentSaveData : SaveableObject
    {
        public TerrainObject.TerrainObjectSaveData[] m_terrainObjects;

        public override int GetCurrentVersionNumber() { return 0; }
    }
}
