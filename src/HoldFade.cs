/*
 * Fades climbing holds out while they stay off screen and brings them back once they are seen
 * again. A Harmony postfix on CL_Handhold.Initialize collects holds into a set, and Update limits
 * itself to one Tick per Step of unscaled time. Tick keeps a State for each hold that is near the
 * camera or already tracked. It counts the hold's unseen time and moves its alpha between the
 * configured minimum and 1. Apply swaps in fade materials only while the alpha is below full, and
 * Restore puts the originals back. ResetRun undoes the swaps on live holds and forgets states and
 * cached renderers, but keeps the registered holds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SubStructureFog
{
    /// <summary>Fades handholds the player has not looked at for a while, and brings them back once they are seen again.</summary>
    [HarmonyPatch]
    public static class HoldFade
    {
        /// <summary>
        /// Every hold seen initializing; destroyed ones are removed at the end of Tick, because
        /// Unity's null check reports them equal to null.
        /// </summary>
        private static readonly HashSet<CL_Handhold> holds = new HashSet<CL_Handhold>();

        private static readonly Dictionary<CL_Handhold, State> states = new Dictionary<CL_Handhold, State>();

        private static readonly List<CL_Handhold> dead = new List<CL_Handhold>();

        private static MaterialPropertyBlock mpb;

        private static float nextAt;

        /// <summary>
        /// Keeps the renderer chosen for each hold, null included, so a rejected hold is not
        /// checked again until ResetRun or until the hold is removed.
        /// </summary>
        private static readonly Dictionary<CL_Handhold, Renderer> rendererCache = new Dictionary<CL_Handhold, Renderer>();

        public static int Registered => holds.Count;
        public static int WithRenderer { get; private set; }

        public static int Faded { get; private set; }

        /// <summary>
        /// Both the Tick interval in seconds and the time added to Unseen per Tick, so Unseen is
        /// roughly the number of seconds a hold has gone unseen.
        /// </summary>
        private const float Step = 0.1f;

        /// <summary>
        /// Gives a clone of a faded hold its original materials back, on the renderer found at the same path under the
        /// clone as the faded renderer has under the source hold.
        /// </summary>
        public static void FixClone(CL_Handhold source, GameObject clone)
        {
            // Nothing is done when the source hold has no State or its materials are not swapped.
            if (source == null || clone == null) return;
            State s;
            if (!states.TryGetValue(source, out s) || s.Original == null) return;
            Renderer r = RendererOf(source);
            if (r == null) return;
            string path = PathFrom(source.transform, r.transform);
            // An empty path means the renderer sits on the hold itself, so the clone's root is
            // used; a null path means it lies outside the hold, and nothing is changed.
            Transform t = path == null ? null : path.Length == 0 ? clone.transform : clone.transform.Find(path);
            Renderer rc = t != null ? t.GetComponent<Renderer>() : null;
            if (rc == null) return;
            rc.sharedMaterials = s.Original;
            rc.SetPropertyBlock(null);
        }

        /// <summary>
        /// Example: with the renderer at Hold/Mesh/Inner the loop collects Inner and then Mesh, and
        /// the reversed result is "Mesh/Inner"; for the root itself the result is empty.
        /// </summary>
        private static string PathFrom(Transform root, Transform t)
        {
            List<string> parts = new List<string>();
            for (Transform x = t; x != null && x != root; x = x.parent) parts.Add(x.name);
            if (t != root && (t == null || !t.IsChildOf(root))) return null;
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        [HarmonyPostfix, HarmonyPatch(typeof(CL_Handhold), "Initialize")]
        private static void Register(CL_Handhold __instance)
        {
            if (__instance != null) holds.Add(__instance);
        }

        public static void Update()
        {
            if (Time.unscaledTime < nextAt) return;
            nextAt = Time.unscaledTime + Step;
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("HoldFade: " + e);
            }
        }

        /// <summary>
        /// Fade progress of one hold: seconds counted unseen, an alpha between the minimum and 1,
        /// and, while faded, its original materials and base tint.
        /// </summary>
        private sealed class State
        {
            public float Unseen;

            public Material[] Original;

            public float Alpha = 1f;

            public Color Tint = Color.white;
        }

        private static void Tick()
        {
            Camera cam = Camera.main;
            // New States are created only while this is true; when it is false, existing States
            // still run and climb back to full at three times the fade-in speed.
            bool fade = FogConfig.HoldFadeEnabled.Value && FogState.Active && !FogState.Medicated
                && FogState.Stage >= FogConfig.HoldFadeMinStage.Value;
            if (cam == null) return;
            if (mpb == null) mpb = new MaterialPropertyBlock();
            Vector3 at = cam.transform.position;
            float r2 = FogConfig.HoldFadeRadius.Value * FogConfig.HoldFadeRadius.Value;
            float delay = FogConfig.HoldFadeDelaySeconds.Value;
            // Alpha change per Tick; e.g. a 2 second fade-out gives 0.1 / 2 = 0.05, so alpha goes
            // from 1 to 0 in 20 Ticks, and the 0.05 floor caps the step at 2.
            float outStep = Step / Mathf.Max(0.05f, FogConfig.HoldFadeOutSeconds.Value);
            float inStep = Step / Mathf.Max(0.05f, FogConfig.HoldFadeInSeconds.Value);
            float min = FogConfig.HoldFadeMinAlpha.Value;
            int faded = 0;
            int live = 0;
            dead.Clear();
            foreach (CL_Handhold h in holds)
            {
                if (h == null) { dead.Add(h); continue; }
                Renderer r = RendererOf(h);
                State st;
                states.TryGetValue(h, out st);
                if (r == null) continue;
                if (!h.isActiveAndEnabled) continue;
                live++;
                Vector3 c = r.bounds.center;
                // Only untracked holds are skipped for distance, so a faded hold left behind keeps
                // getting updated.
                if ((c - at).sqrMagnitude > r2 && st == null) continue;
                if (st == null)
                {
                    if (!fade) continue;
                    if (h.GetComponent<UT_SoftParent>() != null) continue;
                    if (PhantomHolds.IsPhantom(h.gameObject)) continue;
                    st = new State();
                    states[h] = st;
                }
                Vector3 v = cam.WorldToViewportPoint(c);
                // Seen means in front of the camera and inside the viewport, with a 5% margin on
                // each side.
                bool seen = v.z > 0f && v.x > -0.05f && v.x < 1.05f && v.y > -0.05f && v.y < 1.05f;
                if (!fade || seen)
                {
                    st.Unseen = 0f;
                    st.Alpha = Mathf.Min(1f, st.Alpha + (fade ? inStep : inStep * 3f));
                }
                else
                {
                    st.Unseen += Step;
                    if (st.Unseen >= delay) st.Alpha = Mathf.Max(min, st.Alpha - outStep);
                }
                Apply(h, r, st);
                if (st.Alpha >= 0.999f)
                {
                    Restore(r, st);
                    // A State at full alpha is dropped only if the hold was just seen or fading is
                    // off; otherwise it stays to keep counting unseen time, as a new State does
                    // while it waits out the delay.
                    if (st.Unseen <= 0f || !fade) states.Remove(h);
                }
                else faded++;
            }
            foreach (CL_Handhold d in dead)
            {
                holds.Remove(d);
                states.Remove(d);
                rendererCache.Remove(d);
            }
            Faded = faded;
            WithRenderer = live;
        }

        /// <summary>
        /// The renderer to fade for a hold: its handholdRenderer if that belongs to the hold, else one on the hold or under
        /// it. None for a sprite, one outside a scene, or one larger than the configured size. The result is cached.
        /// </summary>
        private static Renderer RendererOf(CL_Handhold h)
        {
            Renderer r;
            if (rendererCache.TryGetValue(h, out r)) return r;
            r = h.handholdRenderer;
            if (r == null || !r.gameObject.scene.IsValid()
                || (!r.transform.IsChildOf(h.transform) && r.transform != h.transform))
                r = h.GetComponent<Renderer>();
            if (r == null) r = h.GetComponentInChildren<Renderer>();
            if (r != null)
            {
                if (!r.gameObject.scene.IsValid() || r is SpriteRenderer) r = null;
            }
            if (r != null)
            {
                Vector3 sz = r.bounds.size;
                // Size is measured once, when the result is first cached.
                if (Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)) > FogConfig.HoldFadeMaxSize.Value) r = null;
            }
            rendererCache[h] = r;
            return r;
        }

        private static void Apply(CL_Handhold h, Renderer r, State st)
        {
            if (st.Alpha >= 0.999f) return;
            if (st.Original == null)
            {
                // Originals and tint are captured once per fade; Restore sets Original back to
                // null, so the next fade captures them again.
                st.Original = r.sharedMaterials;
                st.Tint = Util.TintOf(r.sharedMaterial);
                Util.UseFadeMaterials(r, st.Original, mpb);
            }
            // GetPropertyBlock clears the shared block and fills it from this renderer, so no
            // values from the previous renderer carry over.
            r.GetPropertyBlock(mpb);
            mpb.SetColor("_Color", Util.FadeColor(st.Tint, st.Alpha, r.bounds.center));
            r.SetPropertyBlock(mpb);
        }

        private static void Restore(Renderer r, State st)
        {
            if (st.Original == null || r == null) return;
            r.sharedMaterials = st.Original;
            r.SetPropertyBlock(null);
            st.Original = null;
        }

        public static void ResetRun()
        {
            // Each tracked live hold gets its materials back before the states are cleared; the
            // holds stay registered for the next run.
            foreach (KeyValuePair<CL_Handhold, State> kv in states)
                if (kv.Key != null) Restore(RendererOf(kv.Key), kv.Value);
            states.Clear();
            rendererCache.Clear();
        }
    }

}
