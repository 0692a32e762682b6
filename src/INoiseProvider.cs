/*
 * Contract for sampling one float noise value at a 2D point x, z.
 */
using LibNoise;
using LibNoise.Generator;

public interface INoiseProvider
{
    float GetValue(float x, float z);
}
