// Stand-in for UnityEngine.Color and UnityEngine.Color32 (the engine can't be had here): the members this game calls, as the engine documents them.
using System;
using System.Globalization;

namespace UnityEngine
{
    // Red, green, blue and alpha as floats, nominally in [0, 1].
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = 1.0f;
        }

        public static Color red { get { return new Color(1.0f, 0.0f, 0.0f, 1.0f); } }
        public static Color green { get { return new Color(0.0f, 1.0f, 0.0f, 1.0f); } }
        public static Color white { get { return new Color(1.0f, 1.0f, 1.0f, 1.0f); } }
        public static Color black { get { return new Color(0.0f, 0.0f, 0.0f, 1.0f); } }
        public static Color yellow { get { return new Color(1.0f, 0.92156863f, 0.015686275f, 1.0f); } }
        public static Color magenta { get { return new Color(1.0f, 0.0f, 1.0f, 1.0f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f, 1.0f); } }
        public static Color grey { get { return new Color(0.5f, 0.5f, 0.5f, 1.0f); } }

        // t is clamped to [0, 1].
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(
                a.r + (b.r - a.r) * t,
                a.g + (b.g - a.g) * t,
                a.b + (b.b - a.b) * t,
                a.a + (b.a - a.a) * t);
        }

        // H, S and V in [0, 1]; with hdr false the result is clamped to [0, 1]. Alpha is 1.
        public static Color HSVToRGB(float H, float S, float V, bool hdr)
        {
            Color result = white;
            if (S == 0.0f)
            {
                result.r = V;
                result.g = V;
                result.b = V;
                return result;
            }
            if (V == 0.0f)
            {
                result.r = 0.0f;
                result.g = 0.0f;
                result.b = 0.0f;
                return result;
            }

            float h = H * 6.0f;
            int sector = (int)Math.Floor(h);
            float t = h - sector;
            float p = V * (1.0f - S);
            float q = V * (1.0f - S * t);
            float u = V * (1.0f - S * (1.0f - t));
            switch (sector)
            {
                case 0:
                case 6:
                    result.r = V; result.g = u; result.b = p;
                    break;
                case 1:
                    result.r = q; result.g = V; result.b = p;
                    break;
                case 2:
                    result.r = p; result.g = V; result.b = u;
                    break;
                case 3:
                    result.r = p; result.g = q; result.b = V;
                    break;
                case 4:
                    result.r = u; result.g = p; result.b = V;
                    break;
                case 5:
                case -1:
                    result.r = V; result.g = p; result.b = q;
                    break;
                default:
                    result.r = 0.0f; result.g = 0.0f; result.b = 0.0f;
                    break;
            }
            if (!hdr)
            {
                result.r = Mathf.Clamp01(result.r);
                result.g = Mathf.Clamp01(result.g);
                result.b = Mathf.Clamp01(result.b);
            }
            return result;
        }

        public static Color operator *(Color a, float b)
        {
            return new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        }

        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255.0f, c.g / 255.0f, c.b / 255.0f, c.a / 255.0f);
        }

        // Approximate, as the engine's: compares the colours as 4D vectors.
        public static bool operator ==(Color lhs, Color rhs)
        {
            float dr = lhs.r - rhs.r;
            float dg = lhs.g - rhs.g;
            float db = lhs.b - rhs.b;
            float da = lhs.a - rhs.a;
            return dr * dr + dg * dg + db * db + da * da < 9.99999944E-11f;
        }

        public static bool operator !=(Color lhs, Color rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object other)
        {
            return other is Color && Equals((Color)other);
        }

        /// <summary>
        /// Components are compared here with float ==, so a colour holding NaN is not Equal to
        /// itself, unlike Unity, whose Equals compares each channel with float.Equals and so treats
        /// NaN as equal to NaN.
        /// </summary>
        public bool Equals(Color other)
        {
            return r == other.r && g == other.g && b == other.b && a == other.a;
        }

        public override int GetHashCode()
        {
            return r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        }

        public override string ToString()
        {
            return ToString(null);
        }

        public string ToString(string format)
        {
            if (string.IsNullOrEmpty(format))
            {
                format = "F3";
            }
            CultureInfo culture = CultureInfo.InvariantCulture;
            return "RGBA(" + r.ToString(format, culture) + ", " + g.ToString(format, culture) + ", " + b.ToString(format, culture) + ", " + a.ToString(format, culture) + ")";
        }
    }

    // Red, green, blue and alpha as bytes.
    [Serializable]
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        // Each channel is clamped to [0, 1] and scaled to [0, 255], rounding to nearest.
        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        private static byte ToByte(float channel)
        {
            return (byte)Mathf.Round(Mathf.Clamp01(channel) * 255.0f);
        }

        public override string ToString()
        {
            return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
        }
    }
}
