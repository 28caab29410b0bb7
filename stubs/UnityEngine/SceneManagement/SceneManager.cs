// Stand-in for Unity's scene management (UnityEngine.SceneManagement): the active scene. HostLoop.LoadScene
// (the engine's marked host part) changes scenes. Not Unity's code.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }
        public int buildIndex { get; }

        internal Scene(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }
    }

    public static class SceneManager
    {
        internal static Scene active = new Scene("", -1);

        public static Scene GetActiveScene() => active;
    }
}
