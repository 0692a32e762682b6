// Stand-in for LibNoise's Perlin generator (the LibNoise library isn't used here): fractal gradient noise.
using System;

namespace LibNoise.Generator
{
    /// <summary>
    /// Fractal gradient noise: six octaves of gradient noise, each at twice the frequency and half
    /// the amplitude of the one before, summed and divided by the summed amplitudes, so the value
    /// stays in [-1, 1]. The lattice is shuffled from a fixed seed, so the same point always gives
    /// the same value. Read-only once built, so worker threads may sample it.
    /// </summary>
    public class Perlin : ModuleBase
    {
        private const int Seed = 0;
        private const int OctaveCount = 6;
        private const double Lacunarity = 2.0;
        private const double Persistence = 0.5;
        /// <summary>
        /// Gradient noise is zero on the lattice points; each octave is shifted by this much more
        /// than the one before, so that those zeros don't line up across octaves.
        /// </summary>
        private const double OctaveShift = 31.7;

        /// <summary>
        /// 0 to 255 shuffled, written twice so that a hash plus an index below 256 needs no wrap.
        /// </summary>
        private readonly int[] m_permutation = new int[512];

        public Perlin()
        {
            int[] values = new int[256];
            for (int i = 0; i < values.Length; ++i)
            {
                values[i] = i;
            }

            Random random = new Random(Seed);
            for (int i = values.Length - 1; i > 0; --i)
            {
                int j = random.Next(i + 1);
                int swap = values[i];
                values[i] = values[j];
                values[j] = swap;
            }

            for (int i = 0; i < m_permutation.Length; ++i)
            {
                m_permutation[i] = values[i & 255];
            }
        }

        public override double GetValue(double x, double y, double z)
        {
            double sum = 0.0;
            double amplitudeSum = 0.0;
            double amplitude = 1.0;
            double frequency = 1.0;
            for (int octave = 0; octave < OctaveCount; ++octave)
            {
                double shift = octave * OctaveShift;
                sum += amplitude * GradientNoise(x * frequency + shift, y * frequency + shift, z * frequency + shift);
                amplitudeSum += amplitude;
                amplitude *= Persistence;
                frequency *= Lacunarity;
            }

            // A single octave can overshoot 1 very slightly at a few points.
            return Math.Clamp(sum / amplitudeSum, -1.0, 1.0);
        }

        /// <summary>
        /// One octave: each corner of the unit cube around the point hashes to a gradient; the dot
        /// products of those gradients with the offsets to the point are blended with a smooth
        /// curve.
        /// </summary>
        private double GradientNoise(double x, double y, double z)
        {
            double floorX = Math.Floor(x);
            double floorY = Math.Floor(y);
            double floorZ = Math.Floor(z);
            int cellX = (int)((long)floorX & 255);
            int cellY = (int)((long)floorY & 255);
            int cellZ = (int)((long)floorZ & 255);
            double fx = x - floorX;
            double fy = y - floorY;
            double fz = z - floorZ;

            double u = Fade(fx);
            double v = Fade(fy);
            double w = Fade(fz);

            int a = m_permutation[cellX] + cellY;
            int aa = m_permutation[a] + cellZ;
            int ab = m_permutation[a + 1] + cellZ;
            int b = m_permutation[cellX + 1] + cellY;
            int ba = m_permutation[b] + cellZ;
            int bb = m_permutation[b + 1] + cellZ;

            double x00 = Lerp(u, Gradient(m_permutation[aa], fx, fy, fz), Gradient(m_permutation[ba], fx - 1.0, fy, fz));
            double x10 = Lerp(u, Gradient(m_permutation[ab], fx, fy - 1.0, fz), Gradient(m_permutation[bb], fx - 1.0, fy - 1.0, fz));
            double x01 = Lerp(u, Gradient(m_permutation[aa + 1], fx, fy, fz - 1.0), Gradient(m_permutation[ba + 1], fx - 1.0, fy, fz - 1.0));
            double x11 = Lerp(u, Gradient(m_permutation[ab + 1], fx, fy - 1.0, fz - 1.0), Gradient(m_permutation[bb + 1], fx - 1.0, fy - 1.0, fz - 1.0));

            return Lerp(w, Lerp(v, x00, x10), Lerp(v, x01, x11));
        }

        /// <summary>
        /// 6t^5 - 15t^4 + 10t^3: 0 at 0, 1 at 1, flat at both ends.
        /// </summary>
        private static double Fade(double t)
        {
            return t * t * t * (t * (t * 6.0 - 15.0) + 10.0);
        }

        private static double Lerp(double t, double from, double to)
        {
            return from + t * (to - from);
        }

        /// <summary>
        /// Dot product of (x, y, z) with one of the twelve directions from a cube's centre to the
        /// middles of its edges, picked by the hash (four of them twice, to make sixteen).
        /// </summary>
        private static double Gradient(int hash, double x, double y, double z)
        {
            switch (hash & 15)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x + z;
                case 5: return -x + z;
                case 6: return x - z;
                case 7: return -x - z;
                case 8: return y + z;
                case 9: return -y + z;
                case 10: return y - z;
                case 11: return -y - z;
                case 12: return x + y;
                case 13: return -y + z;
                case 14: return -x + y;
                default: return -y - z;
            }
        }
    }
}
