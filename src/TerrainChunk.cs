using UnityEngine;
using UnityEngine.Rendering;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A chunk of the terrain.
/// </summary>
public class TerrainChunk
{
    /// <summary>
    /// These settings are copied into each chunk by value. RefreshTrackMask changes only this
    /// chunk's copy.
    /// </summary>
    public struct SChunkSettings
    {
        public int m_heightmapResolution;
        public int m_alphamapResolution;
        public float m_baseAltitude;
        public int m_sideLength;
        public int m_height;
        public Texture2D m_texture;
        public Heightmap m_trackMask;
        public float m_noiseScale;
    }

    /// <summary>
    /// These buffers are shared by all chunks and reallocated only when the resolution changes.
    /// </summary>
    private static float[,] m_heightMap = null;
    private static float[,,] m_splatMap = null;

    private Terrain m_terrain;
    private GameObject m_terrainObject;
    private SChunkSettings m_chunkSettings;
    private INoiseProvider m_noiseProvider;
    private TerrainGenerator m_terrainGenerator;

    private static Stack<TerrainData> m_terrainDataPool = new Stack<TerrainData>(10);
    private static Stack<GameObject> m_terrainObjectPool = new Stack<GameObject>(10);

    private TerrainData m_terrainData;
    private bool m_isNew = true;

    private bool m_isOutsideTrackMask;

    private bool m_creatingTerrain = false;

    private Thread m_heightmapThread;
    private bool m_isHeightmapThreadRunning = false;
    public bool CreatingTerrain { get; private set; }

    private Thread m_splatmapThread;
    private bool m_isSplatmapThreadRunning = false;

    public int X  { get; private set; }
    public int Z { get; private set; }
    public Terrain Terrain { get { return m_terrain; } }
    public GameObject TerrainObject { get { return m_terrainObject; } }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="x">Chunk's X coordinate</param>
    /// <param name="z">Chunk's Z coordinate</param>
    /// <param name="settings">Chunk's settings</param>
    /// <param name="noiseProvider">Noise provider</param>
    /// <param name="terrainGenerator">Terrain generator</param>
    public TerrainChunk(int x, int z, SChunkSettings settings, INoiseProvider noiseProvider, TerrainGenerator terrainGenerator)
    {
        X = x;
        Z = z;
        m_chunkSettings = settings;
        m_noiseProvider = noiseProvider;
        m_terrainGenerator = terrainGenerator;
    }

    private void OnDisable()
    {
        TerminatePendingThreads();
    }

    /// <summary>
    /// Begin generation.
    /// </summary>
    public void BeginGenerate()
    {
        // Init terrain data
        m_terrainData = (m_terrainDataPool.Count > 0) ? m_terrainDataPool.Pop() : new TerrainData();
        // Resolutions are reapplied because pooled data may carry those of another chunk.
        m_terrainData.heightmapResolution = m_chunkSettings.m_heightmapResolution;
        m_terrainData.alphamapResolution = m_chunkSettings.m_alphamapResolution;

        m_isNew = true;
    }

    /// <summary>
    /// End procedural generation.
    /// </summary>
    public void EndGenerate(bool clearTerrainData)
    {
        // A pooled object still holds its previous terrain data, which is why terrainData is
        // reassigned below.
        m_terrainObject = (m_terrainObjectPool.Count > 0) ? m_terrainObjectPool.Pop() : Terrain.CreateTerrainGameObject(m_terrainData);
        m_terrainObject.name = "TerrainChunk";
        m_terrainObject.transform.parent = m_terrainGenerator.transform; // Update terrain's parent before its position
        // Chunk coordinates are scaled by the side length to get world position, so X = 3 with
        // side 500 sits at 1500.
        m_terrainObject.transform.position = new Vector3(X * m_chunkSettings.m_sideLength, m_chunkSettings.m_baseAltitude, Z * m_chunkSettings.m_sideLength);
        m_terrainObject.isStatic = true;
        m_terrainObject.SetActive(true);

        m_terrain = m_terrainObject.GetComponent<Terrain>();
        m_terrain.terrainData = m_terrainData;
        m_terrain.heightmapPixelError = 20.0f;
        m_terrain.materialType = Terrain.MaterialType.Custom; // Use a Custom material type, so that the standard material isn't loaded, thus saving memory
        m_terrain.drawTreesAndFoliage = false;
        m_terrain.castShadows = false;
        m_terrain.reflectionProbeUsage = ReflectionProbeUsage.Off;

        TerrainCollider terrainCollider = m_terrainObject.GetComponent<TerrainCollider>();
        if (terrainCollider != null)
            terrainCollider.enabled = false;

        // Flush pushes the changed settings and data to the renderer.
        m_terrain.Flush();

        // Push terrain data into pool
        if (clearTerrainData)
        {
            // Once pooled, this data can be handed to another chunk by the next BeginGenerate.
            m_terrainDataPool.Push(m_terrainData);
            m_terrainData = null;
        }
    }

