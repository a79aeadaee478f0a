/*
 * Harmony postfixes on the document reader's Start, the hand note's Initialize and the perk card's
 * Initialize pass their text through Distort. Distort first banks the text's lines by kind. When
 * Stage is above zero, it then seeds a random source from the text's hash, its show count in views
 * and the stage, and walks the lines: each long enough line may be replaced by a banked line or
 * handed to Fade. Fade cuts the line around tags, and FadePlain blurs numbers, then words. The
 * bank and the view counts are static and kept for the process.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace SubStructureFog
{
    /// <summary>
    /// TEXT FOG. Written texts lose their words as fog depth rises: "you will re…"
    /// <para/>
    /// Document pages, hand-held notes and perk shop cards are distorted when they are set up. Words
    /// fade to an ellipsis (or keep their first letters), numbers turn into question marks, and every
    /// game tag is kept untouched between the faded pieces. Confusion can swap a whole line for another
    /// remembered line of the same kind. Lines are remembered per kind as they are shown.
    /// Readable text stays readable: short lines (names, stats, prices) are spared, and nothing
    /// happens while the fog is off or the player is medicated.
    /// </summary>
    [HarmonyPatch]
    public static class TextFog
    {
        /// <summary>
        /// Read covers document pages and notes, and Perk covers perk tooltips; each has its own
        /// bank, so a swap only draws a line of the same kind.
        /// </summary>
        private enum Kind { Read, Perk }

        // per-kind banks of remembered lines, drawn on for confusion
        private static readonly Dictionary<Kind, List<string>> bank = new Dictionary<Kind, List<string>>
        {
            { Kind.Read, new List<string>() },
            { Kind.Perk, new List<string>() }
        };

        // text hash -> number of distorted shows so far
        private static readonly Dictionary<int, int> views = new Dictionary<int, int>();

        private static readonly Regex Tag = new Regex("<[^>]*>");
        /// <summary>
        /// Needs a letter, then at least three letters or apostrophes, so only words of four or
        /// more characters fade; "the" and "a" stay.
        /// </summary>
        private static readonly Regex Word = new Regex(@"\b[A-Za-z][A-Za-z']{3,}\b");
        /// <summary>
        /// Matches a digit run with an optional single decimal or comma part, so "3.5" and "1,200"
        /// are each one match.
        /// </summary>
        private static readonly Regex Number = new Regex(@"\d+([.,]\d+)?");

        /// <summary>
        /// Reads the reader's private page list by name; if the field is not found this is null,
        /// and Document leaves the pages alone.
        /// </summary>
        private static readonly FieldInfo PagesField =
            typeof(App_DocumentReader).GetField("pages", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Zero unless the option is on, fog is active and the player is not medicated; Distort
        /// then only banks lines and returns the text unchanged.
        /// </summary>
        private static int Stage => FogConfig.TextFogEnabled.Value && FogState.Active && !FogState.Medicated
            ? FogState.Stage : 0;

        [HarmonyPostfix, HarmonyPatch(typeof(App_DocumentReader), "Start")]
        private static void Document(App_DocumentReader __instance)
        {
            try
            {
                // The page strings are replaced in the reader's own list, and UpdatePageData is
                // called only when at least one page changed.
                if (!(PagesField?.GetValue(__instance) is List<string> pages)) return;
                bool dirty = false;
                for (int i = 0; i < pages.Count; i++)
                {
                    string d = Distort(pages[i], Kind.Read);
                    if (d != pages[i]) { pages[i] = d; dirty = true; }
                }
                if (dirty) __instance.UpdatePageData();
            }
            catch (Exception e) { Plugin.Log.LogError("TextFog doc: " + e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(HandItem_Note), "Initialize")]
        private static void Note(HandItem_Note __instance)
        {
            try
            {
                if (__instance.text != null && !string.IsNullOrEmpty(__instance.text.text))
                    __instance.text.text = Distort(__instance.text.text, Kind.Read);
            }
            catch (Exception e) { Plugin.Log.LogError("TextFog note: " + e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(App_PerkPage_Card), "Initialize")]
        private static void PerkCard(App_PerkPage_Card __instance)
        {
            try
            {
                if (!FogConfig.TextFogPerkShop.Value) return;
                var tt = __instance.GetComponent<OS_Tooltip>();
                if (tt != null && !string.IsNullOrEmpty(tt.tip)) tt.tip = Distort(tt.tip, Kind.Perk);
                // The title changes only from stage 2, at half fade strength, with no swapping and
                // no banking, so titles never turn up in place of descriptions.
                if (__instance.titleText != null && Stage >= 2)
                    __instance.titleText.text = Distort(__instance.titleText.text, Kind.Perk, 0.5f, false, false);
            }
            catch (Exception e) { Plugin.Log.LogError("TextFog perk card: " + e); }
        }

        /// <summary>
        /// Distort one text (a document page, a note's lines, a perk description). Its lines are
        /// remembered first when <paramref name="remember"/> is set; then, at a fog stage above zero,
        /// each long enough line may be swapped for a remembered one or have its words faded. The
        /// outcome is seeded by the text, how often it was shown and the stage.
        /// </summary>
        private static string Distort(string text, Kind kind, float strength = 1f,
            bool allowConfusion = true, bool remember = true)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string[] lines = text.Split('\n');
            // Banking comes before the stage check, so lines are remembered while the fog is off
            // too.
            if (remember) Remember(kind, lines);

            int stage = Stage;
            if (stage == 0) return text;

            int h = text.GetHashCode();
            views.TryGetValue(h, out int seen);
            // Each call counts a show, so the same text gets a new seed next time: the first show
            // uses seen 0, the second uses 1, and so on.
            views[h] = seen + 1;
            // Multiplication binds before XOR, so the seed is (hash shifted left 8) XOR (seen
            // times 7919) XOR stage; hash 1, seen 0 and stage 2 give 256 XOR 2 = 258.
            var rng = new FogRng(((long)h << 8) ^ (long)seen * 7919 ^ stage);

            // The per-stage rate is scaled by strength: a stage rate of 0.4 at the perk title's
            // 0.5 strength fades each word with chance 0.2.
            float fade = FogConfig.Floats(FogConfig.TextFogFadeByStage, 4, 0f)[stage] * strength;
            float conf = allowConfusion ? FogConfig.Floats(FogConfig.TextFogConfuseByStage, 4, 0f)[stage] : 0f;
            List<string> pool = bank[kind];

            for (int i = 0; i < lines.Length; i++)
            {
                // Length counts visible text only, with tags stripped; a line of 8 to 11 visible
                // characters can fade but is too short for Remember to bank.
                if (Plain(lines[i]).Trim().Length < 8) continue;    // the short bits are names and stats

                // A swap needs at least two banked lines. If the drawn line equals the current
                // one, the line falls through to fading instead; a swapped line is not faded.
                if (conf > 0f && pool.Count > 1 && rng.Chance(conf))
                {
                    string swap = pool[rng.Range(0, pool.Count)];
                    if (swap != lines[i]) { lines[i] = swap; continue; }
                }
                if (fade > 0f) lines[i] = Fade(lines[i], fade, rng);
            }
            return string.Join("\n", lines);
        }

        private static string Fade(string line, float rate, FogRng rng)
        {
            var sb = new StringBuilder();
            int pos = 0;
            foreach (Match t in Tag.Matches(line))                  // keep every game tag untouched
            {
                // For "Go <b>north</b> now", the pieces "Go ", "north" and " now" fade separately,
                // while "<b>" and "</b>" are copied as they are.
                sb.Append(FadePlain(line.Substring(pos, t.Index - pos), rate, rng));
                sb.Append(t.Value);
                pos = t.Index + t.Length;
            }
            sb.Append(FadePlain(line.Substring(pos), rate, rng));
            return sb.ToString();
        }

        private static string FadePlain(string s, float rate, FogRng rng)
        {
            if (s.Length == 0) return s;
            // Numbers are tried first, at one and a half times the word rate, and become half as
            // many question marks with a minimum of one: "1250" becomes "??" and "7" becomes "?".
            // The marks hold no letters, so the word pass skips them.
            s = Number.Replace(s, m => rng.Chance(rate * 1.5f) ? new string('?', Math.Max(1, m.Value.Length / 2)) : m.Value);
            // A chosen word becomes either a bare ellipsis or its first two letters plus one, with
            // equal odds: "remember" gives "…" or "re…".
            return Word.Replace(s, m => rng.Chance(rate)
                ? (rng.Chance(0.5f) ? "\u2026" : m.Value.Substring(0, Math.Min(2, m.Value.Length)) + "\u2026")
                : m.Value);
        }

        private static void Remember(Kind kind, string[] lines)
        {
            List<string> pool = bank[kind];
            foreach (string l in lines)
                if (Plain(l).Trim().Length >= 12 && !pool.Contains(l)) pool.Add(l);
            // Keeps the newest 80 lines by dropping from the front: with 83 banked, the first 3
            // go.
            if (pool.Count > 80) pool.RemoveRange(0, pool.Count - 80);
        }

        /// <summary>
        /// Null counts as empty, so length checks on a null line see zero.
        /// </summary>
        private static string Plain(string s) => Tag.Replace(s ?? "", "");
    }
}
