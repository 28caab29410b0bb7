/*
 * Checks that a config value edited between runs affects the next run started with that file, and
 * that the plugin's strings follow the game's language and the current Limiter stack count.
 * SettingsTests counts Limiter stacks after a fixed stretch of running. LanguageTests turns the
 * debug keys on through the config, uses them to add stacks and spawn a mini-boss, and reads the
 * language tokens after each change.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace SaitamaMod.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Runs forward for two seconds of simulated time and returns the Limiter buff count.
        /// </summary>
        private static int LimiterAfterRunning(CharacterBody body)
        {
            body.inputBank.moveVector = Vector3.forward;
            HostLoop.Run(2f);
            return body.GetBuffCount(LimiterSystem.LimiterBuff);
        }

        [Fact]
        public void A_value_edited_in_the_config_file_changes_the_next_start()
        {
            // 12 m of running: 3 jogging points, no Limiter at the default 100 points per stack.
            Assert.Equal(0, LimiterAfterRunning(Session.StartRun()));

            // At 2 points per stack the same 3 jogging points give one stack (3 / 2, rounded down,
            // is 1).
            Session.SetConfig(Session.ConfigPath, "Limiter", "PointsPerLimiter", "2");
            Assert.Equal(1, LimiterAfterRunning(Session.StartRun(Session.ConfigPath)));
        }
    }

    public class LanguageTests
    {
        /// <summary>Starts a run with the debug keys on (F7: +10 Limiter, F4: a mini-boss now).</summary>
        private static CharacterBody StartWithDebugKeys()
        {
            // Load comes first so the config file exists before the debug key setting is written
            // into it; the run then starts with that file.
            Session.Load();
            Session.SetConfig(Session.ConfigPath, "Debug", "DebugKeysEnabledV3", "true");
            return Session.StartRun(Session.ConfigPath);
        }

        private static void Press(KeyCode key)
        {
            HostLoop.Press(key);
            // A tenth of a second of steps lets the pressed key take effect before the test checks
            // the result.
            HostLoop.Run(0.1f);
        }

        [Fact]
        public void Texts_follow_the_games_language_and_descriptions_follow_the_Limiter()
        {
            CharacterBody saitama = StartWithDebugKeys();
            GameHost.SetLanguage("ru");
            Language ru = Language.currentLanguage;
            Assert.Equal("Saitama", ru.GetString("SAITAMA_NAME"));
            // Renamed tokens and the threat level name come from the Russian table once the
            // language is switched.
            Assert.StartsWith("Лысый герой", ru.GetString("SAITAMA_DESC"));
            Assert.Equal("..и он ушёл за скидками в супермаркет.", ru.GetString("SAITAMA_OUTRO"));
            Assert.Equal("Отскок", ru.GetString("SAITAMA_REBOUND_NAME"));
            Assert.Equal("Бог", SaitamaThreat.LevelName(5));

            Press(KeyCode.F4);
            // The F4 mini-boss posts its announcement to chat in the current language.
            Assert.Contains(Chat.readOnlyLog, line => line.Contains("Появилось бедствие уровня"));

            Press(KeyCode.F7);
            Assert.Equal(10, saitama.GetBuffCount(LimiterSystem.LimiterBuff));
            // Ten stacks raise the Serious Punch figure from 800% to 850% (5 points per stack) and
            // the leap from 20 m to 21.5 m (0.15 m per stack).
            Assert.Contains("(сейчас: <style=cIsDamage>850%", ru.GetString("SAITAMA_SERIOUSPUNCH_DESC"));
            Assert.Contains("Сейчас: <style=cIsDamage>10 стаков", ru.GetString("SAITAMA_PASSIVE_DESC"));
            Assert.StartsWith("<style=cIsUtility>Мощный прыжок</style> на 21.5 м", ru.GetString("SAITAMA_LEAP_DESC"));

            GameHost.SetLanguage("en");
            Language en = Language.currentLanguage;
            // A second F7 brings the count to 20: 800 + 20 × 5 = 900% and 20 + 20 × 0.15 = 23 m,
            // now in the English table.
            Press(KeyCode.F7);
            Assert.Contains("(currently: <style=cIsDamage>900%", en.GetString("SAITAMA_SERIOUSPUNCH_DESC"));
            Assert.Contains("Currently: <style=cIsDamage>20 stacks", en.GetString("SAITAMA_PASSIVE_DESC"));
            Assert.StartsWith("<style=cIsUtility>Power Leap</style> of 23 m", en.GetString("SAITAMA_LEAP_DESC"));
            Assert.Equal("God", SaitamaThreat.LevelName(9));
            // The Russian table keeps the text of its last refresh.
            Assert.Contains("Сейчас: <style=cIsDamage>10 стаков", ru.GetString("SAITAMA_PASSIVE_DESC"));
        }
    }
}
