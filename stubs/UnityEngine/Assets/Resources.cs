// Stand-in for Unity's engine: Resources.FindObjectsOfTypeAll, every loaded object of a type,
// active or not, scene object or asset. Not Unity's code.
using System.Linq;

namespace UnityEngine
{
    public static partial class Resources
    {
        /// <summary>Every live game object and component (inactive and prefab ones too) and every asset declared loaded.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            HostLoop.loadedAssets.RemoveAll(a => !a);
            var objects = GameObject.SceneObjects().SelectMany(g => g.components.Cast<Object>().Prepend(g));
            return objects.Concat(HostLoop.loadedAssets).OfType<T>().Where(o => o).Distinct().ToArray();
        }
    }
}
