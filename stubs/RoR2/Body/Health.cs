// Stand-in for the game's damage and health (RoR2.HealthComponent, DamageInfo, DamageReport,
// DamageColorIndex, GlobalEventManager): health that hits lower and regeneration restores, the push
// of a hit, and death reported to everyone listening, after which the body is removed. TakeDamage
// runs through the HookGen hooks (On.RoR2.HealthComponent.TakeDamage). Not the game's code.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum DamageColorIndex { Default = 0 }

    public partial class DamageInfo
    {
        public GameObject attacker;
        public GameObject inflictor;
        public float damage;
        /// <summary>A critical hit deals double damage.</summary>
        public bool crit;
        public Vector3 force;
        public Vector3 position;
        public float procCoefficient = 1f;
        public DamageColorIndex damageColorIndex;
    }

    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly TeamIndex victimTeamIndex;
        public readonly CharacterBody attackerBody;
        public readonly TeamIndex attackerTeamIndex;
        /// <summary>The damage of the hit (it may exceed the health that was left).</summary>
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            victimTeamIndex = TeamOf(victimBody);
            attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerTeamIndex = TeamOf(attackerBody);
        }

        private static TeamIndex TeamOf(CharacterBody body)
            => body && body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.None;
    }

    public partial class HealthComponent : MonoBehaviour
    {
        /// <summary>A character's mass for the push of a hit, when it has a motor.</summary>
        private const float CharacterMass = 100f;
        /// <summary>How long a dead body stays before it is removed.</summary>
        private const float CorpseSeconds = 2f;

        private bool died;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float health { get; internal set; }
        public float fullHealth => body ? body.maxHealth : 0f;
        /// <summary>Health with shield and barrier, which the stand-in does not have.</summary>
        public float combinedHealth => health;
        public float fullCombinedHealth => fullHealth;
        public bool alive => !died && health > 0f;

        /// <summary>Runs through the HookGen hooks (On.RoR2.HealthComponent.TakeDamage), then the game's own below.</summary>
        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Run(this, damageInfo);

        internal void TakeDamageOriginal(DamageInfo damageInfo)
        {
            if (damageInfo == null || !alive) return;
            float amount = Mathf.Max(0f, damageInfo.damage * (damageInfo.crit ? 2f : 1f));
            float before = combinedHealth;
            Push(damageInfo.force);
            health = Mathf.Max(0f, health - amount);
            if (health > 0f) return;

            died = true;
            GlobalEventManager.ReportDeath(new DamageReport(damageInfo, this, amount, before));
            Destroy(gameObject, CorpseSeconds);
        }

        private void Push(Vector3 force)
        {
            if (force == Vector3.zero) return;
            CharacterMotor motor = GetComponent<CharacterMotor>();
            if (motor)
            {
                motor.velocity += force / CharacterMass;
                if (force.y > 0f) motor.Motor.ForceUnground(0.1f);
                return;
            }
            Rigidbody rigidbody = GetComponent<Rigidbody>();
            if (rigidbody) rigidbody.AddForce(force);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !alive || !body) return;
            float full = fullHealth;
            if (health < full) health = Mathf.Min(full, health + body.regen * Time.fixedDeltaTime);
        }
    }

    /// <summary>The game's hub of global combat events.</summary>
    public partial class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager live;

        /// <summary>Raised on the server when a character dies.</summary>
        public static event Action<DamageReport> onCharacterDeathGlobal;

        /// <summary>The game's one manager, made when first needed and kept across scenes.</summary>
        public static GlobalEventManager instance
        {
            get
            {
                if (!live)
                {
                    var go = new GameObject("GlobalEventManager");
                    DontDestroyOnLoad(go);
                    live = go.AddComponent<GlobalEventManager>();
                }
                return live;
            }
        }

        /// <summary>After a hit on an enemy: the game's item effects on hit. The stand-in has no items, so nothing follows.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        /// <summary>After any hit: the game's item effects on any hit. The stand-in has no items, so nothing follows.</summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        /// <summary>Forgets the handlers (a new boot of the game in this process).</summary>
        internal static void ClearEvents() => onCharacterDeathGlobal = null;

        internal static void ReportDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }
}
