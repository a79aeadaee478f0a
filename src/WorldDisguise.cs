/*
 * Update lets Tick run at most once per Step of unscaled time. Tick first forgets destroyed items,
 * then advances or resets each live disguise's gaze, calling Restore when gaze reaches the reveal
 * time or the effect is switched off or medicated. Every two seconds it refreshes a list of scene
 * items whose prefab is in Pool. Each of those goes through two stages: it is stamped into seen
 * when clearly watched within the seen radius, then gets a single roll once it is out of sight and
 * at least 4 units away. A winning roll calls Apply with another Pool prefab; Apply hides the
 * item's renderers behind cloned meshes, Restore undoes that, and ResetRun empties all four
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SubStructureFog
{
    /// <summary>
    /// WORLD DISGUISE. A loose item in the level sometimes turns out to look like something else — a
    /// rebar bundle where pitons were, rations where a wedge was. The item itself is unchanged; only
    /// its looks are borrowed from another mundane prefab.
    /// <para/>
    /// IMPLEMENTATION: the fake's mesh filters are cloned under a "FogDisguise" holder on the item,
    /// each placed in the same local frame it had in the fake prefab, and the item's own renderers
    /// (bar scanner meshes and sprites) are hidden. The holder takes the layer of the first hidden
    /// renderer. An item watched long enough comes back as itself, for good.
    /// </summary>
    public static class WorldDisguise
    {
        /// <summary>
        /// These are timestamps in unscaled time, so throttling keeps running when the game's time
        /// scale changes.
        /// </summary>
        private static float nextAt, nextScan;
        /// <summary>
        /// Step is both the tick interval and the gaze increment, so Gaze tracks watched seconds in
        /// quarter steps: a reveal time of 3 needs 12 seen ticks in a row.
        /// </summary>
        private const float Step = 0.25f;

        /// <summary>One live disguise: the cloned decoy holder and the renderers it hid.</summary>
        private sealed class Disguise
        {
            public GameObject Fake;
            public float Gaze;                                          // seconds watched in a row
            public List<Renderer> Hidden = new List<Renderer>();        // renderers this disguise hid
        }

        // live disguises by item
        private static readonly Dictionary<Item_Object, Disguise> active = new Dictionary<Item_Object, Disguise>();

        /// <summary>Items already rolled this run (disguised or not) — keyed by instance id.</summary>
        private static readonly HashSet<int> rolled = new HashSet<int>();

        /// <summary>
        /// Candidates already seen up close in clear sight — only these may later roll.
        /// </summary>
        private static readonly HashSet<int> seen = new HashSet<int>();

        /// <summary>Cached findable items — rebuilt every couple of seconds, not every tick.</summary>
        private static readonly List<Item_Object> cached = new List<Item_Object>();

        // the prefabs a loose pickup can pass for — mundane things only
        private static readonly string[] Pool = { "Item_Piton", "Item_AutoPiton", "Item_Rebar",
            "Item_RebarRope", "Item_Beans", "Item_Food_Bar", "Item_Food_Fruit", "Item_Food_Meat",
            "Item_Milk", "Item_Rubble", "Item_Flaregun_Ammo" };

        public static int Count => active.Count;

        /// <summary>A new descent: forget every rolled, seen, cached and live disguise.</summary>
        public static void ResetRun()
        {
            active.Clear(); rolled.Clear(); seen.Clear(); cached.Clear();
        }

        public static void Update()
        {
            if (Time.unscaledTime < nextAt) return;
            nextAt = Time.unscaledTime + Step;
            try { Tick(); } catch (Exception e) { Plugin.Log.LogError("WorldDisguise: " + e); }
        }

        private static void Tick()
        {
            // --- release: an item looked at too long comes back as itself ---
            foreach (var io in active.Keys.Where(k => k == null).ToList())
                active.Remove(io);                                      // destroyed items drop their entry

            Camera cam = Camera.main;
            // Without a camera, or while the fog is inactive, nothing is released or rolled and
            // gaze counters stay where they were.
            if (cam == null || !FogState.Active) return;

            float reveal = FogConfig.DisguiseRevealSeconds.Value;
            // Iterates over a copy because Restore removes entries from active.
            foreach (var kv in active.ToList())
            {
                Item_Object io = kv.Key;
                if (io == null) continue;
                if (AttentionGuard.IsSeen(cam, io.transform.position, io.transform))
                    kv.Value.Gaze += Step;                              // counted tick by tick
                else
                    kv.Value.Gaze = 0f;
                // Medication or switching the effect off releases every live disguise on the next
                // tick that gets this far.
                if (kv.Value.Gaze >= reveal || FogState.Medicated || !FogConfig.DisguiseEnabled.Value)
                    Restore(io);
            }

            // --- roll: an item first seen up close may roll once it is out of sight ---
            if (!FogConfig.DisguiseEnabled.Value || FogState.Medicated) return;
            float chance = FogConfig.Floats(FogConfig.DisguiseChanceByStage, 4, 0f)[FogState.Stage];

            // Scanning the whole scene is costly, so it runs every two seconds; between scans,
            // cached may hold destroyed items, which the null check below skips.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 2f;
                cached.Clear();
                foreach (var io in UnityEngine.Object.FindObjectsOfType<Item_Object>())
                {
                    if (io == null || io.itemData == null) continue;
                    if (!Pool.Contains(io.itemData.prefabName)) continue;   // only mundane pickups are eligible
                    cached.Add(io);
                }
            }

            // a distance floor keeps a swap from happening right beside the player
            Vector3 playerPos = cam.transform.position;
            foreach (var io in cached)
            {
                if (io == null || !io.isActiveAndEnabled) continue;
                Item item = io.itemData;
                // Carried items are skipped without being marked, so they can still roll after
                // being dropped.
                if (item == null || item.inventory != null || item.inBag) continue;   // being carried

                int id = io.GetInstanceID();
                if (rolled.Contains(id)) continue;
                var t = io.transform;
                float d = Vector3.Distance(playerPos, t.position);
                bool sees = AttentionGuard.IsSeen(cam, t.position, t);
                // Stamping and rolling happen on different ticks: with a seen radius of 10, an
                // item stamped while watched 6 units away can roll later, once it is out of view
                // and 4 or more units away.
                if (!seen.Contains(id))
                {
                    // not yet known as seen: only a clear sight inside the seen radius stamps it — and
                    // stamping never rolls
                    if (sees && d < FogConfig.DisguiseSeenRadius.Value) seen.Add(id);
                    continue;
                }
                // known as seen: roll once out of sight, at the usual distance floor
                if (sees || d < 4f || chance <= 0f) continue;
                // The roll is spent before the chance test, so with a chance of 0.1 about nine in
                // ten eligible items stay undisguised for the run.
                rolled.Add(id);                                         // rolled at most once per item
                if (!FogState.Rng.Chance(chance)) continue;

                // Excluding the item's own prefab keeps the disguise from matching the item; every
                // cached item has a Pool prefab, so ten choices remain.
                var otherPool = Pool.Where(p => p != item.prefabName).ToList();
                Apply(io, otherPool[FogState.Rng.Range(0, otherPool.Count)]);
            }
        }

        // --- disguise by borrowing the fake prefab's meshes ---
        private static void Apply(Item_Object io, string fakePrefab)
        {
            // The prefab only supplies meshes and materials and is not instantiated.
            var fakeGo = CL_AssetManager.GetAssetGameObject(fakePrefab, "");
            if (fakeGo == null) return;

            // NameToLayer returns -1 when the layer does not exist, and then no renderer is
            // excluded by layer.
            int scanner = LayerMask.NameToLayer("Scanner");
            // renderers both sides skip: the scanner's own detector meshes and 2D sprites
            var renderers = io.GetComponentsInChildren<Renderer>(true)
                .Where(r => r != null && r.enabled && r.gameObject.layer != scanner
                            && !(r is SpriteRenderer)).ToList();
            if (renderers.Count == 0) return;

            // the fake's mesh filters, cloned into a per-item holder in the same local frame they had in
            // the fake prefab; materials are borrowed off the fake's own renderers. Scanner detector
            // meshes are skipped.
            var disguiseRoot = new GameObject("FogDisguise");
            disguiseRoot.layer = renderers[0].gameObject.layer;                // on the item's own layer
            // worldPositionStays false puts the holder at the item's origin, so the meshes follow
            // the item's own position, rotation and scale.
            disguiseRoot.transform.SetParent(io.transform, false);

            int meshes = 0;
            foreach (var mf in fakeGo.GetComponentsInChildren<MeshFilter>(true))
            {
                var src = mf.GetComponent<MeshRenderer>();
                if (src == null || mf.sharedMesh == null || mf.gameObject.layer == scanner) continue;
                var holder = new GameObject(mf.name) { layer = disguiseRoot.layer };
                holder.transform.SetParent(disguiseRoot.transform, false);
                // exact re-parent of the mesh's local frame into the receiver's frame (decomposed below)
                Matrix4x4 local = fakeGo.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                holder.transform.localPosition = local.GetColumn(3);
                holder.transform.localRotation = Quaternion.LookRotation(local.GetColumn(2), local.GetColumn(1));
                holder.transform.localScale = new Vector3(local.GetColumn(0).magnitude,
                    local.GetColumn(1).magnitude, local.GetColumn(2).magnitude);
                // sharedMesh and sharedMaterials point at the prefab's assets rather than copies
                // of them.
                holder.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                holder.AddComponent<MeshRenderer>().sharedMaterials = src.sharedMaterials;
                meshes++;
            }
            // With nothing to show, the item keeps its own looks; it is already marked as rolled,
            // so it is not tried again.
            if (meshes == 0) { UnityEngine.Object.Destroy(disguiseRoot); return; }

            // the item's own renderers step back; each is kept so release restores exactly what it was
            var d = new Disguise { Fake = disguiseRoot };
            foreach (var r in renderers)
            {
                r.enabled = false;
                d.Hidden.Add(r);
            }
            active[io] = d;
            MutationLog.Add("disguise", Util.Pretty(io.itemData.prefabName) + " looks like " + Util.Pretty(fakePrefab));
        }

        /// <summary>Drop a disguise: destroy the decoy, bring the hidden renderers back exactly as found.</summary>
        public static void Restore(Item_Object io)
        {
            if (io == null || !active.TryGetValue(io, out var d)) return;
            rolled.Add(io.GetInstanceID());             // never disguised again this run
            // The null checks cover renderers or a decoy destroyed while the disguise was live.
            foreach (var r in d.Hidden) if (r != null) r.enabled = true;
            if (d.Fake != null) UnityEngine.Object.Destroy(d.Fake);
            active.Remove(io);
        }
    }
}
