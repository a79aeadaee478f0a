/*
 * Chooses and runs the fog's mechanics. On each tick, Director.Update gathers candidates from
 * every enabled mechanic whose MinStage the current stage has reached. Each candidate is weighted
 * by TimeDecay of its EntityClock age times the load of its mechanic's category. A per-tick chance
 * roll comes next, then a weighted pick of a category and of a candidate inside it. A candidate
 * runs only if its mechanic's CanExecuteNow passes; otherwise it waits in Deferred until it can
 * run or expires, and deferred entries are retried before any new roll. A successful Execute
 * records the time and mechanic for the gap, budget and repeat checks, restarts the entity's clock
 * and writes to MutationLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SubStructureFog
{
    // A candidate action: one entity seen by one mechanic, with its final weight.
    public sealed class Candidate
    {
        /// <summary>
        /// Set by Director after GetCandidates returns, overwriting whatever the mechanic put
        /// there.
        /// </summary>
        public IMechanic Mechanic;
        /// <summary>
        /// Identity for EntityClock ages and for restarting that clock after a run; the echo
        /// mechanic uses "perk:" plus the perk id.
        /// </summary>
        public string Key;
        public string Label;     // crate, bottle, perk name, enemy name
        public object Target;    // whatever the mechanic needs to execute
        public float Weight;     // TimeDecay * CategoryLoad
    }

    // First-acquisition timestamps, per entity.
    public static class EntityClock
    {
        /// <summary>
        /// Run time at which each key was first seen or last acted on; entries are removed only by
        /// Clear.
        /// </summary>
        private static readonly Dictionary<string, float> acquired = new Dictionary<string, float>();

        public static void Clear() => acquired.Clear();

        /// <summary>
        /// Overwrites the time, so an entity whose mechanic just ran starts aging from zero again.
        /// </summary>
        public static void Touch(string key) => acquired[key] = FogState.RunTime;

        public static void TouchIfNew(string key)
        {
            if (!acquired.ContainsKey(key)) acquired[key] = FogState.RunTime;
        }

        public static float Age(string key)
        {
            // An unknown key counts as existing since run time zero, so its age is the whole run
            // time.
            return acquired.TryGetValue(key, out float t) ? FogState.RunTime - t : FogState.RunTime;
        }

        public static int Count => acquired.Count;
    }

    /// <summary>
    /// Maps an entity's age to a chance: a flat SpikeChance while the entity is fresh, then a
    /// linear ramp from BaseChance to MaxChance.
    /// </summary>
    public static class TimeDecay
    {
        public static float Evaluate(float age)
        {
            if (age <= FogConfig.SpikeDurationSeconds.Value) return FogConfig.SpikeChance.Value;
            // The ramp end is kept at least one second past the spike, so the division below never
            // has a zero or negative span; for example, spike 30 and ramp 20 give a ramp end of
            // 31.
            float ramp = Mathf.Max(FogConfig.SpikeDurationSeconds.Value + 1f, FogConfig.RampDurationSeconds.Value);
            float t = (age - FogConfig.SpikeDurationSeconds.Value) / (ramp - FogConfig.SpikeDurationSeconds.Value);
            // Example: spike 30, ramp 90, base 0.1, max 0.5 and age 60 give t = 30/60 = 0.5 and a
            // result of 0.3; at age 200, t exceeds 1 and Lerp clamps the result to 0.5.
            return Mathf.Clamp(Mathf.Lerp(FogConfig.BaseChance.Value, FogConfig.MaxChance.Value, t),
                               FogConfig.BaseChance.Value, FogConfig.MaxChance.Value);
        }
    }

    /// <summary>
    /// ResetRun clears per-run timing, the deferred queue and the top list; Mechanics and LastLoad
    /// are left untouched.
    /// </summary>
    public static class Director
    {
        public static readonly List<IMechanic> Mechanics = new List<IMechanic>();
        public static readonly Dictionary<FogCategory, float> LastLoad = new Dictionary<FogCategory, float>();
        public static readonly List<Candidate> LastTop = new List<Candidate>();
        /// <summary>
        /// Candidates whose guard failed, each paired with the run time after which it is dropped.
        /// </summary>
        public static readonly List<(Candidate c, float expiresAt)> Deferred = new List<(Candidate, float)>();
        /// <summary>
        /// Starts far in the past so that GapLeft is zero at the start of a run.
        /// </summary>
        public static float LastEventTime { get; private set; } = -9999f;
        public static string LastMechanicId { get; private set; } = "";
        public static float NextTickAt { get; private set; }
        private static readonly List<float> eventTimes = new List<float>();

        public static void Register(IMechanic m) => Mechanics.Add(m);

        public static void ResetRun()
        {
            LastEventTime = -9999f;
            LastMechanicId = "";
            NextTickAt = 0f;
            eventTimes.Clear();
            Deferred.Clear();
            LastTop.Clear();
        }

        /// <summary>
        /// Example: with a 60-second window, events at 10 and 50, and run time 100, only the event
        /// at 50 counts, giving 1.
        /// </summary>
        public static int EventsInWindow => eventTimes.Count(t => FogState.RunTime - t <= FogConfig.BudgetWindowSeconds.Value);
        /// <summary>
        /// Example: last event at 40, gap 30 and now 55 give 15 seconds left.
        /// </summary>
        public static float GapLeft => Mathf.Max(0f, LastEventTime + FogConfig.MinGapSeconds.Value - FogState.RunTime);

        public static void Update()
        {
            if (!FogState.Active || FogState.Medicated || FogState.Stage == 0) return;
            if (FogState.RunTime < NextTickAt) return;
            // The next tick is scheduled before any early return, so a blocked or missed tick
            // still waits a full TickSeconds.
            NextTickAt = FogState.RunTime + FogConfig.TickSeconds.Value;

            // A deferred candidate that runs uses up this tick, and the gap and budget are not
            // checked for it.
            if (ProcessDeferred()) return;
            if (GapLeft > 0f || EventsInWindow >= FogConfig.BudgetEvents.Value) return;

            // Example: 2 events per minute, 5-second ticks and a multiplier of 1.5 give 2/60 × 5 ×
            // 1.5 = 0.25 per tick.
            float p = FogConfig.EventsPerMinute.Value / 60f * FogConfig.TickSeconds.Value * FogState.FrequencyMultiplier;
            if (!FogState.Rng.Chance(p))
            {
                Evaluate(); // keep Top fresh even on a miss, so the overlay is informative
                return;
            }
            // Excluding the last mechanic stops one mechanic from firing twice in a row unless
            // only one mechanic is enabled.
            var chosen = Choose(LastMechanicId);
            if (chosen != null) TryRun(chosen, allowDefer: true);
        }

        // Every candidate, scored. Also fills LastLoad/LastTop for the overlay.
        private static List<Candidate> Evaluate()
        {
            var all = new List<Candidate>();
            LastLoad.Clear();
            // Loads are filled for every category, so LastLoad can be indexed by any mechanic's
            // category.
            foreach (FogCategory cat in Enum.GetValues(typeof(FogCategory)))
                LastLoad[cat] = Load(cat);

            foreach (var m in Mechanics)
            {
                if (!m.Enabled || FogState.Stage < m.MinStage) continue;
                IEnumerable<Candidate> cs;
                // ToList forces enumeration inside the try, so an exception thrown lazily by an
                // iterator is caught here and only that mechanic is skipped.
                try { cs = m.GetCandidates().ToList(); }
                catch (Exception e) { Plugin.Log.LogError($"{m.Id}.GetCandidates: {e}"); continue; }
                foreach (var c in cs)
                {
                    c.Mechanic = m;
                    // Example: a TimeDecay value of 0.3 and a category load of 1.2 give a weight
                    // of 0.36.
                    c.Weight = TimeDecay.Evaluate(EntityClock.Age(c.Key)) * LastLoad[m.Category];
                    all.Add(c);
                }
            }
            LastTop.Clear();
            LastTop.AddRange(all.OrderByDescending(c => c.Weight).Take(8));
            return all;
        }

        private static Candidate Choose(string excludeMechanic)
        {
            // The enabled count includes mechanics whose MinStage is not yet reached.
            var candidates = Evaluate()
                .Where(c => c.Mechanic.Id != excludeMechanic || Mechanics.Count(m => m.Enabled) == 1)
                .ToList();
            if (candidates.Count == 0) return null;

            // Category first (weighted by the sum of the category's live weights),
            // then pick within the category.
            var byCat = candidates.GroupBy(c => c.Mechanic.Category).ToList();
            // A category's chance is proportional to its summed weight; for example, sums of 0.6
            // and 0.2 give 75% and 25%. A negative index is treated as no pick.
            int ci = FogState.Rng.PickWeighted(byCat.Select(g => g.Sum(c => c.Weight)).ToList());
            if (ci < 0) return null;
            var pool = byCat[ci].ToList();
            int i = FogState.Rng.PickWeighted(pool.Select(c => c.Weight).ToList());
            return i < 0 ? null : pool[i];
        }

        // ---- execution with guards ----

        private static bool ProcessDeferred()
        {
            // Walks backwards so RemoveAt never shifts entries that have not been visited yet.
            for (int i = Deferred.Count - 1; i >= 0; i--)
            {
                var (c, expires) = Deferred[i];
                // Expired entries are dropped without another try.
                if (FogState.RunTime > expires) { Deferred.RemoveAt(i); continue; }
                if (SafeCan(c))
                {
                    Deferred.RemoveAt(i);
                    TryRun(c, allowDefer: false);
                    // At most one deferred candidate runs per tick, and the newest is tried first.
                    return true;
                }
            }
            return false;
        }

        private static bool SafeCan(Candidate c)
        {
            // A guard that throws is logged and treated as unable to run now.
            try { return c.Mechanic.CanExecuteNow(c); }
            catch (Exception e) { Plugin.Log.LogError($"{c.Mechanic.Id}.CanExecuteNow: {e}"); return false; }
        }

        private static bool TryRun(Candidate c, bool allowDefer)
        {
            if (!SafeCan(c))
            {
                // Only freshly chosen candidates are queued, with an expiry DeferredTtlSeconds
                // from now, and one entity waits at most once per mechanic.
                if (allowDefer && !Deferred.Any(d => d.c.Mechanic == c.Mechanic && d.c.Key == c.Key)) Deferred.Add((c, FogState.RunTime + FogConfig.DeferredTtlSeconds.Value));
                return false;
            }
            string label;
            try { label = c.Mechanic.Execute(c); }
            catch (Exception e) { Plugin.Log.LogError($"{c.Mechanic.Id}.Execute: {e}"); return false; }
            if (label == null) return false; // the mechanic declined at the last instant

            // Bookkeeping happens only after a non-null label, so a declined or failed execution
            // uses neither gap nor budget.
            LastEventTime = FogState.RunTime;
            LastMechanicId = c.Mechanic.Id;
            eventTimes.Add(FogState.RunTime);
            // Restarting the clock puts this entity back at the spike end of the TimeDecay curve.
            EntityClock.Touch(c.Key);
            MutationLog.Add(c.Mechanic.Id, label);
            return true;
        }

        // Run one candidate of a mechanic right now. The guards stay ON — "Force"
        // means "skip the dice", not "ignore the player".
        public static string Force(IMechanic m)
        {
            // Enabled and MinStage are not checked here, so disabled or locked mechanics can still
            // be forced.
            var list = m.GetCandidates().ToList();
            if (list.Count == 0) return "no candidates";
            // No weights are computed; the index comes straight from Rng.Range over the list.
            var c = list[FogState.Rng.Range(0, list.Count)];
            c.Mechanic = m;
            if (!SafeCan(c)) return "blocked by guard";
            return TryRun(c, allowDefer: false) ? "ok: " + c.Label : "declined or failed";
        }

        // ---- category load ----

        public static float Load(FogCategory cat)
        {
            // The neutral fill of 0.5 gives a load of 1 for every category except Bag, and
            // also when the inventory lookup fails.
            float p = 0.5f;
            try
            {
                if (cat == FogCategory.Bag)
                {
                    var inv = Inventory.instance;
                    // Fill is carried weight over unencumbered capacity, with the divisor floored
                    // at 1.
                    if (inv != null) p = inv.GetInventoryWeight() / Mathf.Max(1f, inv.GetUnencumberanceAmount());
                }
            }
            catch { }
            // Example: LoadK 2 and a fill of 0.8 give 1 + 2 × 0.3 = 1.6 before clamping to LoadMin
            // and LoadMax.
            return Mathf.Clamp(1f + FogConfig.LoadK.Value * (p - 0.5f), FogConfig.LoadMin.Value, FogConfig.LoadMax.Value);
        }

        public static bool IsMetaPerk(Perk p)
        {
            // A null perk or a missing tag list counts as meta.
            if (p == null || p.tags == null) return true;
            return p.tags.Contains("binding") || p.tags.Contains("trinket") ||
                   p.tags.Contains("injury") || p.tags.Contains("debuff") ||
                   p.tags.Contains("dev") || p.tags.Contains("upgrade");
        }
    }

    // Test mechanic: picks one of the player's perks and only reports it; nothing is changed.
    internal sealed class EchoMechanic : IMechanic
    {
        public string Id => "echo";
        public string Title => "Echo (test)";
        public FogCategory Category => FogCategory.Perks;
        public bool Enabled => FogConfig.DebugEchoMechanic.Value;
        /// <summary>
        /// Director.Update returns early at stage 0, so at that stage this mechanic runs only
        /// through Force.
        /// </summary>
        public int MinStage => 0;

        public IEnumerable<Candidate> GetCandidates()
        {
            var p = ENT_Player.GetPlayer();
            if (p == null || p.perks == null) yield break;
            // Null and meta perks are skipped, and repeated ids collapse to their first instance,
            // so each perk id yields one candidate.
            foreach (var perk in p.perks.Where(x => x != null && !Util.IsMetaPerk(x)).GroupBy(x => x.id).Select(g => g.First()))
            {
                // Starts the perk's age when it is first seen, so its weight follows the spike
                // curve from that moment rather than from run start.
                EntityClock.TouchIfNew("perk:" + perk.id);
                yield return new Candidate { Key = "perk:" + perk.id, Label = perk.title, Target = perk.id };
            }
        }

        public bool CanExecuteNow(Candidate c) => AttentionGuard.CanTouchPerks();

        public string Execute(Candidate c)
        {
            // The non-null label makes Director log an event and restart the perk's clock,
            // although nothing in the game changes.
            return "(echo) would forget " + c.Label;
        }
    }
}
