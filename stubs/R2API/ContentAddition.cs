// Stand-in for R2API's ContentAddition: mods hand their bodies, survivors, buffs, skills and entity
// states to the game's content, which the catalogs take up when loading finishes. Not R2API's code.
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace R2API
{
    public static partial class ContentAddition
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static readonly HashSet<Type> entityStates = new HashSet<Type>();

        public static bool AddBody(GameObject bodyPrefab)
        {
            if (!bodyPrefab || !bodyPrefab.GetComponent<CharacterBody>() || bodies.Contains(bodyPrefab)) return false;
            bodies.Add(bodyPrefab);
            return true;
        }

        public static bool AddSurvivorDef(SurvivorDef survivorDef)
        {
            if (!survivorDef || !survivorDef.bodyPrefab || survivors.Contains(survivorDef)) return false;
            survivors.Add(survivorDef);
            return true;
        }

        public static bool AddBuffDef(BuffDef buffDef)
        {
            if (!buffDef) return false;
            // This stub registers the buff with BuffCatalog at once; R2API instead hands it to the
            // calling mod's content pack, which the catalog takes up when content loads.
            BuffCatalog.Register(buffDef);
            return true;
        }

        public static bool AddSkillDef(SkillDef skillDef)
        {
            if (!skillDef || skillDefs.Contains(skillDef)) return false;
            skillDefs.Add(skillDef);
            return true;
        }

        public static bool AddSkillFamily(SkillFamily skillFamily)
        {
            if (!skillFamily || skillFamilies.Contains(skillFamily)) return false;
            skillFamilies.Add(skillFamily);
            return true;
        }

        /// <summary>Registers an entity state type; wasAdded is false when it was already there.</summary>
        public static void AddEntityState<T>(out bool wasAdded) where T : EntityStates.EntityState
            => wasAdded = entityStates.Add(typeof(T));

        internal static void Clear()
        {
            bodies.Clear();
            survivors.Clear();
            skillDefs.Clear();
            skillFamilies.Clear();
            entityStates.Clear();
        }
    }
}
