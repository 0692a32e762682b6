using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The HUD's overlays drawn over the scene's objects: they are shown and hidden together.
/// </summary>
public class GameObjectOverlayManager : MonoBehaviour
{
    [SerializeField] private List<GameObject> m_overlays = new List<GameObject>();

    public bool Show
    {
        set
        {
            foreach (GameObject overlay in m_overlays)
            {
                overlay.SetActive(value);
            }
        }
    }
}
