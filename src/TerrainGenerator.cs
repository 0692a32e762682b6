using System.Collections;
using UnityEngine;
using LibNoise.Generator;

/// <summary>
/// Builds the terrain around the track: a square of chunks centred on the world origin, whose
/// heights follow a Perlin noise and are kept under the track by a mask made from the track
/// heightmap. Generation runs as a coroutine on this component and builds one chunk at a time, as
/// the chunks share their height and splat buffers. The chunks' terrain objects are children of
/// this object.
/// </summary>
public class TerrainGenerator : MonoBehaviour
{
    #region Serialized Variables
    [SerializeField]
    [Tooltip("Side of a chunk, in world units")]
    private int m_sideLength = 500;
    [SerializeField]
    [Tooltip("Height between the lowest and the highest ground a chunk can have, in world units")]
    private int m_height = 160;
    [SerializeField]
    [Tooltip("Altitude of the lowest ground; tracks must stay above it")]
    private float m_baseAltitude = -40.0f;
    [SerializeField]
    [Tooltip("Height samples along a chunk's side (a power of two plus one)")]
    private int m_heightmapResolution = 129;
    [SerializeField]
    [Tooltip("Splat samples along a chunk's side")]
    private int m_alphamapResolution = 64;
    [SerializeField]
    [Tooltip("Noise periods per chunk side; off whole numbers, where the noise is always 0")]
    private float m_noiseScale = 1.7f;
    [SerializeField]
    [Tooltip("Ground texture; without one no splat map is made")]
    private Texture2D m_texture;
    [SerializeField]
    [Tooltip("Chunks on each side of the origin: 2 gives 4 x 4 chunks")]
    private int m_numChunksAroundOrigin = 2;
    [SerializeField]
    [Tooltip("Added to the track heights in the track heightmap; below 0 sinks the ground under it")]
    private float m_trackMaskHeightOffset = -1.0f;
    [SerializeField]
    [Tooltip("Track heightmap cells over which the ground rises from the track to the noise")]
    private int m_trackMaskDilateSize = 32;
    [SerializeField]
    [Tooltip("Width, in track heightmap cells, of the blur that softens the mask (0 for none)")]
    private int m_trackMaskBlurDepth = 8;
    #endregion

    #region Private Variables
    /// <summary>
    /// Indexed [X + m_numChunksAroundOrigin, Z + m_numChunksAroundOrigin]; null until the first
    /// generation.
    /// </summary>
    private TerrainChunk[,] m_chunks;
    /// <summary>
    /// True while every chunk holds terrain data, from BeginGenerate until EndGenerate(true).
    /// </summary>
    private bool m_areChunksBegun;
    /// <summary>
    /// The processed copy of the track heightmap that the chunks read; kept and refilled by each
    /// generation.
    /// </summary>
    private Heightmap m_trackMask;
    private Heightmap m_trackHeightmap;
    private bool m_isGenerating;
    private float m_generationProgress;
    private bool m_deepYield;
    #endregion

    #region Public Properties
    /// <summary>
    /// The offset the track heightmap must be built with (EnvironmentManager reads it on the
    /// prefab).
    /// </summary>
    public float TrackMaskHeightOffset { get { return m_trackMaskHeightOffset; } }

    /// <summary>
    /// Set while the editor keeps regenerating the terrain as the track changes; the chunks then
    /// stay and are refreshed with each new mask. EnvironmentManager waits while it is set.
    /// </summary>
    public bool Continuous { get; set; }

    /// <summary>
    /// When true, generation yields one more frame after each chunk, spreading the work over more
    /// frames.
    /// </summary>
    public bool DeepYield { set { m_deepYield = value; } }

    /// <summary>
    /// Goes from 0 to 1: the mask takes the first 0.1, the chunks share the rest.
    /// </summary>
    public float GenerationProgress { get { return m_generationProgress; } }
    #endregion

    #region Public Methods
    /// <summary>
    /// Starts building the terrain for this track heightmap, which is only read (through a copy).
    /// A generation already running is stopped first. Poll IsGenerating.
    /// </summary>
    public void StartGenerate(Heightmap trackHeightmap)
    {
        if (m_isGenerating)
        {
            TerminateGeneration();
        }

        m_trackHeightmap = trackHeightmap;
        m_isGenerating = true;
        m_generationProgress = 0.0f;
        StartCoroutine(Generate());
    }

    public bool IsGenerating()
    {
        return m_isGenerating;
    }

    /// <summary>
    /// Makes the chunks if needed and gives each fresh terrain data, so that the next generation
    /// computes every chunk anew.
    /// </summary>
    public void BeginGenerate()
    {
        int numChunksPerSide = 2 * m_numChunksAroundOrigin;
        if (m_chunks == null)
        {
            m_chunks = new TerrainChunk[numChunksPerSide, numChunksPerSide];
            for (int i = 0; i < numChunksPerSide; ++i)
            {
                for (int j = 0; j < numChunksPerSide; ++j)
                {
                    m_chunks[i, j] = new TerrainChunk(i - m_numChunksAroundOrigin, j - m_numChunksAroundOrigin, BuildChunkSettings(), new NoiseProvider<Perlin>(), this);
                }
            }
        }

        foreach (TerrainChunk chunk in m_chunks)
        {
            chunk.BeginGenerate();
        }
        m_areChunksBegun = true;
    }

    /// <summary>
    /// Puts every chunk's terrain object back on its terrain data and joins the chunks' edges.
    /// With clearTerrainData the data goes back to the chunks' pool, and the next generation
    /// begins the chunks anew.
    /// </summary>
    public void EndGenerate(bool clearTerrainData)
    {
        if (m_chunks == null || !m_areChunksBegun)
        {
            return;
        }

        foreach (TerrainChunk chunk in m_chunks)
        {
            chunk.ClearTerrainObject();
            chunk.EndGenerate(clearTerrainData);
        }
        SetChunksNeighbors();

        if (clearTerrainData)
        {
            m_areChunksBegun = false;
        }
    }

