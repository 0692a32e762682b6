using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Scatters terrain objects over the ground around the track, away from it, at the terrain
/// height. Placed objects are children of this object; hidden instances are kept for reuse, so
/// that the editor's repeated decorations don't make and destroy objects each time. The same seed
/// and track give the same objects.
/// </summary>
public class TerrainDecorator : MonoBehaviour
{
    #region Serialized Variables
    /// <summary>
    /// Saved by their names: each must be found in Resources at the environment's terrain objects
    /// path plus its name.
    /// </summary>
    [SerializeField]
    [Tooltip("Prefabs to scatter")]
    private List<TerrainObject> m_terrainObjectPrefabs = new List<TerrainObject>();
    [SerializeField]
    [Tooltip("Objects tried per decoration; those that find no place off the track are left out")]
    private int m_numTerrainObjects = 150;
    [SerializeField]
    private int m_seed = 1;
    /// <summary>
    /// Beyond the track heightmap (600 either side of the origin) nothing is known of the track.
    /// </summary>
    [SerializeField]
    [Tooltip("Objects fall in a square this far on each side of the origin")]
    private float m_areaHalfSize = 600.0f;
    [SerializeField]
    [Tooltip("No track sample may lie closer than this to an object")]
    private float m_trackClearance = 20.0f;
    [SerializeField]
    [Tooltip("Spacing of the probes into the track heightmap: its cell size")]
    private float m_trackSampleSpacing = 2.0f;
    [SerializeField]
    [Tooltip("Random places tried for an object before it is left out")]
    private int m_maxAttemptsPerObject = 10;
    [SerializeField]
    private float m_minScale = 0.8f;
    [SerializeField]
    private float m_maxScale = 1.2f;
    #endregion

    #region Private Variables
    private TerrainGenerator m_terrainGenerator;
    private List<TerrainObject> m_terrainObjects = new List<TerrainObject>();
    /// <summary>
    /// Hidden instances by prefab path.
    /// </summary>
    private Dictionary<string, Stack<TerrainObject>> m_pool = new Dictionary<string, Stack<TerrainObject>>();
    private bool m_isDecorating;
    private float m_decorationProgress;
    private bool m_deepYield;
    private bool m_isBeginGenerateDone;
    private Vector3[] m_boxVertices = new Vector3[8];
    #endregion

    #region Public Properties
    /// <summary>
    /// Gives the terrain heights the objects are put at.
    /// </summary>
    public TerrainGenerator TerrainGenerator { set { m_terrainGenerator = value; } }

    /// <summary>
    /// Set while the editor keeps redecorating as the track changes.
    /// </summary>
    public bool Continuous { get; set; }

    /// <summary>
    /// When true, decorating yields one frame after every object, and BeginGenerate after every
    /// instance it makes.
    /// </summary>
    public bool DeepYield { set { m_deepYield = value; } }

    /// <summary>
    /// Goes from 0 to 1 as the objects are placed.
    /// </summary>
    public float DecorationProgress { get { return m_decorationProgress; } }

    public bool IsBeginGenerateDone { get { return m_isBeginGenerateDone; } }
    #endregion

    #region Save Data
    /// <summary>
    /// Saves the placed objects: world position and angles, local scale and prefab path.
    /// </summary>
    public void BuildSaveDataFromTerrainObjects(EnvironmentManager.EnvironmentSaveData saveData)
    {
        m_terrainObjects.RemoveAll(terrainObject => terrainObject == null);

        saveData.m_terrainObjects = new TerrainObject.TerrainObjectSaveData[m_terrainObjects.Count];
        for (int i = 0; i < m_terrainObjects.Count; ++i)
        {
            Transform objectTransform = m_terrainObjects[i].transform;
            TerrainObject.TerrainObjectSaveData objectData = new TerrainObject.TerrainObjectSaveData();
            objectData.m_prefabPath = m_terrainObjects[i].PrefabPath;
            objectData.m_position = objectTransform.position;
            objectData.m_angles = objectTransform.rotation.eulerAngles;
            objectData.m_scale = objectTransform.localScale;
            saveData.m_terrainObjects[i] = objectData;
        }
    }

    /// <summary>
    /// Adds the saved objects next to those already placed; each prefab loads from Resources at
    /// resourcesPath plus its saved path. A null array adds nothing.
    /// </summary>
    public void SpawnTerrainObjectsFromSaveData(EnvironmentManager.EnvironmentSaveData saveData, string resourcesPath)
    {
        if (saveData.m_terrainObjects == null)
        {
            return;
        }

        for (int i = 0; i < saveData.m_terrainObjects.Length; ++i)
        {
            TerrainObject.TerrainObjectSaveData objectData = saveData.m_terrainObjects[i];
            GameObject terrainGameObject = Instantiate(Resources.Load(resourcesPath + objectData.m_prefabPath, typeof(GameObject))) as GameObject;
            terrainGameObject.transform.position = objectData.m_position;
            terrainGameObject.transform.rotation = Quaternion.Euler(objectData.m_angles);
            terrainGameObject.transform.localScale = objectData.m_scale;
            // Set last, so that the world position and rotation just set are kept.
            terrainGameObject.transform.parent = transform;

            TerrainObject terrainObject = terrainGameObject.GetComponent<TerrainObject>();
            terrainObject.PrefabPath = objectData.m_prefabPath;
            m_terrainObjects.Add(terrainObject);
        }
    }
    #endregion

