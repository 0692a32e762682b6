// Stand-in for EZ Camera Shake's CameraShaker (the plug-in can't be had here): a component on a camera
// whose shakes, each fading in then out, move the camera from its rest pose by the sum of their offsets.
using System.Collections.Generic;
using UnityEngine;

namespace EZCameraShake
{
    public class CameraShaker : MonoBehaviour
    {
        private class Shake
        {
            public float Magnitude;
            public float Roughness;
            public float FadeInDuration;
            public float FadeOutDuration;
            public Vector3 PositionInfluence;
            public Vector3 RotationInfluence;
            public float Fade;
            public float Tick;
            public Vector3 Seed;
            public CameraShakeState State;
        }

        private readonly List<Shake> m_shakes = new List<Shake>();
        private Vector3 m_restPosition;
        private Vector3 m_restEulerAngles;

        /// <summary>
        /// This stub only records the rest pose that every shake offset is added to. The plug-in's
        /// Awake also sets the static CameraShaker.Instance, which this stub never sets.
        /// </summary>
        private void Awake()
        {
            m_restPosition = transform.localPosition;
            m_restEulerAngles = transform.localEulerAngles;
        }

        /// <summary>
        /// This stub returns nothing. The plug-in's ShakeOnce returns the CameraShakeInstance it
        /// starts, so a caller can hold on to it.
        /// </summary>
        public void ShakeOnce(float magnitude, float roughness, float fadeInTime, float fadeOutTime, Vector3 posInfluence, Vector3 rotInfluence)
        {
            Shake shake = new Shake();
            shake.Magnitude = magnitude;
            shake.Roughness = roughness;
            shake.FadeInDuration = fadeInTime;
            shake.FadeOutDuration = fadeOutTime;
            shake.PositionInfluence = posInfluence;
            shake.RotationInfluence = rotInfluence;
            shake.Fade = fadeInTime > 0.0f ? 0.0f : 1.0f;
            shake.State = fadeInTime > 0.0f ? CameraShakeState.FadingIn : CameraShakeState.FadingOut;
            shake.Seed = new Vector3(Random.Range(-100.0f, 100.0f), Random.Range(-100.0f, 100.0f), Random.Range(-100.0f, 100.0f));
            m_shakes.Add(shake);
        }

        private void Update()
        {
            Vector3 position = Vector3.zero;
            Vector3 rotation = Vector3.zero;
            for (int i = m_shakes.Count - 1; i >= 0; --i)
            {
                Shake shake = m_shakes[i];
                if (shake.State == CameraShakeState.FadingIn)
                {
                    shake.Fade += Time.deltaTime / shake.FadeInDuration;
                    if (shake.Fade >= 1.0f)
                    {
                        shake.Fade = 1.0f;
                        shake.State = CameraShakeState.FadingOut;
                    }
                }
                else if (shake.State == CameraShakeState.FadingOut)
                {
                    shake.Fade = shake.FadeOutDuration > 0.0f ? shake.Fade - Time.deltaTime / shake.FadeOutDuration : 0.0f;
                    if (shake.Fade <= 0.0f)
                    {
                        shake.State = CameraShakeState.Inactive;
                        m_shakes.RemoveAt(i);
                        continue;
                    }
                }

                // A smooth wobble in -1..1 on each axis, faster with the roughness.
                shake.Tick += Time.deltaTime * shake.Roughness;
                Vector3 noise = new Vector3(Noise(shake.Tick + shake.Seed.x), Noise(shake.Tick + shake.Seed.y), Noise(shake.Tick + shake.Seed.z));
                noise *= shake.Magnitude * shake.Fade;
                position += Vector3.Scale(noise, shake.PositionInfluence);
                rotation += Vector3.Scale(noise, shake.RotationInfluence);
            }
            transform.localPosition = m_restPosition + position;
            transform.localEulerAngles = m_restEulerAngles + rotation;
        }

        private static float Noise(float x)
        {
            return (Mathf.Sin(x * 2.1f) + Mathf.Sin(x * 3.7f + 1.3f)) * 0.5f;
        }
    }
}
