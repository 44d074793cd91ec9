// Stand-in for the Unity engine: scenes. There are no scene files; loading one drops every object not kept with DontDestroyOnLoad.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>The scene changes at the start of the next frame, as in the engine.</summary>
        public static void LoadScene(string sceneName) { EngineHost.s_PendingScene = sceneName; }

        public static Scene GetActiveScene() { return new Scene { name = EngineHost.s_SceneName }; }
    }
}
