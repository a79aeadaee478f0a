/*
 * Every half second, the blur picks the oldest bag items by EntityClock age. It swaps the textures
 * of each item's drop object for cached downscaled copies through property blocks, optionally
 * hides the model behind a lumpy blob mesh, and fades it with one shared transparent material. A
 * per-item State records the blurred renderers, the materials swapped out, the hidden renderers
 * and the blob, so Clear can undo exactly what was changed. Items that leave the bag or drop out
 * of the wanted set are restored, and ClearAll restores all of them; nothing new is applied while
 * the bag is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SubStructureFog
{
    // Blur of the oldest items in your bag. The covered share is set per stage in the
    // config (BagBlurShareByStage).
    public static class BagBlur
    {
        /// <summary>
        /// Everything done to one item, kept so that Clear can reverse it; Alpha starts at 1,
        /// meaning opaque with the original materials in place.
        /// </summary>
        private sealed class State
        {
            public List<UnityEngine.Renderer> Blurred = new List<UnityEngine.Renderer>();
            /// <summary>
            /// Holds a renderer's materials only while it is faded; the entry is removed once alpha
            /// returns to 1.
            /// </summary>
            public Dictionary<UnityEngine.Renderer, UnityEngine.Material[]> Original = new Dictionary<UnityEngine.Renderer, UnityEngine.Material[]>();
            /// <summary>
            /// The property block each blurred renderer had of its own before the blur, put back by Clear.
            /// </summary>
            public Dictionary<UnityEngine.Renderer, UnityEngine.MaterialPropertyBlock> Blocks = new Dictionary<UnityEngine.Renderer, UnityEngine.MaterialPropertyBlock>();
            public List<UnityEngine.Renderer> Hidden = new List<UnityEngine.Renderer>();
            public UnityEngine.GameObject Blob;
            public float Alpha = 1f;
        }

        private static readonly Dictionary<Item, State> blurred = new Dictionary<Item, State>();
        private static readonly List<UnityEngine.Mesh> blobMeshes = new List<UnityEngine.Mesh>();
        /// <summary>
        /// Keyed by source texture and downscale factor, so items that share a texture reuse one
        /// RenderTexture.
        /// </summary>
        private static readonly Dictionary<(UnityEngine.Texture, int), UnityEngine.RenderTexture> cache = new Dictionary<(UnityEngine.Texture, int), UnityEngine.RenderTexture>();
        private static readonly HashSet<string> loggedShaders = new HashSet<string>();
        private static UnityEngine.Material fadeMat;
        private static UnityEngine.MaterialPropertyBlock mpb;
        /// <summary>
        /// Unscaled time of the next allowed tick, so pausing or slowing game time does not stall
        /// the blur.
        /// </summary>
        private static float nextAt;

        public static int Count => blurred.Count;

        public static void Update()
        {
            if (UnityEngine.Time.unscaledTime < nextAt) return;
            nextAt = UnityEngine.Time.unscaledTime + 0.5f;
            try { Tick(); }
            catch (Exception e) { Plugin.Log.LogError("BagBlur: " + e); }
        }

        private static void Tick()
        {
            Inventory inv = Inventory.instance;
            // Release items that left the bag.
            foreach (Item t in blurred.Keys.ToList())
                if (t == null || inv == null || !inv.bagItems.Contains(t)) Clear(t);
            // Departed items are still released while the bag is open, but nothing is applied or
            // refaded until it closes.
            if (inv == null || AttentionGuard.BagOpen) return;
            // Stage falls to 0 when the blur is disabled, the fog is inactive or the player is
            // medicated; the per-stage lists are then read at index 0.
            int stage = FogConfig.BagBlurEnabled.Value && FogState.Active && !FogState.Medicated ? FogState.Stage : 0;
            float share = FogConfig.Floats(FogConfig.BagBlurShareByStage, 4, 0f)[stage];
            // Only items with a drop object can be blurred.
            List<Item> candidates = inv.bagItems.Where(delegate(Item i) { return i != null && i.GetDropObject(false) != null; }).ToList();
            foreach (Item it in candidates) EntityClock.TouchIfNew(Patches.ItemKey(it));
            // For example, 7 candidates at share 0.3 give ceil(2.1) = 3 items, and any small
            // positive share still gives at least 1; the clamp keeps the result within 0..7.
            int n = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.CeilToInt(candidates.Count * share), 0, candidates.Count);
            if (share <= 0f) n = 0;
            // Sorted oldest first; only the first n items form the wanted set.
            HashSet<Item> want = new HashSet<Item>((from it in candidates orderby EntityClock.Age(Patches.ItemKey(it)) descending select it).Take(n));
            // Items no longer wanted are restored before new ones are applied.
            foreach (Item t in blurred.Keys.ToList()) if (!want.Contains(t)) Clear(t);
            // The factor is at least 2, so a setting of 0 or 1 still halves the texture.
            int factor = UnityEngine.Mathf.Max(2, FogConfig.BagBlurDownscale.Value);
            foreach (Item it in want) if (!blurred.ContainsKey(it)) Apply(it, factor);
            // With fading off, alpha is 1 and SetAlpha returns early for items that are already
            // opaque.
            float fadeA = FogConfig.BagFadeEnabled.Value ? FogConfig.Floats(FogConfig.BagFadeAlphaByStage, 4, 1f)[stage] : 1f;
            foreach (State st in blurred.Values) SetAlpha(st, fadeA);
        }

        private static void Apply(Item it, int factor)
        {
            Item_Object drop = it.GetDropObject(false);
            if (drop == null) return;
            // Renderers on the Scanner layer are neither blurred nor hidden later.
            int scannerLayer = UnityEngine.LayerMask.NameToLayer("Scanner");
            List<UnityEngine.Renderer> list = new List<UnityEngine.Renderer>();
            Dictionary<UnityEngine.Renderer, UnityEngine.MaterialPropertyBlock> blocks = new Dictionary<UnityEngine.Renderer, UnityEngine.MaterialPropertyBlock>();
            if (mpb == null) mpb = new UnityEngine.MaterialPropertyBlock();
            foreach (UnityEngine.Renderer r in drop.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                if (r == null || r is UnityEngine.SpriteRenderer || r.gameObject.layer == scannerLayer) continue;
                UnityEngine.Material m = r.sharedMaterial;
                if (m == null) continue;
                string prop = MainTexProperty(m, out UnityEngine.Texture tex);
                if (tex == null)
                {
                    // The texture may come from the renderer's own property block.
                    r.GetPropertyBlock(mpb);
                    // Checks _MainTex first, then the property that MainTexProperty named.
                    foreach (string p in new string[] { "_MainTex", prop })
                        if (tex == null && mpb.HasTexture(p)) { tex = mpb.GetTexture(p); prop = p; }
                }
                // Renderers with no texture anywhere are logged and left unblurred.
                if (tex == null) { LogShader(m, r); continue; }
                UnityEngine.RenderTexture small = Blurred(tex, factor);
                if (small == null) continue;
                // The block is read again so that other properties already on the renderer
                // survive; the blurred texture goes into the found property and also into
                // _MainTex.
                if (r.HasPropertyBlock()) { blocks[r] = new UnityEngine.MaterialPropertyBlock(); r.GetPropertyBlock(blocks[r]); }
                r.GetPropertyBlock(mpb);
                mpb.SetTexture(prop, small);
                if (prop != "_MainTex") mpb.SetTexture("_MainTex", small);
                r.SetPropertyBlock(mpb);
                list.Add(r);
            }
            // An item with no blurrable renderer gets no State, so the next tick tries it again.
            if (list.Count == 0) return;
            State st = new State { Blurred = list, Blocks = blocks };
            if (FogConfig.BagBlurSilhouette.Value) MakeBlob(it, drop, list, st, scannerLayer);
            blurred[it] = st;
        }

        private static void SetAlpha(State st, float a)
        {
            // Changes under 0.005 are skipped, which includes a first call at 1, since State
            // starts at 1.
            if (UnityEngine.Mathf.Abs(st.Alpha - a) < 0.005f) return;
            st.Alpha = a;
            // One fade material, created on first use and shared by every faded renderer.
            if (fadeMat == null) { fadeMat = new UnityEngine.Material(UnityEngine.Shader.Find("Sprites/Default")) { name = "FogBagFade" }; }
            foreach (UnityEngine.Renderer r in st.Blurred)
            {
                if (r == null) continue;
                // At full alpha the saved materials go back; the tinted property block stays until
                // Clear.
                if (a >= 0.999f)
                {
                    if (st.Original.TryGetValue(r, out UnityEngine.Material[] mats)) { r.sharedMaterials = mats; st.Original.Remove(r); }
                }
                else
                {
                    if (!st.Original.ContainsKey(r))
                    {
                        // Saved only once per renderer, so repeated fades never store the fade
                        // material as the original.
                        st.Original[r] = r.sharedMaterials;
                        UnityEngine.Material[] o = new UnityEngine.Material[r.sharedMaterials.Length];
                        for (int i = 0; i < o.Length; i++) o[i] = fadeMat;
                        r.sharedMaterials = o;
                    }
                    r.GetPropertyBlock(mpb);
                    // The block already holds the blurred _MainTex, so the fade material draws
                    // that blurred texture, tinted 0.7 grey, at alpha a.
                    mpb.SetColor("_Color", new UnityEngine.Color(0.7f, 0.7f, 0.7f, a));
                    r.SetPropertyBlock(mpb);
                }
            }
        }

        // Replaces the item's model with a lumpy blob of its bounds, drawn with the largest
        // renderer's blurred material; the original renderers are hidden.
        private static void MakeBlob(Item it, Item_Object drop, List<UnityEngine.Renderer> list, State st, int scannerLayer)
        {
            try
            {
                // The renderer with the largest bounding-box volume supplies the material, while b
                // grows to cover every blurred renderer.
                UnityEngine.Renderer main = null; float best = -1f;
                UnityEngine.Bounds b = list[0].bounds;
                foreach (UnityEngine.Renderer r in list)
                {
                    b.Encapsulate(r.bounds);
                    UnityEngine.Vector3 s = r.bounds.size;
                    float v = s.x * s.y * s.z;
                    if (v > best) { best = v; main = r; }
                }
                UnityEngine.GameObject blob = new UnityEngine.GameObject("FogBlob");
                blob.layer = main.gameObject.layer;
                blob.transform.SetParent(drop.transform, false);
                // Position and rotation are set in world space; the scale is divided by the drop's
                // lossy scale so the unit-diameter mesh ends up at 0.9 of the combined bounds. For
                // example, bounds 1 m wide under a parent scaled 2 give a local x of 0.45.
                blob.transform.position = b.center;
                blob.transform.rotation = UnityEngine.Quaternion.identity;
                UnityEngine.Vector3 sc = drop.transform.lossyScale;
                UnityEngine.Vector3 sz = b.size * 0.9f;
                blob.transform.localScale = new UnityEngine.Vector3(sz.x / UnityEngine.Mathf.Max(0.0001f, sc.x), sz.y / UnityEngine.Mathf.Max(0.0001f, sc.y), sz.z / UnityEngine.Mathf.Max(0.0001f, sc.z));
                // The item key's hash picks one of the four meshes, so within a run the same item
                // gets the same shape.
                blob.AddComponent<UnityEngine.MeshFilter>().sharedMesh = BlobMesh(UnityEngine.Mathf.Abs(Patches.ItemKey(it).GetHashCode()));
                UnityEngine.MeshRenderer mr = blob.AddComponent<UnityEngine.MeshRenderer>();
                mr.sharedMaterial = main.sharedMaterial;
                // The blob copies the main renderer's property block, so it shows that renderer's
                // blurred texture.
                main.GetPropertyBlock(mpb);
                mr.SetPropertyBlock(mpb);
                // Every other enabled, non-scanner renderer under the drop is disabled, blurred or
                // not, and recorded for Clear.
                foreach (UnityEngine.Renderer rz in drop.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    if (rz == null || rz == mr || !rz.enabled || rz.gameObject.layer == scannerLayer) continue;
                    rz.enabled = false;
                    st.Hidden.Add(rz);
                }
                st.Blob = blob;
            }
            catch (Exception e) { Plugin.Log.LogWarning("BagBlur blob: " + e.Message); }
        }

        private static UnityEngine.Mesh BlobMesh(int seed)
        {
            // The four variants are built once and reused; a non-negative seed picks index 0..3.
            if (blobMeshes.Count == 0)
                for (int v = 0; v < 4; v++) blobMeshes.Add(BuildBlob(v));
            return blobMeshes[seed % blobMeshes.Count];
        }

        // A UV sphere (10 rings x 14 segments) bulged toward five random directions.
        private static UnityEngine.Mesh BuildBlob(int variant)
        {
            List<UnityEngine.Vector3> verts = new List<UnityEngine.Vector3>();
            List<UnityEngine.Vector2> uvs = new List<UnityEngine.Vector2>();
            List<int> tris = new List<int>();
            // The fixed seed per variant gives the same shape every time a variant is built.
            FogRng rng = new FogRng(variant * 1013 + 7);
            UnityEngine.Vector3[] bumps = new UnityEngine.Vector3[5];
            for (int i = 0; i < bumps.Length; i++)
                bumps[i] = new UnityEngine.Vector3(rng.Range(-1f, 1f), rng.Range(-1f, 1f), rng.Range(-1f, 1f)).normalized;
            // 11 rings by 15 columns, 165 vertices; the last column repeats the first at u = 1 so
            // the UVs close the seam without a jump.
            for (int ring = 0; ring <= 10; ring++)
            {
                float v = ring / 10f;
                float theta = v * UnityEngine.Mathf.PI;
                for (int seg = 0; seg <= 14; seg++)
                {
                    float u = seg / 14f;
                    float phi = u * UnityEngine.Mathf.PI * 2f;
                    UnityEngine.Vector3 dir = new UnityEngine.Vector3(UnityEngine.Mathf.Sin(theta) * UnityEngine.Mathf.Cos(phi), UnityEngine.Mathf.Cos(theta), UnityEngine.Mathf.Sin(theta) * UnityEngine.Mathf.Sin(phi));
                    float radius = 0.5f;
                    // Each bump adds up to 0.06 where the direction faces it, so the radius runs
                    // from 0.5 to at most 0.8.
                    foreach (UnityEngine.Vector3 bump in bumps) radius += 0.06f * UnityEngine.Mathf.Max(0f, UnityEngine.Vector3.Dot(dir, bump));
                    verts.Add(dir * radius);
                    uvs.Add(new UnityEngine.Vector2(u, v));
                }
            }
            for (int ring = 0; ring < 10; ring++)
                for (int seg = 0; seg < 14; seg++)
                {
                    // The row stride is 15, and c is the same column one ring further; each quad
                    // splits into two triangles, 280 in all.
                    int a = ring * 15 + seg;
                    int c = a + 14 + 1;
                    tris.Add(a); tris.Add(c); tris.Add(a + 1);
                    tris.Add(a + 1); tris.Add(c); tris.Add(c + 1);
                }
            UnityEngine.Mesh mesh = new UnityEngine.Mesh();
            mesh.name = "FogBlob" + variant;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            return mesh;
        }

        public static void Clear(Item it)
        {
            // A null or unknown item is simply dropped from the map.
            if (it == null || !blurred.TryGetValue(it, out State st)) { blurred.Remove(it); return; }
            // Materials are restored first, then property blocks go back to the renderer's own or are
            // cleared, hidden renderers are re-enabled and the blob is destroyed.
            foreach (KeyValuePair<UnityEngine.Renderer, UnityEngine.Material[]> kv in st.Original) if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
            foreach (UnityEngine.Renderer r in st.Blurred) if (r != null) r.SetPropertyBlock(st.Blocks.TryGetValue(r, out UnityEngine.MaterialPropertyBlock own) ? own : null);
            foreach (UnityEngine.Renderer r in st.Hidden) if (r != null) r.enabled = true;
            if (st.Blob != null) UnityEngine.Object.Destroy(st.Blob);
            blurred.Remove(it);
        }

        // The property holding the material's main texture, "_MainTex" if none is found.
        private static string MainTexProperty(UnityEngine.Material mat, out UnityEngine.Texture tex)
        {
            tex = null;
            try
            {
                UnityEngine.Texture main = mat.mainTexture;
                // Prefers the property whose texture is the material's mainTexture, since shaders
                // may name it differently; an exception while querying falls through with tex
                // still null.
                foreach (string p in mat.GetTexturePropertyNames())
                {
                    UnityEngine.Texture t = mat.GetTexture(p);
                    if (t != null && t == main) { tex = t; return p; }
                }
                if (mat.HasProperty("_MainTex")) { tex = mat.GetTexture("_MainTex"); return "_MainTex"; }
            }
            catch { }
            return "_MainTex";
        }

        // Downscaled bilinear copy of the texture, cached per texture and factor.
        private static UnityEngine.RenderTexture Blurred(UnityEngine.Texture src, int factor)
        {
            // A cached texture that Unity has destroyed compares equal to null and is rebuilt.
            if (cache.TryGetValue((src, factor), out UnityEngine.RenderTexture rt) && rt != null) return rt;
            // For example, a 512x256 texture at factor 4 gives 128x64; neither side drops below 2.
            int w = UnityEngine.Mathf.Max(2, src.width / factor);
            int h = UnityEngine.Mathf.Max(2, src.height / factor);
            rt = new UnityEngine.RenderTexture(w, h, 0) { filterMode = UnityEngine.FilterMode.Bilinear, wrapMode = src.wrapMode, name = "FogBlur_" + src.name };
            // The source is set to bilinear only for the Blit, and its filter mode is then
            // restored.
            UnityEngine.FilterMode prev = src.filterMode;
            src.filterMode = UnityEngine.FilterMode.Bilinear;
            UnityEngine.Graphics.Blit(src, rt);
            src.filterMode = prev;
            cache[(src, factor)] = rt;
            return rt;
        }

        private static void LogShader(UnityEngine.Material mat, UnityEngine.Renderer r)
        {
            string shader = mat.shader != null ? mat.shader.name : "?";
            // Each shader and material pair is logged only once.
            if (!loggedShaders.Add(shader + "|" + mat.name)) return;
            string props = string.Join(", ", Array.ConvertAll(mat.GetTexturePropertyNames(), delegate(string n) { return n + "=" + (mat.GetTexture(n) != null ? mat.GetTexture(n).name : "null"); }));
            UnityEngine.MeshFilter mf = r.GetComponent<UnityEngine.MeshFilter>();
            bool hasMesh = mf != null && mf.sharedMesh != null;
            Plugin.Log.LogWarning("BagBlur: no texture. shader '" + shader + "', material '" + mat.name + "', renderer '" + r.name + "' (" + r.GetType().Name + "), " + $"mesh '{(hasMesh ? mf.sharedMesh.name : "-")}', colors {(hasMesh ? mf.sharedMesh.colors.Length : 0)}, props: {props}");
        }

        public static void ClearAll()
        {
            // Iterates over a copy of the keys, because Clear removes entries.
            foreach (Item it in blurred.Keys.ToList()) Clear(it);
        }
    }
}
