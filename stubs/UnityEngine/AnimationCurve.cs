// Stand-in for UnityEngine.AnimationCurve and UnityEngine.Keyframe (the engine can't be had here): the members this game calls, as the engine documents them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    // One key of a curve: a value at a time, with the slopes of the curve arriving at it
    // (inTangent) and leaving it (outTangent).
    [Serializable]
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;
        private float m_InTangent;
        private float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0.0f;
            m_OutTangent = 0.0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }

        public float time
        {
            get { return m_Time; }
            set { m_Time = value; }
        }

        public float value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public float inTangent
        {
            get { return m_InTangent; }
            set { m_InTangent = value; }
        }

        public float outTangent
        {
            get { return m_OutTangent; }
            set { m_OutTangent = value; }
        }
    }

    // Keys sorted by time, joined by cubic Hermite segments; before the first key and after the
    // last the curve holds their values (the engine's default clamping).
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public AnimationCurve()
        {
        }

        // A copy of the keys; setting replaces them all.
        public Keyframe[] keys
        {
            get { return m_Keys.ToArray(); }
            set
            {
                m_Keys = new List<Keyframe>(value ?? new Keyframe[0]);
                SortKeys();
            }
        }

        public int length
        {
            get { return m_Keys.Count; }
        }

        // The index of the new key, or -1 when a key already sits at that time.
        public int AddKey(Keyframe key)
        {
            int index = 0;
            while (index < m_Keys.Count && m_Keys[index].time < key.time)
            {
                index++;
            }
            if (index < m_Keys.Count && m_Keys[index].time == key.time)
            {
                return -1;
            }
            m_Keys.Insert(index, key);
            return index;
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0)
            {
                return 0.0f;
            }
            if (count == 1 || time <= m_Keys[0].time)
            {
                return m_Keys[0].value;
            }
            if (time >= m_Keys[count - 1].time)
            {
                return m_Keys[count - 1].value;
            }

            // The last key at or before time: keys[lo].time <= time < keys[lo + 1].time.
            int lo = 0;
            int hi = count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (m_Keys[mid].time <= time)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            return Interpolate(m_Keys[lo], m_Keys[lo + 1], time);
        }

        private static float Interpolate(Keyframe lhs, Keyframe rhs, float time)
        {
            // An infinite tangent makes a step: the value holds until the next key.
            if (float.IsInfinity(lhs.outTangent) || float.IsInfinity(rhs.inTangent))
            {
                return lhs.value;
            }

            float dx = rhs.time - lhs.time;
            float t = 0.0f;
            float m0 = 0.0f;
            float m1 = 0.0f;
            if (dx != 0.0f)
            {
                t = (time - lhs.time) / dx;
                m0 = lhs.outTangent * dx;
                m1 = rhs.inTangent * dx;
            }

            float t2 = t * t;
            float t3 = t2 * t;
            float a = 2.0f * t3 - 3.0f * t2 + 1.0f;
            float b = t3 - 2.0f * t2 + t;
            float c = t3 - t2;
            float d = -2.0f * t3 + 3.0f * t2;
            return a * lhs.value + b * m0 + c * m1 + d * rhs.value;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0.0f, tangent),
                new Keyframe(timeEnd, valueEnd, tangent, 0.0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(
                new Keyframe(timeStart, valueStart, 0.0f, 0.0f),
                new Keyframe(timeEnd, valueEnd, 0.0f, 0.0f));
        }

        private void SortKeys()
        {
            // OrderBy is stable, so keys at the same time keep their order.
            m_Keys = m_Keys.OrderBy(key => key.time).ToList();
        }
    }
}