    /// <summary>
    /// Clear terrain object and push it into pool.
    /// </summary>
    public void ClearTerrainObject()
    {
        if (m_terrainObject != null)
        {
            // Objects go to the pool deactivated. EndGenerate reactivates them on reuse.
            m_terrainObjectPool.Push(m_terrainObject);

            m_terrainObject.SetActive(false);
            m_terrainObject = null;
        }
    }

    /// <summary>
    /// Set terrain chunk neighbours for seamless shading quality.
    /// </summary>
    /// <param name="left">Left neighbour terrain, or null</param>
    /// <param name="top">Top neighbour terrain, or null</param>
    /// <param name="right">Right neighbour terrain, or null</param>
    /// <param name="bottom">Bottom neighbour terrain, or null</param>
    public void SetNeighbors(TerrainChunk left, TerrainChunk top, TerrainChunk right, TerrainChunk bottom)
    {
        // A missing neighbour is passed as null, leaving that edge unjoined.
        m_terrain.SetNeighbors((left != null) ? left.Terrain : null, top != null ? top.Terrain : null, right != null ? right.Terrain : null, bottom != null ? bottom.Terrain : null);
        // Flush again so the neighbour links take effect.
        m_terrain.Flush();
    }

    /// <summary>
    /// Get height.
    /// </summary>
    /// <param name="x">Position's X coordinate</param>
    /// <param name="z">Position's Z coordinate</param>
    /// <returns>A fixed height</returns>
    public float GetHeight(float x, float z)
    {
        int i = (int)(x - X * m_chunkSettings.m_sideLength) / m_chunkSettings.m_heightmapResolution;
        int j = (int)(z - Z * m_chunkSettings.m_sideLength) / m_chunkSettings.m_heightmapResolution;

        return 100.0f;
    }

    /// <summary>
    /// Refresh track mask.
    /// </summary>
    /// <param name="trackMask"></param>
    public void RefreshTrackMask(Heightmap trackMask)
    {
        m_chunkSettings.m_trackMask = trackMask;
    }

    /// <summary>
    /// Create terrain, procedurally.
    /// </summary>
    public IEnumerator CreateTerrain()
    {
        // This stays true until the coroutine finishes, so callers can poll it.
        CreatingTerrain = true;

        // Wait for any earlier height job of this chunk to finish before reusing the thread
        // fields.
        while (m_isHeightmapThreadRunning && m_heightmapThread.IsAlive)
            yield return null;

        // The flag is set before Start so the wait loop below cannot see it false and pass before
        // the thread begins.
        m_isHeightmapThreadRunning = true;

        // The heightmap is computed off the main thread, and the coroutine yields each frame until
        // the job ends.
        m_heightmapThread = new Thread(ComputeHeightMap_Job);
        m_heightmapThread.Start();

        while (m_isHeightmapThreadRunning && m_heightmapThread.IsAlive)
            yield return null;

        // Heights and splats are uploaded only for a fresh generation or a chunk that touches the
        // track.
        if (m_isNew || !m_isOutsideTrackMask)
        {
            // Heightmap
            m_terrainData.SetHeights(0, 0, m_heightMap);
            m_terrainData.size = new Vector3(m_chunkSettings.m_sideLength, m_chunkSettings.m_height, m_chunkSettings.m_sideLength);
            // This is the resolution of the composite base map used at distance.
            m_terrainData.baseMapResolution = 33;

            if (m_chunkSettings.m_texture != null)
            {
                while (m_isSplatmapThreadRunning && m_splatmapThread.IsAlive)
                    yield return null;

                // Set before Start for the same reason as the height job, so the wait below does
                // not pass early.
                m_isSplatmapThreadRunning = true;

                m_splatmapThread = new Thread(ComputeSplatMap_Job);
                m_splatmapThread.Start();

                while (m_isSplatmapThreadRunning && m_splatmapThread.IsAlive)
                    yield return null;

                // Apply splatmap and splat textures
                SplatPrototype splat = new SplatPrototype();
                splat.texture = m_chunkSettings.m_texture;

                m_terrainData.splatPrototypes = new[] { splat };
                m_terrainData.RefreshPrototypes();
                m_terrainData.SetAlphamaps(0, 0, m_splatMap);
            }
        }

        // Terrain data is now completely created
        m_isNew = false;

        CreatingTerrain = false;
        yield break;
    }

    /// <summary>
    /// Terminate eventually pending threads.
    /// </summary>
    public void TerminatePendingThreads()
    {
        if (m_isHeightmapThreadRunning && m_heightmapThread.IsAlive)
        {
            // Join blocks the caller until the job ends.
            m_heightmapThread.Join();
            m_heightmapThread = null;
        }
        if (m_isSplatmapThreadRunning && m_splatmapThread.IsAlive)
        {
            m_splatmapThread.Join();
            m_splatmapThread = null;
        }
    }

