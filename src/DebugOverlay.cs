/*
 * Draws a draggable IMGUI debug window. The window is shown only while the config allows it and is
 * toggled by a configured key. Update flips the visibility flag, and OnGUI opens the window, whose
 * content Draw rebuilds each time it runs. Draw reads live state from FogState, Director,
 * AttentionGuard and the memory and visual classes. It offers buttons that change or freeze the
 * stage and force single mechanics, and it edits three float config entries through Slider.
 * Between calls it keeps only the window rectangle, the scroll position and the last force result.
 */
using System.Linq;
using UnityEngine;

namespace SubStructureFog
{
    // Debug overlay: state, last actions, forced mechanic triggers, log.
    public static class DebugOverlay
    {
        /// <summary>
        /// GUI.Window returns the possibly dragged rectangle, so it is stored back here to keep the
        /// window where the user left it.
        /// </summary>
        private static Rect rect = new Rect(20, 20, 480, 600);
        private static bool visible;
        private static Vector2 scroll;
        /// <summary>
        /// Result text of the last Force or phantom spawn; while it is empty, its label is not
        /// drawn.
        /// </summary>
        private static string lastForce = "";

        public static void Update()
        {
            // With the overlay disallowed, the key does nothing and the visible flag keeps its
            // last value.
            if (FogConfig.DebugOverlayAllowed.Value &&
                Input.GetKeyDown(FogConfig.DebugKey.Value))
                visible = !visible;
        }

        public static void OnGUI()
        {
            // Checked again here so that revoking the permission in config hides an already open
            // window.
            if (!visible || !FogConfig.DebugOverlayAllowed.Value) return;
            // A fixed window id keeps IMGUI's window identity stable from one frame to the next.
            rect = GUI.Window(3846, rect, Draw, "SUB-STRUCTURE // FOG");
        }

        // The inspector edits FogConfig's own values so it never drifts from the live tuning.
        private static void Slider(string name, BepInEx.Configuration.ConfigEntry<float> e, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{name} {e.Value:0.000}", GUILayout.Width(140));
            float v = GUILayout.HorizontalSlider(e.Value, min, max, GUILayout.Width(300));
            // Only a move larger than 0.0005 is written, rounded to three decimals; for example, a
            // slider value of 0.12371 stores 0.124. An untouched slider returns the current value,
            // so it never rewrites the entry.
            if (Mathf.Abs(v - e.Value) > 0.0005f) e.Value = Mathf.Round(v * 1000f) / 1000f;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Indexed by FogState.Stage in Draw, so the stage must stay within 0 to 3 or that label
        /// throws.
        /// </summary>
        private static readonly string[] StageNames = { "clarity", "slips", "confusion", "lost" };

        // Every layer at once, with live sliders that write straight to the config.
        private static void Draw(int id)
        {
            // Every Begin call here and below must stay paired with its End call, or IMGUI layout
            // fails.
            scroll = GUILayout.BeginScrollView(scroll);

            // The inactive reason is appended only when the mode is off.
            GUILayout.Label($"Active: {FogState.Active} {(FogState.Active ? "" : "(" + FogState.InactiveReason + ")")}   binding: {FogBinding.Registered}");
            // Seconds are shown as minutes; for example, 150 seconds prints 2.5.
            GUILayout.Label($"Stage {FogState.Stage} ({StageNames[FogState.Stage]})   {FogState.UnmedicatedSeconds / 60f:0.0} min without pills{(FogState.Frozen ? " [frozen]" : "")}");
            GUILayout.Label($"Score x{FogState.ScoreMultiplier:0.00}   events x{FogState.FrequencyMultiplier:0.00}   visual fog {FogVisuals.Current:P0}");
            GUILayout.Label($"Pills: pilled {FogState.Pilled:0.00}   medicated {FogState.Medicated}");
            GUILayout.Label($"Director: gap {Director.GapLeft:0}s   window {Director.EventsInWindow}/{FogConfig.BudgetEvents.Value}   last '{Director.LastMechanicId}'   deferred {Director.Deferred.Count}");
            // These guard checks are evaluated live each time the window is drawn, not cached.
            GUILayout.Label($"Guard: bag open {AttentionGuard.BagOpen}  bag ok {AttentionGuard.CanTouchBag()}  hands empty {AttentionGuard.HandsEmpty()}  chamber {AttentionGuard.InChamber()}");
            GUILayout.Label($"Memory: ate {ActionMemory.Eats.Count}  dropped {ActionMemory.Drops.Count}  placed {ActionMemory.Places.Count}  bought {ActionMemory.Buys.Count}  level history {LevelRepeat.HistoryCount}");
            GUILayout.Label($"Visual: bag blurred {BagBlur.Count}   perk icons {PerkIconFade.Changed}   enemies fading {PhantomEnemies.Dissolving}   disguised {WorldDisguise.Count}   holds faded {HoldFade.Faded} (fadeable {HoldFade.WithRenderer}, registered {HoldFade.Registered})   phantom holds {PhantomHolds.Active}");

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Stage +1")) FogState.DebugNextStage();
            if (GUILayout.Button("Stage 0")) FogState.DebugReset();
            if (GUILayout.Button(FogState.Frozen ? "Unfreeze" : "Freeze")) FogState.Frozen = !FogState.Frozen;
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.Label($"Screen (fog + darken at full intensity, saved to config; current {FogVisuals.Current:P0}):");
            Slider("Darken", FogConfig.ScreenDarkenMax, 0f, 0.5f);
            Slider("Fog density", FogConfig.VisualFogDensityMax, 1f, 4f);
            Slider("Fading in fog", FogConfig.UnlitFogDensity, 0f, 0.4f);

            GUILayout.Space(6);
            GUILayout.Label("Mechanics (Force ignores dice and stage, keeps guards):");
            foreach (var m in Director.Mechanics)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"{m.Title} [{m.Category}, stage {m.MinStage}+] {(m.Enabled ? "on" : "off")}", GUILayout.Width(330));
                // Force returns a status string, which is stored with the mechanic id so the
                // result stays visible on later frames.
                if (GUILayout.Button("Force")) lastForce = m.Id + ": " + Director.Force(m);
                GUILayout.EndHorizontal();
            }
            if (GUILayout.Button("Spawn phantom hold")) lastForce = "phantom-hold: " + PhantomHolds.DebugSpawn();
            if (lastForce != "") GUILayout.Label("Last force: " + lastForce);

            GUILayout.Space(6);
            GUILayout.Label("Top candidates:");
            // LastTop is refilled by Director's evaluation even when the dice miss, so it shows
            // the latest scoring.
            foreach (var c in Director.LastTop)
                GUILayout.Label($"  {c.Weight:0.000}  {c.Mechanic.Id}  {c.Label}  age {EntityClock.Age(c.Key):0}s");

            GUILayout.Label("Recent player sounds: " + string.Join(", ", SoundEcho.RecentNames.ToArray()));

            GUILayout.Space(6);
            GUILayout.Label("Log:");
            // Skipping Count minus 12, floored at 0, shows only the last 12 entries; with 5
            // entries it skips none.
            foreach (var e in MutationLog.Run.Skip(System.Math.Max(0, MutationLog.Run.Count - 12)))
                GUILayout.Label("  " + MutationLog.Format(e));

            GUILayout.EndScrollView();
            // Called after all controls, so buttons and sliders take the mouse before the window
            // drag does.
            GUI.DragWindow();
        }
    }
}
