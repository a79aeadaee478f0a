/*
 * Builds a menu sprite by deriving a background tile from vanilla binding icons and compositing a
 * given icon over it. Compose reads each vanilla icon through Read and keeps the icons that match
 * the first size found. It takes a per-pixel median of their non-symbol colours, stretches that
 * tile to the icon's size and alpha-blends the icon on top. Save writes the first sample and the
 * result as PNGs to BepInEx's cache folder. Any exception, or fewer than two usable samples,
 * yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SubStructureFog
{
    public static class BindingTile
    {
        public static UnityEngine.Sprite Compose(UnityEngine.Sprite icon, IEnumerable<Trinket> vanillaBindings)
        {
            try
            {
                if (icon == null) return null;
                // Sample the vanilla binding icons of the first size found.
                List<UnityEngine.Color[]> samples = new List<UnityEngine.Color[]>(); int tw = 0, th = 0;
                foreach (Trinket b in vanillaBindings)
                {
                    // Skips the entry named Binding_Fog as well as any entry without an icon.
                    if (b == null || b.icon == null || b.name == FogBinding.TrinketName) continue;
                    int w, h;
                    UnityEngine.Color[] px = Read(b.icon, out w, out h);
                    if (px == null) continue;
                    if (tw == 0) { tw = w; th = h; }
                    // Icons of another size are dropped; only the first kept sample is saved.
                    if (w == tw && th == h) { samples.Add(px); if (samples.Count == 1) Save(px, tw, th, "vanilla_binding_sample.png"); }
                }
                if (samples.Count < 2) { Plugin.Log.LogWarning("BindingTile: not enough vanilla icons."); return null; }
                // Per pixel, the median of the samples' non-symbol colors.
                UnityEngine.Color[] tile = new UnityEngine.Color[tw * th];
                List<UnityEngine.Color> col = new List<UnityEngine.Color>();
                for (int i = 0; i < tile.Length; i++)
                {
                    col.Clear();
                    // Pixels that Symbol flags are left out, so the median covers background
                    // colours only.
                    foreach (UnityEngine.Color[] s in samples) if (!Symbol(s[i])) col.Add(s[i]);
                    // Where every sample is a symbol pixel, the tile is transparent; otherwise
                    // colours are ordered by channel sum and the upper middle is taken, so index 2
                    // of 4.
                    if (col.Count == 0) tile[i] = UnityEngine.Color.clear;
                    else { col.Sort((a, b) => (a.r + a.g + a.b + a.a).CompareTo(b.r + b.g + b.b + b.a)); tile[i] = col[col.Count / 2]; }
                }
                // Stretch the tile over the icon and lay the icon on top of it.
                UnityEngine.Texture2D baseTex = icon.texture;
                int iw = baseTex.width, ih = baseTex.height;
                UnityEngine.Color[] src = baseTex.GetPixels();
                UnityEngine.Color[] res = new UnityEngine.Color[iw * ih];
                for (int y = 0; y < ih; y++)
                    for (int x = 0; x < iw; x++)
                    {
                        // Nearest-neighbour stretch: with a 16-pixel tile and a 64-pixel icon,
                        // icon row 40 reads tile row 40*16/64 = 10; Min keeps the index inside the
                        // tile.
                        UnityEngine.Color t = tile[UnityEngine.Mathf.Min(th - 1, y * th / ih) * tw + UnityEngine.Mathf.Min(tw - 1, x * tw / iw)];
                        UnityEngine.Color sc = src[y * iw + x];
                        // Source-over blend with the icon on top: an icon pixel of alpha 0.5 over
                        // an opaque tile gives alpha 0.5 + 1*0.5 = 1, with the colour half icon
                        // and half tile.
                        float oa = sc.a + t.a * (1f - sc.a);
                        // Where both are fully transparent, the result is clear instead of a
                        // division by zero.
                        UnityEngine.Color o = oa > 0f ? (sc * sc.a + t * t.a * (1f - sc.a)) / oa : UnityEngine.Color.clear;
                        o.a = oa;
                        res[y * iw + x] = o;
                    }
                UnityEngine.Texture2D tex = new UnityEngine.Texture2D(iw, ih, UnityEngine.TextureFormat.RGBA32, false);
                tex.filterMode = UnityEngine.FilterMode.Point; tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
                tex.SetPixels(res);
                tex.Apply();
                tex.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
                Save(res, iw, ih, "fog_binding_menu.png");
                // The new sprite keeps the icon's pixels-per-unit and uses a centred pivot, so it
                // displays at the same size.
                UnityEngine.Sprite spr = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, iw, ih), new UnityEngine.Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
                spr.name = "Fog_binding_tiled"; spr.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
                Plugin.Log.LogInfo($"BindingTile: tile {tw}x{th} from {samples.Count} vanilla bindings.");
                return spr;
            }
            catch (Exception e) { Plugin.Log.LogWarning("BindingTile: " + e.Message); return null; }
        }

        /// <summary>
        /// A pixel counts as a symbol when it is visible (alpha above 0.1) and its red exceeds both
        /// green and blue by more than 0.08.
        /// </summary>
        private static bool Symbol(UnityEngine.Color c) { return c.a > 0.1f && c.r - UnityEngine.Mathf.Max(c.g, c.b) > 0.08f; }

        // Pixels of the actual part of the sprite image (the sprite may be packed in the atlas - we set the rectangle of the picture)
        private static UnityEngine.Color[] Read(UnityEngine.Sprite s, out int w, out int h)
        {
            UnityEngine.Rect r = s.textureRect;
            w = UnityEngine.Mathf.RoundToInt(r.width); h = UnityEngine.Mathf.RoundToInt(r.height);
            UnityEngine.Texture2D t = s.texture;
            // The whole texture is blitted to a temporary target so that ReadPixels can copy from
            // it even when the source isn't CPU-readable; only the sprite's rect is copied.
            UnityEngine.RenderTexture rt = UnityEngine.RenderTexture.GetTemporary(t.width, t.height, 0, UnityEngine.RenderTextureFormat.ARGB32, UnityEngine.RenderTextureReadWrite.sRGB);
            // The active render target is restored and the temporary texture released in finally,
            // even when reading throws.
            UnityEngine.RenderTexture prev = UnityEngine.RenderTexture.active;
            try
            {
                UnityEngine.Graphics.Blit(t, rt); UnityEngine.RenderTexture.active = rt;
                UnityEngine.Texture2D rtex = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false);
                rtex.ReadPixels(new UnityEngine.Rect(r.x, r.y, w, h), 0, 0);
                rtex.Apply();
                UnityEngine.Color[] px = rtex.GetPixels();
                UnityEngine.Object.Destroy(rtex);
                return px;
            }
            finally { UnityEngine.RenderTexture.active = prev; UnityEngine.RenderTexture.ReleaseTemporary(rt); }
        }

        private static void Save(UnityEngine.Color[] px, int w, int h, string file)
        {
            try
            {
                UnityEngine.Texture2D t = new UnityEngine.Texture2D(w, h, UnityEngine.TextureFormat.RGBA32, false);
                t.SetPixels(px);
                t.Apply();
                // Write and encode errors are swallowed, so saving never stops Compose.
                File.WriteAllBytes(Path.Combine(BepInEx.Paths.CachePath, file), UnityEngine.ImageConversion.EncodeToPNG(t));
                UnityEngine.Object.Destroy(t);
            }
            catch { }
        }
    }
}
