/*
 * Makes a level generated right after another from the same prefab its twin, with the same seed
 * and, where allowed, the same flip, and logs when the player enters such a copy. Harmony prefixes
 * on M_Level.Initialize and SetFlipped act only while WorldLoader's private loading field reads
 * true. They compare each level's name, without "(Clone)", with the level before it. OnEnter also
 * logs levels named through ExpectRegression when they are entered in another subregion.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SubStructureFog
{
    [HarmonyPatch]
    internal static class LevelCopyPatches
    {
        /// <summary>
        /// Only the immediately preceding level is remembered, so A, A counts as a repeat but A, B,
        /// A does not.
        /// </summary>
        private static string lastFlipName, lastSeedName;
        private static bool lastFlipped;
        private static int lastSeed;
        private static readonly FieldInfo Loading = typeof(WorldLoader).GetField("loading", BindingFlags.Instance | BindingFlags.NonPublic);

        // Levels built right after another from the same prefab during generation; entering one is logged as a repeat.
        private static readonly HashSet<M_Level> copies = new HashSet<M_Level>();

        /// <summary>Level name to the subregion it was expected in; entering it from another one is logged.</summary>
        private static readonly Dictionary<string, string> regressions = new Dictionary<string, string>();

        /// <summary>Notes that the named level is to be logged when next entered in a subregion other than the given one.</summary>
        public static void ExpectRegression(string levelId, string fromSubregion)
        {
            if (!string.IsNullOrEmpty(levelId)) regressions[levelId] = fromSubregion;
        }

        /// <summary>Logs entering a copied level, or an expected level now in a different subregion.</summary>
        public static void OnEnter(M_Level l)
        {
            if (l == null) return;
            // Destroyed levels compare equal to null in Unity and are dropped here; a copy is
            // logged only on its first entry, since it is removed.
            copies.RemoveWhere(x => x == null);
            if (copies.Remove(l)) { MutationLog.Add("level-repeat", "entered " + Key(l) + " again (same room)"); return; }
            string old;
            // The stored name is compared with subRegion.name; when they match, the entry is kept
            // for a later entry.
            if (regressions.TryGetValue(Key(l), out old) && l.subRegion != null
                && l.subRegion.name != old)
            {
                regressions.Remove(Key(l));
                MutationLog.Add("level-repeat", "entered " + Key(l) + " from " + old + " (old room, now in " + l.subRegion.subregionName + ")");
            }
        }

        private static bool Generating()
        {
            try { return WorldLoader.instance != null && Loading != null && (bool)Loading.GetValue(WorldLoader.instance); }
            catch { return false; }
        }

        private static string Key(M_Level l)
        {
            return l.name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// During generation, a level built right after another from the same prefab takes the same flip, where it can flip,
        /// and is remembered as a copy.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(M_Level), "SetFlipped")]
        private static void Flip(M_Level __instance, ref bool b)
        {
            if (!Generating()) return;
            string k = Key(__instance);
            if (k == lastFlipName)
            {
                copies.Add(__instance);
                // Example: the previous copy was flipped but this level cannot flip, so b becomes
                // false and scale.x is made positive; in this branch the sign of scale.x follows
                // b.
                b = lastFlipped && __instance.canFlip;
                Vector3 s = __instance.transform.localScale;
                __instance.transform.localScale = new Vector3(b ? -Mathf.Abs(s.x) : Mathf.Abs(s.x), s.y, s.z);
            }
            lastFlipName = k;
            // A copy that cannot flip stores false, so a further copy after it is not flipped
            // either.
            lastFlipped = b;
        }

        /// <summary>During generation, a level built right after another from the same prefab gets the same seed.</summary>
        [HarmonyPrefix, HarmonyPatch(typeof(M_Level), "Initialize")]
        private static void Seed(M_Level __instance, ref int seed)
        {
            if (!Generating()) return;
            string k = Key(__instance);
            if (k == lastSeedName) seed = lastSeed;
            lastSeedName = k;
            lastSeed = seed;
        }
    }
}
