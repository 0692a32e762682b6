// Stand-in for the radial blur image effect (the engine's image effects can't be had here): a
// placeholder component; nothing is drawn.
using UnityEngine;

public class RadialBlur : MonoBehaviour
{
}
