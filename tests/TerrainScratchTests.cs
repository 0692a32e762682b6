using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using LibNoise.Generator;
using UnityEngine;
using Xunit;

/// <summary>
/// The terrain built around a fake straight track, as EnvironmentManager drives it: generator,
/// then decorator, frame by frame.
/// </summary>
public class TerrainScratchTests : EngineTest
{
    private const float TrackStartX = -400.0f;
    private const float TrackEndX = 400.0f;
    private const float TrackHalfWidth = 10.0f;

    private TerrainGenerator m_generator;
    private TerrainDecorator m_decorator;
    private Heightmap m_heightmap;

    private static float TrackHeight(float x)
    {
        return 5.0f + 10.0f * Mathf.Sin(x / 80.0f);
    }

    private void GenerateEnvironment()
    {
        GameObject rockPrefab = EngineHost.CreatePrefab("Rock");
        rockPrefab.AddComponent<TerrainObject>();
        rockPrefab.AddComponent<BoxCollider>().size = new Vector3(4.0f, 4.0f, 4.0f);
        Resources.Register("TerrainObjects/Rock", rockPrefab);

        TerrainGenerator generatorPrefab = EngineHost.CreatePrefab("TerrainGenerator").AddComponent<TerrainGenerator>();
        TerrainDecorator decoratorPrefab = EngineHost.CreatePrefab("TerrainDecorator").AddComponent<TerrainDecorator>();
        SetField(decoratorPrefab, "m_terrainObjectPrefabs", new List<TerrainObject> { rockPrefab.GetComponent<TerrainObject>() });

        m_generator = UnityEngine.Object.Instantiate(generatorPrefab);
        m_decorator = UnityEngine.Object.Instantiate(decoratorPrefab);
        m_decorator.TerrainGenerator = m_generator;

        m_heightmap = new Heightmap(1200.0f, 1200.0f, 600, 600, generatorPrefab.TrackMaskHeightOffset);
        for (float x = TrackStartX; x <= TrackEndX; x += 1.0f)
        {
            for (float z = -TrackHalfWidth; z <= TrackHalfWidth; z += 2.0f)
            {
                m_heightmap.AddPosition(new Vector3(x, TrackHeight(x), z));
            }
        }

        m_generator.StartGenerate(m_heightmap);
        RunWhile(() => m_generator.IsGenerating() || m_generator.Continuous);
        m_decorator.StartDecorate(m_heightmap);
        RunWhile(() => m_decorator.IsDecorating());
    }

