// Stand-in for the game's (RoR2) effects: effect prefabs (EffectComponent) known to EffectCatalog,
// spawned by EffectManager at an EffectData's place, rotation and scale; an effect removes itself
// when its time is up. Nothing is drawn. Not the game's code.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }

    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public partial class EffectComponent : MonoBehaviour
    {
        public bool applyScale;
        /// <summary>Seconds the effect lives once spawned.</summary>
        [SerializeField] private float duration = 2f;
        /// <summary>What EffectManager spawned it with.</summary>
        public EffectData effectData;

        private void Start()
        {
            if (effectData == null) return;
            if (applyScale) transform.localScale = Vector3.one * effectData.scale;
            Destroy(gameObject, duration);
        }
    }

    public static partial class EffectCatalog
    {
        private static readonly List<GameObject> prefabs = new List<GameObject>();

        /// <summary>The index of an effect prefab in the catalog, or Invalid.</summary>
        public static EffectIndex FindEffectIndexFromPrefab(GameObject effectPrefab)
        {
            int index = effectPrefab ? prefabs.IndexOf(effectPrefab) : -1;
            return (EffectIndex)index;
        }

        internal static GameObject GetPrefab(EffectIndex index)
            => index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index] : null;

        internal static void Init(IEnumerable<GameObject> effectPrefabs)
        {
            prefabs.Clear();
            foreach (GameObject prefab in effectPrefabs)
                if (prefab && prefab.GetComponent<EffectComponent>() && !prefabs.Contains(prefab)) prefabs.Add(prefab);
        }
    }

    public static partial class EffectManager
    {
        /// <summary>Spawns an effect; transmit would send it to the other players, and over the
        /// loopback every player shares this one scene, so it appears once.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            if (!effectPrefab.GetComponent<EffectComponent>())
            {
                Debug.LogError("EffectManager: " + effectPrefab.name + " has no EffectComponent");
                return;
            }
            GameObject instance = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            instance.GetComponent<EffectComponent>().effectData = effectData;
        }

        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
            => SpawnEffect(EffectCatalog.GetPrefab(effectIndex), effectData, transmit);

        public static void SimpleImpactEffect(GameObject effectPrefab, Vector3 hitPos, Vector3 normal, bool transmit)
            => SpawnEffect(effectPrefab, new EffectData
            {
                origin = hitPos,
                rotation = normal == Vector3.zero ? Quaternion.identity : Quaternion.LookRotation(normal)
            }, transmit);
    }
}
