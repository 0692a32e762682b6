// Stand-in for the uSky Pro sky plug-in (the plug-in can't be had here): a sky component with nothing in it.
using UnityEngine;

/// <summary>
/// The sky: EnvironmentManager instantiates it from a prefab and parents it; nothing is drawn.
/// </summary>
public class uSkyPro : MonoBehaviour
{
}
