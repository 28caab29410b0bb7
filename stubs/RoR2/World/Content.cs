// Stand-in for the game's (RoR2) content: RoR2Application (the load event), the game's own buffs
// (RoR2Content.Buffs), SurvivorDef and the body and survivor catalogs, filled from what mods added
// through R2API's ContentAddition when loading finishes (GameHost.FinishLoading). Not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public static partial class RoR2Application
    {
        /// <summary>Raised once the game's content is loaded and its catalogs are built.</summary>
        public static Action onLoad;

        internal static bool loaded;
    }

    public static partial class RoR2Content
    {
        public static partial class Buffs
        {
            public static BuffDef Warbanner;
            public static BuffDef AttackSpeedOnCrit;
        }
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static partial class SurvivorCatalog
    {
        private static SurvivorDef[] survivors = new SurvivorDef[0];

        /// <summary>Every survivor, ordered by desiredSortPosition.</summary>
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivors;

        internal static void Init(IEnumerable<SurvivorDef> defs)
            => survivors = defs.Where(d => d).OrderBy(d => d.desiredSortPosition).ToArray();
    }

    public static partial class BodyCatalog
    {
        private static readonly Dictionary<string, GameObject> bodies = new Dictionary<string, GameObject>();

        /// <summary>The body prefab registered under that name (the prefab's name), or null.</summary>
        public static GameObject FindBodyPrefab(string bodyName)
            => bodyName != null && bodies.TryGetValue(bodyName.Replace("(Clone)", ""), out GameObject prefab) && prefab ? prefab : null;

        internal static void Init(IEnumerable<GameObject> prefabs)
        {
            bodies.Clear();
            foreach (GameObject prefab in prefabs) if (prefab) bodies[prefab.name] = prefab;
        }
    }
}
