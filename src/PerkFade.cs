/*
 * Rewrites the strings returned by Perk.GetTitle and Perk.GetDescription according to StageFor.
 * StageFor yields 0, leaving the text as it is, unless fading is enabled, the fog is active, and
 * the perk is owned and fadeable. A perk whose EntityClock age is below PerkFadeFreshSeconds also
 * stays at 0. Titles are compared and cut with rich-text tags stripped, and stage-2 texts come
 * from FogTexts per perk, with a generic fallback.
 */
using HarmonyLib;

namespace SubStructureFog
{
    //
    // Perk Fade.
    //
    // What the player sees of an owned perk fades with the stage:
    //     stage 1 -> the title's first word clipped, numbers in the description hidden
    //     stage 2 -> per-perk texts, or the generic stage-2 texts
    //     stage 3 -> the stage-3 texts
    //
    // The stored perk itself is never touched; only the displayed text changes.
    //
    [HarmonyPatch]
    internal static class PerkFade
    {
        public static int StageFor(Perk p)
        {
            if (!FogConfig.PerkFadeEnabled.Value || !FogState.Active || p == null) return 0;
            if (!Util.IsOwnedByPlayer(p)) return 0;
            if (!Util.IsFadeablePerk(p)) return 0;

            // Whatever you just picked up shows as picked up.
            if (EntityClock.Age("perk:" + p.id) < FogConfig.PerkFadeFreshSeconds.Value) return 0;
            // The stage passes through unchanged; Title and Description treat any stage other than
            // 1 or 2 as stage 3.
            return FogState.Stage;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Perk), nameof(Perk.GetTitle))]
        private static void Title(Perk __instance, ref string __result)
        {
            var stage = StageFor(__instance);
            if (stage == 0) return;

            var plain = Strip(__instance.title);
            var replacement = stage == 2 ? Texts.Title(__instance.id, 2, plain)
                : stage == 1 ? Clip(plain) : FogTexts.Get("perk.stage3.title");

            var s = __result ?? "";
            // If the stripped title appears in the result, only that span is replaced so the
            // surrounding markup survives; otherwise the whole result becomes the replacement.
            __result = plain.Length > 0 && s.Contains(plain) ? s.Replace(plain, replacement) : replacement;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Perk), nameof(Perk.GetDescription))]
        private static void Description(Perk __instance, ref string __result)
        {
            var stage = StageFor(__instance);
            if (stage == 0) return;

            // Stage 2 discards the game's description entirely, while stage 1 rewrites the game's
            // own text.
            __result = stage == 2
                ? Texts.Description(__instance.id, 2)    // per-perk text first, the generic text after
                : stage == 1 ? NoNumbers(__result) : FogTexts.Get("perk.stage3.description");
        }

        private static string Strip(string s)
            => System.Text.RegularExpressions.Regex.Replace(s ?? "", "<.*?>", "");

        // STAGE 1: the first word cut to its first half (at least two
        // letters), then "...", with the rest of the title as it was.
        private static string Clip(string title)
        {
            var words = title.Split(' ');
            var h = words[0];
            // k is half the first word, raised to 2 but never longer than the word. "Iron Lungs"
            // gives "Ir... Lungs", "A" gives "A...", and an empty title gives "...".
            var k = UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(h.Length / 2, 2), h.Length);
            var cut = h.Substring(0, k) + "...";
            return words.Length > 1 ? cut + " " + string.Join(" ", words, 1, words.Length - 1) : cut;
        }

        // Hides every number in a description: percentages, multipliers and
        // bare numbers, each replaced by its stage-1 text.
        private static string NoNumbers(string d)
        {
            // Order matters: percentages go first so that "50%" becomes the percent text rather
            // than a number text followed by a stray %.
            if (string.IsNullOrEmpty(d)) return d;

            // 1) PERCENTAGES - "50%"
            d = System.Text.RegularExpressions.Regex.Replace(d,
                @"[+\-]?\d+([.,]\d+)?\s*%", FogTexts.Get("perk.stage1.percent"));

            // 2) MULTIPLIERS - "x2"
            d = System.Text.RegularExpressions.Regex.Replace(d,
                @"\bx\d+([.,]\d+)?\b", FogTexts.Get("perk.stage1.number"));

            // 3) BARE numbers - a number inside a word or inside markup is
            //    kept.
            d = System.Text.RegularExpressions.Regex.Replace(d,
                @"(?<![<\w#=])[+\-]?\d+([.,]\d+)?(?![\w>])", FogTexts.Get("perk.stage1.number"));

            // After all three passes, "heals 25 hp" shows the number text in place of 25, while
            // "#ff0000" and "Level2" keep their digits because of the lookarounds.
            return d;
        }

        private static class Texts
        {
            public static string Title(string id, int stage, string plain)
            {
                // ?? binds after the method calls, so {first} is filled only in the generic title,
                // using the first word of the stripped title.
                return FogTexts.Get(id + ".title") ?? FogTexts.Get("perk.stage2.generic.title")
                                                      .Replace("{first}", plain.Split(' ')[0]);
            }

            public static string Description(string id, int stage)
            {
                return FogTexts.Get(id + ".description") ?? FogTexts.Get("perk.stage2.generic.description");
            }
        }

    }
}
