/*
 * Spawns copies of small standalone climbing holds out of the player's view and fades each copy
 * away a set time after the camera first sees it. Plugin.Update calls PhantomHolds.Update every
 * frame, but the work runs in quarter-second ticks. Each tick drops destroyed clones, advances the
 * fades, then may try one spawn. A spawn picks a source hold, uses raycasts to find a free patch
 * of the same wall nearby, and adds the clone to the shared phantoms list, which IsPhantom and
 * IsDiscrete also read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SubStructureFog
{
    public static class PhantomHolds
    {
        /// <summary>
        /// Per-clone state. Renderers and Original stay null until the first SetAlpha call. Alpha
        /// starts fully opaque and only decreases.
        /// </summary>
        private sealed class Phantom
        {
            public GameObject Obj;
            public CL_Handhold Hold;      
            public bool Seen;
            public float SeenAt;
            public Renderer[] Renderers;
            /// <summary>
            /// Each renderer's sharedMaterials as they were before the fade materials went in.
            /// SetAlpha takes the tint from the first of them.
            /// </summary>
            public Material[][] Original;
            public float Alpha = 1f;
        }

        private static readonly List<Phantom> phantoms = new List<Phantom>();
        /// <summary>
        /// These run on different clocks: nextTick uses unscaled real time, while nextSpawnTry uses
        /// FogState.RunTime.
        /// </summary>
        private static float nextTick, nextSpawnTry;
        private const float Step = 0.25f;
        private static MaterialPropertyBlock mpb;

        public static int Active => phantoms.Count;

        /// <summary>
        /// Forgets the tracked clones without destroying their objects, and lets the next tick try
        /// a spawn at once. The tick throttle is left alone.
        /// </summary>
        public static void ResetRun()
        {
            phantoms.Clear();
            nextSpawnTry = 0;
        }

        public static void Update()
        {
            // Unscaled time keeps the throttle moving when timeScale is zero; Tick checks for
            // pause on its own.
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + Step;
            // nextTick is already advanced, so a tick that throws is logged and the next attempt
            // comes one Step later.
            try { Tick(); } catch (Exception e) { Plugin.Log.LogError("PhantomHolds: " + e); }
        }

        private static void Tick()
        {
            // Unity's overloaded null comparison treats destroyed objects as null, so this drops
            // clones destroyed here or elsewhere.
            phantoms.RemoveAll(p => p.Obj == null);

            var player = ENT_Player.GetPlayer();
            var cam = Camera.main;
            bool paused = CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused;

            if (player == null || cam == null || !FogState.Active || paused) return;

            // This is the alpha lost per tick. With a 2 s fade, 0.25 / 2 = 0.125, so the clone is
            // gone after 8 ticks. The 0.05 floor keeps a zero setting from dividing by zero; it
            // then clears in one tick (0.25 / 0.05 = 5).
            float fadeSpeed = Step / Mathf.Max(0.05f, FogConfig.PhantomHoldVanishFadeSeconds.Value);

            foreach (var p in phantoms.ToList())
            {
                if (!p.Seen)
                {
                    // SeenAt is set only on the first sighting, so looking away later does not
                    // pause the countdown.
                    if (!AttentionGuard.IsSeen(cam, p.Obj.transform.position, p.Obj.transform)) continue;
                    p.Seen = true;
                    p.SeenAt = FogState.RunTime;
                }
                if (FogState.RunTime - p.SeenAt < FogConfig.PhantomHoldVanishDelaySeconds.Value) continue;

                p.Alpha = Mathf.Max(0f, p.Alpha - fadeSpeed);
                SetAlpha(p, p.Alpha);

                if (p.Alpha > 0f) continue;

                // At zero alpha the clone stays while the player is holding it. The destroy is
                // retried every tick until they let go.
                if (p.Hold != null && p.Hold.GetHolding()) continue;

                
                // FogSilence.Active is true inside the scope, so SoundEcho.OnPlayed ignores any
                // sound set off by the destroy.
                using (FogSilence.Scope()) UnityEngine.Object.Destroy(p.Obj);
                MutationLog.Add("phantom-hold", "a hold you saw faded away");
            }

            // Fades keep running when spawning is disabled or the player is medicated; only new
            // spawns stop.
            if (!FogConfig.PhantomHoldsEnabled.Value || FogState.Medicated) return;
            if (FogState.RunTime < nextSpawnTry) return;
            // The next attempt is scheduled before the cap and chance checks, so a failed roll
            // still waits a full interval.
            nextSpawnTry = FogState.RunTime + FogConfig.PhantomHoldSpawnIntervalSeconds.Value;
            if (phantoms.Count >= FogConfig.PhantomHoldMaxActive.Value) return;

            float chance = FogConfig.Floats(FogConfig.PhantomHoldSpawnChanceByStage, 4)[FogState.Stage];
            if (chance <= 0 || !FogState.Rng.Chance(chance)) return;

            TrySpawn(player, cam);
        }

        /// <summary>
        /// The first call swaps each non-sprite renderer to fade materials and records its
        /// originals. Every call then sets _Color through the shared property block.
        /// GetPropertyBlock refills the block for each renderer, so values from the previous
        /// renderer are not carried over.
        /// </summary>
        private static void SetAlpha(Phantom p, float a)
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            if (p.Renderers == null)
            {
                p.Renderers = p.Obj.GetComponentsInChildren<Renderer>().Where(r => r != null && !(r is SpriteRenderer)).ToArray();
                p.Original = new Material[p.Renderers.Length][];
                for (int k = 0; k < p.Renderers.Length; k++)
                {
                    var r = p.Renderers[k];
                    p.Original[k] = r.sharedMaterials;
                    Util.UseFadeMaterials(r, p.Original[k], mpb);
                }
            }
            for (int k = 0; k < p.Renderers.Length; k++)
            {
                var r = p.Renderers[k];
                if (r == null) continue;
                r.GetPropertyBlock(mpb);
                Color c = Util.TintOf(p.Original[k].Length > 0 ? p.Original[k][0] : null);
                mpb.SetColor("_Color", Util.FadeColor(c, a, r.bounds.center));
                r.SetPropertyBlock(mpb);
            }
        }

        public static bool IsPhantom(GameObject go)
        {
            return go != null && phantoms.Any(p => p.Obj == go);
        }

        public static string DebugSpawn()
        {
            var player = ENT_Player.GetPlayer();
            var cam = Camera.main;
            if (player == null || cam == null) return "no player";
            int before = phantoms.Count;
            TrySpawn(player, cam);
            return phantoms.Count > before ? "spawned" : "no spot found (need a standalone hold 3-14 m above, out of view)";
        }

        /// <summary>
        /// Candidates are discrete holds at least 0.5 m above the player's position and between 3 m
        /// and 14 m away, both bounds exclusive. There are up to six random picks, and a hold can
        /// be picked twice. A picked spot is rejected if the camera can see it. At most one clone
        /// is added per call.
        /// </summary>
        private static void TrySpawn(ENT_Player player, Camera cam)
        {
            var ppos = player.transform.position;
            var holds = UnityEngine.Object.FindObjectsOfType<CL_Handhold>()
                .Where(h => IsDiscrete(h) && h.transform.position.y > ppos.y + 0.5f)
                .Where(h => { float d = Vector3.Distance(h.transform.position, ppos); return d > 3f && d < 14f; })
                .ToList();

            for (int tries = 0; tries < 6 && holds.Count > 0; tries++)
            {
                var src = holds[FogState.Rng.Range(0, holds.Count)];
                if (!FindSpot(src, ppos, out var pos, out var rot)) continue;
                if (AttentionGuard.IsSeen(cam, pos, null)) continue;

                GameObject clone;
                // The clone goes under the source's parent, and its name is reset to the source
                // name because Instantiate adds a suffix.
                using (FogSilence.Scope()) clone = UnityEngine.Object.Instantiate(src.gameObject, pos, rot, src.transform.parent);
                clone.name = src.gameObject.name;
                HoldFade.FixClone(src, clone);
                phantoms.Add(new Phantom { Obj = clone, Hold = clone.GetComponent<CL_Handhold>() });
                MutationLog.Add("phantom-hold", "a hold appeared that may not be real");
                return;
            }
        }

        /// <summary>
        /// Rejects holds that are inactive, have "generated" in their name, are soft-parented or
        /// are already clones. It also rejects holds with no enabled renderer and holds whose
        /// largest bounds dimension is 1.2 m or more.
        /// </summary>
        private static bool IsDiscrete(CL_Handhold h)
        {
            if (h == null || !h.isActiveAndEnabled || !h.active) return false;
            var n = h.gameObject.name;
            if (n.IndexOf("generated", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (h.GetComponent<UT_SoftParent>() != null) return false;       
            if (phantoms.Any(p => p.Obj == h.gameObject)) return false;
            var r = h.handholdRenderer != null ? h.handholdRenderer : h.GetComponentInChildren<Renderer>();
            if (r == null || !r.enabled) return false;
            var s = r.bounds.size;
            return Mathf.Max(s.x, Mathf.Max(s.y, s.z)) < 1.2f;                
        }

        /// <summary>
        /// The clone keeps the source's rotation and is placed at the same distance from the wall
        /// as the source. Only the position is searched for.
        /// </summary>
        private static bool FindSpot(CL_Handhold src, Vector3 playerPos, out Vector3 pos, out Quaternion rot)
        {
            pos = default; rot = src.transform.rotation;
            Vector3 me = src.transform.position;
            // The horizontal direction from the hold toward a point 1.2 m above the player's
            // position. It is rejected if the hold sits almost directly above or below that point.
            Vector3 toward = playerPos + Vector3.up * 1.2f - me;
            toward.y = 0;
            if (toward.sqrMagnitude < 0.01f) return false;
            toward.Normalize();

            
            var hit = new RaycastHit(); bool wallHit = false;
            // Casts from 0.8 m in front of the hold back through it to find the wall it sits on.
            // If the ray hits the hold itself, it casts again from just past that hit.
            wallHit = Physics.Raycast(me + toward * 0.8f, -toward, out hit, 2f);
            if (wallHit && hit.collider != null && hit.collider.transform.IsChildOf(src.transform))
                wallHit = Physics.Raycast(hit.point - toward * 0.05f, -toward, out hit, 1.5f);
            if (!wallHit) return false;

            Vector3 normal = hit.normal;
            // The hold's signed offset from the wall along the wall normal, reused for the clone.
            float off = Vector3.Dot(me - hit.point, normal);   
            // The vector called up is horizontal and runs along the wall. It comes out near zero
            // when the hit surface is a floor or ceiling, and that spot is rejected.
            Vector3 up = Vector3.Cross(normal, Vector3.up);
            if (up.sqrMagnitude < 0.01f) return false;
            up.Normalize();

            // Five candidate offsets from the hit point: 1.2 m to either side, 1.1 m straight up,
            // and two diagonals of 1.4 m sideways and 0.6 m up. They are tried in random order.
            Vector3[] dirs = { up * 1.2f, -up * 1.2f, Vector3.up * 1.1f, up * 1.4f + Vector3.up * 0.6f, -up * 1.4f + Vector3.up * 0.6f };
            foreach (var d in dirs.OrderBy(_ => FogState.Rng.Next01()))
            {
                if (!Physics.Raycast(hit.point + d + normal * 0.6f, -normal, out var wall, 1.3f)) continue;
                // The wall at the new spot must face nearly the same way, within about 32 degrees.
                if (Vector3.Dot(wall.normal, normal) < 0.85f) continue;     
                Vector3 at = wall.point + normal * off;
                // Skips any spot that has another handhold within 0.35 m.
                if (Physics.OverlapSphere(at, 0.35f).Any(c => c.GetComponentInParent<CL_Handhold>() != null)) continue;
                pos = at;
                return true;
            }
            return false;
        }

    }

    [BepInEx.BepInPlugin(Guid, "SUB-STRUCTURE // FOG", Version)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "fog.substructure";
        public const string Version = "0.3.30";
        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony harmony;

        /// <summary>
        /// Log is assigned first so the later steps can report through it. Config is bound before
        /// patching and before the mechanics register, because those read FogConfig.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            FogConfig.Bind(Config);

            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);

            Director.Register(new EchoUneaten());
            Director.Register(new EchoDropped());
            Director.Register(new EchoPlacedVanish());
            Director.Register(new EchoPlacedPhantom());
            Director.Register(new EchoVendor());
            Director.Register(new MisplaceMechanic());
            Director.Register(new EchoMechanic());

            int patched = 0;
            foreach (var m in harmony.GetPatchedMethods()) patched++;
            Log.LogInfo($"SUB-STRUCTURE // FOG {Version} loaded: {patched} patched methods, {Director.Mechanics.Count} mechanics. Debug overlay: {FogConfig.DebugKey.Value}.");
        }

        private void Update()
        {
            // Binding registration is retried every 60 frames until it succeeds.
            if (!FogBinding.Registered && Time.frameCount % 60 == 0) FogBinding.TryRegister();

            DebugOverlay.Update();
            // FogState advances first, so the systems after it read this frame's RunTime.
            FogState.Update(Time.deltaTime);
            Director.Update();
            SoundEcho.Update();
            BagBlur.Update();
            PerkIconFade.Update();
            PhantomHolds.Update();
            WorldDisguise.Update();
            HoldFade.Update();
        }

        private void OnGUI() { DebugOverlay.OnGUI(); }

        private void OnDestroy()
        {
            // Removes only the patches made under this plugin's Harmony id.
            harmony?.UnpatchAll(Guid);
        }
    }
}
