/*
 * Inserts an extra copy of one generated middle level right after itself, or, as a regression, a
 * level remembered from an earlier subregion, based on random rolls made after each subregion
 * generates its levels. Postfix runs Apply on the output lists first and Remember after it. The
 * history is static and shared across calls. It is cleared when the world seed changes and is
 * capped at the newest 200 entries. Each insertion is written to MutationLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace SubStructureFog
{
    // The phenomenon: levels repeat. A level already in the sequence gets
    // dealt again right after itself - sometimes twice in a row - or one
    // from an earlier subregion comes back.
    [HarmonyPatch(typeof(M_Subregion), nameof(M_Subregion.GetGenerationLevels))]
    internal static class LevelRepeat
    {
        /// <summary>
        /// One remembered level: the holder object itself, which is compared by reference, plus the
        /// name of the subregion it came from and its region key.
        /// </summary>
        private sealed class Past { public M_Level.LevelAssetHolder Holder; public string Subregion; public string Region; }
        private static readonly List<Past> history = new List<Past>();
        private static int historySeed = int.MinValue;

        // How many levels the run remembers.
        public static int HistoryCount => history.Count;

        private static void Postfix(M_Subregion __instance, ref M_Subregion.GenerationLevelsOutput __result)
        {
            // Never let an exception escape into vanilla.
            try
            {
                // Both lists are edited in place. Picks come from midLevels, and fullList gets the
                // same insertions when it contains the anchor.
                var mids = __result.midLevels;
                var full = __result.fullList;
                Apply(__instance, mids, full);
                Remember(__instance, mids);
            }
            catch (Exception e) { Plugin.Log.LogError("LevelRepeat: " + e); }
        }

        /// <summary>
        /// Case-insensitive substring match against the comma-separated config list, with blank
        /// entries ignored: "Hub, ,x" tests only "Hub" and "x", and "hub" matches a subregion named
        /// "Old_Hub_2".
        /// </summary>
        private static bool Blacklisted(string subName)
        {
            return FogConfig.LevelRepeatSubregionBlacklist.Value
                .Split(',').Select(s => s.Trim())
                .Any(b => b.Length > 0 && subName.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool LevelBlacklisted(M_Level.LevelAssetHolder h)
        {
            if (h == null || string.IsNullOrEmpty(h.id)) return false;
            return FogConfig.LevelRepeatLevelBlacklist.Value
                .Split(',').Select(x => x.Trim())
                .Any(b => b.Length > 0 && h.id.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // Every level generated so far, with its subregion and region.
        private static void Remember(M_Subregion sub, List<M_Level.LevelAssetHolder> mids)
        {
            if (sub == null || mids == null) return;
            if (Blacklisted(sub.name)) return;

            var region = RegionKey(sub);
            foreach (var h in mids)
            {
                if (h == null || h.pauseGeneration || h.isPausingGeneration || LevelBlacklisted(h)) continue;
                // The reference check keeps each holder once, so the copies Apply has just
                // inserted are not added again.
                if (history.Any(p => ReferenceEquals(p.Holder, h))) continue;
                history.Add(new Past { Holder = h, Subregion = sub.name, Region = region });
            }
            // Drops the oldest entries: at 203 entries the first 3 go, leaving the newest 200.
            if (history.Count > 200) history.RemoveRange(0, history.Count - 200);
        }

        // The regions a subregion is part of.
        private static string RegionKey(M_Subregion sub)
        {
            try
            {
                // Finds every region whose subregion groups contain this subregion, then sorts and
                // joins the distinct names. Membership in regions "B" and "A" gives "A|B" whatever
                // the asset order, so Apply can compare keys for equality.
                var names = CL_AssetManager.GetBaseAssetDatabase().regionAssets
                    .Where(r => r != null && r.subregionGroups != null
                        && r.subregionGroups.Any(g => g != null && g.subregions != null && g.subregions.Contains(sub)))
                    .Select(r => r.regionName).Distinct().OrderBy(n => n);
                return string.Join("|", names.ToArray());
            }
            catch { return ""; }
        }

        private static void Apply(M_Subregion sub, List<M_Level.LevelAssetHolder> mids,
                                  List<M_Level.LevelAssetHolder> full)
        {
            // A new world seed drops the previous run's levels before any regression reads them.
            var seed = WorldLoader.instance != null ? WorldLoader.instance.seed : 0;
            // With no WorldLoader the seed reads as 0, so every call made without a loader shares
            // one history.
            if (seed != historySeed) { history.Clear(); historySeed = seed; }    // a new run
            if (!FogConfig.LevelRepeatEnabled.Value) return;
            if (!FogBinding.OnForThisRun()) return;
            if (sub == null || mids == null || full == null || mids.Count < 2) return;
            if (Blacklisted(sub.name)) return;

            // This decides whether a repeat happens at all.
            if (!FogState.Rng.Chance(FogConfig.LevelRepeatChance.Value)) return;

            // Never a level that pauses generation.
            var eligible = Enumerable.Range(0, mids.Count)
                .Where(i => mids[i] != null && !mids[i].pauseGeneration && !mids[i].isPausingGeneration
                         && !LevelBlacklisted(mids[i]))
                .ToList();
            if (eligible.Count == 0) return;

            // idx indexes mids, not eligible, so the insertion lands right after the chosen level.
            var idx = eligible[FogState.Rng.Range(0, eligible.Count)];
            var anchor = mids[idx];               // where the level sits in the sequence
            var pick = anchor;                    // what is actually dealt
            var kind = "repeat";

            // Regression - sometimes the level reaches back to one from an
            // earlier subregion. With other regions off, only the current
            // region counts. The share comes from the stage's own vector.
            var share = FogConfig.Floats(FogConfig.LevelRegressionShareByStage, 4, 0f)[FogState.Active ? FogState.Stage : 0];
            // Slot 0 of the share vector applies while FogState is inactive; otherwise the slot
            // for the current stage applies.
            if (FogState.Rng.Chance(share))
            {
                var curRegion = RegionKey(sub);
                // Candidates exclude the current subregion and the anchor holder. If none qualify,
                // kind stays "repeat" and the anchor itself is dealt again.
                var past = history.Where(p => p.Subregion != sub.name && !ReferenceEquals(p.Holder, anchor)
                    && (FogConfig.LevelRegressionOtherRegions.Value || p.Region == curRegion)).ToList();
                if (past.Count > 0)
                {
                    var from = past[FogState.Rng.Range(0, past.Count)];
                    pick = from.Holder;
                    kind = "regression from " + from.Subregion;
                    LevelCopyPatches.ExpectRegression(pick.id, from.Subregion);
                }
            }

            // Only a plain repeat can be doubled; a regression inserts a single copy.
            var copies = kind == "repeat" && FogState.Rng.Chance(FogConfig.LevelRepeatDoubleChance.Value) ? 2 : 1;

            var fullIdx = full.IndexOf(anchor);
            for (var d = 0; d < copies; d++)
            {
                // Inserting at the same index twice puts both copies right after the anchor. With
                // mids [A,B,C] and B chosen and doubled, the result is [A,B,B,B,C]; a regression P
                // gives [A,B,P,C].
                mids.Insert(idx + 1, pick);
                // When the anchor is absent from fullList, only midLevels grows.
                if (fullIdx >= 0) full.Insert(fullIdx + 1, pick);
            }
            MutationLog.Add("level-repeat",
                pick.id + ": " + kind + (copies > 1 ? " x2" : "")
                + " in " + sub.subregionName + " (stage " + FogState.Stage + ")");
        }
    }
}
