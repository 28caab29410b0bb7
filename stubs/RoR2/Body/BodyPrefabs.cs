// Stand-in for the game's own body and display prefabs (Commando, the monsters): built here from the
// game's components and kept under an inactive holder, as loaded prefabs are, so they never wake.
// The game's content factory for the host (GameHost publishes them); not the game's code.
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    internal static class BodyPrefabs
    {
        private const float CapsuleHeight = 1.82f;
        private const float CapsuleRadius = 0.5f;

        private static GameObject holder;

        /// <summary>The survivor Commando's body, with the game's Commando stats.</summary>
        internal static GameObject CommandoBody()
        {
            GameObject prefab = Body("CommandoBody", "mdlCommandoDualies", TeamIndex.Player);
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            body.baseNameToken = "COMMANDO_BODY_NAME";
            body.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            body.baseMaxHealth = 110f;
            body.levelMaxHealth = 33f;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseMoveSpeed = 7f;
            body.baseJumpPower = 15f;
            body.baseDamage = 12f;
            body.levelDamage = 2.4f;
            body.baseAttackSpeed = 1f;
            body.baseCrit = 1f;
            return prefab;
        }

        /// <summary>Commando's figure on the character select screen: a model, no body.</summary>
        internal static GameObject CommandoDisplay()
        {
            var display = new GameObject("CommandoDisplay");
            display.transform.SetParent(Holder(), false);
            var model = new GameObject("mdlCommandoDualies");
            // The display here is two empty objects; the game's CommandoDisplay carries the
            // rendered, animated Commando model.
            model.transform.SetParent(display.transform, false);
            return display;
        }

        /// <summary>The big monsters, published as champions.</summary>
        private static readonly string[] Champions =
            { "TitanBody", "BeetleQueenBody", "ClayBossBody", "ImpBossBody", "VagrantBody", "GrandParentBody" };

        /// <summary>A monster body (as "LemurianBruiserBody") with its health and damage.</summary>
        internal static GameObject Monster(string bodyName, float maxHealth, float damage)
        {
            GameObject prefab = Body(bodyName, "mdl" + bodyName.Replace("Body", ""), TeamIndex.Monster);
            CharacterBody body = prefab.GetComponent<CharacterBody>();
            // For "LemurianBruiserBody" this gives LEMURIANBRUISERBODY_NAME; the game's own tokens
            // put an underscore before BODY, as LEMURIANBRUISER_BODY_NAME.
            body.baseNameToken = bodyName.ToUpperInvariant() + "_NAME";
            body.baseMaxHealth = maxHealth;
            body.levelMaxHealth = maxHealth * 0.3f;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            body.baseRegen = 0f;
            // Every monster gets move speed 6 here, where the game's monster bodies each have
            // their own speed.
            body.baseMoveSpeed = 6f;
            body.baseCrit = 0f;
            // Only the six names in Champions count here; the game also marks other bosses, such
            // as the worms, as champions.
            body.isChampion = System.Array.IndexOf(Champions, bodyName) >= 0;
            return prefab;
        }

        /// <summary>
        /// A body: the root is the centre of its capsule; under it ModelBase holds the model, whose
        /// hurt box (on entityPrecise) leads to the body's health.
        /// </summary>
        private static GameObject Body(string bodyName, string modelName, TeamIndex team)
        {
            var root = new GameObject(bodyName);
            root.transform.SetParent(Holder(), false);

            root.AddComponent<NetworkIdentity>();
            CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
            capsule.height = CapsuleHeight;
            capsule.radius = CapsuleRadius;
            root.AddComponent<CharacterBody>();
            HealthComponent health = root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>().teamIndex = team;
            root.AddComponent<CharacterMotor>();
            root.AddComponent<InputBankTest>();
            root.AddComponent<CharacterDirection>();

            var bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            bodyMachine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            weaponMachine.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weaponMachine.mainStateType = new SerializableEntityStateType(typeof(Idle));

            SkillLocator skills = root.AddComponent<SkillLocator>();
            skills.primary = root.AddComponent<GenericSkill>();
            skills.secondary = root.AddComponent<GenericSkill>();
            skills.utility = root.AddComponent<GenericSkill>();
            skills.special = root.AddComponent<GenericSkill>();

            SetStateOnHurt stun = root.AddComponent<SetStateOnHurt>();
            stun.targetStateMachine = bodyMachine;
            stun.idleStateMachine = new[] { weaponMachine };

            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(root.transform, false);
            modelBase.transform.localPosition = Vector3.down * (CapsuleHeight * 0.5f);
            var model = new GameObject(modelName);
            model.transform.SetParent(modelBase.transform, false);
            model.AddComponent<CharacterModel>().body = root.GetComponent<CharacterBody>();
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();

            var boxObject = new GameObject("MainHurtBox") { layer = LayerIndex.entityPrecise.intVal };
            boxObject.transform.SetParent(model.transform, false);
            CapsuleCollider boxCollider = boxObject.AddComponent<CapsuleCollider>();
            boxCollider.height = CapsuleHeight;
            boxCollider.radius = CapsuleRadius;
            boxCollider.center = Vector3.up * (CapsuleHeight * 0.5f);
            HurtBox box = boxObject.AddComponent<HurtBox>();
            box.healthComponent = health;
            box.hurtBoxGroup = group;
            box.isBullseye = true;
            group.hurtBoxes = new[] { box };
            group.mainHurtBox = box;
            group.bullseyeCount = 1;

            ModelLocator locator = root.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            locator.modelTransform = model.transform;
            return root;
        }

        /// <summary>The inactive, scene-surviving parent of the prefabs.</summary>
        private static Transform Holder()
        {
            if (!holder)
            {
                holder = new GameObject("BodyPrefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }
    }
}
