/*
 * Every frame, advances each listed material's main texture offset by its speed times the frame
 * time, skipping entries with no material.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ScrollingTexturesManager : MonoBehaviour
{
    [Serializable]
    private struct SScrollingTexture
    {
        public Material Material;
        public Vector2 Speed;
    }

    [SerializeField] private List<SScrollingTexture> m_scrollingTextures = null;

    private void Update()
    {
        for (int i = 0, count = m_scrollingTextures.Count; i < count; i++)
        {
            SScrollingTexture scrollingTexture = m_scrollingTextures[i];
            if (scrollingTexture.Material != null)
            {
                float x = scrollingTexture.Material.mainTextureOffset.x + scrollingTexture.Speed.x * Time.deltaTime;
                float y = scrollingTexture.Material.mainTextureOffset.y + scrollingTexture.Speed.y * Time.deltaTime;

                // Subtracting one keeps each offset within about -1..1; with a repeating texture,
                // 1.02 becoming 0.02 shows no visible jump.
                if (Mathf.Abs(x) > 1.0f) x -= Mathf.Sign(x);
                if (Mathf.Abs(y) > 1.0f) y -= Mathf.Sign(y);

                scrollingTexture.Material.mainTextureOffset = new Vector2(x, y);
            }
        }
    }
}
