/*
 * Adds three exercise skills to the character prefab. Each skill runs a timed state that roots the
 * character, blocks attacks and gives a reward when it finishes. Init must run first: it binds the
 * config entries, creates the three stacking bonus buffs, registers the entity states and wires
 * one skill into each extra skill slot through AddExercise. When an exercise state ends after its
 * full duration, the server adds Limiter stacks and one timed stack of that exercise's buff.
 * ApplyBonuses then turns the buff counts into stat additions whenever stats are recalculated,
 * reading the same config entries.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using EntityStates;
using ExtraSkillSlots;
using R2API;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>
    /// Упражнения: три навыка (отжимания, приседания, пресс). Каждый полностью обездвиживает Сайтаму
    /// на 2 секунды, после чего даёт +1 к Limiter и побочный бонус, который копится стаками
    /// (до 10) и держится 30 секунд.
    /// </summary>
    public static class ExerciseSystem
    {
        /// <summary>
        /// These config entries are static and are filled by Init. Every other member reads their
        /// Value at the moment of use, so they stay null until Init has run.
        /// </summary>
        public static ConfigEntry<float> Duration;
        public static ConfigEntry<float> Cooldown;
        public static ConfigEntry<int> LimiterPerExercise;
        public static ConfigEntry<float> BonusSeconds;
        public static ConfigEntry<int> BonusMaxStacks;
        public static ConfigEntry<float> PushupsDamage;
        public static ConfigEntry<float> SquatsJump;
        public static ConfigEntry<float> PressRegen;

        // Баффы-бонусы упражнений, регистрируются через ContentAddition.
        public static BuffDef PushupsBuff;
        public static BuffDef SquatsBuff;
        public static BuffDef PressBuff;
        // Запасная иконка для скиллов, у которых не нашёлся файл иконки.
        private static Sprite fallbackIcon;

        /// <summary>
        /// Config binding comes first because MakeBuff, AddExercise and the description strings
        /// below read these entries straight away.
        /// </summary>
        public static void Init(GameObject bodyPrefab, ConfigFile config, string pluginDir)
        {
            Duration = config.Bind("Exercises", "Duration", 2f,
                "Сколько секунд длится упражнение (Сайтама стоит на месте и не может атаковать)");
            Cooldown = config.Bind("Exercises", "Cooldown", 20f,
                "Перезарядка каждого упражнения, секунд");
            LimiterPerExercise = config.Bind("Exercises", "LimiterPerExercise", 1,
                "Сколько стаков Limiter даёт одно упражнение");
            BonusSeconds = config.Bind("Exercises", "BonusSeconds", 30f,
                "Сколько секунд держится побочный бонус упражнения");
            BonusMaxStacks = config.Bind("Exercises", "BonusMaxStacks", 10,
                "Максимум одновременных стаков бонуса каждого упражнения");
            PushupsDamage = config.Bind("Exercises", "PushupsDamagePerStack", 0.05f,
                "Отжимания: прибавка к урону за стак (0.05 = +5%)");
            SquatsJump = config.Bind("Exercises", "SquatsJumpPerStack", 0.04f,
                "Приседания: прибавка к высоте прыжка за стак (0.04 = +4%)");
            PressRegen = config.Bind("Exercises", "PressRegenPerStack", 1f,
                "Пресс: прибавка к регенерации за стак, ед. здоровья в секунду");

            PushupsBuff = MakeBuff("SaitamaPushupsBonus", new Color(1f, 0.55f, 0.2f), pluginDir, "pushups_buff.png");
            SquatsBuff = MakeBuff("SaitamaSquatsBonus", new Color(0.4f, 0.8f, 1f), pluginDir, "squats_buff.png");
            PressBuff = MakeBuff("SaitamaPressBonus", new Color(0.5f, 1f, 0.5f), pluginDir, "press_buff.png");

            // The base ExerciseState and the lock state are added to the entity state catalog
            // together with the three concrete exercises.
            ContentAddition.AddEntityState<ExerciseState>(out _);
            ContentAddition.AddEntityState<PushUpsState>(out _);
            ContentAddition.AddEntityState<SquatsState>(out _);
            ContentAddition.AddEntityState<PressState>(out _);
            ContentAddition.AddEntityState<ExerciseLockState>(out _);

            // The three exercise slots live on an ExtraSkillLocator from the ExtraSkillSlots
            // library, not on the standard skill locator.
            var locator = bodyPrefab.AddComponent<ExtraSkillLocator>();
            // Bonus seconds are formatted without decimals, so 30 shows as "30" and 12.6 would
            // show as "13".
            var bonusSeconds = BonusSeconds.Value.ToString("0");
            var stacks = BonusMaxStacks.Value.ToString();

            // The percentage comes from the per-stack value: 0.05 * 100 rounds to 5, which gives
            // "+5% per stack".
            locator.extraFirst = AddExercise(bodyPrefab, pluginDir, "PushUps", "Push-ups", "Push-ups",
                "Saitama does a hundred push-ups. For 2 seconds he is vulnerable and cannot move or attack. " +
                $"Grants +1 Limiter and, for {bonusSeconds} s, a damage bonus: +{Mathf.RoundToInt(PushupsDamage.Value * 100f)}% per stack " +
                $"(up to {stacks} stacks).",
                "Сайтама делает сотню отжиманий. 2 секунды он уязвим и не может двигаться и атаковать. " +
                $"Даёт +1 к Limiter и на {bonusSeconds} с бонус к урону: +{Mathf.RoundToInt(PushupsDamage.Value * 100f)}% за стак (до {stacks} стаков).",
                "pushups.png", typeof(PushUpsState));

            locator.extraSecond = AddExercise(bodyPrefab, pluginDir, "Squats", "Squats", "Squats",
                "Saitama does a hundred squats. For 2 seconds he is vulnerable and cannot move or attack. " +
                $"Grants +1 Limiter and, for {bonusSeconds} s, a jump height bonus: +{Mathf.RoundToInt(SquatsJump.Value * 100f)}% per stack " +
                $"(up to {stacks} stacks).",
                "Сайтама делает сотню приседаний. 2 секунды он уязвим и не может двигаться и атаковать. " +
                $"Даёт +1 к Limiter и на {bonusSeconds} с бонус к высоте прыжка: +{Mathf.RoundToInt(SquatsJump.Value * 100f)}% за стак (до {stacks} стаков).",
                "squats.png", typeof(SquatsState));

            // Regen is shown as a flat amount with at most two decimals, so 1 prints as "1" and
            // 0.5 prints as "0.5".
            locator.extraThird = AddExercise(bodyPrefab, pluginDir, "Press", "Press", "Press",
                "Saitama does a hundred sit-ups. For 2 seconds he is vulnerable and cannot move or attack. " +
                $"Grants +1 Limiter and, for {bonusSeconds} s, a regeneration bonus: +{PressRegen.Value:0.##} health per second per stack " +
                $"(up to {stacks} stacks).",
                "Сайтама делает сотню упражнений на пресс. 2 секунды он уязвим и не может двигаться и атаковать. " +
                $"Даёт +1 к Limiter и на {bonusSeconds} с бонус к регенерации: +{PressRegen.Value:0.##} здоровья в секунду за стак (до {stacks} стаков).",
                "press.png", typeof(PressState));
        }

        /// <summary>
        /// Creates a stackable, non-debuff BuffDef and registers it through R2API's
        /// ContentAddition.
        /// </summary>
        private static BuffDef MakeBuff(string name, Color color, string pluginDir, string iconFile)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.buffColor = color;
            def.canStack = true;
            def.isDebuff = false;
            def.iconSprite = LimiterSystem.LoadIcon(pluginDir, iconFile);
            ContentAddition.AddBuffDef(def);
            // Если иконку не удалось загрузить, берётся иконка Warbanner.
            RoR2Application.onLoad += () =>
            {
                // This check runs at onLoad, once vanilla content such as the Warbanner buff can
                // be read. Unity's bool conversion treats a missing sprite as false.
                if (!def.iconSprite) def.iconSprite = RoR2Content.Buffs.Warbanner.iconSprite;
            };
            return def;
        }

        /// <summary>Добавляет к урону, высоте прыжка и регенерации бонусы по числу стаков баффов упражнений.</summary>
        public static void ApplyBonuses(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Null means Init has not run yet, so the stat hook adds nothing instead of passing a
            // null BuffDef to GetBuffCount.
            if (PushupsBuff == null) return;
            var pushups = body.GetBuffCount(PushupsBuff);
            var squats = body.GetBuffCount(SquatsBuff);
            var press = body.GetBuffCount(PressBuff);
            // Bonuses add linearly. Three push-up stacks at 0.05 give damageMultAdd +0.15, which
            // is +15% damage; four sit-up stacks at 1 give +4 base regen.
            if (pushups > 0) args.damageMultAdd += pushups * PushupsDamage.Value;
            if (squats > 0) args.jumpPowerMultAdd += squats * SquatsJump.Value;
            if (press > 0) args.baseRegenAdd += press * PressRegen.Value;
        }

        /// <summary>
        /// Builds one exercise skill from localized tokens, a SkillDef that starts stateType on the
        /// Body machine, a SkillFamily with one variant, and a new GenericSkill component on the
        /// body that uses that family. Init stores the returned slot in the extra locator.
        /// </summary>
        private static GenericSkill AddExercise(GameObject body, string pluginDir, string id, string displayName,
            string displayNameRu,
            string description, string descriptionRu, string iconFile, Type stateType)
        {
            // Tokens come from the upper-cased id, so "PushUps" yields SAITAMA_PUSHUPS_NAME and
            // SAITAMA_PUSHUPS_DESC.
            var token = "SAITAMA_" + id.ToUpper() + "_NAME";
            var tokenDesc = "SAITAMA_" + id.ToUpper() + "_DESC";
            LanguageAPI.Add(token, displayName);
            LanguageAPI.Add(tokenDesc, description);
            // The same tokens also get Russian text under the "ru" language.
            LanguageAPI.Add(token, displayNameRu, "ru");
            LanguageAPI.Add(tokenDesc, descriptionRu, "ru");

            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.skillName = "Saitama" + id;
            skill.skillNameToken = token;
            skill.skillDescriptionToken = tokenDesc;
            // When LoadIcon gives no sprite, the shared white fallback sprite is used.
            skill.icon = LimiterSystem.LoadIcon(pluginDir, iconFile) ?? FallbackIcon();
            skill.activationState = new SerializableEntityStateType(stateType);
            // The exercise runs on the Body machine. Attacks are handled separately, by the lock
            // that ExerciseState places on the Weapon machine.
            skill.activationStateMachineName = "Body";
            // There is one charge. Each use consumes it, and it comes back after Cooldown seconds.
            skill.baseMaxStock = 1;
            skill.baseRechargeInterval = Cooldown.Value;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            // The cooldown starts when the exercise state ends, not when the key is pressed.
            // mustKeyPress requires a fresh press, so holding the key does not retrigger the
            // skill.
            skill.beginSkillCooldownOnSkillEnd = true;
            skill.fullRestockOnAssign = true;
            skill.interruptPriority = InterruptPriority.Skill;
            // The skill is not a combat skill. Activating it stops sprinting, but sprinting does
            // not cancel it.
            skill.isCombatSkill = false;
            skill.canceledFromSprinting = false;
            skill.cancelSprintingOnActivation = true;
            skill.mustKeyPress = true;
            ContentAddition.AddSkillDef(skill);

            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "SaitamaBody" + id + "Family";
            // The family holds exactly one variant, so the slot offers no other skill to pick.
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null) } };
            ContentAddition.AddSkillFamily(family);

            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = "Saitama" + id;
            // GenericSkill keeps its family in the non-public _skillFamily field, so the family is
            // written into it by reflection on the prefab's component.
            typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, family);
            return slot;
        }

        /// <summary>
        /// Creates the white fallback sprite once, on first need, with a centred pivot, and reuses
        /// it for every skill without an icon.
        /// </summary>
        private static Sprite FallbackIcon()
        {
            if (!fallbackIcon)
            {
                var tex = Texture2D.whiteTexture;
                fallbackIcon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            return fallbackIcon;
        }
    }

    /// <summary>Общий код трёх упражнений: обездвиживание на 2 секунды, анимация, награда в конце.</summary>
    public class ExerciseState : BaseState
    {
        /// <summary>
        /// Stored in OnEnter so that OnExit releases the same Weapon machine it locked.
        /// </summary>
        private EntityStateMachine weaponMachine;

        /// <summary>
        /// Subclasses override these two properties. With null values the base state still roots
        /// the character, but it plays no clip and grants no buff.
        /// </summary>
        protected virtual string AnimationName => null;
        protected virtual BuffDef BonusBuff => null;

        public override void OnEnter()
        {
            base.OnEnter();
            // The clip length is set to the exercise duration, so the animation spans the whole
            // state.
            if (AnimationName != null) SaitamaAnim.PlayClip(characterBody, AnimationName, ExerciseSystem.Duration.Value, true);
            // Атаки блокируются состоянием-заглушкой на машине Weapon, пока длится упражнение.
            weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            // Only the authority sets the lock. Death priority lets ExerciseLockState replace
            // whatever the Weapon machine is running.
            if (weaponMachine && isAuthority)
                weaponMachine.SetInterruptState(new ExerciseLockState(), InterruptPriority.Death);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Zeroing the movement direction on every fixed tick keeps the character in place for
            // the whole state.
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            // Only the authority moves the machine on, and only once fixedAge reaches Duration.
            if (isAuthority && fixedAge >= ExerciseSystem.Duration.Value) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // Sending the Weapon machine back to main removes ExerciseLockState, so attacks work
            // again.
            if (weaponMachine && isAuthority) weaponMachine.SetNextStateToMain();
            if (AnimationName != null) SaitamaAnim.StopClip(characterBody);
            // Награда только за полностью выполненное упражнение, один раз, на хосте.
            if (NetworkServer.active && fixedAge >= ExerciseSystem.Duration.Value - 0.1f)
            {
                // The 0.1 s tolerance lets a state that nearly finished still count. With Duration
                // 2, a fixedAge of 1.95 qualifies, while an interruption at 1.5 gives nothing.
                var limiter = characterBody ? characterBody.GetComponent<SaitamaLimiterController>() : null;
                // The Limiter controller is optional: a body without SaitamaLimiterController
                // still gets the buff.
                if (limiter) limiter.AddLimiter(ExerciseSystem.LimiterPerExercise.Value);
                var buff = BonusBuff;
                // Each completion adds one timed stack lasting BonusSeconds, capped at
                // BonusMaxStacks stacks of that buff.
                if (buff != null && characterBody)
                    characterBody.AddTimedBuff(buff, ExerciseSystem.BonusSeconds.Value, ExerciseSystem.BonusMaxStacks.Value);
            }
            base.OnExit();
        }

        /// <summary>
        /// Death is the minimum interrupt priority, so ordinary skills cannot cut an exercise short
        /// once it starts.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    /// <summary>
    /// Each concrete exercise only picks its animation clip and bonus buff; all timing and rewards
    /// come from ExerciseState.
    /// </summary>
    public class PushUpsState : ExerciseState
    {
        protected override string AnimationName => "Pushups";
        protected override BuffDef BonusBuff => ExerciseSystem.PushupsBuff;
    }

    public class SquatsState : ExerciseState
    {
        protected override string AnimationName => "Squats";
        protected override BuffDef BonusBuff => ExerciseSystem.SquatsBuff;
    }

    public class PressState : ExerciseState
    {
        protected override string AnimationName => "Situps";
        protected override BuffDef BonusBuff => ExerciseSystem.PressBuff;
    }

    /// <summary>Заглушка для машины Weapon, не дающая атаковать во время упражнения. Снимается при выходе из упражнения.</summary>
    public class ExerciseLockState : BaseState
    {
        /// <summary>
        /// With Death as its minimum priority, attack skills cannot replace this lock. It has no
        /// logic of its own and stays until ExerciseState.OnExit resets the Weapon machine.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
