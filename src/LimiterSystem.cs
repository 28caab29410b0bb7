/*
 * Sets up the Limiter progression. Init binds the config entries and creates three buffs with
 * icons. It then attaches the controller, HUD and effect components to the body prefab,
 * initialises the other systems and hooks stat recalculation and character death. During stat
 * recalculation the Limiter buff count on a body becomes damage, movement, attack speed, health,
 * regen and jump bonuses. The public *At helpers compute each curve, and the HUD reuses them. A
 * kill by a body that carries the controller awards jogging points on the server.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    public static class LimiterSystem
    {
        /// <summary>
        /// Set first in Init, because LoadIcon and the other systems log through it.
        /// </summary>
        public static ManualLogSource Log;
        public static ConfigEntry<float> MetersPerPoint;
        public static ConfigEntry<int> PointsPerLimiter;
        public static ConfigEntry<float> DamageBase;
        public static ConfigEntry<float> SpeedPerStack;
        public static ConfigEntry<float> MaxMoveSpeed;
        public static ConfigEntry<float> AttackSpeedMax;
        public static ConfigEntry<float> AttackSpeedHalfStacks;
        public static ConfigEntry<float> RegenFlat;
        public static ConfigEntry<float> RegenPerStack;
        public static ConfigEntry<float> JumpPerStack;
        public static ConfigEntry<float> HealthFlat;
        public static ConfigEntry<float> HealthPerStack;
        /// <summary>
        /// BrokenThreshold, BrokenStep and BrokenInterval feed BrokenIntervalAt; a threshold of 0
        /// is described as off in its config text.
        /// </summary>
        public static ConfigEntry<int> BrokenThreshold;
        public static ConfigEntry<int> BrokenStep;
        public static ConfigEntry<float> BrokenInterval;
        public static ConfigEntry<int> BrokenAmount;
        public static ConfigEntry<bool> BrokenImmune;
        public static ConfigEntry<int> PointsPerKill;
        public static ConfigEntry<int> PointsPerJump;
        public static ConfigEntry<bool> DebugKeyEnabled;
        public static ConfigEntry<KeyCode> DebugKey;
        public static BuffDef LimiterBuff;
        public static BuffDef JoggingBuff;
        public static BuffDef BrokenBuff;

        public static void Init(ConfigFile config, ManualLogSource log, GameObject bodyPrefab, string pluginDir)
        {
            // Log must be assigned before LoadIcon runs below, which writes warnings through it.
            Log = log;

            MetersPerPoint = config.Bind("Limiter", "MetersPerJoggingPoint", 3.5f,
                "Сколько метров бега даёт 1 очко бега");
            PointsPerLimiter = config.Bind("Limiter", "PointsPerLimiter", 100,
                "Сколько очков бега нужно для +1 к Limiter");
            DamageBase = config.Bind("Limiter", "DamageMultiplierPerStack", 1.008f,
                "Множитель урона за каждый стак Limiter (1.008 = +0.8% сложным процентом за стак; было 1.01)");
            SpeedPerStack = config.Bind("Limiter", "MoveSpeedBonusPerStack", 0.0015f,
                "Бонус скорости передвижения за стак (0.0015 = +0.15%)");
            MaxMoveSpeed = config.Bind("Limiter", "MaxWalkSpeedCap", 40f,
                "Потолок обычной скорости передвижения с бонусом от Limiter, м/с (0 = без потолка). Бонус перестаёт расти, когда скорость доходит до этого числа");
            AttackSpeedMax = config.Bind("Limiter", "AttackSpeedMaxBonus", 1.0f,
                "Предел бонуса скорости атаки (1 = +100%). Рост идёт по убывающей: чем больше стаков, тем меньше прибавка за каждый");
            AttackSpeedHalfStacks = config.Bind("Limiter", "AttackSpeedHalfStacks", 300f,
                "Сколько стаков нужно, чтобы получить половину предела бонуса скорости атаки");
            BrokenThreshold = config.Bind("BrokenLimiter", "StartStacks", 5000,
                "Со скольки стаков Limiter ломается: появляется эффект «Сломанный Limiter» (0 = выключено)");
            BrokenStep = config.Bind("BrokenLimiter", "StepStacks", 5000,
                "Каждые сколько стаков сломанный Limiter ускоряется вдвое (5000: 2 с, 10000: 1 с, 15000: 0.5 с, 20000: 0.25 с и так далее)");
            BrokenInterval = config.Bind("BrokenLimiter", "BaseIntervalSeconds", 2f,
                "Раз в сколько секунд сломанный Limiter даёт стаки в самом начале (на StartStacks)");
            BrokenImmune = config.Bind("BrokenLimiter", "ImmuneToDebuffs", true,
                "Пока Limiter сломан, на Сайтаму не действуют негативные эффекты (замедление, яд, горение, оглушение и подобные)");
            BrokenAmount = config.Bind("BrokenLimiter", "StacksPerTick", 1,
                "Сколько стаков Limiter даёт сломанный Limiter за раз");
            PointsPerKill = config.Bind("Limiter", "JoggingPointsPerKill", 5,
                "Сколько очков бега даёт убийство врага (очки бега копятся так же, как от бега: PointsPerLimiter очков = +1 Limiter)");
            PointsPerJump = config.Bind("Limiter", "JoggingPointsPerJump", 2,
                "Сколько очков бега даёт обычный прыжок (в том числе двойной)");
            HealthPerStack = config.Bind("Limiter", "HealthMultiplierPerLimiterStackV4", 1.001f,
                "Множитель здоровья за каждый стак Limiter (1.001 = +0.1% сложным процентом за стак), дополнительно к прибавке HealthFlatPerStack");
            HealthFlat = config.Bind("Limiter", "HealthFlatPerStack", 5.0f,
                "Прибавка к базовому здоровью за каждый стак Limiter (умножается на множитель здоровья)");
            RegenFlat = config.Bind("Limiter", "RegenFlatPerStack", 0.5f,
                "Прибавка к регенерации здоровья за каждый стак Limiter, ХП в секунду (умножается на множитель регенерации)");
            RegenPerStack = config.Bind("Limiter", "RegenMultiplierPerLimiterStackV6", 1.0008f,
                "Множитель регенерации здоровья за каждый стак Limiter (1.0008 = +0.08% сложным процентом за стак)");
            JumpPerStack = config.Bind("Limiter", "JumpPowerBonusPerStack", 0.0006f,
                "Бонус силы прыжка за стак (0.0006 = +0.06%; высота растёт примерно вдвое быстрее)");
            DebugKeyEnabled = config.Bind("Debug", "DebugKeysEnabledV3", false,
                "Debug keys (singleplayer or host): F7 gives Limiter stacks, F6 raises mini-boss difficulty, F4 spawns a mini-boss. Off by default");
            DebugKey = config.Bind("Debug", "DebugKey", KeyCode.F7,
                "Клавиша: +10 стаков Limiter, вместе с левым Shift +100");

            LimiterBuff = CreateBuff("SaitamaLimiter", new Color(1f, 0.85f, 0.2f));
            JoggingBuff = CreateBuff("SaitamaJogging", new Color(0.4f, 0.8f, 1f));
            BrokenBuff = CreateBuff("SaitamaBrokenLimiter", new Color(1f, 0.25f, 0.2f));

            // CreateBuff makes every buff stackable, so the broken state is switched back to a
            // single on/off buff here.
            BrokenBuff.canStack = false;
            // свои иконки из папки icons/; если их нет, после загрузки игры
            // подставляются иконки стандартных баффов

            LimiterBuff.iconSprite = LoadIcon(pluginDir, "limiter.png");
            JoggingBuff.iconSprite = LoadIcon(pluginDir, "jogging.png");
            BrokenBuff.iconSprite = LoadIcon(pluginDir, "broken_limiter.png");

            // The constructor colours are only meant for icons that have not been loaded; a loaded
            // custom icon gets a white colour instead.
            if (BrokenBuff.iconSprite) BrokenBuff.buffColor = Color.white;
            if (LimiterBuff.iconSprite) LimiterBuff.buffColor = Color.white;
            if (JoggingBuff.iconSprite) JoggingBuff.buffColor = Color.white;
            // Fallbacks wait for onLoad because the stock buff definitions they copy from are read
            // only after the game has loaded. Limiter is filled before Broken, so Broken can
            // borrow Limiter's icon even when that icon is itself the fallback.
            RoR2Application.onLoad += () =>
            {
                if (!LimiterBuff.iconSprite) LimiterBuff.iconSprite = RoR2Content.Buffs.Warbanner.iconSprite;
                if (!JoggingBuff.iconSprite) JoggingBuff.iconSprite = RoR2Content.Buffs.AttackSpeedOnCrit.iconSprite;
                if (!BrokenBuff.iconSprite) BrokenBuff.iconSprite = LimiterBuff.iconSprite ? LimiterBuff.iconSprite
                                                                                          : RoR2Content.Buffs.Warbanner.iconSprite;
            };

            // Components added here go onto the body prefab, so every body spawned from it carries
            // them. SaitamaGrowthHud.Bind comes before its component because the component reads
            // those config entries.
            bodyPrefab.AddComponent<SaitamaLimiterController>();
            SaitamaGrowthHud.Bind(config);
            bodyPrefab.AddComponent<SaitamaGrowthHud>();
            bodyPrefab.AddComponent<SaitamaRunDust>();
            SaitamaEh.Init(config, bodyPrefab);
            SaitamaSpeedFx.Bind(config);
            SaitamaPhysicsPush.Bind(config);
            SaitamaMapZone.Bind(config, bodyPrefab);
            SaitamaNet.Init();
            SaitamaSave.Init();
            SaitamaProjectiles.Bind(config);
            SaitamaThreat.Bind(config, pluginDir);
            SaitamaTelegraph.Bind(config);
            SaitamaPoise.Bind(config);
            SaitamaSky.Bind(config);
            SaitamaFlair.Bind(config);
            bodyPrefab.AddComponent<SaitamaSpeedFx>();

            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        }

        // убийство врага даёт очки бега
        static void OnCharacterDeath(DamageReport report)
        {
            // Points are awarded only on the server. Reports missing either body are skipped, and
            // so are self-kills.
            if (!NetworkServer.active || report == null || !report.attackerBody || !report.victimBody) return;
            if (report.victimBody == report.attackerBody) return;
            if (report.victimTeamIndex == report.attackerTeamIndex) return; // своя команда не считается

            SaitamaLimiterController ctrl = report.attackerBody.GetComponent<SaitamaLimiterController>();
            // Only attackers built from the Saitama prefab have the controller, so other
            // characters' kills award nothing and skip the flair and threat calls too.
            if (ctrl)
            {
                ctrl.AddJoggingPoints(PointsPerKill.Value);
                SaitamaFlair.OnKill(report);

                SaitamaThreat.OnKill(report, ctrl);
            }
        }

        static BuffDef CreateBuff(string name, Color color)
        {
            // Every buff starts stackable and non-debuff and is registered with R2API content
            // right away; callers adjust flags afterwards.
            BuffDef b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.buffColor = color;
            b.canStack = true;
            b.isDebuff = false;
            ContentAddition.AddBuffDef(b);
            return b;
        }

        /// <summary>Грузит PNG из папки icons/ в спрайт.</summary>
        public static Sprite LoadIcon(string pluginDir, string fileName)
        {
            try
            {
                string path = System.IO.Path.Combine(pluginDir, "icons", fileName);
                if (!System.IO.File.Exists(path))
                {
                    Log.LogWarning("Иконка не найдена: " + path);
                    return null;
                }
                // The 2×2 size is only a placeholder; LoadImage resizes the texture to the PNG's
                // dimensions.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // A file that fails to decode returns null without a log line, unlike a missing
                // file.
                if (!ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path))) return null;
                return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch (System.Exception e)
            {
                Log.LogError("Не удалось загрузить иконку " + fileName + ": " + e);
                return null;
            }
        }

        // бонус скорости передвижения: линейно от стаков, без спринта ограничен потолком MaxWalkSpeedCap
        public static float MoveBonusAt(int stacks, bool sprinting = false)
        {
            // Linear growth: 1000 stacks at 0.0015 give +1.5 (i.e. +150%).
            float bonus = stacks * SpeedPerStack.Value;
            float cap = MaxMoveSpeed != null ? MaxMoveSpeed.Value : 0f;
            // потолок только обычного бега: спринт дальше умножает поверх него
            if (!sprinting && cap > 0f && BaseMoveSpeed > 0.1f)
                bonus = Mathf.Min(bonus, Mathf.Max(0f, cap / BaseMoveSpeed - 1f));
            return bonus;
        }

        public static float DamageMultiplierAt(int stacks)
        {
            // Compound growth: at the default 1.008, 100 stacks give about 2.22×.
            return Mathf.Pow(DamageBase.Value, stacks);
        }

        // интервал сломанного Limiter: от StartStacks раз в BaseIntervalSeconds, после каждых StepStacks стаков ускоряется вдвое (не меньше 0.001с)
        public static float BrokenIntervalAt(int stacks)
        {
            int start = Mathf.Max(1, BrokenThreshold.Value);
            int step = Mathf.Max(1, BrokenStep.Value);
            // Integer division: at 12000 stacks (start 5000, step 5000) there is one doubling, so
            // 2 s becomes 1 s. Below the start, the negative quotient is clamped to zero
            // doublings.
            int doublings = Mathf.Max(0, (stacks - start) / step);
            return Mathf.Max(0.001f, BrokenInterval.Value / Mathf.Pow(2f, doublings));
        }

        // насыщающийся бонус скорости атаки: 0 на пустом стаке, half* стаков — половина cap
        public static float AttackSpeedBonusAt(int stacks)
        {
            // The int stack count meets a float here, so the division is fractional. With the
            // defaults, 300 stacks give 300/600 × 1.0 = +50%, and 0 stacks give 0.
            return AttackSpeedMax.Value * (stacks / (stacks + Mathf.Max(1f, AttackSpeedHalfStacks.Value)));
        }

        /// <summary>
        /// RecalculateStatsAPI calls this for every body. Exercise bonuses apply to all of them,
        /// and the Limiter part only runs when the body holds at least one stack.
        /// </summary>
        static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body || LimiterBuff == null) return;
            ExerciseSystem.ApplyBonuses(body, args);

            int stacks = body.GetBuffCount(LimiterBuff);
            if (stacks > 0)
            {
                // Additive multiplier fields expect the bonus above 1, hence the −1. Clamped at
                // 1e30 like health, so the overflow near 11,000 stacks does not make damage infinite.
                args.damageMultAdd += Mathf.Min(1e30f, DamageMultiplierAt(stacks)) - 1f;
                // This must run before MoveBonusAt, which reads the stored base speed for its cap.
                if (body.baseMoveSpeed > 0.1f) BaseMoveSpeed = body.baseMoveSpeed;
                // Sprinting skips the walk cap, so the sprint multiplier applies on top of the
                // full bonus.
                args.moveSpeedMultAdd += MoveBonusAt(stacks, body.isSprinting);
                args.attackSpeedMultAdd += AttackSpeedBonusAt(stacks);
                // The flat health is added to base health, so the compounded multiplier below
                // scales it as well. For example, 100 stacks give +500 base health and ×1.105.
                args.baseHealthAdd += stacks * HealthFlat.Value;
                args.healthMultAdd += Mathf.Min(1e30f, Mathf.Pow(HealthPerStack.Value, stacks)) - 1f;
                args.baseRegenAdd += stacks * RegenFlat.Value;
                // Regen follows the health pattern: 100 stacks give +50 base regen and about
                // ×1.083.
                args.regenMultAdd += Mathf.Min(1e30f, Mathf.Pow(RegenPerStack.Value, stacks)) - 1f;
                // Jump power is linear, not compounded: 100 stacks give +6%.
                args.jumpPowerMultAdd += stacks * JumpPerStack.Value;
            }
        }

        // базовая скорость ходьбы для потолка, обновляется при пересчёте статов
        public static float BaseMoveSpeed = 6f;
    }
}