    /// <summary>
    /// Compute height-map, using the noise provider.
    /// </summary>
    private void ComputeHeightMap_Job()
    {
        m_isHeightmapThreadRunning = true;

        try
        {
            // Recomputation is skipped only when the last pass found the chunk wholly outside the
            // track, the chunk's terrain data already holds its heights (it is not new, so nothing
            // is uploaded), and the shared buffer already has the right size.
            if (!m_isOutsideTrackMask || m_isNew
                || (m_heightMap == null) || (m_heightMap.Length != m_chunkSettings.m_heightmapResolution * m_chunkSettings.m_heightmapResolution))
            {
                // Alloc height-map buffer
                if ((m_heightMap == null) || (m_heightMap.Length != m_chunkSettings.m_heightmapResolution * m_chunkSettings.m_heightmapResolution))
                    m_heightMap = new float[m_chunkSettings.m_heightmapResolution, m_chunkSettings.m_heightmapResolution];

                bool isOutsideTrackArea = true;

                // Fill height-map buffer
                for (int i = 0; i < m_chunkSettings.m_heightmapResolution; ++i)
                {
                    for (int j = 0; j < m_chunkSettings.m_heightmapResolution; ++j)
                    {
                        // X and Z are in chunk units, so i running from 0 to resolution-1 spans X
                        // to X+1. With resolution 33, i = 32 gives X + 1, the same sample the next
                        // chunk takes at i = 0, so edges line up.
                        float x = X + (float)i / (m_chunkSettings.m_heightmapResolution - 1);
                        float z = Z + (float)j / (m_chunkSettings.m_heightmapResolution - 1);

                        float noise = m_noiseProvider.GetValue(m_chunkSettings.m_noiseScale * x, m_chunkSettings.m_noiseScale * z);

                        bool isSampleOutside = false;
                        // Track height is dropped 0.1 below the surface, offset by the base
                        // altitude and normalised by the chunk height. For example, a track at
                        // 12.1 with base 2 and height 100 gives (12.1 - 0.1 - 2) / 100 = 0.1.
                        float trackHeight = (m_chunkSettings.m_trackMask.GetHeight(new Vector2(x * m_chunkSettings.m_sideLength, z * m_chunkSettings.m_sideLength), ref isSampleOutside) - 0.1f - m_chunkSettings.m_baseAltitude) / m_chunkSettings.m_height;

                        // Taking the minimum keeps the ground at or below the track. The index is
                        // [j, i] because SetHeights expects rows along Z and columns along X.
                        m_heightMap[j, i] = Mathf.Min(trackHeight, noise);

                        // The chunk counts as outside the track only if every sample is outside.
                        isOutsideTrackArea &= isSampleOutside;
                    }
                }

                m_isOutsideTrackMask = isOutsideTrackArea;
            }
        }
        catch (System.Exception exception)
        {
            Debug.LogError(exception.Message);
        }
        finally
        {
            // Cleared in finally so the waiting coroutine resumes even when the job throws. The
            // exception is only logged.
            m_isHeightmapThreadRunning = false;
        }
    }

    /// <summary>
    /// Compute splat-map.
    /// </summary>
    private void ComputeSplatMap_Job()
    {
        m_isSplatmapThreadRunning = true;

        try
        {
            // Alloc splat-map buffer
            if ((m_splatMap == null) || (m_splatMap.Length != m_chunkSettings.m_alphamapResolution * m_chunkSettings.m_alphamapResolution))
                m_splatMap = new float[m_chunkSettings.m_alphamapResolution, m_chunkSettings.m_alphamapResolution, 1];

            // Fill splat-map buffer
            for (int i = 0; i < m_chunkSettings.m_alphamapResolution; ++i)
            {
                for (int j = 0; j < m_chunkSettings.m_alphamapResolution; ++j)
                {
                    // There is a single splat layer, so every texel gets full weight.
                    m_splatMap[j, i, 0] = 1.0f;
                }
            }
        }
        catch (System.Exception exception)
        {
            Debug.LogError(exception.Message);
        }
        finally
        {
            // Cleared in finally so the waiting coroutine resumes even when the job throws.
            m_isSplatmapThreadRunning = false;
        }
    }

    /// <summary>
    /// Compute splat-map.
    /// </summary>
    private void ComputeSplatMap(int alphamapWidth, int alphamapHeight)
    {
        // Alloc splat-map buffer
        if ((m_splatMap == null) || (m_splatMap.Length != m_chunkSettings.m_alphamapResolution * m_chunkSettings.m_alphamapResolution))
            m_splatMap = new float[m_chunkSettings.m_alphamapResolution, m_chunkSettings.m_alphamapResolution, 1];

        // Fill splat-map buffer
        for (int i = 0; i < alphamapWidth; ++i)
        {
            for (int j = 0; j < alphamapHeight; ++j)
            {
                m_splatMap[j, i, 0] = 1.0f;
            }
        }
    }
}
