// Stand-in for the engine's scene loading (namespace UnityEngine.SceneManagement): the change
// happens at the end of the frame, from the frame driver's scene table (Motor.Scenes).
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Ends the live scene at the end of this frame and builds the named one.</summary>
        public static void LoadScene(string sceneName) => Motor.RequestScene(sceneName);
    }
}
