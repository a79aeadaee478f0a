/*
 * Drives a memory-loss mechanic from one per-frame clock. FogState.Update follows the current
 * player, decides whether the mod is active, reads the pill buff and advances an unpilled-seconds
 * counter. Stage, Intensity, Fog and the score multiplier are all derived from that counter.
 * SyncScore then keeps one session score entry in step by adding only the change since its last
 * write. FogVisuals reads the same state from a rendering prefix and fades screen fog and
 * darkening toward it, while FogTexts lazily loads player-facing strings from texts.cfg and
 * appends any missing English defaults to that file.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SubStructureFog
{
    //
    //  SUB-STRUCTURE • COGNITIVE FOG
    //
    //  While the run is unpilled, the player's mind slips away over time,
    //  advancing through three stages. Taking a pill resets the countdown to zero.
    //  Score is multiplied by 1 + (Max - 1) * Fog, where Fog goes 0..1 as the
    //  configured full-fog time is spent unpilled.
    //
    //  Run state lives here so every patch reads one clock. The random source is
    //  reseeded per run from the world seed mixed with the tick count.
    //
    public sealed class FogRng
    {
        /// <summary>
        /// Generator state; Reseed keeps it nonzero, because the xor-shift steps map zero to zero
        /// forever.
        /// </summary>
        private ulong s;
        public FogRng(long seed) { Reseed(seed); }
        public void Reseed(long seed)
        {
            // The seed is mixed with a constant so a seed of 0 or a small seed doesn't start from
            // a sparse state.
            s = unchecked((ulong)seed ^ 0x9E3779B97F4A7C15UL);
            if (s == 0) s = 0x2545F4914F6CDD1DUL;
            // Advances the state four steps before first use, so the first value handed out is not
            // one step from the raw mixed seed.
            for (int i = 0; i < 4; i++) NextU64();
        }
        public ulong NextU64()
        {
            s ^= s >> 12; s ^= s << 25; s ^= s >> 27;
            // The state itself is only xor-shifted; the returned value is that state times a
            // constant, wrapping modulo 2^64.
            return s * 0x2545F4914F6CDD1DUL;
        }
        /// <summary>
        /// Keeps the top 24 bits and divides by 2^24, giving [0, 1) with 24-bit resolution; for
        /// example, a top value of 8388608 gives 0.5.
        /// </summary>
        public float Next01() { return (NextU64() >> 40) / 16777216f; }
        public int Range(int minInclusive, int maxExclusive)
        {
            // An empty or inverted range returns the lower bound instead of dividing by zero, so
            // Range(3, 3) is 3.
            if (maxExclusive <= minInclusive) return minInclusive;
            // Uses modulo, so the result lies in [min, max).
            return minInclusive + (int)(NextU64() % (ulong)(maxExclusive - minInclusive));
        }
        /// <summary>
        /// Scales Next01, so the result runs from min up to, but not including, max.
        /// </summary>
        public float Range(float min, float max) { return min + (max - min) * Next01(); }
        public bool Chance(float p) { return Next01() < p; }
        /// <summary>
        /// Returns an index with probability proportional to its weight; negative weights count as
        /// zero, and -1 means no positive weight exists.
        /// </summary>
        public int PickWeighted(IList<float> weights)
        {
            float total = 0f;
            for (int i = 0; i < weights.Count; i++) total += Math.Max(0f, weights[i]);
            if (total <= 0f) return -1;
            // With weights {1, 0, 3} the total is 4; a pick of 2.5 drops to 1.5, stays at 1.5,
            // then reaches -1.5 on index 2, which is returned.
            float pick = Next01() * total;
            for (int i = 0; i < weights.Count; i++)
            {
                pick -= Math.Max(0f, weights[i]);
                if (pick < 0f) return i;
            }
            // Reached only if rounding leaves pick at or above zero after every subtraction.
            return weights.Count - 1;
        }
    }

    // Depth-counted so nested scopes are handled.
    public static class FogSilence
    {
        /// <summary>
        /// Nesting counter: each Scope call adds one and each disposed scope takes one away, so
        /// Active stays true until the outermost scope ends.
        /// </summary>
        public static int Depth;
        public static bool Active { get { return Depth > 0; } }

        /// <summary>
        /// Meant for a using block; the returned object is what restores the depth.
        /// </summary>
        public static IDisposable Scope()
        {
            Depth++;
            return new Exit();
        }

        private sealed class Exit : IDisposable
        {
            private bool done;
            public void Dispose()
            {
                // Makes repeated Dispose calls on the same scope harmless, so the depth can't be
                // decremented twice.
                if (done) return;
                done = true;
                Depth--;
            }
        }
    }

    public static class FogState
    {
        // While set, the unpilled clock doesn't advance.
        public static bool Frozen;
        /// <summary>
        /// Recomputed every Update; false stops the clock, the score sync and the visual fog
        /// target.
        /// </summary>
        public static bool Active { get; private set; }
        public static float RunTime { get; private set; }
        // Seconds spent without a pill. This is what actually drives the stages.
        public static float UnmedicatedSeconds { get; private set; }
        public static float Pilled { get; private set; }
        // True while pilled, or still inside the post-pill grace period.
        public static bool Medicated { get; private set; }
        // Post-pill grace: the unpilled clock stays still until this time after the pills wear off.
        public static float CalmUntil { get; private set; }
        /// <summary>
        /// One shared generator for the whole mod, reseeded by StartRun at each new run.
        /// </summary>
        public static FogRng Rng { get; } = new FogRng(Environment.TickCount);
        // Amount applied to the live session score, tracked so multiplier changes
        // just adjust the delta instead of stacking.
        public static float AppliedScoreBonus { get; private set; }
        // Why the mod is dormant, shown by the panel. Empty while active.
        public static string InactiveReason { get; private set; } = "no run";

        /// <summary>
        /// Session score key under which the fog bonus is added and later read back.
        /// </summary>
        private const string ScoreId = "fog";

        /// <summary>
        /// Compared by reference every frame; a different non-null player is what signals a new
        /// run.
        /// </summary>
        private static ENT_Player trackedPlayer;
        private static bool wasPilled;
        /// <summary>
        /// Time of the last dose in RunTime seconds; UpdatePills counts the pills as in for 3
        /// seconds after it even before the buff shows up.
        /// </summary>
        private static float pillTakenAt = -9999f;

        // Effective per-stage boundaries in minutes. Read live and clamped, so a bad edit
        // costs one entry's default instead of the mod.
        private static float[] Thresholds
        {
            // Three boundaries, each falling back to 99 minutes when its config entry is missing
            // or bad.
            get { return FogConfig.Floats(FogConfig.StageThresholdsMinutes, 3, 99f); }
        }

        // 0 until the first boundary is crossed.
        public static int Stage
        {
            get
            {
                // With boundaries {5, 10, 20} and 720 unpilled seconds, t is 12, so boundaries 0
                // and 1 pass and the stage is 2.
                float t = UnmedicatedSeconds / 60f;
                float[] th = Thresholds;
                int s = 0;
                // The loop doesn't break, so the highest passed index wins even if the boundaries
                // are out of order.
                for (int i = 0; i < 3; i++) if (t >= th[i]) s = i + 1;
                return s;
            }
        }

        // 0..1 within the current stage, so effects can ramp instead of snapping.
        public static float Intensity
        {
            get
            {
                // Ramps from the first boundary to a point one last-stage-width past the third,
                // across all stages rather than resetting at each one.
                float[] th = Thresholds;
                float t = UnmedicatedSeconds / 60f;
                if (t <= th[0]) return 0f;
                // With {5, 10, 20} the end is 30, so 12 minutes gives (12 - 5) / 25 = 0.28.
                float end = th[2] + (th[2] - th[1]);
                // The 0.01 floor avoids dividing by zero or a negative span when the boundaries
                // are equal or reversed.
                return Mathf.Clamp01((t - th[0]) / Mathf.Max(0.01f, end - th[0]));
            }
        }

        // 0..1 over the configured full-fog time — drives visuals and score.
        public static float Fog
        {
            // The 0.1-minute floor guards against a zero setting; with FogFullMinutes 30, 900
            // unpilled seconds gives 15 / 30 = 0.5.
            get { return Mathf.Clamp01(UnmedicatedSeconds / 60f / Mathf.Max(0.1f, FogConfig.FogFullMinutes.Value)); }
        }

        public static float ScoreMultiplier
        {
            // With FogScoreMax 3 and Fog 0.5, the multiplier is 1 + 2 * 0.5 = 2, and it is exactly
            // 1 when Fog is 0.
            get { return 1f + (FogConfig.FogScoreMax.Value - 1f) * Fog; }
        }

        public static float FrequencyMultiplier
        {
            // Four entries, one per stage 0 to 3, each defaulting to 1; Stage never exceeds 3, so
            // the index stays in range.
            get { return FogConfig.Floats(FogConfig.StageEventFrequency, 4, 1f)[Stage]; }
        }

        // Called every frame from the dispatcher.
        public static void Update(float dt)
        {
            ENT_Player player = ENT_Player.GetPlayer();

            // A null player only clears the tracked reference, so the next non-null player starts
            // a fresh run even if it is the same object as before.
            if (player != trackedPlayer)
            {
                trackedPlayer = player;
                if (player != null) StartRun();
            }

            string reason;
            // The reason is stored even when active, where it is the empty string.
            Active = ComputeActive(player, out reason);
            InactiveReason = reason;
            // Inactive or paused frames advance nothing and leave the score untouched.
            if (!Active || IsPaused()) return;

            RunTime += dt;
            // Must run before the clock step, because it sets Medicated and CalmUntil for this
            // frame.
            UpdatePills(player);
            // The clock moves only when all three checks pass: no pills or grace, not frozen, and
            // the grace time already passed.
            if (!Medicated && !Frozen && RunTime >= CalmUntil) UnmedicatedSeconds += dt;

            // Runs every active frame, but SyncScore writes only when the bonus has moved by at
            // least 0.005.
            SyncScore();
        }

        private static void StartRun()
        {
            long seed = 0;
            try { if (WorldLoader.instance != null) seed = WorldLoader.instance.seed; }
            catch { }
            // A nonzero world seed is spread out and mixed with the tick count, so two runs of one
            // world still get different random streams; without a seed only the tick count is
            // used.
            Rng.Reseed(seed != 0 ? seed * 7919 + Environment.TickCount : Environment.TickCount);

            RunTime = 0f;
            UnmedicatedSeconds = 0f;
            Pilled = 0f;
            Medicated = false;
            wasPilled = false;
            CalmUntil = 0f;
            // Starts from any fog score entry already in the session, so SyncScore adds only the
            // difference instead of a second full bonus.
            AppliedScoreBonus = ReadAppliedScore();
            // Every per-run subsystem is reset together here, so none of them carry state over
            // from the previous run.
            EntityClock.Clear();
            Director.ResetRun();
            MutationLog.ResetRun();
            ActionMemory.ResetRun();
            SoundEcho.ResetRun();
            PhantomEnemies.ResetRun();
            WorldDisguise.ResetRun();
            HoldFade.ResetRun();
            PhantomHolds.ResetRun();
            Plugin.Log.LogInfo("FogState: new run detected.");
        }

        private static bool ComputeActive(ENT_Player p, out string reason)
        {
            // Checks run in order and the first failure sets the reason string that the panel
            // shows.
            if (p == null) { reason = "no player"; return false; }
            M_Gamemode mode = null;
            // A throwing lookup is treated the same as having no gamemode.
            try { mode = CL_GameManager.GetCurrentGamemode(); }
            catch { }
            if (mode == null) { reason = "no gamemode"; return false; }
            // A competitive mode blocks the mod even when the force setting below is on.
            if (FogConfig.DisableInCompetitive.Value && mode.IsCompetitive()) { reason = "competitive"; return false; }
            if (FogBinding.IsSelectedOnPlayer(p)) { reason = ""; return true; }
            if (FogConfig.ForceEnableWithoutBinding.Value) { reason = ""; return true; }
            reason = "binding not selected";
            return false;
        }

        private static bool IsPaused()
        {
            CL_GameManager gm = CL_GameManager.gMan;
            // A missing game manager counts as not paused.
            return gm != null && gm.isPaused;
        }

        private static void UpdatePills(ENT_Player p)
        {
            float v = 0f;
            // If the buff lookup throws, the pill level reads as 0.
            try { v = p.curBuffs.GetBuff("pilled"); }
            catch { }
            Pilled = v;

            // Pills only count as in after OnPillItemUsed has set wasPilled; they then stay in
            // while the buff is above the threshold or within 3 seconds of the dose, and once
            // false they stay false until the next dose.
            bool pillsIn = wasPilled && (v > FogConfig.PilledThreshold.Value
                                         || (RunTime - pillTakenAt) < 3f);

            // Pills just wore off.
            if (!pillsIn && wasPilled) CalmUntil = RunTime + FogConfig.PostPillGraceSeconds.Value;
            // Remembered so the next frame can tell whether the pills were in a frame earlier.
            wasPilled = pillsIn;
            // With a 30-second grace and pills wearing off at RunTime 400, CalmUntil becomes 430,
            // so the unpilled clock resumes at 430.
            Medicated = pillsIn || RunTime < CalmUntil;
        }

        public static void OnPillItemUsed()
        {
            // Doses taken while the mod is dormant leave the clock and the medicated state
            // unchanged.
            if (!Active) return;
            // A dose is a full reset.
            MutationLog.Add("pills", string.Format("Pills taken at stage {0} ({1:0.0} min) -> stage 0", Stage, UnmedicatedSeconds / 60f));
            // The stage is read for the log line before this reset, so the log records the stage
            // the dose cleared.
            UnmedicatedSeconds = 0f;
            // Opens the 3-second window during which UpdatePills treats the pills as in before the
            // buff registers.
            pillTakenAt = RunTime;
            wasPilled = true;
            Medicated = true;
        }

        // Verification: advance to the next stage boundary.
        public static void DebugNextStage()
        {
            float[] t = Thresholds;
            int s = Stage;
            // Jumps one second past the next boundary; with {5, 10, 20} at stage 1 that gives 601
            // seconds, and at stage 3 it just adds a minute.
            UnmedicatedSeconds = (s < 3 ? t[s] * 60f + 1f : UnmedicatedSeconds + 60f);
        }

        public static void DebugReset()
        {
            UnmedicatedSeconds = 0f;
        }

        private static void SyncScore()
        {
            CL_ScoreManager.SessionScore s = CL_ScoreManager.sessionScore;
            if (s == null) return;

            // The fog entry should equal the multiplier minus one, so a multiplier of 2 targets 1.
            float target = ScoreMultiplier - 1f;
            float delta = target - AppliedScoreBonus;
            // Changes under 0.005 are skipped, so the score isn't written every frame while fog
            // creeps up.
            if (Mathf.Abs(delta) < 0.005f) return;

            // Only the change since the last sync is added under the same id, so the
            // fog entry always sums to `ScoreMultiplier - 1`.
            s.AddScore(ScoreId, "Cognitive Fog", 0f, delta, 0, 1f, 1f, 1f);
            // With 0.4 already applied and a target of 0.5, only 0.1 is added, and the stored
            // amount becomes 0.5.
            AppliedScoreBonus = target;
        }

        // Pick up anything left over from a previous run so we don't double-count.
        private static float ReadAppliedScore()
        {
            try
            {
                CL_ScoreManager.SessionScore s = CL_ScoreManager.sessionScore;
                CL_ScoreManager.SessionScore.Score entry;
                // Any missing piece along the chain, or an exception, yields 0 and treats the
                // entry as absent.
                if (s != null && s.scoreDict != null && s.scoreDict.TryGetValue(ScoreId, out entry))
                    return entry.multiplier;
            }
            catch { }
            // A return of 0 means SyncScore will apply the full bonus from scratch.
            return 0f;
        }
    }

    //
    // Player-facing strings, externalised so they can be changed or translated
    // without rebuilding the mod.
    //
    // Reads texts.cfg; anything missing falls back to the English that shipped with
    // the mod.
    //
    // Placeholders: {name} {line} {stage} {score} {pills} {first}. \n in a value is a line break.
    //
    public static class FogTexts
    {
        /// <summary>
        /// Stored in the same folder as the perk icons, which Load creates if it is absent.
        /// </summary>
        public static string FilePath
        {
            get { return System.IO.Path.Combine(FogPerkDisplay.IconFolder, "texts.cfg"); }
        }

        public static string Get(string key)
        {
            // Loads at most once per process, so edits to the file take effect only after a
            // restart.
            Load();
            string t;
            // File values win; a key missing from the file falls back to its English default.
            if (values.TryGetValue(key, out t)) return t;

            // Section headers have a null value and are filtered out, so a header key is never
            // returned; an unknown key gives null.
            string[] d = System.Linq.Enumerable.FirstOrDefault(Defaults, x => x[0] == key && x[1] != null);
            return d == null ? null : Unescape(d[1]);
        }

        public static string Get(string key, string fallback)
        {
            // Lets callers supply their own text for a key that neither the file nor the defaults
            // define.
            return Get(key) ?? fallback;
        }

        private static void Load()
        {
            // Once set, the dictionary is kept even if the load below threw part way, so a failed
            // read isn't retried.
            if (values != null) return;
            values = new Dictionary<string, string>();
            try
            {
                System.IO.Directory.CreateDirectory(FogPerkDisplay.IconFolder);
                if (System.IO.File.Exists(FilePath))
                {
                    foreach (string raw in System.IO.File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
                    {
                        // Lines are trimmed; blank lines and lines starting with # are ignored.
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        // A line with no '=' or with an empty key is skipped.
                        if (eq <= 0) continue;
                        // Both sides are trimmed, and a key repeated later in the file replaces
                        // its earlier value.
                        values[line.Substring(0, eq).Trim()] = Unescape(line.Substring(eq + 1).Trim());
                    }
                }

                // Append whatever this version added instead of waiting for it to be asked
                // for — a text the player never triggers is still worth having in the file.
                List<string[]> missing = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(Defaults, x => x[1] != null && !values.ContainsKey(x[0])));
                // Nothing is written when the file already holds every default key.
                if (missing.Count > 0)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // A new file gets a heading and section headers, while an existing file gets
                    // only an added block with the missing keys.
                    bool fresh = !System.IO.File.Exists(FilePath);
                    if (fresh) sb.AppendLine("# SUB-STRUCTURE // FOG texts. key = value; \\n = line break. Restart the game after editing.");
                    else sb.AppendLine().AppendLine("# Added by mod update:");
                    foreach (string[] e in Defaults)
                    {
                        // Null-valued entries are section headers, written only when the file is
                        // being created.
                        if (e[1] == null) { if (fresh) sb.AppendLine().AppendLine(e[0]); continue; }
                        // Defaults are written in their escaped form, so a \n stays on one line in
                        // the file and is unescaped again when read.
                        if (!values.ContainsKey(e[0])) sb.AppendLine(e[0] + " = " + e[1]);
                    }
                    // Appends rather than rewrites, so the player's own edits and ordering are
                    // kept; the encoding writes UTF-8 without a byte-order mark.
                    System.IO.File.AppendAllText(FilePath, sb.ToString(), new System.Text.UTF8Encoding(false));
                }
                // Logs the key count and, if any defaults were appended, how many.
                Plugin.Log.LogInfo("FogTexts: " + values.Count + " texts from " + FilePath
                    + (missing.Count > 0 ? ", " + missing.Count + " defaults written" : ""));
            }
            catch (Exception e) { Plugin.Log.LogWarning("FogTexts: " + e.Message); }
        }

        /// <summary>
        /// Turns the two-character sequence backslash-n into a real line break; nothing else is
        /// unescaped.
        /// </summary>
        private static string Unescape(string s) { return s.Replace("\\n", "\n"); }

        // Key then English. A null value is a section header — comment written once.
        private static readonly string[][] Defaults = new string[][]
        {
            new string[]{"# Binding (menu)", null},
            new string[]{"binding.title",        "Cognitive Fog"},
            new string[]{"binding.description", "Your memory slips. Score grows with the fog; pills clear it."},

            new string[]{"# Fog perk in the bag. {stage}, {name}, {line}, {score}, {pills} are filled in.", null},
            new string[]{"fog.title",        "Cognitive Fog: {name}"},
            new string[]{"fog.description",  "Stage {stage}/3 — {name}\\n<i>{line}</i>\\nScore x{score}. {pills}"},
            new string[]{"fog.stage0.name",  "Clarity"},
            new string[]{"fog.stage0.line",  "Your head is clear. For now."},
            new string[]{"fog.stage1.name",  "Slips"},
            new string[]{"fog.stage1.line",  "Little things slip. Where did I put it?"},
            new string[]{"fog.stage2.name",  "Confusion"},
            new string[]{"fog.stage2.line",  "Rooms repeat. Words blur. Was it really there?"},
            new string[]{"fog.stage3.name",  "Lost"},
            new string[]{"fog.stage3.line",  "I don't know where I am. I don't know what I took."},
            new string[]{"fog.pills.active", "Pills are working."},
            new string[]{"fog.pills.hint",   "Pills clear the fog."},

            new string[]{"# Owned perks. Stage 1: clipped title, numbers replaced by these words.", null},
            new string[]{"perk.stage1.percent", "some"},
            new string[]{"perk.stage1.number",  "a few"},
            new string[]{"# Stage 3: every perk is forgotten.", null},
            new string[]{"perk.stage3.title",        "???"},
            new string[]{"perk.stage3.description",  "???\\n<i>I don't remember taking this.</i>"},
            new string[]{"# Stage 2: perks without their own lines below. {first} = first word of the real title.", null},
            new string[]{"perk.stage2.generic.title",       "{first}... something"},
            new string[]{"perk.stage2.generic.description", "It helps with something. Climbing, maybe."},

            new string[]{"# Stage 2: per perk / trinket. <id>.title and <id>.description", null},
            new string[]{"Perk_LatissimusOptimization.title", "Climb fast"},
            new string[]{"Perk_LatissimusOptimization.description", "Thing to climb faster, I suppose."},
            new string[]{"Perk_VelocityAugments.title", "Go fast"},
            new string[]{"Perk_VelocityAugments.description", "Makes me quicker. Running and climbing, I think."},
            new string[]{"Perk_SomaticPainkillers.title", "Less tired hands"},
            new string[]{"Perk_SomaticPainkillers.description", "Climbing wears me out slower. I think."},
            new string[]{"Perk_TissueRestoratives.title", "Heal up"},
            new string[]{"Perk_TissueRestoratives.description", "I get my strength back faster."},
            new string[]{"Perk_RegenerativePads.title", "Rest on ground"},
            new string[]{"Perk_RegenerativePads.description", "Standing helps me recover. Feet thing."},
            new string[]{"Perk_ArmoredPlating.title", "Tougher"},
            new string[]{"Perk_ArmoredPlating.description", "Things hurt less. Holds better too."},
            new string[]{"Perk_SteadiedStance.title", "Stand firm"},
            new string[]{"Perk_SteadiedStance.description", "Harder to knock me down. Jump better from ground?"},
            new string[]{"Perk_BackStrengtheners.title", "Carry more"},
            new string[]{"Perk_BackStrengtheners.description", "My back can take more stuff."},
            new string[]{"Perk_DeepPockets.title", "Big pockets"},
            new string[]{"Perk_DeepPockets.description", "Pockets hold more. Even rebar?"},
            new string[]{"Perk_AmmoSpiracles.title", "Light ammo"},
            new string[]{"Perk_AmmoSpiracles.description", "Ammo doesn't weigh anything. Somehow."},
            new string[]{"Perk_PortableBank.title", "Roach bank"},
            new string[]{"Perk_PortableBank.description", "Roaches in the bag get saved. And I feel better?"},
            new string[]{"Perk_AdrenalinePumps.title", "Fall rush"},
            new string[]{"Perk_AdrenalinePumps.description", "Falling or getting hurt makes me faster for a bit."},
            new string[]{"Perk_AdhesivePerspiration.title", "Sticky sweat"},
            new string[]{"Perk_AdhesivePerspiration.description", "Stand still, sweat goo, grab anything."},
            new string[]{"Perk_AnomalousBonds.title", "Keep my stuff"},
            new string[]{"Perk_AnomalousBonds.description", "Items come with me when I come back. And I'm faster?"},
            new string[]{"Perk_AutotomousAwakening.title", "Grow an eye"},
            new string[]{"Perk_AutotomousAwakening.description", "Hold drop to grow an eye. It hurts."},
            new string[]{"Perk_AutotomousSkeleton.title", "Grow a spear"},
            new string[]{"Perk_AutotomousSkeleton.description", "Hold drop to grow a bone to throw. It hurts."},
            new string[]{"Perk_AutotomousSkeleton_Piton.title", "Grow a piton"},
            new string[]{"Perk_AutotomousSkeleton_Piton.description", "Hold drop to grow a bone piton."},
            new string[]{"Perk_CarnalBloodlust.title", "Hit hard, run fast"},
            new string[]{"Perk_CarnalBloodlust.description", "Hitting harder. Killing makes me faster."},
            new string[]{"Perk_ConsumptiveReflex.title", "Auto-eat"},
            new string[]{"Perk_ConsumptiveReflex.description", "When I'm spent, I eat something without thinking."},
            new string[]{"Perk_PulseOrgan.title", "Air jumps"},
            new string[]{"Perk_PulseOrgan.description", "I can jump again in the air. More than once?"},
            new string[]{"Perk_ElasticLimbs.title", "Long arms"},
            new string[]{"Perk_ElasticLimbs.description", "I reach further."},
            new string[]{"Perk_FractalImplant.title", "Hover"},
            new string[]{"Perk_FractalImplant.description", "Hold jump in the air to float."},
            new string[]{"Perk_HeavyStrike.title", "Hit harder"},
            new string[]{"Perk_HeavyStrike.description", "Weapons hit harder. Pitons in one swing."},
            new string[]{"Perk_LigamentRestructure.title", "Jump high"},
            new string[]{"Perk_LigamentRestructure.description", "I jump higher."},
            new string[]{"Perk_MetabolicStasis.title", "Long buffs"},
            new string[]{"Perk_MetabolicStasis.description", "Food and pills last longer."},
            new string[]{"Perk_MetacarpalRefinement.title", "Keep climbing"},
            new string[]{"Perk_MetacarpalRefinement.description", "If I don't stop climbing, I climb better."},
            new string[]{"Perk_MotherlyInstinct.title", "Grub friends"},
            new string[]{"Perk_MotherlyInstinct.description", "Grubs make me faster. I can pet them."},
            new string[]{"Perk_MuscleRelaxants.title", "Flex hands"},
            new string[]{"Perk_MuscleRelaxants.description", "Open and close hands to recover."},
            new string[]{"Perk_NeurotechAds.title", "Ads"},
            new string[]{"Perk_NeurotechAds.description", "Ads pop up in my bag. They give buffs?"},
            new string[]{"Perk_PartialAwakening.title", "Blink"},
            new string[]{"Perk_PartialAwakening.description", "Hold drop to teleport a little. Costs stamina."},
            new string[]{"Perk_PheromoneGlands.title", "Roach smell"},
            new string[]{"Perk_PheromoneGlands.description", "Roaches like me."},
            new string[]{"Perk_ProfitMotive.title", "Rich and fast"},
            new string[]{"Perk_ProfitMotive.description", "More roaches in the bag, the better I move."},
            new string[]{"Perk_RabbitDNA.title", "Long jump"},
            new string[]{"Perk_RabbitDNA.description", "Crouch, jump, then jump again. Far."},
            new string[]{"Perk_SystemReorganization.title", "Better everything"},
            new string[]{"Perk_SystemReorganization.description", "Moving, jumping, climbing, all a bit better."},
            new string[]{"Perk_Trinket_Beta.title", "The beta thing"},
            new string[]{"Perk_Trinket_Beta.description", "Something from before. It does something."},
            new string[]{"Perk_Trinket_CalmingBuddy.title", "Calm friend"},
            new string[]{"Perk_Trinket_CalmingBuddy.description", "Squeeze it and I feel better."},
            new string[]{"Perk_Trinket_Carabiner.title", "Clip"},
            new string[]{"Perk_Trinket_Carabiner.description", "Helps me hang on. I think."},
            new string[]{"Perk_Trinket_Chalk.title", "Chalk"},
            new string[]{"Perk_Trinket_Chalk.description", "Hands don't slip as much."},
            new string[]{"Perk_Trinket_ClimbingShoes.title", "Good shoes"},
            new string[]{"Perk_Trinket_ClimbingShoes.description", "My feet grip better."},
            new string[]{"Perk_Trinket_EmployeeID.title", "My card"},
            new string[]{"Perk_Trinket_EmployeeID.description", "Opens something. Doors?"},
            new string[]{"Perk_Trinket_GoldNugget.title", "Gold"},
            new string[]{"Perk_Trinket_GoldNugget.description", "Worth something, I'm sure."},
            new string[]{"Perk_Trinket_Helmet.title", "Helmet"},
            new string[]{"Perk_Trinket_Helmet.description", "Protects my head."},
            new string[]{"Perk_Trinket_LostFloppy.title", "Odd disk"},
            new string[]{"Perk_Trinket_LostFloppy.description", "A disk. It mattered."},
            new string[]{"Perk_Trinket_MassDamper.title", "Damper"},
            new string[]{"Perk_Trinket_MassDamper.description", "Slows the thing below. Maybe."},
            new string[]{"Perk_Trinket_MoonRock.title", "Moon rocks"},
            new string[]{"Perk_Trinket_MoonRock.description", "Makes me lighter. Jumping?"},
            new string[]{"Perk_Trinket_PhotoOfHome.title", "Old photo"},
            new string[]{"Perk_Trinket_PhotoOfHome.description", "Home. I miss it."},
            new string[]{"Perk_Trinket_Pouch.title", "Extra pouch"},
            new string[]{"Perk_Trinket_Pouch.description", "Room for one more thing."},
            new string[]{"Perk_Trinket_PulsePump.title", "Pump"},
            new string[]{"Perk_Trinket_PulsePump.description", "Pump it for a boost."},
            new string[]{"Perk_U_T3_UnstoppableConviction.title", "Food jumps"},
            new string[]{"Perk_U_T3_UnstoppableConviction.description", "Eating gives me extra air jumps."},
        };

        /// <summary>
        /// Null until the first Get call; it then holds the file's values for the rest of the
        /// process.
        /// </summary>
        private static Dictionary<string, string> values;
    }

    //
    // Screen fog and darkening, painted at the source via FXManager.FXData —
    // fogMultiplier drives the view's distance fade and gamma darkens the scene.
    // The live value fades over VisualFogFadeSeconds instead of snapping.
    //
    [HarmonyPatch(typeof(FXManager), "FXRender")]
    internal static class FogVisuals
    {
        /// <summary>
        /// The faded strength from 0 to 1 that is being applied, for other code to read.
        /// </summary>
        public static float Current { get { return current; } }
        private static float current;
        /// <summary>
        /// Unscaled time of the last step that moved the fade, used to measure elapsed time between
        /// render calls.
        /// </summary>
        private static float lastFrameTime;

        /// <summary>
        /// Harmony prefix on FXRender, so the values are changed before the effects are drawn.
        /// </summary>
        private static void Prefix()
        {
            FXManager.FXData fx = FXManager.fxData;
            if (fx == null) return;

            // The target is Intensity only while a visual option is on, the mod is active and the
            // player isn't medicated; otherwise it fades back to 0.
            float target = (FogConfig.VisualFogEnabled.Value || FogConfig.ScreenEnabled.Value)
                           && FogState.Active && !FogState.Medicated
                ? FogState.Intensity : 0f;

            // Fade at a fixed rate — must not depend on frame rate or menu load.
            float now = Time.unscaledTime;
            // Clamped so a long gap, such as a 10-second stall, moves the fade by only 0.25
            // seconds' worth, and a clock going backwards moves it not at all.
            float dt = Mathf.Clamp(now - lastFrameTime, 0f, 0.25f);
            // A repeated call with no time passed leaves both the fade and lastFrameTime
            // unchanged.
            if (dt > 0f)
            {
                lastFrameTime = now;
                // With a 4-second fade setting the rate is 0.25 per second, so a full 0-to-1
                // change takes 4 seconds.
                float rate = 1f / Mathf.Max(0.1f, FogConfig.VisualFogFadeSeconds.Value);
                current = Mathf.MoveTowards(current, target, rate * dt);
            }
            // Below this level the game's own fog and gamma are left untouched.
            if (current <= 0.001f && !ReferenceEquals(fx, lastModified)) return;  // leave the game's own values alone

            // Each FXData instance's own values are kept when it is first seen (a scene load brings a
            // new one), and the fade is applied to them every frame, so the multiply and subtract
            // below don't compound frame after frame and a fade back to 0 restores them.
            if (!ReferenceEquals(fx, lastModified)) { lastModified = fx; baseFog = fx.fogMultiplier; baseGamma = fx.gamma; }

            // With a density maximum of 3 and a fade of 0.5, the fog multiplier is scaled by 2.
            if (FogConfig.VisualFogEnabled.Value)
                fx.fogMultiplier = baseFog * Mathf.Lerp(1f, FogConfig.VisualFogDensityMax.Value, current);

            // Subtract rather than scale so this stays relative to whatever
            // gamma the scene set up for itself.
            if (FogConfig.ScreenEnabled.Value)
                fx.gamma = baseGamma - FogConfig.ScreenDarkenMax.Value * current;
        }

        /// <summary>
        /// The FXData instance whose own values baseFog and baseGamma hold; compared by reference with the current one.
        /// </summary>
        private static FXManager.FXData lastModified;
        private static float baseFog, baseGamma;
    }
}
