// Stand-in for BepInEx's log source: each line goes to the console and stays readable in Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        /// <summary>
        /// Lines has no counterpart in BepInEx, whose log source passes lines to its listeners.
        /// </summary>
        public List<string> Lines { get; } = new List<string>();

        public void LogDebug(object data) => Log("Debug", data);

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ": " + sourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
