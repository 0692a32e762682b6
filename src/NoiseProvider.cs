/*
 * Wraps a LibNoise module built with its defaults, sampling it at height zero and mapping -1..1 to
 * 0..1.
 */
using UnityEngine;
using LibNoise;
using LibNoise.Models;

public class NoiseProvider<T> : INoiseProvider where T : ModuleBase, new()
{
    private T m_noiseGenerator;

    public NoiseProvider()
    {
        m_noiseGenerator = new T();
    }

    public float GetValue(float x, float z)
    {
        return (float)(m_noiseGenerator.GetValue(x, 0.0, z) * 0.5) + 0.5f;
    }
}
