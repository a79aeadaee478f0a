// Stand-in for BepInEx.Logging: a log source that prints to the console and keeps every line so a
// host or test can read what the plug-in reported.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public static readonly List<string> Lines = new List<string>();
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
    }
}
