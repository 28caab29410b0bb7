using System;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Xunit;

// The engine, the game and the mod keep static state, as one game process does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaitamaMod.Tests
{
    /// <summary>
    /// Starts the plug-in as the game process does: a clean engine, the game's content, ProperSave
    /// loaded first (the plug-in's soft dependency), SaitamaMod.dll loaded from its folder by the
    /// loader with its config file, then the game finishes loading.
    /// </summary>
    public static class Session
    {
        public static string ConfigPath { get; private set; }

        public static BaseUnityPlugin Load(string configPath = null)
        {
            HostLoop.Reset();
            Type properSave = typeof(ProperSave.SaveFile);
            GameHost.Boot();
            ConfigPath = configPath ?? Path.Combine(Path.GetTempPath(), "saitama-tests", Guid.NewGuid() + ".cfg");
            BaseUnityPlugin plugin = Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "SaitamaMod.dll"), ConfigPath);
            GameHost.FinishLoading();
            return plugin;
        }

        /// <summary>Loads the plug-in, starts a run with Saitama and returns his body.</summary>
        public static CharacterBody StartRun(string configPath = null)
        {
            Load(configPath);
            CharacterMaster master = GameHost.StartRun("SaitamaBody");
            HostLoop.Run(0.2f);
            return master.GetBody();
        }

        /// <summary>Writes a value into the config file, as a player edits it between two starts.</summary>
        public static void SetConfig(string path, string section, string key, string value)
        {
            string text = File.ReadAllText(path);
            int start = text.IndexOf("[" + section + "]", StringComparison.Ordinal);
            int end = text.IndexOf("\n[", start + 1, StringComparison.Ordinal);
            if (end < 0) end = text.Length;
            string part = Regex.Replace(text.Substring(start, end - start), "(?m)^" + Regex.Escape(key) + " = .*$", key + " = " + value);
            File.WriteAllText(path, text.Substring(0, start) + part + text.Substring(end));
        }

        /// <summary>Presses a button for one fixed step (held skills fire in fixed steps), then lets it go.</summary>
        public static void Tap(ref InputBankTest.ButtonState button)
        {
            button.PushState(true);
            HostLoop.Step(Time.fixedDeltaTime);
            button.PushState(false);
            HostLoop.Step();
        }
    }
}