    #region Public Methods
    /// <summary>
    /// Starts placing the objects off the track written in this heightmap; the objects placed
    /// before are hidden for reuse. A decoration already running is stopped first. Poll
    /// IsDecorating.
    /// </summary>
    public void StartDecorate(Heightmap trackHeightmap)
    {
        if (m_isDecorating)
        {
            TerminateDecoration();
        }

        m_isDecorating = true;
        m_decorationProgress = 0.0f;
        StartCoroutine(Decorate(trackHeightmap));
    }

    public bool IsDecorating()
    {
        return m_isDecorating;
    }

    /// <summary>
    /// Makes ahead the hidden instances the next decorations will use, prefabs taken in turn, up to
    /// one per object to place. IsBeginGenerateDone tells when it is over.
    /// </summary>
    public IEnumerator BeginGenerate()
    {
        m_isBeginGenerateDone = false;

        int numInstances = m_terrainObjects.Count;
        foreach (Stack<TerrainObject> pooledObjects in m_pool.Values)
        {
            numInstances += pooledObjects.Count;
        }

        for (int i = numInstances; i < m_numTerrainObjects && m_terrainObjectPrefabs.Count > 0; ++i)
        {
            ReleaseTerrainObject(CreateTerrainObject(m_terrainObjectPrefabs[i % m_terrainObjectPrefabs.Count]));

            if (m_deepYield)
            {
                yield return null;
            }
        }

        m_isBeginGenerateDone = true;
    }

    /// <summary>
    /// Ends the editor's decorations; with clear, the hidden instances left unused are destroyed.
    /// </summary>
    public void EndGenerate(bool clear)
    {
        if (clear)
        {
            DestroyPooledObjects();
        }
    }

    /// <summary>
    /// Stops the decoration at once; the objects placed so far stay.
    /// </summary>
    public void TerminateDecoration()
    {
        StopAllCoroutines();
        m_isDecorating = false;
    }

    /// <summary>
    /// Stops the decoration; with clearTerrainObjects every object, placed or hidden, is destroyed.
    /// </summary>
    public void ClearProcedural(bool clearTerrainObjects)
    {
        TerminateDecoration();

        if (clearTerrainObjects)
        {
            foreach (TerrainObject terrainObject in m_terrainObjects)
            {
                if (terrainObject != null)
                {
                    Destroy(terrainObject.gameObject);
                }
            }
            m_terrainObjects.Clear();
            DestroyPooledObjects();
        }
    }

    /// <summary>
    /// Destroys the placed objects that overlap the ornament's box colliders: a corner of one's box
    /// inside the other's, either way. An object without box colliders counts as its position.
    /// </summary>
    public void CheckIntersectionWithOrnament(ITrackOrnament ornament)
    {
        BoxCollider[] ornamentBoxes = ornament.GetComponentsInChildren<BoxCollider>();
        if (ornamentBoxes.Length == 0)
        {
            return;
        }

        for (int i = m_terrainObjects.Count - 1; i >= 0; --i)
        {
            TerrainObject terrainObject = m_terrainObjects[i];
            if (terrainObject != null && Overlaps(terrainObject, ornamentBoxes))
            {
                m_terrainObjects.RemoveAt(i);
                Destroy(terrainObject.gameObject);
            }
        }
    }
    #endregion

    #region Private Methods
    private IEnumerator Decorate(Heightmap trackHeightmap)
    {
        foreach (TerrainObject terrainObject in m_terrainObjects)
        {
            if (terrainObject != null)
            {
                ReleaseTerrainObject(terrainObject);
            }
        }
        m_terrainObjects.Clear();

        System.Random random = new System.Random(m_seed);
        for (int i = 0; i < m_numTerrainObjects && m_terrainObjectPrefabs.Count > 0; ++i)
        {
            // Drawn whether or not a place is found, so one object's luck doesn't change the next.
            TerrainObject prefab = m_terrainObjectPrefabs[random.Next(m_terrainObjectPrefabs.Count)];
            float yaw = (float)random.NextDouble() * 360.0f;
            float scale = Mathf.Lerp(m_minScale, m_maxScale, (float)random.NextDouble());

            Vector2 position;
            if (FindPositionOffTrack(trackHeightmap, random, out position))
            {
                TerrainObject terrainObject = AcquireTerrainObject(prefab);
                terrainObject.transform.position = new Vector3(position.x, m_terrainGenerator.GetHeight(position.x, position.y), position.y);
                terrainObject.transform.rotation = Quaternion.Euler(0.0f, yaw, 0.0f);
                terrainObject.transform.localScale = prefab.transform.localScale * scale;
                terrainObject.gameObject.SetActive(true);
                m_terrainObjects.Add(terrainObject);
            }

            m_decorationProgress = (float)(i + 1) / m_numTerrainObjects;

            if (m_deepYield)
            {
                yield return null;
            }
        }

        m_decorationProgress = 1.0f;
        m_isDecorating = false;
    }

