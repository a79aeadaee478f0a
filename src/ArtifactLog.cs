/*
 * Harmony postfix on the artifact device's Start that writes one info line per device. The line
 * holds the world seed, the parent level's name and seed, the item objects under the device, and
 * each pool entry with its effective spawn chance. Any exception is caught and logged as a
 * warning, so logging never interrupts Start.
 */
using System;
using System.Linq;
using HarmonyLib;

namespace SubStructureFog
{
    // Logs the world and level seed, the items the artifact device holds and its spawn pool.
    [HarmonyPatch(typeof(ENV_ArtifactDevice), nameof(ENV_ArtifactDevice.Start))]
    internal static class ArtifactLog
    {
        private static void Postfix(ENV_ArtifactDevice __instance)
        {
            try
            {
                M_Level level = __instance.GetComponentInParent<M_Level>();
                // A missing WorldLoader reports seed 0, and a missing level is reported as "?"
                // with seed 0.
                int worldSeed = WorldLoader.instance != null ? WorldLoader.instance.seed : 0;
                string[] items = __instance.GetComponentsInChildren<Item_Object>().Select(delegate(Item_Object i) { return i.itemData != null ? i.itemData.prefabName : i.name; }).ToArray();
                // Null pool entries and entries without an artifact are skipped; under "0.##" a
                // chance of 0.5 prints as "0.5" and 0.333 as "0.33".
                string[] pool = (__instance.artifacts ?? new System.Collections.Generic.List<ENV_ArtifactDevice.Artifact>()).Where(delegate(ENV_ArtifactDevice.Artifact a) { return a != null && a.artifact != null; }).Select(delegate(ENV_ArtifactDevice.Artifact a) { return a.artifact.name + ":" + a.table.GetEffectiveSpawnChance().ToString("0.##"); }).ToArray();
                Plugin.Log.LogInfo("ArtifactLog: world seed " + worldSeed + ", level " + (level != null ? level.name : "?") + " seed " + (level != null ? level.GetLevelSeed() : 0) + " -> [" + string.Join(", ", items) + "]; pool [" + string.Join(", ", pool) + "]");
            }
            catch (Exception e) { Plugin.Log.LogWarning("ArtifactLog: " + e.Message); }
        }
    }
}
