/*
 * Binds the character's punch, Serious Punch and barrage settings to a config file, builds skill
 * definitions and one-variant skill families from them, and fills the body's primary, secondary,
 * special and passive slots. Init must run first: every description builder and attack reads the
 * bound ConfigEntry values. The Serious Punch, passive and leap description texts are rewritten
 * later by RefreshDescriptions as the Limiter stack count changes. PunchUtil holds the server-side
 * hit logic: a sphere BlastAttack for plain punches, and a cone test over enemy hurtboxes for wide
 * strikes. SaitamaPunchState is the primary attack; it scales its duration by attack speed, fires
 * one sphere hit partway through, then returns to the main state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    public static class SaitamaSkillSystem
    {
        /// <summary>
        /// Each ConfigEntry stays null until Init binds it, so any description or attack that reads
        /// .Value must run after Init.
        /// </summary>
        public static ConfigEntry<float> PunchDamage;
        public static ConfigEntry<float> PunchRadius, PunchReach;
        /// <summary>
        /// Serious Punch damage grows linearly with Limiter stacks, as SeriousDesc computes it:
        /// with defaults of 8 base and 0.05 per stack, 10 stacks give 8.5, shown as 850%.
        /// </summary>
        public static ConfigEntry<float> SeriousBase, SeriousPerStack, SeriousCooldown, SeriousForceBase, SeriousForcePerStack, SeriousForceMax, SeriousWindUp, SeriousStun, SeriousAirFall;
        public static ConfigEntry<int> SeriousLimiterGain;
        public static ConfigEntry<float> BarrageAirFall;
        // Конус Serious Punch растёт от стаков Limiter.
        public static ConfigEntry<float> SeriousRange, SeriousRangePerStack, SeriousMaxRange,
            SeriousAngle0, SeriousAnglePerStack, SeriousMaxAngle;
        public static ConfigEntry<int> BarrageHits;
        public static ConfigEntry<float> BarrageInterval, BarrageHitDamage, BarrageFinalDamage, BarrageFinalForce, BarrageCooldown;

        /// <summary>
        /// A cached white sprite shared by every skill and by the passive whose icon is not loaded;
        /// FallbackIcon builds it on first use.
        /// </summary>
        private static Sprite fallbackIcon;

        // Угол конуса серьёзного удара при стаках Limiter, не выше потолка.
        public static float SeriousConeAngle(int stacks)
        {
            // With the defaults of 24° base and 0.3° per stack, 100 stacks give 54°. The 150° cap
            // is reached at 420 stacks (24 + 126), and any higher count stays at 150.
            return Mathf.Min(SeriousMaxAngle.Value, SeriousAngle0.Value + stacks * SeriousAnglePerStack.Value);
        }

        // Дальность конуса Serious Punch при стаках Limiter. Потолка нет (MaxRange = 0), пока его
        // не задали явно.
        public static float SeriousRangeAt(int stacks)
        {
            // With the defaults of 40 m plus 0.5 m per stack, 100 stacks reach 90 m.
            float r = SeriousRange.Value + stacks * SeriousRangePerStack.Value;
            // A cap of zero or below counts as no cap. A positive cap such as 60 would clip those
            // 90 m to 60.
            return SeriousMaxRange.Value > 0f ? Mathf.Min(SeriousMaxRange.Value, r) : r;
        }

        /// <summary>
        /// Order matters here. Config entries are bound before FxSystem.Init and before any
        /// description is built, because MakeSkill receives text computed from their .Value. The
        /// SkillLocator is fetched before LeapSystem.Init and before the passive is assigned. Skill
        /// descriptions are built for zero stacks.
        /// </summary>
        public static void Init(GameObject bodyPrefab, ConfigFile config, string pluginDir)
        {
            PunchDamage = config.Bind("Punch", "PunchDamageCoefficient", 1f,
                "Урон обычного удара (1 = 100% урона персонажа)");
            PunchRadius = config.Bind("Punch", "Radius", 3.5f, "Радиус удара");
            PunchReach = config.Bind("Punch", "Reach", 2.5f, "На каком расстоянии перед персонажем находится центр удара");

            SeriousBase = config.Bind("SeriousPunch", "BaseDamage", 8f,
                "Базовый урон Serious Punch (8 = 800% урона персонажа)");
            SeriousPerStack = config.Bind("SeriousPunch", "DamagePerLimiterStack", 0.05f,
                "Прибавка к урону Serious Punch за стак Limiter (0.05 = +5%)");
            SeriousCooldown = config.Bind("SeriousPunch", "CooldownSeconds", 12f, "Перезарядка, секунд");
            SeriousForceBase = config.Bind("SeriousPunch", "BaseForce", 3000f, "Базовая сила отбрасывания");
            SeriousForcePerStack = config.Bind("SeriousPunch", "ForcePerLimiterStack", 40f,
                "Прибавка силы отбрасывания за стак Limiter");
            SeriousForceMax = config.Bind("SeriousPunch", "MaxForce", 30000f, "Потолок силы отбрасывания");
            SeriousWindUp = config.Bind("SeriousPunch", "WindUp", 1f, "Подготовка перед ударом, секунд");
            SeriousStun = config.Bind("SeriousPunch", "StunDuration", 5f,
                "На сколько секунд оглушаются враги, пережившие удар (0 = без оглушения)");
            SeriousLimiterGain = config.Bind("SeriousPunch", "LimiterGainPerPunch", 1,
                "Сколько стаков Limiter даёт каждый Serious Punch (0 = не даёт)");
            BarrageAirFall = config.Bind("Barrage", "AirFallSpeed", 1.5f,
                "Максимальная скорость падения, пока серия ударов задевает врага в воздухе, м/с (0 = не замедляет)");
            SeriousAirFall = config.Bind("SeriousPunch", "AirFallSpeed", 4f,
                "Максимальная скорость падения, пока Сайтама готовит и наносит Serious Punch в воздухе, м/с");

            SeriousRange = config.Bind("SeriousPunch", "BaseRange", 40f, "Базовая дальность конуса, метров");
            SeriousRangePerStack = config.Bind("SeriousPunch", "RangeMetersPerLimiterStack", 0.5f,
                "Прибавка дальности за стак Limiter, метров");
            // The default of 0 makes SeriousRangeAt apply no cap at all.
            SeriousMaxRange = config.Bind("SeriousPunch", "RangeLimitMeters", 0f,
                "Потолок дальности, метров (0 = без потолка: на 10000 стаков удар достаёт 5000 м, то есть всю карту)");
            // This is described as the full cone angle. SeriousConeAngle adds the per-stack growth
            // and clips the sum to MaxConeAngleCap.
            SeriousAngle0 = config.Bind("SeriousPunch", "ConeAngle", 24f, "Базовый полный угол конуса, градусов");
            SeriousAnglePerStack = config.Bind("SeriousPunch", "ConeAnglePerLimiterStack", 0.3f,
                "Прибавка угла конуса за стак Limiter, градусов");
            SeriousMaxAngle = config.Bind("SeriousPunch", "MaxConeAngleCap", 150f,
                "Потолок угла конуса, градусов (180 = вся полусфера перед Сайтамой)");

            BarrageHits = config.Bind("Barrage", "Hits", 10, "Сколько ударов в серии");
            BarrageInterval = config.Bind("Barrage", "Interval", 0.12f, "Пауза между ударами, секунд (ускоряется от скорости атаки)");
            BarrageHitDamage = config.Bind("Barrage", "HitDamageCoefficient", 1.5f, "Урон каждого удара серии");
            BarrageFinalDamage = config.Bind("Barrage", "FinalHitDamageCoefficient", 4f, "Урон последнего удара серии");
            BarrageFinalForce = config.Bind("Barrage", "FinalHitForce", 12000f, "Сила отбрасывания последнего удара");
            BarrageCooldown = config.Bind("Barrage", "CooldownSeconds", 6f, "Перезарядка, секунд");

            // FxSystem receives the same config and plugin folder before any skill is built;
            // PunchUtil later reads its hit-effect path setting.
            FxSystem.Init(config, pluginDir);

            // The three state types are registered as content so that the
            // SerializableEntityStateType values built in MakeSkill can reference them.
            ContentAddition.AddEntityState<SaitamaPunchState>(out _);
            ContentAddition.AddEntityState<SeriousPunchState>(out _);
            ContentAddition.AddEntityState<PunchBarrageState>(out _);

            // With a cooldown of 0 and mustKeyPress false, the punch repeats while the button is
            // held. Its Any priority means it starts only when the Weapon machine's current state
            // accepts the lowest priority.
            SkillDef punchSkill = MakeSkill("Punch", "Punch", PunchDesc(false), "punch.png", pluginDir,
                typeof(SaitamaPunchState), "Weapon", 0f, false, false, InterruptPriority.Any,
                false, "Punch", PunchDesc(true));
            // The id "SeriousPunch" produces the token SAITAMA_SERIOUSPUNCH_DESC, which
            // RefreshDescriptions overwrites with stack-aware text. Here the text is built for 0
            // stacks.
            SkillDef seriousSkill = MakeSkill("SeriousPunch", "Serious Punch",
                SeriousDesc(0, false), "seriouspunch.png", pluginDir,
                typeof(SeriousPunchState), "Weapon", SeriousCooldown.Value, true, true, InterruptPriority.Skill,
                false, "Serious Punch", SeriousDesc(0, true));
            SkillDef barrageSkill = MakeSkill("Barrage", "Consecutive Punches", BarrageDesc(false), "barrage.png", pluginDir,
                typeof(PunchBarrageState), "Weapon", BarrageCooldown.Value, true, true, InterruptPriority.Skill,
                false, "Consecutive Punches", BarrageDesc(true));

            // The barrage goes into the secondary slot and Serious Punch into the special slot.
            // Each slot gets its own single-variant family through SetSlot.
            SkillLocator loc = bodyPrefab.GetComponent<SkillLocator>();
            SetSlot(loc.primary, "SaitamaBodyPrimaryFamily", punchSkill);
            SetSlot(loc.secondary, "SaitamaBodySecondaryFamily", barrageSkill);
            SetSlot(loc.special, "SaitamaBodySpecialFamily", seriousSkill);

            LeapSystem.Init(loc, pluginDir, config);

            // The passive is not a SkillDef, so its tokens are registered here directly: English
            // as the default and Russian under "ru". RefreshDescriptions later rewrites the
            // description token.
            LanguageAPI.Add("SAITAMA_PASSIVE_NAME", "Limiter");
            LanguageAPI.Add("SAITAMA_PASSIVE_DESC", PassiveDesc(0, false));
            LanguageAPI.Add("SAITAMA_PASSIVE_NAME", "Limiter", "ru");
            LanguageAPI.Add("SAITAMA_PASSIVE_DESC", PassiveDesc(0, true), "ru");
            // The passive icon falls back to the shared white sprite when LoadIcon returns null.
            loc.passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = "SAITAMA_PASSIVE_NAME",
                skillDescriptionToken = "SAITAMA_PASSIVE_DESC",
                icon = LimiterSystem.LoadIcon(pluginDir, "limiter.png") ?? FallbackIcon()
            };
        }

        // Числа в описаниях берутся из тех же конфиг-значений, что и расчёт урона/отдачи.
        private static string N(float v) { return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// N prints at most two decimals with invariant culture, so 0.333 shows as 0.33 and a dot
        /// is used under any system locale. Pct multiplies by 100 first, so 0.05 becomes "5%" and 8
        /// becomes "800%".
        /// </summary>
        private static string Pct(float v) { return N(v * 100f) + "%"; }
        /// <summary>
        /// Returns the Russian argument when ru is true and the English one otherwise. Callers
        /// build both strings before the choice is made.
        /// </summary>
        private static string L(bool ru, string r, string e) { return ru ? r : e; }

        /// <summary>
        /// Shows PunchDamage as a percentage, so the default of 1 reads as 100%.
        /// </summary>
        private static string PunchDesc(bool ru)
        {
            return L(ru,
                "Сайтама бьёт кулаком. <style=cIsDamage>Урон: ",
                "Saitama throws a punch. <style=cIsDamage>Damage: ")
                + Pct(PunchDamage.Value) + "</style>.";
        }

        private static string BarrageDesc(bool ru)
        {
			// By default this reads as ten hits at 150% and a final hit at 400%. The hit count is
			// an int and is concatenated as is; the other values go through Pct or N.
			return L(ru,
                "Сайтама стоит на месте и наносит серию из " + BarrageHits.Value + " быстрых ударов: каждый на <style=cIsDamage>"
                    + Pct(BarrageHitDamage.Value) + " урона</style>, последний на <style=cIsDamage>"
                    + Pct(BarrageFinalDamage.Value) + " урона</style> с мощным отбрасыванием. Перезарядка: "
                    + N(BarrageCooldown.Value) + " с.",
                "Saitama stands still and unleashes a flurry of " + BarrageHits.Value + " rapid punches: each deals <style=cIsDamage>"
                    + Pct(BarrageHitDamage.Value) + " damage</style>, the last one <style=cIsDamage>"
                    + Pct(BarrageFinalDamage.Value) + " damage</style> with powerful knockback. Cooldown: "
                    + N(BarrageCooldown.Value) + " s.");
        }

        /// <summary>
        /// Init calls this with zero stacks; RefreshDescriptions calls it with the live count.
        /// </summary>
        public static string SeriousDesc(int stacks, bool ru)
        {
            // The current multiplier is linear in stacks: 8 + 20 × 0.05 = 9, which is shown as
            // 900%.
            float dmg = SeriousBase.Value + stacks * SeriousPerStack.Value;
            // The stun sentence appears only for a positive stun duration, and the fall sentence
            // only for a positive Serious air fall speed. Setting either value to 0 drops its
            // sentence from both languages.
            string ext = SeriousStun.Value > 0f
                ? L(ru, " Враги, пережившие удар, <style=cIsUtility>оглушаются на " + N(SeriousStun.Value) + " с</style>.",
                        " Enemies that survive the blow are <style=cIsUtility>stunned for " + N(SeriousStun.Value) + " s</style>.")
                : "";
            string air = SeriousAirFall.Value > 0f
                ? L(ru, " В воздухе Сайтама на это время замедляет падение.",
                        " In the air, Saitama slows his fall during the strike.")
                : "";
            return L(ru,
                "Сайтама " + N(SeriousWindUp.Value) + " с готовится и бьёт всерьёз. Удар идёт веером и пробивает всех врагов в конусе.\n"
                    + "<style=cIsDamage>Урон: " + Pct(SeriousBase.Value) + "</style> <style=cStack>+" + Pct(SeriousPerStack.Value)
                    + " за каждый стак Limiter</style> (сейчас: <style=cIsDamage>" + Pct(dmg) + "</style>).\n"
                    + "Конус: <style=cIsUtility>" + N(SeriousConeAngle(stacks)) + "°</style> и <style=cIsUtility>"
                    + N(SeriousRangeAt(stacks)) + " м</style> <style=cStack>(+" + N(SeriousAnglePerStack.Value) + "° и +"
                    + N(SeriousRangePerStack.Value) + " м за стак)</style>.\n"
                    + "Чем больше стаков Limiter, тем дальше отлетают враги."
                    + ext + air
                    + " Перезарядка: " + N(SeriousCooldown.Value) + " с.",
                "Saitama winds up for " + N(SeriousWindUp.Value) + " s and strikes in earnest. The blow sweeps in a fan and pierces every enemy in the cone.\n"
                    + "<style=cIsDamage>Damage: " + Pct(SeriousBase.Value) + "</style> <style=cStack>+" + Pct(SeriousPerStack.Value)
                    + " per Limiter stack</style> (currently: <style=cIsDamage>" + Pct(dmg) + "</style>).\n"
                    + "Cone: <style=cIsUtility>" + N(SeriousConeAngle(stacks)) + "°</style> and <style=cIsUtility>"
                    + N(SeriousRangeAt(stacks)) + " m</style> <style=cStack>(+" + N(SeriousAnglePerStack.Value) + "° and +"
                    + N(SeriousRangePerStack.Value) + " m per stack)</style>.\n"
                    + "The more Limiter stacks, the farther enemies are flung."
                    + ext + air
                    + " Cooldown: " + N(SeriousCooldown.Value) + " s.");
        }

        public static string PassiveDesc(int stacks, bool ru)
        {
            // This is the number of meters run per stack. For example, 10 m per point and 50
            // points per stack would read as 500 m.
            float metersPerStack = LimiterSystem.MetersPerPoint.Value * LimiterSystem.PointsPerLimiter.Value;
            // Shows 1 while the exercise entry is still null, so this text can be built without
            // that entry.
            int exGain = ExerciseSystem.LimiterPerExercise?.Value ?? 1;
            // Только для показа: множитель урона при текущих стаках.
            float dmgMult = Mathf.Pow(LimiterSystem.DamageBase.Value, stacks);
            // The Broken Limiter paragraph is added only for a positive threshold. A threshold of
            // 0 or below leaves brokenPart empty.
            bool hasBroken = LimiterSystem.BrokenThreshold.Value > 0;
            string brokenPart = "";
            if (hasBroken)
            {
                brokenPart = L(ru,
                    "<style=cDeath>Сломанный Limiter:</style> при " + LimiterSystem.BrokenThreshold.Value
                    + " стаках Limiter ломается и сам даёт +" + LimiterSystem.BrokenAmount.Value + " стак каждые "
                    + N(LimiterSystem.BrokenInterval.Value) + " с, а за каждые " + LimiterSystem.BrokenStep.Value
                    + " стаков сверх этого скорость вдвое больше."
                    + (LimiterSystem.BrokenImmune.Value ? " Пока Limiter сломан, негативные эффекты на Сайтаму не действуют." : "") + "\n",
                    "<style=cDeath>Broken Limiter:</style> at " + LimiterSystem.BrokenThreshold.Value
                    + " Limiter stacks it breaks and gives +" + LimiterSystem.BrokenAmount.Value + " stack every "
                    + N(LimiterSystem.BrokenInterval.Value) + " s by itself, and for every " + LimiterSystem.BrokenStep.Value
                    + " stacks beyond that it ticks twice as fast."
                    + (LimiterSystem.BrokenImmune.Value ? " While the Limiter is broken, negative effects don't affect Saitama." : "") + "\n");
            }
            // The current damage multiplier compounds per stack: a base of 1.1 at 3 stacks gives
            // 1.331, shown as x1.33. The movement and attack speed figures come from
            // LimiterSystem's own curves for the same stack count.
            return L(ru,
                "Сайтама набирает стаки Limiter и навсегда становится сильнее.\n"
                + "<style=cIsUtility>Стаки даёт:</style> очки бега (" + LimiterSystem.PointsPerLimiter.Value
                + " очков = +1): бег (каждые " + N(LimiterSystem.MetersPerPoint.Value) + " м = 1 очко, "
                + N(metersPerStack) + " м = +1 стак), убийство врага (" + LimiterSystem.PointsPerKill.Value
                + " очков), прыжок (" + LimiterSystem.PointsPerJump.Value + " очка); упражнения дают сразу +"
                + exGain + " за каждое.\n"
                + "<style=cIsDamage>Каждый стак:</style> урон x" + N(LimiterSystem.DamageBase.Value)
                + " (сложным процентом), скорость движения +" + Pct(LimiterSystem.SpeedPerStack.Value)
                + ", скорость атаки до +" + Pct(LimiterSystem.AttackSpeedMax.Value)
                + " (растёт по убывающей), высота прыжка +" + Pct(LimiterSystem.JumpPerStack.Value)
                + ", здоровье +" + N(LimiterSystem.HealthFlat.Value) + " и x"
                + N(LimiterSystem.HealthPerStack.Value)
                + ", регенерация +" + N(LimiterSystem.RegenFlat.Value) + " ХП/с и x"
                + N(LimiterSystem.RegenPerStack.Value) + " (тоже сложным процентом).\n"
                + brokenPart
                + "Serious Punch усиливается ещё сильнее.\n"
                + "Сейчас: <style=cIsDamage>" + stacks + " стаков</style>, урон x" + N(dmgMult)
                + ", скорость движения +" + Pct(LimiterSystem.MoveBonusAt(stacks, false))
                + ", скорость атаки +" + Pct(LimiterSystem.AttackSpeedBonusAt(stacks)) + ".",
                "Saitama gains Limiter stacks and becomes permanently stronger.\n"
                + "<style=cIsUtility>Stacks come from:</style> jogging points (" + LimiterSystem.PointsPerLimiter.Value
                + " points = +1): running (every " + N(LimiterSystem.MetersPerPoint.Value) + " m = 1 point, "
                + N(metersPerStack) + " m = +1 stack), killing an enemy (" + LimiterSystem.PointsPerKill.Value
                + " points), jumping (" + LimiterSystem.PointsPerJump.Value + " points); exercises give +" + exGain
                + " instantly each.\n"
                + "<style=cIsDamage>Each stack:</style> damage x" + N(LimiterSystem.DamageBase.Value)
                + " (compounding), movement speed +" + Pct(LimiterSystem.SpeedPerStack.Value)
                + ", attack speed up to +" + Pct(LimiterSystem.AttackSpeedMax.Value)
                + " (diminishing), jump height +" + Pct(LimiterSystem.JumpPerStack.Value)
                + ", health +" + N(LimiterSystem.HealthFlat.Value) + " and x"
                + N(LimiterSystem.HealthPerStack.Value)
                + ", regeneration +" + N(LimiterSystem.RegenFlat.Value) + " HP/s and x"
                + N(LimiterSystem.RegenPerStack.Value) + " (also compounding).\n"
                + brokenPart
                + "Serious Punch gets even stronger.\n"
                + "Currently: <style=cIsDamage>" + stacks + " stacks</style>, damage x" + N(dmgMult)
                + ", movement speed +" + Pct(LimiterSystem.MoveBonusAt(stacks, false))
                + ", attack speed +" + Pct(LimiterSystem.AttackSpeedBonusAt(stacks)) + ".");
        }

        // Токены описаний регистрируются один раз; здесь их текст обновляется под текущее
        // число стаков на текущем языке игры.
        public static void RefreshDescriptions(int stacks)
        {
            // Any exception from the language system or from the description builders is caught
            // and ignored, so a refresh never throws into its caller.
            try
            {
                Language lang = Language.currentLanguage;
                // Before any language is loaded there is nothing to update, and the registered
                // default text stays as it is.
                if (lang == null) return;
                // Only the language named "ru" gets Russian text; every other current language is
                // overwritten with the English version.
                bool ru = lang.name == "ru";
                // These token names must match the ones created by MakeSkill and by Init. The
                // punch and barrage texts do not depend on stacks and are never refreshed.
                lang.SetStringByToken("SAITAMA_SERIOUSPUNCH_DESC", SeriousDesc(stacks, ru));
                lang.SetStringByToken("SAITAMA_PASSIVE_DESC", PassiveDesc(stacks, ru));
                lang.SetStringByToken("SAITAMA_LEAP_DESC", LeapSystem.Desc(stacks, ru));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Token names are "SAITAMA_" plus the upper-cased id plus "_NAME" or "_DESC", so the id
        /// "Barrage" yields SAITAMA_BARRAGE_NAME. English text is always registered; Russian is
        /// registered only when given. The method then creates a one-charge SkillDef and adds it to
        /// content.
        /// </summary>
        internal static SkillDef MakeSkill(string id, string displayName, string description,
            string iconFile, string pluginDir, Type stateType, string machine, float cooldown,
            bool mustKeyPress, bool cancelSprint, InterruptPriority priority,
            bool cooldownOnEnd = false, string displayNameRu = null, string descriptionRu = null)
        {
            string nameToken = "SAITAMA_" + id.ToUpper() + "_NAME";
            string descToken = "SAITAMA_" + id.ToUpper() + "_DESC";
            LanguageAPI.Add(nameToken, displayName);
            LanguageAPI.Add(descToken, description);
            // With a null Russian name or description, no "ru" entry is added for that token.
            if (displayNameRu != null) LanguageAPI.Add(nameToken, displayNameRu, "ru");
            if (descriptionRu != null) LanguageAPI.Add(descToken, descriptionRu, "ru");

            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.skillName = "Saitama" + id;
            def.skillNameToken = nameToken;
            def.skillDescriptionToken = descToken;
            def.icon = LimiterSystem.LoadIcon(pluginDir, iconFile) ?? FallbackIcon();
            def.activationState = new SerializableEntityStateType(stateType);
            def.activationStateMachineName = machine;
            // There is one charge, recharged one at a time and consumed on each cast, so the
            // cooldown equals the recharge interval. A cooldown of 0, as the punch uses, means no
            // wait at all.
            def.baseMaxStock = 1;
            def.baseRechargeInterval = cooldown;
            def.rechargeStock = 1;
            def.requiredStock = 1;
            def.stockToConsume = 1;
            // With the default false, the cooldown starts when the skill activates, not when its
            // state ends.
            def.beginSkillCooldownOnSkillEnd = cooldownOnEnd;
            // The slot starts with its charge ready whenever this def is assigned.
            def.fullRestockOnAssign = true;
            def.interruptPriority = priority;
            def.isCombatSkill = true;
            // Sprinting never cancels these states. cancelSprint instead decides whether
            // activating the skill stops the sprint.
            def.canceledFromSprinting = false;
            def.cancelSprintingOnActivation = cancelSprint;
            def.mustKeyPress = mustKeyPress;
            ContentAddition.AddSkillDef(def);
            return def;
        }

        /// <summary>
        /// Wraps one SkillDef in a new one-variant family, registers that family, and writes it
        /// into the slot's non-public _skillFamily field by reflection. This requires GenericSkill
        /// to have an instance field with exactly that name.
        /// </summary>
        internal static void SetSlot(GenericSkill slot, string familyName, SkillDef def)
        {
            SkillFamily fam = ScriptableObject.CreateInstance<SkillFamily>();
            fam.name = familyName;
            fam.variants = new SkillFamily.Variant[]
            {
                new SkillFamily.Variant
                {
                    // The loadout viewable node is keyed by the skill's name token.
                    skillDef = def,
                    viewableNode = new ViewablesCatalog.Node(def.skillNameToken, false, null)
                }
            };
            ContentAddition.AddSkillFamily(fam);
            typeof(GenericSkill).GetField("_skillFamily",
                BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, fam);
        }

        private static Sprite FallbackIcon()
        {
            // Unity's bool conversion also treats a destroyed sprite as false, so in that case the
            // sprite is rebuilt. Otherwise it is built once from the built-in white texture, with
            // its pivot at the centre.
            if (!fallbackIcon)
            {
                Texture2D t = Texture2D.whiteTexture;
                fallbackIcon = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f));
            }
            return fallbackIcon;
        }
    }

    // Удары: сфера BlastAttack и конус по хитбоксам врагов.
    public static class PunchUtil
    {
        // Вершина конуса отодвинута назад на эту величину; дальность конуса считается от неё.
        public const float ApexBack = 2.5f;
        /// <summary>
        /// Within this radius around the aim origin, Cone also hits targets outside the cone, as
        /// long as they are not far behind the aim.
        /// </summary>
        private const float NearRadius = 4f;

        public static void Hit(CharacterBody body, Ray aim, float damage, bool crit, float radius, float reach,
            float force, float proc)
        {
            // Clients and a missing body do nothing here. The state can call this on every
            // machine, and only the server deals damage.
            if (!NetworkServer.active || !body) return;

            // Knockback comes only from bonusForce along the aim, with baseForce 0, so targets are
            // pushed forward rather than away from the sphere's centre. Falloff None gives full
            // damage anywhere in the sphere. The defaults put the centre 2.5 m ahead with a 3.5 m
            // radius, so the sphere spans from 1 m behind the origin to 6 m ahead of it.
            var blast = new BlastAttack
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                baseDamage = damage,
                baseForce = 0f,
                bonusForce = aim.direction * force,
                position = aim.origin + aim.direction * reach,
                radius = radius,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = crit,
                procCoefficient = proc,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            // The impact effect is the prefab named by FxSystem's path setting. If no prefab is
            // found, the blast fires without one.
            GameObject spark = FxSystem.GetPrefab(FxSystem.HitEffectPath.Value);
            if (spark) blast.impactEffect = EffectCatalog.FindEffectIndexFromPrefab(spark);
            blast.Fire();
        }

        // Конусный АОЕ-удар: пробивает всех врагов в конусе.
        public static void Cone(CharacterBody body, Ray aim, float damage, bool crit, float halfAngle,
            float range, float force, float proc, float stunSeconds)
        {
            // Runs only on the server with a body present, like Hit; a body with no team component
            // attacks as the player team.
            if (!NetworkServer.active || !body) return;
            TeamIndex team = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player;
            // Moving the apex 2.5 m back gives the cone a width of 2 × 2.5 × tan(halfAngle) at the
            // origin instead of a point: about 1.06 m for a 12° half angle. Every distance check
            // below adds ApexBack to range, so the reach measured from the origin stays equal to
            // range.
            Vector3 apex = aim.origin - aim.direction * ApexBack;

            // Candidates are collected from team member lists rather than from a physics query,
            // with one hurtbox per body.
            List<HurtBox> candidates = new List<HurtBox>();
            TeamMask enemies = TeamMask.GetEnemyTeams(team);
            // Team indices 0 through 5 are each checked against the enemy mask of the attacker's
            // team.
            for (int i = 0; i < 6; i++)
            {
                var teamIndex = (TeamIndex)i;
                if (!enemies.HasTeam(teamIndex)) continue;
                foreach (TeamComponent tm in TeamComponent.GetTeamMembers(teamIndex))
                {
                    if (!tm || !tm.body) continue;
                    // The main hurtbox is preferred. A body without one falls back to the first
                    // hurtbox in its group, and a body with neither is skipped.
                    HurtBox hb = tm.body.mainHurtBox;
                    if (!hb && tm.body.hurtBoxGroup && tm.body.hurtBoxGroup.hurtBoxes != null && tm.body.hurtBoxGroup.hurtBoxes.Length > 0) 
                        hb = tm.body.hurtBoxGroup.hurtBoxes[0];
                    if (hb) candidates.Add(hb);
                }
            }

            GameObject spark = FxSystem.GetPrefab(FxSystem.HitEffectPath.Value);
            int hits = 0;
            float maxDist = 0f;
            foreach (HurtBox hb in candidates)
            {
                // Destroyed hurtboxes and dead targets are skipped, including targets killed
                // earlier in this same loop.
                if (!hb || !hb.healthComponent || !hb.healthComponent.alive) continue;

                // Попадание считается по ближайшей точке коллайдера хитбокса, а не по центру хитбокса:
                // у больших хитбоксов центр может быть дальше границы конуса, хотя сам бок цели ещё внутри.
                // Точка на луче, ближайшая к этой цели 
                Vector3 center = hb.transform.position;
                Collider col = hb.collider;
                // refOnRay is the target's centre projected onto the aim line, and it may lie
                // behind the apex. The collider point nearest to it is the part of the target
                // closest to the axis. Without a collider, the centre is used.
                Vector3 refOnRay = apex + aim.direction * Vector3.Dot(center - apex, aim.direction);
                Vector3 hitPoint = col ? col.ClosestPoint(refOnRay) : center;
                Vector3 toHit = hitPoint - apex;
                // Example with range 40 and a 12° half angle: a point 41 m from the apex at 10°
                // off the axis passes, since 41 ≤ 42.5. The same point at 13° fails the angle
                // test.
                bool inCone = toHit.magnitude <= range + ApexBack && Vector3.Angle(aim.direction, toHit) <= halfAngle;
                // The near check needs the collider point closest to the origin to lie within 4 m
                // and no more than about 101.5° from the aim, which is a cosine above -0.2. If the
                // origin is inside the collider, the normalized vector is zero, the dot product is
                // 0, and the check passes.
                Vector3 originPoint = col ? col.ClosestPoint(aim.origin) : center;
                Vector3 toOrigin = originPoint - aim.origin;
                bool inNear = toOrigin.magnitude <= NearRadius && Vector3.Dot(aim.direction, toOrigin.normalized) > -0.2f;
                if (!inCone && !inNear) continue;

                // Each cone target takes the full damage with no falloff, at the nearest collider
                // point, with force along the aim.
                var d = new DamageInfo
                {
                    attacker = body.gameObject,
                    inflictor = body.gameObject,
                    damage = damage,
                    crit = crit,
                    force = aim.direction * force,
                    position = hitPoint,
                    procCoefficient = proc,
                    damageColorIndex = DamageColorIndex.Default
                };
                var target = hb.healthComponent;
                hits++;
                maxDist = Mathf.Max(maxDist, toHit.magnitude);
                target.TakeDamage(d);
                // OnHitEnemy and OnHitAll are raised by hand after TakeDamage, so on-hit item
                // effects fire for these direct hits at the given proc coefficient.
                GlobalEventManager.instance.OnHitEnemy(d, target.gameObject);
                GlobalEventManager.instance.OnHitAll(d, target.gameObject);
                // The stun applies only to survivors that have a SetStateOnHurt component. A stun
                // time of zero or less disables it.
                if (stunSeconds > 0f && target.alive)
                {
                    SetStateOnHurt stun = target.GetComponent<SetStateOnHurt>();
                    if (stun) stun.SetStun(stunSeconds);
                }
                // Impact effects are spawned only for hits less than 150 m from the apex.
                if (spark && toHit.magnitude < 150f) EffectManager.SimpleImpactEffect(spark, hitPoint, -aim.direction, true);
            }
            // Вражеские снаряды в конусе тоже уничтожаются, дальность та же, что и у конуса.
            SaitamaProjectiles.DestroyProjectilesInCone(team, apex, aim.direction, halfAngle, range + ApexBack); 
        }
    }

    // Обычный удар: замах, удар на 30% длительности, переход в основное состояние.
    public class SaitamaPunchState : BaseState
    {
        /// <summary>
        /// At attack speed 1 the punch lasts 0.55 s and fires at 0.165 s. At attack speed 2 it
        /// lasts 0.275 s and fires at 0.0825 s.
        /// </summary>
        private const float BaseDuration = 0.55f;
        private const float FireFraction = 0.3f;
        /// <summary>
        /// This field is static, so the no-repeat rule spans every punch state in the process.
        /// </summary>
        private static int lastVoice = -1; // реплика удара, чтобы две подряд не повторялись
        private float duration;
        /// <summary>
        /// Ensures only one hit per punch.
        /// </summary>
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            // Attack speed is floored at 0.1. This caps the duration at 5.5 s and prevents a
            // division by zero when the stat is zero.
            duration = BaseDuration / Mathf.Max(0.1f, attackSpeedStat);
            StartAimMode(0.6f, false);
            SaitamaAnim.NextPunch(characterBody);
            int v;
            // Random.Range with ints excludes the upper bound, so clips 1 to 6 are chosen.
            // Rerolling until the value differs from lastVoice means the same clip never plays
            // twice in a row. Because lastVoice starts at -1, the first roll is never rejected.
            do { v = UnityEngine.Random.Range(1, 7); } while (v == lastVoice);
            lastVoice = v;
            FxSystem.PlaySoundAt("punchva" + v, characterBody.corePosition, 40f, isAuthority, 1f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The hit fires once, when fixedAge first passes 30% of the duration; fired blocks any
            // repeat on later ticks.
            if (!fired && fixedAge >= duration * FireFraction)
            {
                fired = true;
                // Every copy of the state calls Hit, but only the server copy deals damage.
                // Knockback 600 and proc coefficient 1 are fixed here rather than read from
                // config.
                PunchUtil.Hit(characterBody, GetAimRay(), damageStat * SaitamaSkillSystem.PunchDamage.Value,
                    RollCrit(), SaitamaSkillSystem.PunchRadius.Value, SaitamaSkillSystem.PunchReach.Value, 600f, 1f);
                FxSystem.Play(FxKind.Punch, GetAimRay(), SaitamaSkillSystem.PunchReach.Value, isAuthority, 0, 0, characterBody);
            }
            // Only the authority ends the state. The hit threshold is reached before this point
            // because FireFraction is below 1.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// While this state runs, only activations with Skill priority or higher can replace it, so
        /// another Any-priority punch cannot cut it short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Skill; }
    }
}
