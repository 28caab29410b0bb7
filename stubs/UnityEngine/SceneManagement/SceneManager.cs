// Stand-in for Unity's scene management (UnityEngine.SceneManagement): the active scene. HostLoop.LoadScene
// (the engine's marked host part) changes scenes. Not Unity's code.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }
        /// <summary>Unique to each loaded scene, a scene loaded again included.</summary>
        public int handle { get; }

        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }
    }

    public static class SceneManager
    {
        internal static Scene active = new Scene("", 0);

        public static Scene GetActiveScene() => active;
    }
}
