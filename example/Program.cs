// The host's part, and no more: loads SaitamaMod.dll as the BepInEx loader does, lets the game
// finish loading, starts a run with Saitama and plays a short session from scripted input (run,
// jump, punch an enemy), printing what came back.
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using RoR2;
using SaitamaMod;
using UnityEngine;

string pluginDir = System.AppContext.BaseDirectory;
string configFile = Path.Combine(pluginDir, "BepInEx", "config", SaitamaPlugin.PluginGUID + ".cfg");

HostLoop.Reset();
GameHost.Boot();
var plugin = Chainloader.LoadPlugin(Path.Combine(pluginDir, "SaitamaMod.dll"), configFile);
GameHost.FinishLoading();
System.Console.WriteLine($"Plug-in loaded: {plugin.Info.Metadata.Name} {plugin.Info.Metadata.Version}, config {configFile}");

CharacterMaster master = GameHost.StartRun("SaitamaBody");
HostLoop.Run(0.5f);
CharacterBody saitama = master.GetBody();
InputBankTest input = saitama.inputBank;
System.Console.WriteLine($"In the run: {saitama.name} ({Language.currentLanguage.GetString(saitama.baseNameToken)}), health {saitama.maxHealth}, damage {saitama.damage}, speed {saitama.moveSpeed}");

void Report(string what) => System.Console.WriteLine(
    $"{what}: Limiter {saitama.GetBuffCount(LimiterSystem.LimiterBuff)}, jogging points {saitama.GetBuffCount(LimiterSystem.JoggingBuff)}, position {saitama.footPosition}");

input.sprint.PushState(true);
input.moveVector = Vector3.forward;
HostLoop.Run(20f);
input.moveVector = Vector3.back;
HostLoop.Run(20f);
input.moveVector = Vector3.zero;
input.sprint.PushState(false);
HostLoop.Run(0.5f);
Report("After sprinting 20 s out and 20 s back");

for (int i = 0; i < 3; i++)
{
    input.jump.PushState(true);
    HostLoop.Step();
    input.jump.PushState(false);
    HostLoop.Run(4f);
}
Report("After 3 jumps");
System.Console.WriteLine($"Stats now: health {saitama.maxHealth:0.#}, damage {saitama.damage:0.##}, speed {saitama.moveSpeed:0.##}, attack speed {saitama.attackSpeed:0.###}");

CharacterBody enemy = GameHost.SpawnMonster("GolemBody", saitama.footPosition + Vector3.forward * 3f).GetBody();
HostLoop.Step();
float before = enemy.healthComponent.health;
input.aimDirection = Vector3.forward;
input.skill1.PushState(true);
HostLoop.Step();
input.skill1.PushState(false);
HostLoop.Run(1f);
System.Console.WriteLine($"Punched {enemy.name}: health {before:0.#} -> {enemy.healthComponent.health:0.#} (Saitama's damage {saitama.damage:0.##})");

System.Console.WriteLine("Chat:");
foreach (string line in Chat.readOnlyLog) System.Console.WriteLine("  " + line);
System.Console.WriteLine("Log:");
foreach (string line in Chainloader.LogLines.Take(20)) System.Console.WriteLine("  " + line);
