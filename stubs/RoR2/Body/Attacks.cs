// Stand-in for the game's area attacks (RoR2.BlastAttack, AttackerFiltering, SphereSearch): finding
// the hurt boxes in a sphere through the physics layers, by team and one per body, and hitting them.
// Not the game's code.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering { Default, NeverHitSelf }

    /// <summary>A sphere of damage: every enemy body with a hurt box in it takes one hit.</summary>
    public partial class BlastAttack
    {
        public enum FalloffModel { None = 0 }

        public struct Result
        {
            public int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel;
        public float baseDamage;
        /// <summary>Push away from the centre.</summary>
        public float baseForce;
        /// <summary>Push added as is.</summary>
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient = 1f;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        public Result Fire()
        {
            // The nearest hurt box of each body in the sphere that this attack may hit.
            var nearest = new Dictionary<HealthComponent, (HurtBox box, Vector3 point, float distance)>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask))
            {
                HurtBox box = collider.GetComponent<HurtBox>();
                if (!box || !box.healthComponent || !box.healthComponent.alive) continue;
                HealthComponent health = box.healthComponent;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && health.gameObject == attacker) continue;
                if (teamIndex != TeamIndex.None && box.teamIndex == teamIndex) continue;
                Vector3 point = collider.ClosestPoint(position);
                float distance = (point - position).magnitude;
                if (!nearest.TryGetValue(health, out var found) || distance < found.distance) nearest[health] = (box, point, distance);
            }

            var result = new Result();
            foreach (var pair in nearest.OrderBy(p => p.Value.distance))
            {
                HealthComponent health = pair.Key;
                if (!health || !health.alive) continue;
                Vector3 point = pair.Value.point;
                Vector3 away = point - position;
                if (away.sqrMagnitude < 1e-6f) away = pair.Value.box.transform.position - position;
                var damageInfo = new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage,
                    crit = crit,
                    force = away.normalized * baseForce + bonusForce,
                    position = point,
                    procCoefficient = procCoefficient,
                    damageColorIndex = DamageColorIndex.Default
                };
                health.TakeDamage(damageInfo);
                GlobalEventManager.instance.OnHitEnemy(damageInfo, health.gameObject);
                GlobalEventManager.instance.OnHitAll(damageInfo, health.gameObject);
                if (impactEffect != EffectIndex.Invalid)
                    EffectManager.SpawnEffect(impactEffect, new EffectData { origin = point, rotation = Quaternion.LookRotation(-away.normalized) }, true);
                result.hitCount++;
            }
            return result;
        }
    }

    /// <summary>The hurt boxes in a sphere, narrowed down by team and to one per body.</summary>
    public partial class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public int mask;
        public QueryTriggerInteraction queryTriggerInteraction;

        private List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>Collects the hurt boxes whose colliders touch the sphere, nearest first.</summary>
        public SphereSearch RefreshCandidates()
        {
            candidates = Physics.OverlapSphere(origin, radius, mask, queryTriggerInteraction)
                .Select(c => (box: c.GetComponent<HurtBox>(), distance: (c.ClosestPoint(origin) - origin).sqrMagnitude))
                .Where(x => x.box)
                .OrderBy(x => x.distance)
                .Select(x => x.box)
                .ToList();
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            candidates.RemoveAll(box => !box || !teamMask.HasTeam(box.teamIndex));
            return this;
        }

        /// <summary>Keeps the nearest hurt box of each body.</summary>
        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            var seen = new HashSet<HealthComponent>();
            candidates.RemoveAll(box => !box || !box.healthComponent || !seen.Add(box.healthComponent));
            return this;
        }

        public void GetHurtBoxes(List<HurtBox> dest) => dest.AddRange(candidates.Where(box => box));
    }
}
