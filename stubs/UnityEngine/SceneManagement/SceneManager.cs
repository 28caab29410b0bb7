// Stand-in for Unity's scene management (UnityEngine.SceneManagement): the active scene. SceneHost
// (the marked host part) changes scenes. Not Unity's code.
using System.Collections.Generic;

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

    /// <summary>
    /// The host part (Unity's own loader does this; its API has no such member): load a scene by name.
    /// </summary>
    public static class SceneHost
    {
        private static readonly List<string> buildOrder = new List<string>();

        /// <summary>
        /// Leaves the current scene (every root not kept by DontDestroyOnLoad is destroyed) and makes
        /// the named one active. A name gets the next build index the first time it is loaded.
        /// </summary>
        public static Scene LoadScene(string name)
        {
            GameObject.UnloadScene();
            if (!buildOrder.Contains(name)) buildOrder.Add(name);
            SceneManager.active = new Scene(name, buildOrder.IndexOf(name));
            return SceneManager.active;
        }
    }
}
