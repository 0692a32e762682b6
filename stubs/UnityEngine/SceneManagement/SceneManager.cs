// Stand-in for UnityEngine.SceneManagement.SceneManager (the engine can't be had here): the scene is
// loaded at the start of the next frame, by the scene builder the host registered under that name.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static void LoadScene(string sceneName)
        {
            EngineHost.RequestScene(sceneName);
        }
    }
}
