/*
 * Runs a five-tier mini-boss threat system. Bind reads the config, parses the comma lists into
 * per-level arrays, registers the chat announcement strings, creates two hidden stacking buffs,
 * hooks stat recalculation and creates a manager object that persists across scene loads. OnStats
 * turns a body's level-buff count and world-buff count into health and damage multipliers plus
 * flat health based on Saitama's damage. MaxLevel picks the highest tier the run's difficulty
 * unlocks, OnKill pays jogging points for tagged kills, and GetIcon caches a loaded or drawn icon
 * per tier. Bind must run first, because the parsed arrays are null until it does.
 */
using System;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace SaitamaMod
{
    // Мини-боссы с уровнем угрозы: 5 ступеней, от Волка до Бога.
    public static class SaitamaThreat
    {
        public const int CheckmateSignal = 101;

        public static ConfigEntry<bool> MiniBossEnabled;
        public static ConfigEntry<float> FirstDelay;
        public static ConfigEntry<float> Interval;
        public static ConfigEntry<int> MaxAlive;
        public static ConfigEntry<string> LevelThresholds;
        public static ConfigEntry<string> HealthByLevel;
        public static ConfigEntry<string> DamageByLevel;
        public static ConfigEntry<string> PointsByLevel;
        public static ConfigEntry<KeyCode> DebugDifficultyKey;
        public static ConfigEntry<KeyCode> DebugSpawnKey;
        /// <summary>
        /// Read only in MaxLevel, where it is added to the run's difficulty coefficient, so it
        /// changes which tiers unlock and not the stats of bosses already spawned.
        /// </summary>
        public static float DebugBonus; // временная поправка к сложности от Debug-клавиши, в конфиг не входит
        public static ConfigEntry<string> Roster;
        public static ConfigEntry<string> SizeByLevel;
        public static ConfigEntry<bool> Announce;
        public static ConfigEntry<bool> ShowIcons;
        public static ConfigEntry<float> IconMaxDistance;
        public static ConfigEntry<bool> ScalingEnabled;
        public static ConfigEntry<int> TierStacks;
        public static ConfigEntry<string> HealthPerStackByLevel;
        public static ConfigEntry<string> DamagePerStackByLevel;
        public static ConfigEntry<string> HealthPlusSaitamaDamage;
        public static ConfigEntry<string> HealthSeriousMargin;
        public static ConfigEntry<float> EnemyHealthCap;
        public static ConfigEntry<float> EnemyDamageCap;
        // Финальный босс: реплики вместо таймингов.
        public static ConfigEntry<bool> FinalEnabled;
        public static ConfigEntry<string> FinalSpawnBodies;
        public static ConfigEntry<string> FinalDefeatBodies;
        /// <summary>
        /// Index 0 to 4 stands for levels 1 to 5; LevelName uses this mapping, and the length of
        /// Names also caps the loop in MaxLevel at five tiers.
        /// </summary>
        public static readonly string[] Names = { "Волк", "Тигр", "Демон", "Дракон", "Бог" };
        public static readonly string[] NamesEn = { "Wolf", "Tiger", "Demon", "Dragon", "God" };
        /// <summary>
        /// Looked up in the icons folder under pluginDir by GetIcon, one file per level in the same
        /// order as Names.
        /// </summary>
        private static readonly string[] IconFiles = { "threat_wolf.png", "threat_tiger.png", "threat_demon.png",
            "threat_dragon.png", "threat_god.png" };
        /// <summary>
        /// Per-level colors for the drawn fallback icon and ColorOf, in the same Wolf to God order.
        /// </summary>
        private static readonly Color[] Colors = { new Color(0.55f, 0.85f, 0.45f), new Color(1.0f, 0.85f, 0.25f),
            new Color(1.0f, 0.55f, 0.15f), new Color(0.95f, 0.25f, 0.2f), new Color(0.75f, 0.35f, 1.0f) };
        /// <summary>
        /// Lazily filled by GetIcon, one slot per level; once a slot holds a texture it is returned
        /// without touching the disk again.
        /// </summary>
        private static readonly Texture2D[] icons = new Texture2D[5];

        // Баффы уровня и мира: на них вешается пересчёт статов.
        public static BuffDef LevelBuff;
        /// <summary>
        /// The stack count of this buff times TierStacks gives the Limiter stack count that OnStats
        /// scales with; the level buff's count is the threat level itself.
        /// </summary>
        public static BuffDef WorldBuff;
        /// <summary>
        /// Each array is filled once in Bind by ParseList, so it always has five entries and index
        /// level-1 belongs to that level; editing these list settings later does not reach the
        /// arrays until Bind runs again.
        /// </summary>
        private static float[] thresholds;
        private static float[] healthMul;
        private static float[] damageMul;
        private static float[] points;
        private static float[] sizeMul;
        // Масштабирование от Limiter: индекс 0-4 это уровни 1-5.
        private static float[] healthPer;
        private static float[] damagePer;
        private static float[] hpPlus; // коэффициент урона Сайтамы, прибавляемый к здоровью
        private static float[] hpMargin; // запас здоровья относительно Serious Punch
        /// <summary>
        /// Set by Bind and only used to build icon paths; when it is null GetIcon falls back to a
        /// relative icons folder.
        /// </summary>
        private static string pluginDir;
        /// <summary>
        /// While this stays zero, OnStats adds no flat health, whatever HealthPlusSaitamaDamage or
        /// HealthSeriousMargin say.
        /// </summary>
        public static float SaitamaBaseDamage; // базовый урон Сайтамы, кэш для пересчёта статов

        /// <summary>
        /// Out-of-range levels are clamped, so level 0 gives Wolf and level 9 gives God; the
        /// language comes from SaitamaLoc.IsRu.
        /// </summary>
        public static string LevelName(int level)
        {
            int i = Mathf.Clamp(level, 1, 5) - 1;
            return SaitamaLoc.IsRu ? Names[i] : NamesEn[i];
        }

        /// <summary>
        /// Binds every entry before parsing, because the parsed arrays read the bound values;
        /// scalar entries such as TierStacks, EnemyHealthCap and EnemyDamageCap are instead read
        /// live in OnStats on each recalculation.
        /// </summary>
        public static void Bind(ConfigFile config, string dir)
        {
            pluginDir = dir;
            MiniBossEnabled = config.Bind("Threat", "MiniBosses", true,
                "На карте периодически появляются мини-боссы с уровнем угрозы над головой");
            FirstDelay = config.Bind("Threat", "FirstDelaySeconds", 45f,
                "Через сколько секунд после начала этапа появляется первый мини-босс");
            Interval = config.Bind("Threat", "IntervalSeconds", 120f,
                "Как часто появляются следующие, секунд");
            MaxAlive = config.Bind("Threat", "MaxAliveLimit", 0,
                "Сколько мини-боссов может быть на карте одновременно (0 = без ограничения)");
            // Example: with these defaults and a difficulty of 5.0, the Wolf, Tiger and Demon
            // thresholds are met, so MaxLevel returns 3.
            LevelThresholds = config.Bind("Threat", "DifficultyThresholdsV2", "0,2.5,4.5,7,11",
                "С какого коэффициента сложности игры доступен каждый уровень: Волк, Тигр, Демон, Дракон, Бог");
            HealthByLevel = config.Bind("Threat", "HealthMultipliersByLevelV2", "1.5,2,2,3,3",
                "Во сколько раз больше здоровья у мини-босса каждого уровня");
            DamageByLevel = config.Bind("Threat", "DamageMultipliersByLevel", "1.5,2,3,3,5",
                "Во сколько раз больше урона у мини-босса каждого уровня");
            PointsByLevel = config.Bind("Threat", "JoggingPoints", "20,50,120,300,800",
                "Сколько очков бега даёт убийство мини-босса каждого уровня");
            Roster = config.Bind("Threat", "RosterByLevelV3",
                "Волк:Child,Волк:FlyingVermin,Волк:LunarExploder,Волк:BeetleGuard,Волк:Imp,"
                + "Волк:Bison,Волк:Bell,Тигр:GreaterWisp,Тигр:LemurianBruiser,Тигр:ClayBruiser,Тигр:LunarWisp,"
                + "Тигр:Golem,Демон:ClayGrenadier,Демон:LunarGolem,Демон:Parent,Демон:LemurianBruiser,"
                + "Демон:ClayBruiser,Демон:Golem,Демон:GreaterWisp,Дракон:VoidJailer,Дракон:Nullifier,"
                + "Дракон:VoidBarnacle,Дракон:BeetleQueen,Дракон:MegaConstruct,Дракон:Titan,"
                + "Дракон:Gravekeeper,Дракон:MagmaWorm,Дракон:RoboBallBoss,Дракон:ClayBoss,Дракон:LemurianBruiser,"
                + "Дракон:Parent,Дракон:Scav,Бог:ImpBoss,Бог:Vagrant,Бог:VoidMegaCrab,Бог:GrandParent,"
                + "Бог:ElectricWorm,Бог:ScavLunar2,Бог:ScavLunar3,Бог:ScavLunar4,Бог:ScavLunar1",
                "Кто появляется мини-боссом: уровень:враг через запятую. Уровень: число 1-5 или название"
                + " (Волк, Тигр, Демон, Дракон, Бог). Враг: имя без приставки csc (Golem, Vagrant) или"
                + " полный адрес в игре. Один враг может стоять в нескольких уровнях. Появляется только"
                + " когда сложность забега дошла до его уровня");
            SizeByLevel = config.Bind("Threat", "SizeMultipliers", "1.3,1.5,1.8,2.2,2.8",
                "Во сколько раз мини-босс каждого уровня больше обычного (видно всем игрокам)");
            DebugSpawnKey = config.Bind("Debug", "SpawnThreatKey", KeyCode.F4,
                "Тестовая клавиша: сразу вызывает одного мини-босса (одиночная игра или хост; работает"
                + " вместе с DebugKeyEnabled)");
            DebugDifficultyKey = config.Bind("Debug", "DifficultyKey", KeyCode.F6,
                "Тестовая клавиша: поднимает сложность для мини-боссов на 1, вместе с левым Shift на 5"
                + " (одиночная игра или хост; работает вместе с DebugKeyEnabled)");
            Announce = config.Bind("Threat", "ChatAnnouncement", true,
                "Писать в чат, когда появился мини-босс");
            ShowIcons = config.Bind("Threat", "ShowIcons", true,
                "Показывать иконку и название уровня над мини-боссом");
            IconMaxDistance = config.Bind("Threat", "IconMaxDistance", 400f,
                "С какого расстояния видна иконка, метров");
            ScalingEnabled = config.Bind("WorldScaling", "Enabled", true,
                "Чем больше стаков Limiter у Сайтамы, тем сильнее мини-боссы (обычных врагов это не касается)");
            TierStacks = config.Bind("WorldScaling", "StacksPerStep", 10,
                "Через сколько стаков Limiter враги получают очередное усиление");
            HealthPerStackByLevel = config.Bind("WorldScaling", "HealthPerLimiterStackByLevel",
                "1,1.0004,1.0008,1.0015,1.003",
                "Множитель здоровья мини-босса за каждый стак Limiter, по уровням (1 = не зависит от Limiter)");
            DamagePerStackByLevel = config.Bind("WorldScaling", "DamagePerLimiterStackByLevel",
                "1,1.0002,1.0004,1.0008,1.0015",
                "Множитель урона мини-босса за каждый стак Limiter, по уровням (1 = не зависит от Limiter)");
            // Прирост урона Сайтамы к здоровью: 0 на начальных уровнях, начиная с Демона растёт.
            HealthPlusSaitamaDamage = config.Bind("WorldScaling", "HealthPlusDamageMultiplierByLevelV2",
                "0,0,0.5,3,10",
                "К здоровью мини-босса прибавляется урон Сайтамы, умноженный на это число, по уровням (0 = не прибавляется)");
            HealthSeriousMargin = config.Bind("WorldScaling", "HealthSeriousPunchMarginV2",
                "0,0,0,0,1.3",
                "Запас здоровья относительно Serious Punch, по уровням: здоровье мини-босса не меньше,"
                + " чем (урон Сайтамы × коэффициент Serious Punch × это число). 2 = переживает два таких"
                + " удара. 0 = выключено");
            EnemyHealthCap = config.Bind("WorldScaling", "HealthMultiplierCap", 1000000f,
                "Потолок множителя здоровья мини-боссов");
            EnemyDamageCap = config.Bind("WorldScaling", "DamageMultiplierCap", 60f,
                "Потолок множителя урона мини-боссов");
            FinalEnabled = config.Bind("FinalBoss", "Enabled", true,
                "При появлении финального босса звучит «Ok», после победы звучит checkmate");
            FinalSpawnBodies = config.Bind("FinalBoss", "SpawnBodies",
                "BrotherBody,VoidRaidCrabBody,FalseSonBossBody",
                "Внутренние имена тел финальных боссов, при появлении которых звучит «Ok» (через запятую)");
            FinalDefeatBodies = config.Bind("FinalBoss", "DefeatBodies",
                "BrotherHurtBody,VoidRaidCrabBody,FalseSonBossBody",
                "Внутренние имена тел, после смерти которых звучит checkmate (через запятую)");
            // The fallback arrays match the bound defaults, so an entry that fails to parse
            // behaves as if it were left at its default value.
            thresholds = ParseList(LevelThresholds.Value, new[] { 0f, 2.5f, 4.5f, 7f, 11f });
            healthMul = ParseList(HealthByLevel.Value, new[] { 1.5f, 2f, 2f, 3f, 3f });
            damageMul = ParseList(DamageByLevel.Value, new[] { 1.5f, 2f, 3f, 3f, 5f });
            healthPer = ParseList(HealthPerStackByLevel.Value, new[] { 1f, 1.0004f, 1.0008f, 1.0015f, 1.003f });
            damagePer = ParseList(DamagePerStackByLevel.Value, new[] { 1f, 1.0002f, 1.0004f, 1.0008f, 1.0015f });
            hpPlus = ParseList(HealthPlusSaitamaDamage.Value, new[] { 0f, 0f, 0.5f, 3f, 10f });
            hpMargin = ParseList(HealthSeriousMargin.Value, new[] { 0f, 0f, 0f, 0f, 1.3f });
            points = ParseList(PointsByLevel.Value, new[] { 20f, 50f, 120f, 300f, 800f });
            sizeMul = ParseList(SizeByLevel.Value, new[] { 1.3f, 1.5f, 1.8f, 2.2f, 2.8f });

            for (int i = 0; i < 5; i++)
            {
                // The same token is registered twice, once as the default English text and once
                // for the "ru" language, so the announcement follows the game language.
                LanguageAPI.Add($"SAITAMA_THREAT_ANNOUNCE_{i + 1}",
                    $"<color=#ff7755>A disaster of level {NamesEn[i].ToUpperInvariant()} has appeared</color>");
                LanguageAPI.Add($"SAITAMA_THREAT_ANNOUNCE_{i + 1}",
                    $"<color=#ff7755>Появилось бедствие уровня {Names[i].ToUpperInvariant()}</color>", "ru");
            }

            // Both buffs are hidden and stackable because their stack counts carry numbers (level
            // and Limiter steps) and are never shown to players.
            LevelBuff = MakeHiddenBuff("SaitamaThreatLevel");
            WorldBuff = MakeHiddenBuff("SaitamaWorldScale");
            RecalculateStatsAPI.GetStatCoefficients += OnStats;

            // DontDestroyOnLoad keeps the manager and sky components alive across stage changes,
            // so they are created once per Bind.
            var go = new GameObject("SaitamaThreatManager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<SaitamaThreatManager>();
            go.AddComponent<SaitamaSky>();
        }

        private static BuffDef MakeHiddenBuff(string name)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.canStack = true;
            buff.isDebuff = false;
            buff.isHidden = true;
            buff.buffColor = Color.white;
            ContentAddition.AddBuffDef(buff);
            return buff;
        }

        /// <summary>
        /// Starts from a copy of the fallback and overwrites only entries that parse with the
        /// invariant culture, so the decimal mark is a dot and both comma and semicolon separate
        /// entries. Extra entries are ignored and empty entries are dropped, which shifts later
        /// values left: "2,,x" gives [2, fallback[1], ...] because "x" lands on index 1 and fails.
        /// </summary>
        private static float[] ParseList(string text, float[] fallback)
        {
            var result = new float[fallback.Length];
            Array.Copy(fallback, result, fallback.Length);
            if (string.IsNullOrEmpty(text)) return result;
            string[] parts = text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length && i < result.Length; i++)
                if (float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float v))
                    result[i] = v;
            return result;
        }

        // Множитель размера мини-босса для уровня.
        public static float SizeAt(int level)
        {
            // Floors the scale at 0.1 so a zero or negative config value cannot collapse or mirror
            // the model.
            return Mathf.Max(0.1f, At(sizeMul, level));
        }

        private static float At(float[] list, int level)
        {
            // Clamps the index, so level 0 or less reads the first entry and a level above the
            // list length reads the last.
            return list[Mathf.Clamp(level - 1, 0, list.Length - 1)];
        }

        private static float SaitamaDamageAt(int stacks)
        {
            // Урон Сайтамы при данном числе стаков Limiter.
            return SaitamaBaseDamage * LimiterSystem.DamageMultiplierAt(stacks);
        }

        // Баффы мира и уровня дают множители статов в RoR2 и через них этот перехват.
        private static void OnStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            // Runs for every body on each stat recalculation; WorldBuff is checked because the
            // hook can fire before Bind has created the buffs.
            if (!body || WorldBuff == null) return;
            int level = body.GetBuffCount(LevelBuff);
            if (level <= 0) return; // не мини-босс - обычных врагов не трогаем
            // Mathf.Max keeps a TierStacks of zero or less from wiping out scaling: each
            // world-buff stack then counts as one Limiter stack.
            int stacks = body.GetBuffCount(WorldBuff) * Mathf.Max(1, TierStacks.Value);

            // The cap limits only the per-stack growth, not the level multiplier: at level 5 with
            // the damage cap at 60 the damage factor can reach 5 × 60 = 300. Example for Demon
            // with 2 world stacks and TierStacks 10: stacks = 20, hp = 2 × 1.0008^20 ≈ 2.032, dmg
            // = 3 × 1.0004^20 ≈ 3.024.
            float hp = At(healthMul, level) * Mathf.Min(EnemyHealthCap.Value, Mathf.Pow(At(healthPer, level), stacks));
            float dmg = At(damageMul, level) * Mathf.Min(EnemyDamageCap.Value, Mathf.Pow(At(damagePer, level), stacks));
            // The multiplier adds are offsets from 1, so hp 2.032 adds 1.032 to healthMultAdd.
            args.healthMultAdd += hp - 1f;
            args.damageMultAdd += dmg - 1f;
            float plus = At(hpPlus, level);
            // Запас относительно Serious Punch: своя прибавка урона Сайтамы от HealthSeriousMargin.
            float margin = At(hpMargin, level);
            // When a margin is set, the flat bonus is at least enough for the boss to survive that
            // many Serious Punches; plus keeps whichever of the two coefficients is larger.
            if (margin > 0f)
            {
                // The Serious Punch coefficient grows linearly with the same Limiter stack count
                // used for the multipliers.
                float seriousCoeff = SaitamaSkillSystem.SeriousBase.Value
                    + stacks * SaitamaSkillSystem.SeriousPerStack.Value;
                plus = Mathf.Max(plus, seriousCoeff * margin);
            }
            // The flat amount is divided by hp because the health multiplier is applied after
            // baseHealthAdd; this way, once that multiplier is applied, the added health comes
            // back to about Saitama damage × plus. The 1e30 cap keeps the product finite, and
            // Max(1, hp) keeps a small multiplier from inflating it.
            if (plus > 0f && SaitamaBaseDamage > 0f)
                args.baseHealthAdd += Mathf.Min(1e30f, SaitamaDamageAt(stacks) * plus) / Mathf.Max(1f, hp);
        }

        // Убийство мини-босса начисляет очки бега.
        public static void OnKill(DamageReport report, SaitamaLimiterController controller)
        {
            try
            {
                // Only bodies carrying a SaitamaThreatTag pay points; any exception is logged as a
                // warning and the kill goes on without points.
                if (report == null || !report.victimBody || !controller) return;
                var tag = report.victimBody.GetComponent<SaitamaThreatTag>();
                if (!tag) return;
                // The points entry is rounded to the nearest whole number, so 20.4 pays 20; a tag
                // level outside 1 to 5 is clamped by At.
                controller.AddJoggingPoints(Mathf.RoundToInt(At(points, tag.level)));
            }
            catch (Exception ex) { LimiterSystem.Log.LogWarning($"Уровень угрозы: {ex.Message}"); }
        }

        // Максимальный уровень угрозы, открытый при текущей сложности забега.
        public static int MaxLevel()
        {
            // With no active run the difficulty counts as 1. The loop never breaks, so the last
            // met threshold wins, and the result is at least 1 even when the difficulty is below
            // the first threshold.
            float diff = (Run.instance ? Run.instance.difficultyCoefficient : 1f) + DebugBonus;
            int level = 1;
            for (int i = 0; i < thresholds.Length && i < Names.Length; i++)
                if (diff >= thresholds[i]) level = i + 1;
            return level;
        }

        // Иконка уровня: файл из папки icons, иначе нарисованная.
        public static Texture2D GetIcon(int level)
        {
            // Clamped like LevelName, so any level maps to one of the five cached slots.
            int i = Mathf.Clamp(level, 1, 5) - 1;
            if (icons[i]) return icons[i];
            try
            {
                string path = System.IO.Path.Combine(pluginDir ?? "", "icons", IconFiles[i]);
                if (System.IO.File.Exists(path))
                {
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // LoadImage resizes the 2×2 texture to the image's real size; if it returns
                    // false, or reading the file throws, the code falls through to the drawn icon.
                    if (ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path)))
                    {
                        icons[i] = tex;
                        return tex;
                    }
                }
            }
            catch (Exception) { /* нет файла - нарисуем */ }
            // The drawn icon is cached as well, so a missing or broken file is not retried on
            // later calls.
            icons[i] = MakeFallback(i + 1);
            return icons[i];
        }

        // Запасная иконка: круг цвета уровня с тёмной каймой и тёмными точками в ряд, по одной на уровень.
        private static Texture2D MakeFallback(int level)
        {
            // Pixel centers are mapped to -1..1 on both axes: radius below 0.8 gets the level
            // color, 0.8 to 0.95 a dark ring, and anything beyond is transparent.
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            Color col = Colors[level - 1];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x + 0.5f) / 128f * 2f - 1f;
                    float dy = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    Color c = new Color(0, 0, 0, 0);
                    if (r < 0.95f) c = r > 0.8f ? new Color(0.08f, 0.06f, 0.06f, 1f) : col;
                    tex.SetPixel(x, y, c);
                }
            }
            for (int s = 0; s < level; s++)
            {
                // The dots are 0.30 apart and centered on 0, so level 5 puts them at -0.6, -0.3,
                // 0, 0.3 and 0.6; with a radius of about 0.11 the outer dots reach about 0.71 and
                // stay inside the colored disk.
                float cx = (s - (level - 1) * 0.5f) * 0.30f;
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float dx = (x + 0.5f) / 128f * 2f - 1f - cx;
                        float dy = (y + 0.5f) / 128f * 2f - 1f;
                        // 0.012 is the squared radius, so each dot has a radius of about 0.11 in the
                        // -1..1 space.
                        if (dx * dx + dy * dy < 0.012f) tex.SetPixel(x, y, new Color(0.08f, 0.06f, 0.06f, 1f));
                    }
            }
            // Apply sends the SetPixel changes to the GPU; until it runs the texture does not show
            // the drawn circle and dots.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Clamps like the other level lookups, so out-of-range levels get the Wolf or God color.
        /// </summary>
        public static Color ColorOf(int level) => Colors[Mathf.Clamp(level, 1, 5) - 1];
    }

    // Метка мини-босса с его уровнем угрозы.
    public class SaitamaThreatTag : MonoBehaviour
    {
        /// <summary>
        /// OnKill reads this value to choose the points entry, and At clamps it when it is outside
        /// 1 to 5.
        /// </summary>
        public int level;
    }
}
