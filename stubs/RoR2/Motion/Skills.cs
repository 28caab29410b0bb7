// Stand-in for the game's skills (RoR2.GenericSkill, RoR2.SkillLocator, RoR2.Skills.SkillDef,
// RoR2.Skills.SkillFamily, RoR2.ViewablesCatalog.Node): a skill slot takes its skill from its family
// or from the strongest override, keeps stock and recharges it, and on activation puts the skill's
// state on the named state machine when that machine lets itself be interrupted. Not the game's code.
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 1f;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        /// <summary>The recharge waits while the skill's state runs.</summary>
        public bool beginSkillCooldownOnSkillEnd;
        /// <summary>The slot gets full stock whenever this skill becomes its skill.</summary>
        public bool fullRestockOnAssign = true;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public bool isCombatSkill = true;
        /// <summary>Sprinting ends the skill's running state.</summary>
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        /// <summary>Activated on a fresh press only, not while the button is held.</summary>
        public bool mustKeyPress;
    }

    public partial class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];

        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[0].skillDef : null;

        [System.Serializable]
        public partial struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace RoR2
{
    public static partial class ViewablesCatalog
    {
        /// <summary>An entry of the loadout's viewables tree (a skill the loadout screen shows).</summary>
        public partial class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }

    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        [System.Serializable]
        public partial struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }
    }

    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Contextual = 4
        }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public string skillName;
        [SerializeField] private SkillFamily _skillFamily;

        private readonly List<SkillOverride> overrides = new List<SkillOverride>();
        private SkillDef assigned;

        public int stock { get; private set; }
        public float rechargeStopwatch { get; set; }

        /// <summary>The strongest override (the latest among equals), else the family's default skill.</summary>
        public SkillDef skillDef
        {
            get
            {
                SkillDef best = null;
                SkillOverridePriority bestPriority = 0;
                foreach (SkillOverride o in overrides)
                {
                    if (best != null && o.priority < bestPriority) continue;
                    best = o.skillDef;
                    bestPriority = o.priority;
                }
                return best ?? (_skillFamily ? _skillFamily.defaultSkillDef : null);
            }
        }

        private int maxStock { get { SkillDef def = skillDef; return def ? def.baseMaxStock : 0; } }

        private void Awake() => OnSkillChanged();

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            OnSkillChanged();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            int i = overrides.FindIndex(o => ReferenceEquals(o.source, source) && o.skillDef == skillDef && o.priority == priority);
            if (i < 0) return;
            overrides.RemoveAt(i);
            OnSkillChanged();
        }

        private void OnSkillChanged()
        {
            SkillDef def = skillDef;
            if (def == assigned) return;
            assigned = def;
            rechargeStopwatch = 0f;
            stock = def && def.fullRestockOnAssign ? maxStock : Mathf.Min(stock, maxStock);
        }

        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);

        public void AddOneStock() => stock = Mathf.Min(maxStock, stock + 1);

        /// <summary>Activates the skill when it has stock and its state machine lets itself be interrupted.</summary>
        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            if (!def || stock < def.requiredStock) return false;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            if (!machine || machine.hasPendingState) return false;
            if (!machine.SetInterruptState(def.activationState.Instantiate(), def.interruptPriority)) return false;
            if (def.cancelSprintingOnActivation)
            {
                CharacterBody body = GetComponent<CharacterBody>();
                if (body) body.isSprinting = false;
            }
            DeductStock(def.stockToConsume);
            return true;
        }

        private void FixedUpdate()
        {
            OnSkillChanged(); // a family given after Awake
            SkillDef def = skillDef;
            if (!def) return;
            if (stock >= maxStock)
            {
                rechargeStopwatch = 0f;
                return;
            }
            if (def.beginSkillCooldownOnSkillEnd && IsRunning(def)) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < def.baseRechargeInterval) return;
            stock = Mathf.Min(maxStock, stock + def.rechargeStock);
            rechargeStopwatch = def.baseRechargeInterval > 0f ? rechargeStopwatch - def.baseRechargeInterval : 0f;
        }

        /// <summary>Whether the skill's state runs on its machine.</summary>
        private bool IsRunning(SkillDef def)
        {
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            return machine && machine.state != null && machine.state.GetType() == def.activationState.stateType;
        }
    }
}