    /// <summary>
    /// Tries random places in the area until one has no track sample within the clearance.
    /// </summary>
    private bool FindPositionOffTrack(Heightmap trackHeightmap, System.Random random, out Vector2 position)
    {
        for (int attempt = 0; attempt < m_maxAttemptsPerObject; ++attempt)
        {
            position = new Vector2(Mathf.Lerp(-m_areaHalfSize, m_areaHalfSize, (float)random.NextDouble()),
                                   Mathf.Lerp(-m_areaHalfSize, m_areaHalfSize, (float)random.NextDouble()));
            if (!IsNearTrack(trackHeightmap, position))
            {
                return true;
            }
        }

        position = Vector2.zero;
        return false;
    }

    /// <summary>
    /// Probes the heightmap's cells over the disc of the clearance around the position. The track
    /// writes only some of its vertices, so its cells are sparse: the clearance must be wider than
    /// the gaps between them.
    /// </summary>
    private bool IsNearTrack(Heightmap trackHeightmap, Vector2 position)
    {
        int numSteps = Mathf.FloorToInt(m_trackClearance / m_trackSampleSpacing);
        float sqrClearance = m_trackClearance * m_trackClearance;
        for (int i = -numSteps; i <= numSteps; ++i)
        {
            for (int j = -numSteps; j <= numSteps; ++j)
            {
                Vector2 offset = new Vector2(i * m_trackSampleSpacing, j * m_trackSampleSpacing);
                if (offset.sqrMagnitude <= sqrClearance && trackHeightmap.IsOccupied(position + offset))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private bool Overlaps(TerrainObject terrainObject, BoxCollider[] ornamentBoxes)
    {
        BoxCollider[] objectBoxes = terrainObject.GetComponentsInChildren<BoxCollider>();
        for (int i = 0; i < ornamentBoxes.Length; ++i)
        {
            if (objectBoxes.Length == 0 && Utils.GeomHelper.PointInOABB(terrainObject.transform.position, ornamentBoxes[i]))
            {
                return true;
            }

            for (int j = 0; j < objectBoxes.Length; ++j)
            {
                if (HasCornerInside(objectBoxes[j], ornamentBoxes[i]) || HasCornerInside(ornamentBoxes[i], objectBoxes[j]))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Whether one of the eight corners of box lies inside container.
    /// </summary>
    private bool HasCornerInside(BoxCollider box, BoxCollider container)
    {
        Utils.GeomHelper.BuildVerticesFromBoxCollider(box, ref m_boxVertices);
        for (int k = 0; k < m_boxVertices.Length; ++k)
        {
            if (Utils.GeomHelper.PointInOABB(m_boxVertices[k], container))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A hidden instance of the prefab if there is one, else a new one; either way a child of this
    /// object.
    /// </summary>
    private TerrainObject AcquireTerrainObject(TerrainObject prefab)
    {
        Stack<TerrainObject> pooledObjects;
        if (m_pool.TryGetValue(prefab.name, out pooledObjects))
        {
            while (pooledObjects.Count > 0)
            {
                TerrainObject terrainObject = pooledObjects.Pop();
                if (terrainObject != null)
                {
                    return terrainObject;
                }
            }
        }
        return CreateTerrainObject(prefab);
    }

    private TerrainObject CreateTerrainObject(TerrainObject prefab)
    {
        TerrainObject terrainObject = Instantiate(prefab);
        terrainObject.PrefabPath = prefab.name;
        terrainObject.transform.parent = transform;
        return terrainObject;
    }

    private void ReleaseTerrainObject(TerrainObject terrainObject)
    {
        terrainObject.gameObject.SetActive(false);

        Stack<TerrainObject> pooledObjects;
        if (!m_pool.TryGetValue(terrainObject.PrefabPath, out pooledObjects))
        {
            pooledObjects = new Stack<TerrainObject>();
            m_pool[terrainObject.PrefabPath] = pooledObjects;
        }
        pooledObjects.Push(terrainObject);
    }

    private void DestroyPooledObjects()
    {
        foreach (Stack<TerrainObject> pooledObjects in m_pool.Values)
        {
            foreach (TerrainObject terrainObject in pooledObjects)
            {
                if (terrainObject != null)
                {
                    Destroy(terrainObject.gameObject);
                }
            }
        }
        m_pool.Clear();
    }
    #endregion
}
