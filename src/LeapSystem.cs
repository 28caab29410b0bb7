/*
 * Sets up the power leap utility skill and the Rebound skill, and supplies the number formatting,
 * stack-scaled formulas and ram-damage routine used with them. Init binds the config entries,
 * registers the leap and rebound states, builds both skills and assigns the leap to the utility
 * slot. DistanceAt and RamAt scale range and damage linearly with Limiter stacks, and Desc turns
 * those values into skill text. Strike is a server-only area hit that can skip targets already
 * recorded in a set passed in by the caller. SaitamaReboundState gives back one utility charge and
 * then returns to its main state.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>
    /// Мощный прыжок — способность утилиты. Сайтама прыгает туда, куда смотрит (вперёд, вверх
    /// или в землю), и наносит урон врагам, в которых врезается. Чем больше стаков Limiter,
    /// тем дальше прыжок и сильнее удар. Во время прыжка Shift заменяется способностью «Отскок».
    /// </summary>
    public static class LeapSystem
    {
        /// <summary>
        /// Filled by Init and read through Value at the moment of use, so the helpers below need
        /// Init to have run.
        /// </summary>
        public static ConfigEntry<float> Cooldown;
        public static ConfigEntry<float> Crouch;
        public static ConfigEntry<float> Distance;
        public static ConfigEntry<float> DistancePerStack;
        public static ConfigEntry<float> MaxDistance;
        public static ConfigEntry<float> DashSeconds;
        public static ConfigEntry<float> DashMaxSpeed;
        public static ConfigEntry<float> DashSpeedPerStack;
        public static ConfigEntry<float> RamDamage;
        public static ConfigEntry<float> RamDamagePerStack;
        public static ConfigEntry<float> RamRadius;
        public static ConfigEntry<float> RamForce;
        public static ConfigEntry<int> WallKicks;
        public static ConfigEntry<float> WallKickReach;
        public static ConfigEntry<float> WallKickSpeed;
        public static ConfigEntry<float> WallKickCooldown;
        public static ConfigEntry<int> JoggingPerLeap;
        public static ConfigEntry<int> JoggingPerRebound;

        /// <summary>
        /// Init builds this skill but does not put it in any slot; the field holds it for use
        /// elsewhere.
        /// </summary>
        public static SkillDef ReboundSkill;

        public static void Init(SkillLocator locator, string pluginDir, ConfigFile config)
        {
            // Every entry is bound before any skill text is built, because ReboundDesc and Desc
            // read them.
            Cooldown = config.Bind("Leap", "CooldownSeconds", 8f, "Перезарядка, секунд (начинается после приземления)");
            Crouch = config.Bind("Leap", "CrouchSeconds", 0.25f, "Короткая подготовка перед прыжком, секунд");
            Distance = config.Bind("Leap", "DashDistance", 20f, "Базовая дальность мощного прыжка, метров");
            DistancePerStack = config.Bind("Leap", "DashDistancePerLimiterStack", 0.15f,
                "Прибавка дальности за стак Limiter, метров");
            // A value of zero or less turns the cap off, since DistanceAt only clamps when the
            // limit is above 0.
            MaxDistance = config.Bind("Leap", "DashDistanceLimit", 0f,
                "Потолок дальности прыжка, метров (0 = без ограничения, дальность растёт вместе с Limiter)");
            DashMaxSpeed = config.Bind("Leap", "DashMaxSpeedCap", 200f,
                "Потолок скорости рывка, м/с (бонус от Limiter выше него не поднимает). " +
                "Если дальность больше, рывок просто длится дольше");
            DashSpeedPerStack = config.Bind("Leap", "DashSpeedBonusPerLimiterStack", 0.002f,
                "Прибавка скорости рывка за стак Limiter (0.002 = +0.2%: на 500 стаках рывок вдвое быстрее, на 1000 втрое). " +
                "Выше потолка DashMaxSpeedCap скорость не растёт");
            DashSeconds = config.Bind("Leap", "DashSeconds", 0.4f,
                "Сколько секунд длится сам рывок (дальше Сайтама падает по дуге)");
            RamDamage = config.Bind("Leap", "RamDamageCoefficient", 2.5f,
                "Урон при касании врага (2.5 = 250% урона персонажа), каждому врагу один раз");
            RamDamagePerStack = config.Bind("Leap", "RamDamagePerLimiterStack", 0.015f,
                "Прибавка урона за стак Limiter");
            RamRadius = config.Bind("Leap", "ContactRadius", 2.5f,
                "Радиус столкновения вокруг Сайтамы, метров");
            RamForce = config.Bind("Leap", "RamForce", 2500f,
                "Сила, с которой враги отбрасываются в стороны");
            WallKicks = config.Bind("Leap", "WallKicks", 3,
                "Сколько раз за прыжок можно использовать Отскок (0 = выключено). " +
                "Во время прыжка Shift превращается в способность Отскок: оттолкнуться от стены, земли или потолка");
            WallKickReach = config.Bind("Leap", "WallKickRange", 9f,
                "На каком расстоянии от поверхности можно оттолкнуться, метров");
            JoggingPerLeap = config.Bind("Leap", "JoggingPointsPerLeap", 20,
                "Очков бега за каждый мощный прыжок (100 очков = +1 Limiter)");
            JoggingPerRebound = config.Bind("Leap", "JoggingPointsPerRebound", 5,
                "Очков бега за каждый Отскок");
            WallKickCooldown = config.Bind("Leap", "WallKickCooldownSeconds", 1f,
                "Перезарядка Отскока между толчками, секунд");
            WallKickSpeed = config.Bind("Leap", "WallKickSpeedMultiplier", 0.85f,
                "Скорость толчка относительно первого рывка (1 = такая же)");

            ContentAddition.AddEntityState<SaitamaLeapState>(out _);
            ContentAddition.AddEntityState<SaitamaReboundState>(out _);

            // Отскок — отдельный навык на машине Weapon, им Shift заменяется во время прыжка.
            ReboundSkill = SaitamaSkillSystem.MakeSkill("Rebound", "Rebound", ReboundDesc(false), "rebound.png",
                pluginDir, typeof(SaitamaReboundState), "Weapon", WallKickCooldown.Value, true, false,
                InterruptPriority.Any, false, "Отскок", ReboundDesc(true));
            // The leap text is built here for zero stacks; Desc can be called again with another
            // stack count to get updated text.
            var skill = SaitamaSkillSystem.MakeSkill("Leap", "Leap", Desc(0, false), "leap.png", pluginDir,
                typeof(SaitamaLeapState), "Body", Cooldown.Value, true, false,
                InterruptPriority.Skill, true, "Leap", Desc(0, true));
            // Assigns the leap skill to the body's utility slot.
            SaitamaSkillSystem.SetSlot(locator.utility, "SaitamaBodyUtilityFamily", skill);

            var body = locator.GetComponent<CharacterBody>();
            // Fall damage is turned off on the body itself, so landings from long leaps do no
            // harm.
            if (body) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        }

        /// <summary>Число с точностью до сотых, с точкой как разделителем.</summary>
        private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Turns a coefficient into a whole percent: 2.5 becomes "250%" and 4.0 becomes "400%",
        /// always with invariant formatting.
        /// </summary>
        private static string Pct(float v) => Mathf.Round(v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";

        /// <summary>Описание навыка Отскок.</summary>
        public static string ReboundDesc(bool ru) => ru
            ? $"Доступно во время <style=cIsUtility>Мощного прыжка</style>. Оттолкнитесь от ближайшей поверхности (стены, земли, потолка в пределах {N(WallKickReach.Value)} м) и полетите туда, куда смотрите. До {WallKicks.Value} раз за прыжок."
            : $"Available during <style=cIsUtility>Power Leap</style>. Push off the nearest surface (wall, ground or ceiling within {N(WallKickReach.Value)} m) and fly where you are looking. Up to {WallKicks.Value} times per leap.";

        /// <summary>Текст навыка с частью, зависящей от Limiter: дальность прыжка и урон.</summary>
        public static string Desc(int stacks, bool ru) => ru
            ? $"<style=cIsUtility>Мощный прыжок</style> на {N(DistanceAt(stacks))} м туда, куда вы смотрите: вперёд, вверх или в землю. Сайтама не проходит сквозь врагов: те, в кого он врезается, получают <style=cIsDamage>{Pct(RamAt(stacks))}</style> урона. Чем больше стаков Limiter, тем дальше прыжок. Во время прыжка Shift заменяется способностью <style=cIsUtility>Отскок</style>. Перезарядка: {N(Cooldown.Value)} с."
            : $"<style=cIsUtility>Power Leap</style> of {N(DistanceAt(stacks))} m in the direction you look: forward, up or into the ground. Saitama doesn't pass through enemies: those he crashes into take <style=cIsDamage>{Pct(RamAt(stacks))}</style> damage. The more Limiter stacks, the farther the leap. While leaping, Shift is replaced by <style=cIsUtility>Rebound</style>. Cooldown: {N(Cooldown.Value)} s.";
        /// <summary>
        /// Range grows linearly. With the defaults, 100 stacks give 20 + 100 * 0.15 = 35 m; if
        /// DashDistanceLimit were 30, the result would be clamped to 30.
        /// </summary>
        public static float DistanceAt(int stacks)
        {
            float d = Distance.Value + stacks * DistancePerStack.Value;
            return MaxDistance.Value > 0f ? Mathf.Min(MaxDistance.Value, d) : d;
        }

        /// <summary>
        /// Ram damage has no cap: 100 stacks give 2.5 + 100 * 0.015 = 4.0, which Desc shows as
        /// 400%.
        /// </summary>
        public static float RamAt(int stacks) => RamDamage.Value + stacks * RamDamagePerStack.Value;

        /// <summary>
        /// Таранный удар по врагам в радиусе вокруг Сайтамы. Если передан набор once,
        /// каждый враг из него получает удар не больше одного раза.
        /// </summary>
        public static void Strike(CharacterBody body, Vector3 center, float radius, float damage, bool crit,
            Vector3 flyDirection, float force, HashSet<HealthComponent> once)
        {
            // Damage is applied only on the server; on clients, or with no body, the method
            // returns at once.
            if (!NetworkServer.active || !body) return;

            // A body without a team component counts as Player team, so only the player's enemies
            // are hit.
            var team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            var search = new SphereSearch
            {
                origin = center,
                radius = radius,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            };
            // Candidates are narrowed to enemy-team hurtboxes and then to one hurtbox per entity,
            // so an enemy with several hurtboxes is hit once per call.
            search.RefreshCandidates();
            search.FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(team));
            search.FilterCandidatesByDistinctHurtBoxEntities();

            var hurtBoxes = new List<HurtBox>();
            search.GetHurtBoxes(hurtBoxes);

            // The impact effect prefab may be missing; hits still land, and only the visual is
            // skipped.
            var hit = FxSystem.GetPrefab(FxSystem.HitEffectPath.Value);
            foreach (var hurtBox in hurtBoxes)
            {
                // Dead targets are skipped before the once check, so they are never added to the
                // set.
                if (!hurtBox || !hurtBox.healthComponent || !hurtBox.healthComponent.alive) continue;
                var target = hurtBox.healthComponent;
                // HashSet.Add returns false for a target already in the set, so repeated calls
                // with the same set ram each enemy only once. Passing null hits everything in
                // range on every call.
                if (once != null && !once.Add(target)) continue;

                // Knockback tilts upward. Flying along (0,0,1) gives (0,0.3,1), which normalizes
                // to about (0,0.29,0.96) and is then scaled by force, for example 2500.
                var push = (flyDirection.normalized + Vector3.up * 0.3f).normalized * force;

                var info = new DamageInfo
                {
                    attacker = body.gameObject,
                    inflictor = body.gameObject,
                    damage = damage,
                    crit = crit,
                    force = push,
                    position = hurtBox.transform.position,
                    procCoefficient = 1f,
                    damageColorIndex = DamageColorIndex.Default
                };

                // The damage is the caller's final value, passed with the caller's crit flag and a
                // proc coefficient of 1.
                target.TakeDamage(info);
                // TakeDamage сам не запускает эффекты предметов при попадании, поэтому они вызываются отдельно.
                GlobalEventManager.instance.OnHitEnemy(info, target.gameObject);
                GlobalEventManager.instance.OnHitAll(info, target.gameObject);
                // The impact effect faces against the knockback direction and is sent to other
                // clients.
                if (hit) EffectManager.SimpleImpactEffect(hit, info.position, -push.normalized, true);
            }
        }
    }

    /// <summary>
    /// Служебное состояние навыка Отскок: возвращает заряд утилиты и сразу
    /// передаёт машину обратно в основное состояние.
    /// </summary>
    public class SaitamaReboundState : BaseState
    {
        /// <summary>
        /// This is Rebound's activation state: it gives back one utility charge and ends straight
        /// away.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            // Заряд возвращает только владелец персонажа.
            if (isAuthority && skillLocator && skillLocator.utility) skillLocator.utility.AddOneStock();
            // The state asks to return to main in the same step it enters, so Rebound holds the
            // Weapon machine only for that moment.
            outer.SetNextStateToMain();
        }

        /// <summary>
        /// Any priority lets anything interrupt this brief state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
