// Stand-in for UnityEngine.Random (the engine can't be had here): the members this game calls, as the engine documents them.
using System;

namespace UnityEngine
{
    // One seedable generator shared by every caller, behind a lock.
    public static class Random
    {
        private static readonly object s_lock = new object();
        private static System.Random s_generator = new System.Random();

        // The same seed gives the same sequence of numbers.
        public static void InitState(int seed)
        {
            lock (s_lock)
            {
                s_generator = new System.Random(seed);
            }
        }

        // A float in [0, 1], both ends included.
        public static float value
        {
            get
            {
                const long steps = 1L << 24;
                long n;
                lock (s_lock)
                {
                    n = s_generator.NextInt64(0, steps + 1);
                }
                return (float)((double)n / steps);
            }
        }

        // A float in [minInclusive, maxInclusive].
        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        // An int in [minInclusive, maxExclusive); min when the two are equal, and in
        // (maxExclusive, minInclusive] when min is the larger.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            long n;
            lock (s_lock)
            {
                n = s_generator.NextInt64(0, Math.Abs((long)maxExclusive - minInclusive));
            }
            if (minInclusive < maxExclusive)
            {
                return (int)(minInclusive + n);
            }
            return (int)(minInclusive - n);
        }

        // Hue, saturation and value each drawn uniformly from its range; alpha is 1.
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax)
        {
            float h = Mathf.Lerp(hueMin, hueMax, value);
            float s = Mathf.Lerp(saturationMin, saturationMax, value);
            float v = Mathf.Lerp(valueMin, valueMax, value);
            Color result = Color.HSVToRGB(h, s, v, true);
            result.a = 1.0f;
            return result;
        }
    }
}