    /// <summary>
    /// Stops the generation at once: its coroutines, then the chunks' and heightmaps' threads,
    /// waited for.
    /// </summary>
    public void TerminateGeneration()
    {
        StopAllCoroutines();

        if (m_chunks != null)
        {
            foreach (TerrainChunk chunk in m_chunks)
            {
                chunk.TerminatePendingThreads();
            }
        }
        if (m_trackHeightmap != null)
        {
            m_trackHeightmap.TerminatePendingThreads();
        }
        if (m_trackMask != null)
        {
            m_trackMask.TerminatePendingThreads();
        }

        m_isGenerating = false;
    }

    /// <summary>
    /// Stops the generation; with clearTerrainChunks the chunks' terrain objects go to the chunks'
    /// pool, hidden, and the chunks are forgotten.
    /// </summary>
    public void ClearProcedural(bool clearTerrainChunks)
    {
        TerminateGeneration();

        if (clearTerrainChunks && m_chunks != null)
        {
            foreach (TerrainChunk chunk in m_chunks)
            {
                chunk.ClearTerrainObject();
            }
            m_chunks = null;
            m_areChunksBegun = false;
        }
    }

    /// <summary>
    /// The ground's altitude at this world position, read from the chunk's terrain. Where no chunk
    /// has been built yet, the base altitude.
    /// </summary>
    public float GetHeight(float x, float z)
    {
        TerrainChunk chunk = GetChunkAt(x, z);
        if (chunk == null || chunk.Terrain == null || chunk.Terrain.terrainData == null)
        {
            return m_baseAltitude;
        }

        // SampleHeight is relative to the terrain's own altitude.
        return chunk.Terrain.SampleHeight(new Vector3(x, 0.0f, z)) + chunk.Terrain.transform.position.y;
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Makes the mask (a processed copy of the track heightmap), then builds and shows the chunks
    /// one after the other and joins their edges.
    /// </summary>
    private IEnumerator Generate()
    {
        // Copy first: the mask processing rewrites every cell, and the track heightmap is shared.
        StartCoroutine(m_trackHeightmap.CopyTo(m_trackMask));
        while (m_trackHeightmap.IsBusy)
        {
            yield return null;
        }
        m_trackMask = m_trackHeightmap.CopyResult;
        m_generationProgress = 0.05f;

        // Far from the track the mask is at the top of the chunks, so the noise alone shapes the
        // ground there (the chunks take 0.1 off the mask height).
        float fillHeight = m_baseAltitude + m_height + 0.1f;
        StartCoroutine(m_trackMask.ProcessHeightmap(m_trackMaskDilateSize, fillHeight, m_trackMaskBlurDepth));
        while (m_trackMask.IsBusy)
        {
            yield return null;
        }
        m_generationProgress = 0.1f;

        if (!m_areChunksBegun)
        {
            BeginGenerate();
        }

        int numChunks = m_chunks.Length;
        int numChunksDone = 0;
        foreach (TerrainChunk chunk in m_chunks)
        {
            chunk.RefreshTrackMask(m_trackMask);

            StartCoroutine(chunk.CreateTerrain());
            while (chunk.CreatingTerrain)
            {
                yield return null;
            }

            // The chunk's object (the same one, if it had one) is put on the chunk's data, which
            // may have changed hands since it was last shown.
            chunk.ClearTerrainObject();
            chunk.EndGenerate(false);

            ++numChunksDone;
            m_generationProgress = 0.1f + 0.9f * numChunksDone / numChunks;

            if (m_deepYield)
            {
                yield return null;
            }
        }

        SetChunksNeighbors();

        m_generationProgress = 1.0f;
        m_isGenerating = false;
    }

    private TerrainChunk.SChunkSettings BuildChunkSettings()
    {
        TerrainChunk.SChunkSettings settings = new TerrainChunk.SChunkSettings();
        settings.m_heightmapResolution = m_heightmapResolution;
        settings.m_alphamapResolution = m_alphamapResolution;
        settings.m_baseAltitude = m_baseAltitude;
        settings.m_sideLength = m_sideLength;
        settings.m_height = m_height;
        settings.m_texture = m_texture;
        settings.m_trackMask = m_trackMask;
        settings.m_noiseScale = m_noiseScale;
        return settings;
    }

    /// <summary>
    /// The chunk with coordinates (x, z), or null outside the square of chunks or before the first
    /// generation.
    /// </summary>
    private TerrainChunk GetChunk(int x, int z)
    {
        int i = x + m_numChunksAroundOrigin;
        int j = z + m_numChunksAroundOrigin;
        if (m_chunks == null || i < 0 || j < 0 || i >= m_chunks.GetLength(0) || j >= m_chunks.GetLength(1))
        {
            return null;
        }
        return m_chunks[i, j];
    }

    private TerrainChunk GetChunkAt(float x, float z)
    {
        return GetChunk(Mathf.FloorToInt(x / m_sideLength), Mathf.FloorToInt(z / m_sideLength));
    }

    /// <summary>
    /// Left and right are along X, top and bottom along Z (top towards +Z).
    /// </summary>
    private void SetChunksNeighbors()
    {
        foreach (TerrainChunk chunk in m_chunks)
        {
            if (chunk.Terrain != null)
            {
                chunk.SetNeighbors(GetChunk(chunk.X - 1, chunk.Z), GetChunk(chunk.X, chunk.Z + 1), GetChunk(chunk.X + 1, chunk.Z), GetChunk(chunk.X, chunk.Z - 1));
            }
        }
    }
    #endregion
}