    private static void RunWhile(Func<bool> condition)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < 60.0, "still running after a minute");
            EngineHost.Step();
            Thread.Sleep(1);
        }
    }

    private static T GetField<T>(object target, string name)
    {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    private List<TerrainObject> PlacedObjects()
    {
        return m_decorator.GetComponentsInChildren<TerrainObject>().Where(o => o.gameObject.activeSelf).ToList();
    }

    [Fact]
    public void GroundStaysUnderTheTrackAndFollowsTheNoiseAwayFromIt()
    {
        GenerateEnvironment();

        int sideLength = GetField<int>(m_generator, "m_sideLength");
        int height = GetField<int>(m_generator, "m_height");
        int resolution = GetField<int>(m_generator, "m_heightmapResolution");
        float baseAltitude = GetField<float>(m_generator, "m_baseAltitude");
        float noiseScale = GetField<float>(m_generator, "m_noiseScale");
        NoiseProvider<Perlin> noise = new NoiseProvider<Perlin>();
        Func<float, float, float> noiseHeight = (x, z) => baseAltitude + height * noise.GetValue(noiseScale * x / sideLength, noiseScale * z / sideLength);

        // On the track the ground is below it, even where the noise alone would rise above it.
        int numMasked = 0;
        for (float x = TrackStartX + 20.0f; x <= TrackEndX - 20.0f; x += 7.0f)
        {
            for (float z = -TrackHalfWidth; z <= TrackHalfWidth; z += 5.0f)
            {
                Assert.True(m_generator.GetHeight(x, z) < TrackHeight(x), "ground above the track at " + x + ", " + z);
                if (noiseHeight(x, z) > TrackHeight(x))
                    ++numMasked;
            }
        }
        Assert.True(numMasked > 100);

        // Far from the track the ground is the noise, on the terrain's height samples.
        float step = (float)sideLength / (resolution - 1);
        List<float> farHeights = new List<float>();
        for (int i = -100; i <= 100; i += 10)
        {
            float x = i * step;
            float z = 100 * step;
            farHeights.Add(m_generator.GetHeight(x, z));
            Assert.Equal(noiseHeight(x, z), farHeights[farHeights.Count - 1], 2);
        }
        Assert.True(farHeights.Max() - farHeights.Min() > 20.0f);
    }

    [Fact]
    public void TerrainObjectsStandOnTheGroundOffTheTrack()
    {
        GenerateEnvironment();

        List<TerrainObject> objects = PlacedObjects();
        Assert.True(objects.Count > 100);
        foreach (TerrainObject terrainObject in objects)
        {
            Vector3 position = terrainObject.transform.position;
            float dx = Mathf.Max(0.0f, Mathf.Max(TrackStartX - position.x, position.x - TrackEndX));
            float dz = Mathf.Max(0.0f, Mathf.Abs(position.z) - TrackHalfWidth);
            Assert.True(dx * dx + dz * dz > 15.0f * 15.0f, "object on the track at " + position);
            Assert.Equal(m_generator.GetHeight(position.x, position.z), position.y, 3);
            Assert.Equal("Rock", terrainObject.PrefabPath);
        }
    }

    [Fact]
    public void SavedTerrainObjectsComeBack()
    {
        GenerateEnvironment();

        EnvironmentManager.EnvironmentSaveData saved = new EnvironmentManager.EnvironmentSaveData();
        m_decorator.BuildSaveDataFromTerrainObjects(saved);
        m_decorator.ClearProcedural(true);
        EngineHost.Step();
        Assert.Empty(m_decorator.GetComponentsInChildren<TerrainObject>());

        m_decorator.SpawnTerrainObjectsFromSaveData(saved, "TerrainObjects/");
        EnvironmentManager.EnvironmentSaveData loaded = new EnvironmentManager.EnvironmentSaveData();
        m_decorator.BuildSaveDataFromTerrainObjects(loaded);

        Assert.Equal(saved.m_terrainObjects.Length, PlacedObjects().Count);
        Assert.Equal(saved.m_terrainObjects.Length, loaded.m_terrainObjects.Length);
        for (int i = 0; i < saved.m_terrainObjects.Length; ++i)
        {
            Assert.Equal(saved.m_terrainObjects[i].m_prefabPath, loaded.m_terrainObjects[i].m_prefabPath);
            Assert.True(Vector3.Distance(saved.m_terrainObjects[i].m_position, loaded.m_terrainObjects[i].m_position) < 1e-3f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(saved.m_terrainObjects[i].m_angles), Quaternion.Euler(loaded.m_terrainObjects[i].m_angles)) < 1e-2f);
            Assert.True(Vector3.Distance(saved.m_terrainObjects[i].m_scale, loaded.m_terrainObjects[i].m_scale) < 1e-4f);
        }
    }

    [Fact]
    public void AnOrnamentPushesAwayTheTerrainObjectsItOverlaps()
    {
        GenerateEnvironment();

        List<TerrainObject> objects = PlacedObjects();
        Vector3 hit = objects[0].transform.position;
        TrackOrnament_Simple ornament = new GameObject("Ornament").AddComponent<TrackOrnament_Simple>();
        ornament.gameObject.AddComponent<BoxCollider>().size = new Vector3(3.0f, 3.0f, 3.0f);
        ornament.transform.position = hit + new Vector3(2.0f, 0.0f, 0.0f);

        m_decorator.CheckIntersectionWithOrnament(ornament);
        EngineHost.Step();

        List<TerrainObject> left = PlacedObjects();
        Assert.DoesNotContain(left, o => o.transform.position == hit);
        Assert.True(left.Count >= objects.Count - 2);
    }
}
