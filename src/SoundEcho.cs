/*
 * Replays a sound made by the player's own objects a little later, from a point behind the camera.
 * OnPlayed receives a handler and a sound name, filters them and queues at most one pending echo.
 * Update, called every frame from Plugin.Update, plays entries once they are due. The replaying
 * flag stops the echo's own PlaySound from being treated as a new sound, and lastEcho starts the
 * cooldown when an echo plays.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SubStructureFog
{

    public static class SoundEcho
    {
        private struct Pending
        {
            public UT_AudioClipHandler Handler;
            public string Sound;
            public float At;
        }

        private static readonly List<Pending> pending = new List<Pending>();
        private static float lastEcho = -9999;
        private static bool replaying;
        /// <summary>
        /// Holds the last six player sound names. They are recorded before the deny, cooldown and
        /// chance checks, and ResetRun does not clear them.
        /// </summary>
        public static readonly List<string> RecentNames = new List<string>();

        public static void ResetRun() { pending.Clear(); lastEcho = -9999; }

        public static void OnPlayed(UT_AudioClipHandler h, string sound)
        {
            if (replaying || FogSilence.Active || !FogConfig.SoundEchoEnabled.Value || !FogState.Active || FogState.Medicated) return;
            if (h == null || string.IsNullOrEmpty(sound) || !IsPlayers(h)) return;

            RecentNames.Add(sound);
            if (RecentNames.Count > 6) RecentNames.RemoveAt(0);

            string low = sound.ToLowerInvariant();
            // The deny list is comma-separated substrings matched without regard to case. For
            // example, "step, jump" blocks "FootStep_01", and empty entries are ignored.
            bool denied = FogConfig.SoundEchoDeny.Value.Split(',').Select(s => s.Trim().ToLowerInvariant()).Any(d => d.Length > 0 && low.Contains(d));
            // A queued echo blocks new ones until it is played or dropped.
            if (denied || FogState.RunTime - lastEcho < FogConfig.SoundEchoCooldown.Value || pending.Count > 0) return;
            if (!FogState.Rng.Chance(FogConfig.Floats(FogConfig.SoundEchoChanceByStage, 4)[FogState.Stage])) return;

            pending.Add(new Pending { Handler = h, Sound = sound, At = FogState.RunTime + FogState.Rng.Range(FogConfig.SoundEchoDelayMin.Value, FogConfig.SoundEchoDelayMax.Value) });
        }

        public static void Update()
        {
            // Looping backwards keeps RemoveAt from skipping the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                var p = pending[i];
                if (FogState.RunTime < p.At) continue;
                pending.RemoveAt(i);

                var cam = Camera.main;
                // Due entries are dropped here without an echo and without starting the cooldown.
                if (p.Handler == null || cam == null || FogState.Medicated) continue;

                // The point is SoundEchoDistance metres behind the camera, jittered by up to 1 m
                // sideways and 0.5 m vertically.
                Vector3 pos = cam.transform.position - cam.transform.forward * FogConfig.SoundEchoDistance.Value
                              + new Vector3(FogState.Rng.Range(-1f, 1f), FogState.Rng.Range(-0.5f, 0.5f), FogState.Rng.Range(-1f, 1f));

                replaying = true;
                try { p.Handler.PlaySound(p.Sound, pos); }
                catch {} finally { replaying = false; }

                lastEcho = FogState.RunTime;
                MutationLog.Add("sound-echo", "heard '" + p.Sound + "' again behind you");
            }
        }

        /// <summary>
        /// A sound counts as the player's when its handler is under the player or under the
        /// inventory root.
        /// </summary>
        private static bool IsPlayers(UT_AudioClipHandler h)
        {
            var player = ENT_Player.GetPlayer();
            if (player == null) return false;
            var t = h.transform;
            if (t.IsChildOf(player.transform)) return true;
            var inv = Inventory.instance;
            return inv != null && inv.playerInventoryRoot != null && t.IsChildOf(inv.playerInventoryRoot);
        }
    }
}
