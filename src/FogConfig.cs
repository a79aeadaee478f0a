/*
 * FogConfig: every tuning value of the mod, bound into BepInEx's config file in sections by the
 * part it tunes. Per-stage values are comma-separated lists read through Floats.
 */
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace SubStructureFog
{
    /// <summary>
    /// Each setting is a static ConfigEntry that stays null until Bind runs. Bind must therefore be
    /// called once with the plug-in's ConfigFile before any code reads a Value; only Floats guards
    /// against a null entry. The echo mechanics read Value on each access through their Enabled
    /// properties, so a changed entry takes effect at the next read.
    /// </summary>
    public static class FogConfig
    {
        // General / stages
        public static ConfigEntry<string> StageThresholdsMinutes, StageEventFrequency;
        /// <summary>
        /// These are single numbers. The stage schedule itself is held in the two string entries
        /// above as lists.
        /// </summary>
        public static ConfigEntry<float> FogFullMinutes, FogScoreMax, PilledThreshold, PostPillGraceSeconds, BindingScoreBonus;
        public static ConfigEntry<bool> DisableInCompetitive, ForceEnableWithoutBinding;
        // Director
        public static ConfigEntry<float> TickSeconds, EventsPerMinute, BaseChance, MaxChance, SpikeChance, SpikeDurationSeconds,
            RampDurationSeconds, MinGapSeconds, BudgetWindowSeconds, DeferredTtlSeconds, LoadK, LoadMin, LoadMax, GraceSeconds, MinWorldDistance;
        /// <summary>
        /// A count, so an int, while its window BudgetWindowSeconds is one of the floats above.
        /// </summary>
        public static ConfigEntry<int> BudgetEvents;
        // Mechanics
        public static ConfigEntry<bool> MisplaceEnabled, EchoUneatenEnabled, EchoDroppedEnabled, EchoPlacedVanishEnabled,
            EchoPlacedPhantomEnabled, EchoVendorEnabled;
        /// <summary>
        /// ActionMemory.Fresh uses this as the upper bound on EntityClock.Age. Each echo sets its
        /// own lower bound in code: 10 s for eaten food, drops and purchases, 20 s for the
        /// placed-twice echo and 30 s for vanishing. With the default of 600, an eaten-food record
        /// is offered between 10 and 600 s old. A value under 30 leaves the vanish echo nothing to
        /// offer.
        /// </summary>
        public static ConfigEntry<float> EchoMaxActionAgeSeconds;
        // Bag
        public static ConfigEntry<bool> BagBlurEnabled, BagBlurSilhouette, BagFadeEnabled;
        /// <summary>
        /// The first two are per-stage number lists for Floats. FadeShader holds a single shader
        /// name, not a list.
        /// </summary>
        public static ConfigEntry<string> BagBlurShareByStage, BagFadeAlphaByStage, FadeShader;
        public static ConfigEntry<int> BagBlurDownscale;
        // Perks
        public static ConfigEntry<bool> PerkFadeEnabled, PerkIconFadeEnabled;
        public static ConfigEntry<float> PerkFadeFreshSeconds;
        // Text
        public static ConfigEntry<bool> TextFogEnabled, TextFogPerkShop;
        /// <summary>
        /// Both hold four shares, one for each of stages 0 to 3, in the same form as the other
        /// ByStage lists.
        /// </summary>
        public static ConfigEntry<string> TextFogFadeByStage, TextFogConfuseByStage;
        // World
        public static ConfigEntry<bool> LevelRepeatEnabled, LevelRegressionOtherRegions, DisguiseEnabled;
        public static ConfigEntry<float> LevelRepeatChance, LevelRepeatDoubleChance, DisguiseRevealSeconds, DisguiseSeenRadius;
        /// <summary>
        /// The two blacklists are lists of names, not numbers, so Floats does not fit them. The two
        /// ByStage entries are number lists.
        /// </summary>
        public static ConfigEntry<string> LevelRepeatSubregionBlacklist, LevelRepeatLevelBlacklist, LevelRegressionShareByStage, DisguiseChanceByStage;
        // Holds
        public static ConfigEntry<bool> HoldFadeEnabled, PhantomHoldsEnabled;
        /// <summary>
        /// A stage number and a count, hence ints.
        /// </summary>
        public static ConfigEntry<int> HoldFadeMinStage, PhantomHoldMaxActive;
        public static ConfigEntry<float> HoldFadeRadius, HoldFadeDelaySeconds, HoldFadeInSeconds, HoldFadeOutSeconds, HoldFadeMinAlpha,
            HoldFadeMaxSize, PhantomHoldSpawnIntervalSeconds, PhantomHoldVanishDelaySeconds, PhantomHoldVanishFadeSeconds;
        public static ConfigEntry<string> PhantomHoldSpawnChanceByStage;
        // Phantoms
        public static ConfigEntry<bool> PhantomEnabled;
        public static ConfigEntry<string> PhantomChanceByStage;
        public static ConfigEntry<float> PhantomFadeSeconds;
        // Sound
        public static ConfigEntry<bool> SoundEchoEnabled;
        /// <summary>
        /// SoundEchoChanceByStage is a number list for Floats, while SoundEchoDeny is a list of
        /// name parts.
        /// </summary>
        public static ConfigEntry<string> SoundEchoChanceByStage, SoundEchoDeny;
        public static ConfigEntry<float> SoundEchoCooldown, SoundEchoDelayMin, SoundEchoDelayMax, SoundEchoDistance;
        // Radio
        public static ConfigEntry<bool> RadioEnabled, RadioFallback;
        public static ConfigEntry<string> RadioStationName;
        public static ConfigEntry<float> RadioFrequency, RadioVolume;
        // Screen
        public static ConfigEntry<bool> ScreenEnabled, VisualFogEnabled;
        public static ConfigEntry<float> ScreenDarkenMax, VisualFogDensityMax, UnlitFogDensity, VisualFogFadeSeconds;
        // Debug
        public static ConfigEntry<KeyCode> DebugKey;
        /// <summary>
        /// DebugKey is typed as KeyCode, so the file holds a key's enum name rather than a number.
        /// </summary>
        public static ConfigEntry<bool> DebugOverlayAllowed, DebugEchoMechanic;

        /// <summary>
        /// Binds every entry in one pass. A setting is identified by its section and key strings
        /// together, so renaming either makes Bind create a new entry with its default and leaves
        /// any old saved value unread. When the key already exists, Bind returns the value saved in
        /// the file and the default given here is not used. No entry gets an acceptable-value
        /// range, so any number is accepted.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Letters for the thirteen section titles. They do not always match the title's
            // initial: F is Phantoms and V is Screen.
            const string G = "General", D = "Director", M = "Mechanics", B = "Bag", P = "Perks", T = "Text", W = "World",
                H = "Holds", F = "Phantoms", S = "Sound", R = "Radio", V = "Screen", X = "Debug";
            // Three values, for stages 1 to 3, where the next line has four, for stages 0 to 3.
            // Floats(StageThresholdsMinutes, 3) gives [5, 10, 20] from the default.
            StageThresholdsMinutes = c.Bind(G, "StageThresholdsMinutes", "5, 10, 20", "Unmedicated minutes at which stages 1, 2 and 3 begin.");
            // With the default, stage 0's multiplier is 0 and stage 3's is 2.
            StageEventFrequency = c.Bind(G, "StageEventFrequency", "0, 1, 1.5, 2", "Event frequency multiplier for stages 0-3.");
            FogFullMinutes = c.Bind(G, "FogFullMinutes", 30f, "Unmedicated minutes until the fog reaches full intensity.");
            FogScoreMax = c.Bind(G, "FogScoreMax", 3f, "Score multiplier at full fog.");
            PilledThreshold = c.Bind(G, "PilledThreshold", 0.5f, "Pill buff level above which the player counts as medicated.");
            PostPillGraceSeconds = c.Bind(G, "PostPillGraceSeconds", 60f, "Calm seconds after the pills wear off.");
            BindingScoreBonus = c.Bind(G, "BindingScoreBonus", 0.5f, "Score multiplier bonus of the fog binding.");
            DisableInCompetitive = c.Bind(G, "DisableInCompetitive", true, "Keep the fog off in competitive gamemodes.");
            ForceEnableWithoutBinding = c.Bind(G, "ForceEnableWithoutBinding", false, "Run the fog even when the binding is not selected.");

            TickSeconds = c.Bind(D, "TickSeconds", 5f, "Seconds between director rolls.");
            EventsPerMinute = c.Bind(D, "EventsPerMinute", 1f, "Average events per minute before stage and load scaling.");
            // BaseChance, MaxChance and SpikeChance are fractions from 0 to 1, so 0.6 rather than
            // 60.
            BaseChance = c.Bind(D, "BaseChance", 0.05f, "Event chance right after an action.");
            MaxChance = c.Bind(D, "MaxChance", 0.6f, "Event chance once an action has fully ramped.");
            SpikeChance = c.Bind(D, "SpikeChance", 0.02f, "Chance during the spike right after an action.");
            SpikeDurationSeconds = c.Bind(D, "SpikeDurationSeconds", 10f, "Length of that spike in seconds.");
            RampDurationSeconds = c.Bind(D, "RampDurationSeconds", 180f, "Seconds for an action's chance to ramp from base to max.");
            MinGapSeconds = c.Bind(D, "MinGapSeconds", 45f, "Least seconds between two events.");
            // Bound as an int, so the file holds a whole number.
            BudgetEvents = c.Bind(D, "BudgetEvents", 3, "Most events within one budget window.");
            BudgetWindowSeconds = c.Bind(D, "BudgetWindowSeconds", 300f, "Length of the budget window in seconds.");
            DeferredTtlSeconds = c.Bind(D, "DeferredTtlSeconds", 60f, "Seconds a deferred event may wait for its moment.");
            LoadK = c.Bind(D, "LoadK", 1f, "How strongly the player's load scales the event rate.");
            // LoadMin and LoadMax are bound independently; nothing here keeps LoadMin at or below
            // LoadMax.
            LoadMin = c.Bind(D, "LoadMin", 0.5f, "Lowest load factor.");
            LoadMax = c.Bind(D, "LoadMax", 1.5f, "Highest load factor.");
            GraceSeconds = c.Bind(D, "GraceSeconds", 3f, "Seconds after closing the bag before it may be touched.");
            MinWorldDistance = c.Bind(D, "MinWorldDistance", 4f, "Least distance from the eye for a world change.");

            MisplaceEnabled = c.Bind(M, "MisplaceEnabled", true, "Swap items between bag and hands.");
            // This and the next four entries back the Enabled properties of the five echo
            // mechanics in ActionMemory.cs, one entry each.
            EchoUneatenEnabled = c.Bind(M, "EchoUneatenEnabled", true, "Return food that was eaten.");
            EchoDroppedEnabled = c.Bind(M, "EchoDroppedEnabled", true, "Return an item that was dropped.");
            EchoPlacedVanishEnabled = c.Bind(M, "EchoPlacedVanishEnabled", true, "Make a placed object vanish.");
            EchoPlacedPhantomEnabled = c.Bind(M, "EchoPlacedPhantomEnabled", true, "Show a phantom of a placed object.");
            EchoVendorEnabled = c.Bind(M, "EchoVendorEnabled", true, "Undo a vending machine purchase.");
            // Age is counted from the moment ActionMemory stamped the action's key in EntityClock.
            EchoMaxActionAgeSeconds = c.Bind(M, "EchoMaxActionAgeSeconds", 600f, "Oldest action in seconds that an echo may act on.");

            BagBlurEnabled = c.Bind(B, "BagBlurEnabled", true, "Blur items in the open bag.");
            // Floats(BagBlurShareByStage, 4) gives [0, 0.2, 0.4, 0.6] from the default, so index 2
            // holds stage 2's share of 0.4.
            BagBlurShareByStage = c.Bind(B, "BagBlurShareByStage", "0, 0.2, 0.4, 0.6", "Share of bag items blurred in stages 0-3.");
            BagBlurDownscale = c.Bind(B, "BagBlurDownscale", 8, "Downscale factor of a blurred item's texture.");
            BagBlurSilhouette = c.Bind(B, "BagBlurSilhouette", true, "Show blurred items as a silhouette blob.");
            BagFadeEnabled = c.Bind(B, "BagFadeEnabled", true, "Fade the blurred items.");
            // Stage 0's alpha is 1, fully opaque, by default.
            BagFadeAlphaByStage = c.Bind(B, "BagFadeAlphaByStage", "1, 0.8, 0.6, 0.4", "Alpha of faded items in stages 0-3.");
            FadeShader = c.Bind(B, "FadeShader", "Sprites/Default", "Shader used for fading; Sprites/Default selects the built-in fallback.");

            PerkFadeEnabled = c.Bind(P, "PerkFadeEnabled", true, "Fade perk texts as the fog grows.");
            PerkFadeFreshSeconds = c.Bind(P, "PerkFadeFreshSeconds", 120f, "Seconds a new perk stays clear.");
            PerkIconFadeEnabled = c.Bind(P, "PerkIconFadeEnabled", true, "Fade perk icons as the fog grows.");

            TextFogEnabled = c.Bind(T, "TextFogEnabled", true, "Fog texts such as notes and tooltips.");
            // Four shares, read by stage index like the other ByStage lists.
            TextFogFadeByStage = c.Bind(T, "TextFogFadeByStage", "0, 0.2, 0.4, 0.6", "Share of letters faded in stages 0-3.");
            TextFogConfuseByStage = c.Bind(T, "TextFogConfuseByStage", "0, 0.05, 0.1, 0.2", "Share of letters swapped in stages 0-3.");
            TextFogPerkShop = c.Bind(T, "TextFogPerkShop", true, "Fog the perk shop cards too.");

            LevelRepeatEnabled = c.Bind(W, "LevelRepeatEnabled", true, "Let the world repeat or regress levels.");
            LevelRepeatChance = c.Bind(W, "LevelRepeatChance", 0.3f, "Chance that a generated run repeats a level.");
            LevelRepeatDoubleChance = c.Bind(W, "LevelRepeatDoubleChance", 0.2f, "Chance that a repeat is doubled.");
            LevelRepeatSubregionBlacklist = c.Bind(W, "LevelRepeatSubregionBlacklist", "", "Comma-separated subregion names never repeated.");
            LevelRepeatLevelBlacklist = c.Bind(W, "LevelRepeatLevelBlacklist", "", "Comma-separated level ids never repeated.");
            // Four shares for stages 0 to 3; with the default, stage 0 has none.
            LevelRegressionShareByStage = c.Bind(W, "LevelRegressionShareByStage", "0, 0.2, 0.4, 0.6", "Share of repeats that regress to an earlier level in stages 0-3.");
            LevelRegressionOtherRegions = c.Bind(W, "LevelRegressionOtherRegions", false, "Let a regression take levels from other regions.");
            DisguiseEnabled = c.Bind(W, "DisguiseEnabled", true, "Disguise world items as other items.");
            DisguiseChanceByStage = c.Bind(W, "DisguiseChanceByStage", "0, 0.1, 0.2, 0.3", "Chance an item is disguised in stages 0-3.");
            DisguiseRevealSeconds = c.Bind(W, "DisguiseRevealSeconds", 2f, "Seconds of gaze that reveal a disguise.");
            DisguiseSeenRadius = c.Bind(W, "DisguiseSeenRadius", 8f, "Distance within which a seen item is not disguised.");

            HoldFadeEnabled = c.Bind(H, "HoldFadeEnabled", true, "Fade handholds near the player.");
            // An int compared with stage numbers, so the default of 2 means stages 2 and 3.
            HoldFadeMinStage = c.Bind(H, "HoldFadeMinStage", 2, "First stage at which handholds fade.");
            HoldFadeRadius = c.Bind(H, "HoldFadeRadius", 6f, "Radius around the player in which handholds fade.");
            HoldFadeDelaySeconds = c.Bind(H, "HoldFadeDelaySeconds", 3f, "Seconds a handhold waits before fading.");
            HoldFadeInSeconds = c.Bind(H, "HoldFadeInSeconds", 1f, "Seconds for a handhold to fade back in.");
            HoldFadeOutSeconds = c.Bind(H, "HoldFadeOutSeconds", 4f, "Seconds for a handhold to fade out.");
            HoldFadeMinAlpha = c.Bind(H, "HoldFadeMinAlpha", 0.3f, "Lowest alpha of a faded handhold.");
            HoldFadeMaxSize = c.Bind(H, "HoldFadeMaxSize", 3f, "Largest handhold size that fades.");
            PhantomHoldsEnabled = c.Bind(H, "PhantomHoldsEnabled", true, "Spawn phantom handholds that vanish when used.");
            PhantomHoldMaxActive = c.Bind(H, "PhantomHoldMaxActive", 3, "Most phantom handholds at once.");
            // Chance per try, for stages 0 to 3; stage 0 has 0 by default.
            PhantomHoldSpawnChanceByStage = c.Bind(H, "PhantomHoldSpawnChanceByStage", "0, 0.1, 0.2, 0.3", "Spawn chance per try in stages 0-3.");
            PhantomHoldSpawnIntervalSeconds = c.Bind(H, "PhantomHoldSpawnIntervalSeconds", 20f, "Seconds between spawn tries.");
            PhantomHoldVanishDelaySeconds = c.Bind(H, "PhantomHoldVanishDelaySeconds", 0.5f, "Seconds a seen phantom handhold waits before vanishing.");
            PhantomHoldVanishFadeSeconds = c.Bind(H, "PhantomHoldVanishFadeSeconds", 1f, "Seconds a phantom handhold takes to vanish.");

            PhantomEnabled = c.Bind(F, "PhantomEnabled", true, "Make some enemies phantoms that do no harm.");
            // The same four-value, stage-indexed form as the other ByStage entries.
            PhantomChanceByStage = c.Bind(F, "PhantomChanceByStage", "0, 0.1, 0.2, 0.3", "Chance an enemy is a phantom in stages 0-3.");
            PhantomFadeSeconds = c.Bind(F, "PhantomFadeSeconds", 1f, "Seconds a phantom takes to fade away.");

            SoundEchoEnabled = c.Bind(S, "SoundEchoEnabled", true, "Replay sounds as echoes.");
            SoundEchoChanceByStage = c.Bind(S, "SoundEchoChanceByStage", "0, 0.05, 0.1, 0.2", "Chance a sound echoes in stages 0-3.");
            SoundEchoDeny = c.Bind(S, "SoundEchoDeny", "music, ui", "Comma-separated parts of sound names never echoed.");
            SoundEchoCooldown = c.Bind(S, "SoundEchoCooldown", 30f, "Least seconds between echoes.");
            // SoundEchoDelayMin and SoundEchoDelayMax are bound separately; nothing here keeps the
            // minimum at or below the maximum.
            SoundEchoDelayMin = c.Bind(S, "SoundEchoDelayMin", 2f, "Shortest delay of an echo in seconds.");
            SoundEchoDelayMax = c.Bind(S, "SoundEchoDelayMax", 8f, "Longest delay of an echo in seconds.");
            SoundEchoDistance = c.Bind(S, "SoundEchoDistance", 6f, "Distance behind the camera at which an echo plays.");

            RadioEnabled = c.Bind(R, "RadioEnabled", true, "Add a radio station of the sound files in the icon folder's radio folder.");
            RadioFallback = c.Bind(R, "RadioFallback", true, "Tune a detuned radio to the fog station.");
            RadioStationName = c.Bind(R, "RadioStationName", "FOG", "Name of the fog radio station.");
            RadioFrequency = c.Bind(R, "RadioFrequency", 66.6f, "Frequency of the fog radio station.");
            RadioVolume = c.Bind(R, "RadioVolume", 0.8f, "Volume scale of the station's tracks.");

            ScreenEnabled = c.Bind(V, "ScreenEnabled", true, "Darken the screen as the fog grows.");
            ScreenDarkenMax = c.Bind(V, "ScreenDarkenMax", 0.2f, "Gamma taken away at full fog.");
            VisualFogEnabled = c.Bind(V, "VisualFogEnabled", true, "Thicken the game's fog as the fog grows.");
            VisualFogDensityMax = c.Bind(V, "VisualFogDensityMax", 2f, "Fog density multiplier at full fog.");
            UnlitFogDensity = c.Bind(V, "UnlitFogDensity", 0.1f, "Fog density while the fog fades in.");
            VisualFogFadeSeconds = c.Bind(V, "VisualFogFadeSeconds", 4f, "Seconds for the visual fog to fade fully in or out.");

            DebugKey = c.Bind(X, "DebugKey", KeyCode.F8, "Key that toggles the debug overlay.");
            DebugOverlayAllowed = c.Bind(X, "DebugOverlayAllowed", true, "Allow the debug overlay.");
            // Off by default, unlike most switches here.
            DebugEchoMechanic = c.Bind(X, "DebugEchoMechanic", false, "Register the debug echo mechanic with the director.");
        }

        /// <summary>n floats from a comma-separated entry; a missing, empty or bad value takes the fallback.</summary>
        public static float[] Floats(ConfigEntry<string> entry, int n, float fallback = 0f)
        {
            // A null entry, or one whose Value is null, yields no parts at all, so every slot gets
            // the fallback.
            string[] parts = entry?.Value?.Split(',') ?? new string[0];
            // The array always has exactly n slots. Extra parts are ignored and missing ones take
            // the fallback.
            var result = new float[n];
            for (int i = 0; i < n; i++)
                result[i] = i < parts.Length && float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
            // A new array is built on each call, so callers may change it freely.
            return result;
        }
    }
}
