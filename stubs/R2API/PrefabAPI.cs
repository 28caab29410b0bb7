// Stand-in for R2API's PrefabAPI: InstantiateClone copies a prefab into a new prefab that never wakes
// (kept under an inactive holder) and, when asked, gives it a network identity. Not R2API's code.
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        private static GameObject holder;

        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork)
        {
            if (!holder)
            {
                holder = new GameObject("PrefabAPI clones");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            GameObject clone = Object.Instantiate(g, holder.transform, false);
            clone.name = nameToSet;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }
}
