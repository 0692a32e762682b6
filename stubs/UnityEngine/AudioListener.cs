// Stand-in for UnityEngine.AudioListener (the engine can't be had here): a placeholder; nothing is heard.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
    }
}
