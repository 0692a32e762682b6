// Stand-in for UnityEngine.Terrain, TerrainData, TerrainCollider and SplatPrototype (the engine can't
// be had here): heights and splat maps are kept, so that sampling the terrain reads real values;
// nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public enum MaterialType
        {
            BuiltInStandard = 0,
            BuiltInLegacyDiffuse = 1,
            BuiltInLegacySpecular = 2,
            Custom = 3
        }

        public TerrainData terrainData { get; set; }
        public float heightmapPixelError { get; set; }
        public MaterialType materialType { get; set; }
        public bool drawTreesAndFoliage { get; set; }
        public bool castShadows { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Terrain leftNeighbor { get; private set; }
        public Terrain topNeighbor { get; private set; }
        public Terrain rightNeighbor { get; private set; }
        public Terrain bottomNeighbor { get; private set; }

        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            GameObject go = new GameObject("Terrain");
            go.AddComponent<Terrain>().terrainData = assignTerrain;
            go.AddComponent<TerrainCollider>();
            return go;
        }

        /// <summary>
        /// Does nothing in this stub, while Unity's Flush applies pending terrain changes to its
        /// rendering.
        /// </summary>
        public void Flush()
        {
        }

        public void SetNeighbors(Terrain left, Terrain top, Terrain right, Terrain bottom)
        {
            leftNeighbor = left;
            topNeighbor = top;
            rightNeighbor = right;
            bottomNeighbor = bottom;
        }

        // The height at a world position, interpolated in the heightmap, relative to the terrain's
        // own height.
        public float SampleHeight(Vector3 worldPosition)
        {
            Vector3 local = worldPosition - transform.position;
            Vector3 size = terrainData.size;
            return terrainData.GetInterpolatedHeight(local.x / size.x, local.z / size.z);
        }
    }

    public class TerrainData : Object
    {
        private int m_heightmapResolution = 33;
        private float[,] m_heights = new float[33, 33];
        private float[,,] m_alphamaps = new float[0, 0, 0];

        public int heightmapResolution
        {
            get { return m_heightmapResolution; }
            set
            {
                m_heightmapResolution = value;
                m_heights = new float[value, value];
            }
        }

        public int alphamapResolution { get; set; }
        public int baseMapResolution { get; set; }
        public Vector3 size { get; set; } = new Vector3(1000.0f, 600.0f, 1000.0f);
        public SplatPrototype[] splatPrototypes { get; set; } = new SplatPrototype[0];

        // heights[y, x]: rows along z, columns along x, values from 0 to 1 of the terrain's height.
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0) && y + yBase < m_heightmapResolution; ++y)
                for (int x = 0; x < heights.GetLength(1) && x + xBase < m_heightmapResolution; ++x)
                    m_heights[y + yBase, x + xBase] = Mathf.Clamp01(heights[y, x]);
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            float[,] heights = new float[height, width];
            for (int y = 0; y < height; ++y)
                for (int x = 0; x < width; ++x)
                    heights[y, x] = m_heights[y + yBase, x + xBase];
            return heights;
        }

        // The height in world units at normalized coordinates (0 to 1 across the terrain).
        public float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (m_heightmapResolution - 1);
            float fy = Mathf.Clamp01(y) * (m_heightmapResolution - 1);
            int x0 = Math.Min((int)fx, m_heightmapResolution - 2);
            int y0 = Math.Min((int)fy, m_heightmapResolution - 2);
            float tx = fx - x0, ty = fy - y0;
            float bottom = Mathf.Lerp(m_heights[y0, x0], m_heights[y0, x0 + 1], tx);
            float top = Mathf.Lerp(m_heights[y0 + 1, x0], m_heights[y0 + 1, x0 + 1], tx);
            return Mathf.Lerp(bottom, top, ty) * size.y;
        }

        public void RefreshPrototypes()
        {
        }

        /// <summary>
        /// Ignores x and y and replaces the whole stored map with a copy of the one given, while
        /// Unity writes the map into the existing alphamaps at offset (x, y).
        /// </summary>
        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            m_alphamaps = (float[,,])map.Clone();
        }
    }

    public class TerrainCollider : Collider
    {
    }

    public sealed class SplatPrototype
    {
        public Texture2D texture { get; set; }
    }
}
