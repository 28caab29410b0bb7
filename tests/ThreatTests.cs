/*
 * Drives the mini-boss feature end to end through a simulated host loop: timed spawns by threat
 * level, their health and damage scaling, the level icon over each boss, the debug keys and the
 * sky darkening under a God-level boss. Each test starts the plug-in with chosen config values
 * through Threat.Start and advances simulated time with HostLoop.Run or Step. It then inspects the
 * living tagged bosses, chat, log lines, GUI draws or render settings. Times in the comments are
 * totals since the run began, so the run lengths before each check must add up to land just before
 * or just after a scheduled spawn.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;

namespace SaitamaMod.Tests
{
    /// <summary>Job 19: timed mini-boss spawns by threat level.</summary>
    public class MiniBossSpawnTests
    {
        [Fact]
        public void A_mini_boss_comes_after_the_first_delay_near_Saitama_then_every_interval_announced_in_chat()
        {
            // The first spawn is due at 3 s, later ones every 12 s.
            CharacterBody saitama = Threat.Start(("Threat", "FirstDelaySeconds", "3"), ("Threat", "IntervalSeconds", "12"));
            // Still short of the 3 s delay, so nothing may have spawned yet.
            HostLoop.Run(2.6f);
            Assert.Empty(Threat.Minis());

            HostLoop.Run(0.6f); // t ≈ 3.4
            CharacterBody boss = Assert.Single(Threat.Minis());
            // The tag level and the level buff's stack count must agree; level 1 is the one
            // announced as WOLF below.
            Assert.Equal(1, boss.GetComponent<SaitamaThreatTag>().level);
            Assert.Equal(1, boss.GetBuffCount(SaitamaThreat.LevelBuff));
            // The clone name without its "Body(Clone)" suffix must be one of these bodies; the
            // test does not fix which one.
            Assert.Contains(boss.name.Replace("Body(Clone)", ""), new[] { "Child", "FlyingVermin", "LunarExploder", "BeetleGuard", "Imp", "Bison", "Bell" });
            Assert.Equal(TeamIndex.Monster, boss.teamComponent.teamIndex);
            // Distance is measured along the ground only, so height differences at the spawn point
            // do not count toward the 30 to 70 m ring.
            Assert.InRange(Threat.Flat(boss.footPosition - saitama.footPosition), 30f, 70f);
            // Mini-bosses are shown enlarged; the model's x scale is checked to three decimals.
            Assert.Equal(1.3f, boss.GetComponent<ModelLocator>().modelTransform.localScale.x, 3);
            Assert.Equal("<color=#ff7755>A disaster of level WOLF has appeared</color>", Chat.readOnlyLog.Last());

            // Switching language before the second spawn shows that the announcement uses the
            // language current at spawn time.
            GameHost.SetLanguage("ru");
            // About 14.7 s is just short of the second spawn at 3 + 12 = 15 s.
            HostLoop.Run(11.3f); // t ≈ 14.7
            Assert.Single(Threat.Minis());
            HostLoop.Run(0.6f);
            Assert.Equal(2, Threat.Minis().Length);
            Assert.Equal("<color=#ff7755>Появилось бедствие уровня ВОЛК</color>", Chat.readOnlyLog.Last());
        }

        [Fact]
        public void The_interval_is_at_least_10_seconds_and_a_failed_spawn_retries_after_15()
        {
            // A 1 s interval is below the minimum, so spawns should come 10 s apart instead.
            CharacterBody saitama = Threat.Start(("Threat", "FirstDelaySeconds", "1"), ("Threat", "IntervalSeconds", "1"));
            HostLoop.Run(1.3f);
            Assert.Single(Threat.Minis());
            // At about 10.6 s a 1 s interval would have spawned many times; only the first boss
            // may exist.
            HostLoop.Run(9.3f);
            Assert.Single(Threat.Minis());
            // The second spawn lands near 1 + 10 = 11 s.
            HostLoop.Run(0.6f); // t ≈ 11.4
            Assert.Equal(2, Threat.Minis().Length);

            // No living Saitama at t ≈ 21: the spawn fails and the next try comes 15 s later, at 36.
            Threat.Kill(saitama);
            HostLoop.Run(10.6f);
            // Respawning long before the retry shows that the failed attempt still waits its full
            // 15 s and does not fire as soon as a Saitama lives again.
            GameHost.Respawn(saitama.master);
            HostLoop.Run(13.6f); // t ≈ 35.6
            Assert.Equal(2, Threat.Minis().Length);
            // The failed attempt must be reported in the plug-in log with this line.
            Assert.Contains(Chainloader.LogLines, l => l.Contains("Мини-боссы: нет живого Сайтамы"));
            HostLoop.Run(0.6f);
            Assert.Equal(3, Threat.Minis().Length);
        }

        [Fact]
        public void The_level_is_the_top_one_or_one_below_falling_to_a_lower_level_whose_name_resolves()
        {
            // Zero thresholds open all five levels, so the top is 5 and the one below is 4; level
            // 4 names a body that does not exist, so those picks fall to the next listed lower
            // level, 3.
            CharacterBody saitama = Threat.Start(("Threat", "DifficultyThresholdsV2", "0,0,0,0,0"), ("Threat", "RosterByLevelV3", "5:Imp,4:NoSuchEnemy,3:Bison"),
                ("Debug", "DebugKeysEnabledV3", "true"));
            // Each F4 press spawns one boss at once, so sixteen presses give sixteen draws of the
            // top-or-one-below choice.
            for (int i = 0; i < 16; i++) Threat.Key(KeyCode.F4);

            var spawned = Threat.Minis().Select(b => (b.GetComponent<SaitamaThreatTag>().level, b.name)).ToArray();
            Assert.Equal(16, spawned.Length);
            Assert.All(spawned, s => Assert.Contains(s, new[] { (5, "ImpBody(Clone)"), (3, "BisonBody(Clone)") }));
            // Both outcomes must have appeared, so the choice is not fixed to one level.
            Assert.Equal(2, spawned.Distinct().Count());
            // Debug spawns use the same 30 to 70 m ground ring as timed ones.
            Assert.All(Threat.Minis(), b => Assert.InRange(Threat.Flat(b.footPosition - saitama.footPosition), 30f, 70f));
        }

        [Fact]
        public void MaxAliveLimit_holds_back_spawns_while_the_living_mini_bosses_fill_it()
        {
            // MaxAliveLimit 1 lets only one living mini-boss exist at a time.
            Threat.Start(("Threat", "FirstDelaySeconds", "1"), ("Threat", "IntervalSeconds", "10"), ("Threat", "MaxAliveLimit", "1"));
            HostLoop.Run(1.3f);
            CharacterBody first = Assert.Single(Threat.Minis());
            // The spawn due near 11 s is held back because the one living boss fills the limit.
            HostLoop.Run(10f); // t ≈ 11.5: the limit is full
            Assert.Single(Threat.Minis());

            // Killing it frees the slot, so the next due spawn near 21 s goes ahead.
            Threat.Kill(first);
            HostLoop.Run(10f); // t ≈ 21.5
            // The living boss must be a new one, not the first.
            Assert.NotSame(first, Assert.Single(Threat.Minis()));
        }

        [Fact]
        public void An_intermission_scene_gets_no_mini_boss_and_the_next_stage_does()
        {
            Threat.Start(("Threat", "FirstDelaySeconds", "1"), ("Threat", "IntervalSeconds", "10"));
            // Log lines are counted here so that only lines written during the intermission are
            // searched.
            int logged = Chainloader.LogLines.Count;
            // An intermission scene skips spawning silently: no boss and no mini-boss log line,
            // even though the 1 s delay passes.
            GameHost.BeginStage("bazaar", SceneType.Intermission);
            HostLoop.Run(12f);
            Assert.Empty(Threat.Minis());
            Assert.DoesNotContain(Chainloader.LogLines.Skip(logged), l => l.Contains("Мини-боссы"));

            // The normal stage restarts the first delay, so a boss appears about 1 s after it
            // begins.
            GameHost.BeginStage("foggyswamp");
            HostLoop.Run(1.3f);
            Assert.Single(Threat.Minis());
        }
    }

    /// <summary>Job 20: mini-boss health and damage by level, Saitama's Limiter, margins and caps.</summary>
    public class MiniBossStatsTests
    {
        /// <summary>
        /// Saitama's base damage, the same 12 the start test expects on the body prefab; several
        /// health formulas below add multiples of it.
        /// </summary>
        private const float SaitamaDamage = 12f;
        // The run opens every level; the roster has Dragons only, so the top level (God) falls to Dragon.

        [Fact]
        public void A_Dragon_mini_boss_has_its_level_multipliers_and_grows_with_Saitamas_Limiter_in_steps()
        {
            // Here the roster entry is keyed by a level name instead of a number.
            CharacterBody saitama = Threat.Start(("Threat", "DifficultyThresholdsV2", "0,0,0,0,0"), ("Threat", "RosterByLevelV3", "Дракон:Imp"),
                ("Threat", "FirstDelaySeconds", "1"));
            HostLoop.Run(1.3f);
            CharacterBody dragon = Assert.Single(Threat.Minis());
            // A plain Imp spawned outside the mini-boss system, to show that the Limiter scaling
            // touches only mini-bosses.
            CharacterBody plain = GameHost.SpawnMonster("ImpBody", new Vector3(-40f, 0f, 0f)).GetBody();
            // Imp: 140 health, 12 damage. Dragon: ×3 health plus 3× Saitama's damage, ×3 damage.
            Assert.Equal(4, dragon.GetComponent<SaitamaThreatTag>().level);
            // 140 × 3 + 12 × 3 = 456 health.
            Threat.Near(140f * 3f + SaitamaDamage * 3f, dragon.maxHealth);
            // 12 × 3 = 36 damage.
            Threat.Near(12f * 3f, dragon.damage);

            // Limiter stacks on Saitama drive the world scaling of mini-bosses, read back after a
            // second of updates.
            saitama.GetComponent<SaitamaLimiterController>().AddLimiter(109);
            HostLoop.Run(1.1f);
            // Only whole steps count, so 109 stacks give 10 steps and the formulas below use 100
            // stacks, not 109.
            Assert.Equal(10, dragon.GetBuffCount(SaitamaThreat.WorldBuff)); // 109 stacks in steps of 10
            // Per counted stack the base part grows ×1.0015 and the Saitama damage part ×1.008:
            // about 420 × 1.162 + 12 × 2.218 × 3.
            Threat.Near(140f * 3f * Math.Pow(1.0015, 100) + SaitamaDamage * Math.Pow(1.008, 100) * 3f, dragon.maxHealth);
            // Damage grows ×1.0008 per counted stack, about 36 × 1.083.
            Threat.Near(12f * 3f * Math.Pow(1.0008, 100), dragon.damage);
            Assert.Equal(0, plain.GetBuffCount(SaitamaThreat.WorldBuff));
            // The unrelated Imp keeps its base stats.
            Assert.Equal((140f, 12f), (plain.maxHealth, plain.damage));
        }

        [Fact]
        public void The_Limiter_growth_is_capped_and_the_Serious_Punch_margin_raises_health()
        {
            // Steps of 25 stacks, caps of 1.05 on health and 1.01 on damage, and a Serious Punch
            // margin of 5 for the fourth level only.
            CharacterBody saitama = Threat.Start(("Threat", "DifficultyThresholdsV2", "0,0,0,0,0"), ("Threat", "RosterByLevelV3", "Дракон:Imp"),
                ("Threat", "FirstDelaySeconds", "1"), ("WorldScaling", "StacksPerStep", "25"), ("WorldScaling", "HealthMultiplierCap", "1.05"),
                ("WorldScaling", "DamageMultiplierCap", "1.01"), ("WorldScaling", "HealthSeriousPunchMarginV2", "0,0,0,5,0"));
            HostLoop.Run(1.3f);
            CharacterBody dragon = Assert.Single(Threat.Minis());
            // Survives 5 Serious Punches (8× damage at no stacks): 40 beats the plain 3.
            Threat.Near(140f * 3f + SaitamaDamage * 8f * 5f, dragon.maxHealth);

            // 110 stacks in steps of 25 give 4 whole steps, so 100 stacks count.
            saitama.GetComponent<SaitamaLimiterController>().AddLimiter(110);
            HostLoop.Run(1.1f);
            Assert.Equal(4, dragon.GetBuffCount(SaitamaThreat.WorldBuff)); // 100 stacks
            // The health factor 1.0015^100 ≈ 1.16 is cut to the 1.05 cap, and the Serious Punch
            // multiple grows from 8 by 0.05 per stack to 13, so the margin term is 12 × 1.008^100
            // × 13 × 5.
            Threat.Near(140f * 3f * 1.05f + SaitamaDamage * Math.Pow(1.008, 100) * (8f + 100 * 0.05f) * 5f, dragon.maxHealth);
            // 1.0008^100 ≈ 1.08 is cut to the 1.01 damage cap.
            Threat.Near(12f * 3f * 1.01f, dragon.damage);
        }
    }

    /// <summary>Job 21: the level's icon and name over each living mini-boss in view.</summary>
    public class ThreatIconTests
    {
        /// <summary>
        /// Starts a run whose only roster entry is a level-1 Imp, waits for it, aims Saitama
        /// straight at it and steps one frame so the GUI draws reflect the new view.
        /// </summary>
        private static CharacterBody WolfInView(out CharacterBody saitama)
        {
            saitama = Threat.Start(("Threat", "RosterByLevelV3", "1:Imp"), ("Threat", "FirstDelaySeconds", "1"));
            HostLoop.Run(1.3f);
            CharacterBody wolf = Assert.Single(Threat.Minis());
            saitama.inputBank.aimDirection = (wolf.corePosition - saitama.corePosition).normalized;
            HostLoop.Step();
            return wolf;
        }

        /// <summary>
        /// All GUI draws of the last frame whose text matches exactly.
        /// </summary>
        private static HostLoop.GuiDraw[] Labels(string text) => HostLoop.GuiDrawn.Where(d => d.text == text).ToArray();

        [Fact]
        public void A_mini_boss_in_view_shows_its_level_icon_and_its_name_in_its_colour()
        {
            WolfInView(out _);
            // GetIcon returns the texture the overlay draws, so the draw can be found by
            // reference.
            Texture icon = SaitamaThreat.GetIcon(1);
            Assert.Equal((1, 1), (icon.width, icon.height)); // icons/threat_wolf.png
            // Exactly one icon draw is expected for the single boss in view.
            HostLoop.GuiDraw drawn = Assert.Single(HostLoop.GuiDrawn, d => d.texture == icon);
            HostLoop.GuiDraw[] name = Labels("Wolf");
            // The name is drawn twice: a dark shadow first, then the label in the level colour.
            Assert.Equal(2, name.Length);
            Assert.Equal(new Color(0f, 0f, 0f, 0.85f), name[0].color); // shadow
            Assert.Equal(SaitamaThreat.ColorOf(1), name[1].color);
            // The coloured label starts right where the icon ends.
            Assert.Equal(drawn.rect.yMax, name[1].rect.y);

            // After a language switch the next frame shows the Russian level name, again as shadow
            // and label.
            GameHost.SetLanguage("ru");
            HostLoop.Step();
            Assert.Equal(2, Labels("Волк").Length);
        }

        [Fact]
        public void No_icon_behind_the_camera_beyond_IconMaxDistance_or_over_a_dead_mini_boss()
        {
            CharacterBody wolf = WolfInView(out CharacterBody saitama);
            Assert.NotEmpty(Labels("Wolf"));

            // Reversing the aim puts the boss behind the camera.
            saitama.inputBank.aimDirection = -saitama.inputBank.aimDirection;
            HostLoop.Step();
            Assert.Empty(Labels("Wolf"));

            // Restoring the aim brings the boss back into view, so only the distance limit can
            // hide it now.
            saitama.inputBank.aimDirection = -saitama.inputBank.aimDirection;
            // The boss spawned 30 to 70 m away, beyond 20 m and well within 400 m.
            SaitamaThreat.IconMaxDistance.Value = 20f;
            HostLoop.Step();
            Assert.Empty(Labels("Wolf"));
            SaitamaThreat.IconMaxDistance.Value = 400f;
            HostLoop.Step();
            Assert.NotEmpty(Labels("Wolf"));

            // A dead boss gets no icon from the next frame on.
            Threat.Kill(wolf);
            HostLoop.Step();
            Assert.Empty(Labels("Wolf"));
        }

        [Fact]
        public void Without_its_file_a_level_gets_a_drawn_circle_with_one_dot_per_level()
        {
            // The plug-in installed without its art: only the dll in its folder.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "saitama-tests", Guid.NewGuid().ToString())).FullName;
            // Only the dll is copied, so the plug-in's folder holds no icon files.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SaitamaMod.dll"), Path.Combine(dir, "SaitamaMod.dll"));
            // The host is reset and booted again so the plug-in loads from this folder instead of
            // the tests' base directory.
            HostLoop.Reset();
            GameHost.Boot();
            Chainloader.LoadPlugin(Path.Combine(dir, "SaitamaMod.dll"), Path.Combine(dir, "saitama.cfg"));
            GameHost.FinishLoading();
            UnityEngine.Object.DestroyImmediate(SaitamaThreat.GetIcon(3)); // forget what an earlier start cached

            // With no file for level 3, the icon is drawn in code.
            Texture2D icon = SaitamaThreat.GetIcon(3);
            Assert.Equal((128, 128), (icon.width, icon.height));
            // Colours are compared as 8-bit values so float rounding in the texture does not
            // matter.
            Assert.Equal((Color32)SaitamaThreat.ColorOf(3), (Color32)icon.GetPixel(64, 100));
            // The corner lies outside the circle and stays transparent.
            Assert.Equal(0f, icon.GetPixel(2, 2).a);
            int dots = 0; // dark runs across the middle row, inside the ring
            // Scanning x from 20 to 107 on row 64, a dot begins wherever a dark pixel follows a
            // light one; level 3 must yield three.
            for (int x = 20; x < 108; x++)
                if (icon.GetPixel(x, 64).r < 0.2f && icon.GetPixel(x - 1, 64).r >= 0.2f) dots++;
            Assert.Equal(3, dots);
            // The generated texture is destroyed so later tests build or load their own.
            UnityEngine.Object.DestroyImmediate(icon);
        }
    }

    /// <summary>Job 22: the mini-boss debug keys.</summary>
    public class ThreatDebugKeyTests
    {
        [Fact]
        public void F6_raises_the_mini_boss_difficulty_and_says_so_and_F4_spawns_one_now()
        {
            // The debug keys work only when enabled in config.
            Threat.Start(("Debug", "DebugKeysEnabledV3", "true"));
            Threat.Key(KeyCode.F6);
            // After one F6 press the chat reports difficulty 2.0 and its top open level, Wolf.
            Assert.Equal("Mini-boss difficulty: 2.0, level “Wolf”", Chat.readOnlyLog.Last());
            // Shift+F6 adds 5 at once, reaching 7.0 and Dragon.
            Threat.Key(KeyCode.F6, shift: true);
            Assert.Equal("Mini-boss difficulty: 7.0, level “Dragon”", Chat.readOnlyLog.Last());

            Threat.Key(KeyCode.F4);
            CharacterBody boss = Assert.Single(Threat.Minis());
            // F4 spawns at once at the top open level or one below, so 3 or 4 here.
            Assert.InRange(boss.GetComponent<SaitamaThreatTag>().level, 3, 4);
        }

        [Fact]
        public void The_keys_do_nothing_when_disabled_and_the_difficulty_bonus_ends_with_the_run()
        {
            // Without the debug setting F6 and F4 must do nothing: no chat line and no spawn.
            Session.StartRun();
            Threat.Key(KeyCode.F6);
            Threat.Key(KeyCode.F4);
            Assert.Empty(Chat.readOnlyLog);
            Assert.Empty(Threat.Minis());

            Threat.Start(("Debug", "DebugKeysEnabledV3", "true"));
            Threat.Key(KeyCode.F6, shift: true);
            // DebugBonus holds only the difficulty added by keys: one Shift+F6 adds 5.
            Assert.Equal(5f, SaitamaThreat.DebugBonus);
            // A new run clears the bonus, so the highest open level drops back to 1.
            GameHost.StartRun();
            Assert.Equal(0f, SaitamaThreat.DebugBonus);
            Assert.Equal(1, SaitamaThreat.MaxLevel());
        }
    }

    /// <summary>Job 25: the sky darkens while a God-level mini-boss lives.</summary>
    public class DarkSkyTests
    {
        /// <summary>F4 until a mini-boss of this level comes (a spawn is the top level or one below).</summary>
        private static CharacterBody SpawnLevel(int level)
        {
            // Up to 40 presses; each F4 adds a boss, and the loop stops at the first living boss
            // of the wanted level, including one left from earlier presses.
            for (int i = 0; i < 40; i++)
            {
                Threat.Key(KeyCode.F4);
                CharacterBody boss = Threat.Minis().FirstOrDefault(b => b.GetComponent<SaitamaThreatTag>().level == level);
                if (boss) return boss;
            }
            throw new InvalidOperationException("No mini-boss of level " + level + " came");
        }

        /// <summary>
        /// The sun is taken as the scene's only directional light; Single fails if there are none
        /// or several.
        /// </summary>
        private static Light Sun() => UnityEngine.Object.FindObjectsOfType<Light>().Single(l => l.type == LightType.Directional);

        [Fact]
        public void The_sky_fades_to_night_over_FadeSeconds_while_a_God_lives_and_back_when_it_dies()
        {
            // God opens at difficulty 5: first only Dragons come, then F6 opens God.
            Threat.Start(("Threat", "DifficultyThresholdsV2", "0,0,0,0,5"), ("Threat", "RosterByLevelV3", "Бог:Imp,Дракон:Bison"),
                ("Debug", "DebugKeysEnabledV3", "true"));
            // Fog colour and skybox exposure are saved before any darkening, for comparison later.
            Color fog = RenderSettings.fogColor;
            float exposure = RenderSettings.skybox.GetFloat("_Exposure");
            SpawnLevel(4);
            // A Dragon alone leaves the lighting untouched.
            HostLoop.Run(2f);
            Assert.Equal(1f, RenderSettings.ambientIntensity);

            // Shift+F6 adds 5 difficulty, which opens God.
            Threat.Key(KeyCode.F6, shift: true);
            CharacterBody god = SpawnLevel(5);
            HostLoop.Run(2f);
            // The target ambient is 1 − 0.8 × 0.75 = 0.4, so halfway is 0.7.
            Assert.InRange(RenderSettings.ambientIntensity, 0.65f, 0.75f); // half way to 1 - 0.8 × 0.75
            HostLoop.Run(2.2f);
            const float d = 0.75f; // Darkness
            Threat.Near(1f - 0.8f * d, RenderSettings.ambientIntensity);
            // Exposure falls to 1 − 0.9 × 0.75 = 0.325 of its saved value.
            Threat.Near(exposure * (1f - 0.9f * d), RenderSettings.skybox.GetFloat("_Exposure"));
            // Sun intensity falls to 1 − 0.85 × 0.75 = 0.3625.
            Threat.Near(1f - 0.85f * d, Sun().intensity);
            // The fog moves three quarters of the way toward a near-black red.
            Assert.Equal(Color.Lerp(fog, new Color(0.04f, 0.01f, 0.02f), d), RenderSettings.fogColor);

            // Killing the God fades everything back over the same time.
            Threat.Kill(god);
            HostLoop.Run(2f);
            Assert.InRange(RenderSettings.ambientIntensity, 0.65f, 0.75f);
            HostLoop.Run(2.2f);
            // After the full fade back all four values equal the saved ones exactly.
            Assert.Equal((1f, exposure, 1f, fog), (RenderSettings.ambientIntensity, RenderSettings.skybox.GetFloat("_Exposure"), Sun().intensity, RenderSettings.fogColor));
        }

        [Fact]
        public void A_new_scene_starts_from_its_own_lighting_and_darkens_from_it()
        {
            Threat.Start(("Threat", "DifficultyThresholdsV2", "0,0,0,0,0"), ("Threat", "RosterByLevelV3", "Бог:Imp"), ("Debug", "DebugKeysEnabledV3", "true"));
            // The first scene is darkened fully before the stage change.
            SpawnLevel(5);
            HostLoop.Run(4.2f);

            GameHost.BeginStage("foggyswamp");
            // Set right after the stage begins, so this value becomes the new scene's own
            // lighting.
            RenderSettings.ambientIntensity = 0.5f; // this scene's own lighting
            HostLoop.Run(1f);
            // The previous scene's darkness is not carried over: the new 0.5 and a full sun stay.
            Assert.Equal((0.5f, 1f), (RenderSettings.ambientIntensity, Sun().intensity));

            CharacterBody god = SpawnLevel(5);
            HostLoop.Run(4.2f);
            // Darkening scales the scene's own ambient: 0.5 × 0.4 = 0.2.
            Threat.Near(0.5f * (1f - 0.8f * 0.75f), RenderSettings.ambientIntensity);
            Threat.Near(1f - 0.85f * 0.75f, Sun().intensity);
            Threat.Kill(god);
            HostLoop.Run(4.2f);
            // The God's death restores the scene's 0.5, not 1.
            Assert.Equal(0.5f, RenderSettings.ambientIntensity);
        }
    }

    /// <summary>
    /// Helpers shared by the mini-boss test classes in this file.
    /// </summary>
    file static class Threat
    {
        /// <summary>Starts the plug-in with these settings written into its config file, then a run.</summary>
        public static CharacterBody Start(params (string section, string key, string value)[] settings)
        {
            // Settings are written after the plug-in loads and before the run starts, so the run
            // reads the edited file.
            Session.Load();
            foreach (var (section, key, value) in settings) Session.SetConfig(Session.ConfigPath, section, key, value);
            return Session.StartRun(Session.ConfigPath);
        }

        /// <summary>The living mini-bosses.</summary>
        public static CharacterBody[] Minis() => CharacterBody.readOnlyInstancesList
            .Where(b => b && b.GetComponent<SaitamaThreatTag>() && b.healthComponent.alive).ToArray();

        /// <summary>
        /// Damage far beyond any health in these tests, aimed at the body's core, kills in one hit.
        /// </summary>
        public static void Kill(CharacterBody body) =>
            body.healthComponent.TakeDamage(new DamageInfo { damage = 1e9f, position = body.corePosition });

        /// <summary>Presses a key for one frame (with left Shift held), then lets it go.</summary>
        public static void Key(KeyCode key, bool shift = false)
        {
            // Shift is held across the frame the key is pressed, so the plug-in sees the key down
            // together with Shift.
            if (shift) HostLoop.Hold(KeyCode.LeftShift);
            HostLoop.Press(key);
            HostLoop.Step();
            if (shift) HostLoop.Release(KeyCode.LeftShift);
            // The extra step lets the frame after the press pass, so two Key calls in a row count
            // as separate presses.
            HostLoop.Step();
        }

        /// <summary>The length of a vector along the ground.</summary>
        public static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>
        /// Passes within a relative 1e-4 plus an absolute 1e-4, so large health values and values
        /// near zero both get a fitting margin.
        /// </summary>
        public static void Near(double expected, double actual) =>
            Assert.InRange(actual, expected - 1e-4 * Math.Abs(expected) - 1e-4, expected + 1e-4 * Math.Abs(expected) + 1e-4);
    }
}
