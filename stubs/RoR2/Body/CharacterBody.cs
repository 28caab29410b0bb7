// Stand-in for the game's RoR2.CharacterBody: a character's base stats, the stats recalculated from
// them (with R2API's stat hook) whenever buffs or sprinting change, its buffs (counted, timed ones
// expiring), its team, health and model parts, and the list of live bodies. Not the game's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { IgnoreFallDamage = 1 }

        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        /// <summary>Raised when a body starts (its stats computed and its health full).</summary>
        public static event Action<CharacterBody> onBodyStartGlobal;

        /// <summary>Forgets the handlers (a new boot of the game in this process).</summary>
        internal static void ClearEvents() => onBodyStartGlobal = null;

        public string baseNameToken;
        public string subtitleNameToken;
        public Texture portraitIcon;
        public BodyFlags bodyFlags;
        /// <summary>Marked on the prefab (the big monsters) or by whoever makes a body a boss.</summary>
        public bool isChampion;
        public bool isBoss;

        /// <summary>The master that spawned this body (set by the master).</summary>
        public GameObject masterObject;

        // Base values and their growth per level above 1.
        public float baseMaxHealth = 100f;
        public float levelMaxHealth;
        public float baseRegen = 1f;
        public float levelRegen;
        public float baseMoveSpeed = 7f;
        public float sprintingSpeedMultiplier = 1.45f;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f;
        public float levelDamage;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;

        // The stats, as RecalculateStats last computed them.
        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        /// <summary>Health per second.</summary>
        public float regen { get; private set; }
        /// <summary>Includes the sprint multiplier while sprinting; the motor moves at it as is.</summary>
        public float moveSpeed { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        /// <summary>Crit chance in percent.</summary>
        public float crit { get; private set; }

        private int[] buffs = new int[0];
        private readonly List<(BuffIndex buff, float timeLeft)> timedBuffs = new List<(BuffIndex, float)>();
        private bool sprinting;
        private bool started;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();

        /// <summary>The model's hurt boxes, found in Awake from the ModelLocator's model.</summary>
        public HurtBoxGroup hurtBoxGroup { get; private set; }
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : null;

        /// <summary>Whether this process controls the body: the owner's client, or the server when nobody owns it.</summary>
        public bool hasEffectiveAuthority
        {
            get
            {
                NetworkIdentity identity = GetComponent<NetworkIdentity>();
                return identity && identity.hasAuthority;
            }
        }

        public bool isSprinting
        {
            get => sprinting;
            set
            {
                if (sprinting == value) return;
                sprinting = value;
                RecalculateStats();
            }
        }

        // The body's capsule: the root sits at its centre.
        private CapsuleCollider capsule => GetComponent<CapsuleCollider>();
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition
        {
            get
            {
                CapsuleCollider c = capsule;
                if (!c) return transform.position;
                Vector3 center = transform.TransformPoint(c.center);
                return center - transform.up * (c.height * 0.5f * Mathf.Abs(transform.lossyScale.y));
            }
        }
        public float radius
        {
            get
            {
                CapsuleCollider c = capsule;
                Vector3 s = transform.lossyScale;
                return c ? c.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)) : 1f;
            }
        }

        private void Awake()
        {
            ModelLocator locator = GetComponent<ModelLocator>();
            if (locator && locator.modelTransform) hurtBoxGroup = locator.modelTransform.GetComponent<HurtBoxGroup>();
            RecalculateStats();
        }

        private void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        private void OnDisable() => instances.Remove(this);

        private void Start()
        {
            RecalculateStats();
            started = true;
            HealthComponent health = healthComponent;
            if (health) health.health = maxHealth;
            onBodyStartGlobal?.Invoke(this);
        }

        private void FixedUpdate()
        {
            if (timedBuffs.Count == 0) return;
            bool changed = false;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, timeLeft) = timedBuffs[i];
                timeLeft -= Time.fixedDeltaTime;
                if (timeLeft > 0f) { timedBuffs[i] = (buff, timeLeft); continue; }
                timedBuffs.RemoveAt(i);
                if (GetBuffCount(buff) > 0) { buffs[(int)buff]--; changed = true; }
            }
            if (changed) RecalculateStats();
        }

        // ===== Buffs =====
        public int GetBuffCount(BuffIndex buffType) => buffType >= 0 && (int)buffType < buffs.Length ? buffs[(int)buffType] : 0;
        public int GetBuffCount(BuffDef buffDef) => buffDef ? GetBuffCount(buffDef.buffIndex) : 0;

        public void SetBuffCount(BuffIndex buffType, int newCount)
        {
            if (buffType < 0) return;
            newCount = Mathf.Max(0, newCount);
            if (GetBuffCount(buffType) == newCount) return;
            if ((int)buffType >= buffs.Length) Array.Resize(ref buffs, Mathf.Max((int)buffType + 1, BuffCatalog.buffCount));
            buffs[(int)buffType] = newCount;
            RecalculateStats();
        }

        /// <summary>One more stack, or the first one if the buff does not stack.</summary>
        public void AddBuff(BuffDef buffDef)
        {
            if (!buffDef) return;
            int count = GetBuffCount(buffDef);
            if (count > 0 && !buffDef.canStack) return;
            SetBuffCount(buffDef.buffIndex, count + 1);
        }

        public void RemoveBuff(BuffDef buffDef)
        {
            if (buffDef) SetBuffCount(buffDef.buffIndex, GetBuffCount(buffDef) - 1);
        }

        /// <summary>
        /// A stack that ends after duration seconds. Below maxStacks a new stack is added; at the cap
        /// the stack closest to expiring is renewed instead.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration, int maxStacks)
        {
            if (!buffDef || buffDef.buffIndex < 0) return;
            BuffIndex index = buffDef.buffIndex;
            int count = GetBuffCount(index);
            bool atCap = buffDef.canStack ? count >= maxStacks : count > 0;
            if (atCap)
            {
                int oldest = -1;
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buff == index && (oldest < 0 || timedBuffs[i].timeLeft < timedBuffs[oldest].timeLeft)) oldest = i;
                if (oldest >= 0) timedBuffs[oldest] = (index, Mathf.Max(duration, timedBuffs[oldest].timeLeft));
                return;
            }
            timedBuffs.Add((index, duration));
            SetBuffCount(index, count + 1);
        }

        /// <summary>Forgets the timers of a buff (its stacks stay until removed).</summary>
        internal void ClearTimedBuffs(BuffIndex index) => timedBuffs.RemoveAll(t => t.buff == index);

        // ===== Stats =====
        /// <summary>
        /// Base plus level values, then R2API's stat hook: its additions go on the bases and each
        /// multiplier is 1 plus the sum of its MultAdd fields. Health follows a change of maximum.
        /// </summary>
        public void RecalculateStats()
        {
            RecalculateStatsAPI.StatHookEventArgs args = RecalculateStatsAPI.GetStatHookArgs(this);
            float levels = level - 1f;
            float oldMaxHealth = maxHealth;

            maxHealth = (baseMaxHealth + levelMaxHealth * levels + args.baseHealthAdd) * (1f + args.healthMultAdd);
            regen = (baseRegen + levelRegen * levels + args.baseRegenAdd) * (1f + args.regenMultAdd);
            moveSpeed = baseMoveSpeed * (1f + args.moveSpeedMultAdd);
            if (sprinting) moveSpeed *= sprintingSpeedMultiplier;
            jumpPower = baseJumpPower * (1f + args.jumpPowerMultAdd);
            damage = (baseDamage + levelDamage * levels) * (1f + args.damageMultAdd);
            attackSpeed = baseAttackSpeed * (1f + args.attackSpeedMultAdd);
            crit = baseCrit;

            HealthComponent health = healthComponent;
            if (!health) return;
            if (!started) health.health = maxHealth;
            else if (health.alive) health.health = Mathf.Clamp(health.health + Mathf.Max(0f, maxHealth - oldMaxHealth), 0f, maxHealth);
        }
    }
}
