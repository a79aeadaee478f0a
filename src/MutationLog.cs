/*
 * Keeps a per-run list of mechanic changes in the order they were added, stamps each with
 * FogState.RunTime, and echoes each to the plugin log; ResetRun empties the list.
 */
using System.Collections.Generic;

namespace SubStructureFog
{
    public static class MutationLog
    {
        public struct Entry { public float Time; public string Mechanic; public string Text; }

        public static readonly List<Entry> Run = new List<Entry>();

        public static void ResetRun() { Run.Clear(); }

        public static void Add(string mechanic, string text)
        {
            var e = new Entry { Time = FogState.RunTime, Mechanic = mechanic, Text = text };
            Run.Add(e);
            Plugin.Log.LogInfo("[FOG] " + Format(e));
        }

        public static string Format(Entry e)
        {
            // Minutes and seconds are both truncated, so 125.7 seconds formats as "02:05".
            var m = (int)(e.Time / 60f);
            var s = (int)(e.Time % 60f);
            return $"{m:00}:{s:00} {e.Mechanic}: {e.Text}";
        }
    }
}
