// Stand-in for BepInEx's logging (BepInEx.Logging): a named log source whose lines go to the
// console and to Chainloader.LogLines. Not BepInEx's code.
using System;
using BepInEx.Bootstrap;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            Console.WriteLine(line);
            lock (Chainloader.LogLines) Chainloader.LogLines.Add(line);
        }
    }
}
