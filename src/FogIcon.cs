/*
 * Generates a grey, noise-textured round sprite at runtime. When a template sprite is given, the
 * result matches its size, pivot and pixels-per-unit. Any failure returns null.
 */
using System;
using UnityEngine;

namespace SubStructureFog
{
    // Generated binding artwork: a soft monochrome fog blob.
    internal static class FogIcon
    {
        public static Sprite Create(Sprite template)
        {
            try
            {
                // Match the template: same resolution, pivot and pixels-per-unit.
                int w = template != null ? Mathf.Max(8, Mathf.RoundToInt(template.rect.width)) : 128;
                int h = template != null ? Mathf.Max(8, Mathf.RoundToInt(template.rect.height)) : 128;
                float ppu = template != null && template.pixelsPerUnit > 0f ? template.pixelsPerUnit : 100f;
                // Sprite.pivot is in pixels, while Sprite.Create takes a fraction of the rect,
                // hence the division by width and height.
                Vector2 pivot = template != null ? new Vector2(template.pivot.x / template.rect.width, template.pivot.y / template.rect.height) : new Vector2(0.5f, 0.5f);
                // Scales the noise so that the longer side spans about 7.7 Perlin units at any
                // resolution.
                float noiseScale = 7.7f / Mathf.Max(w, h);

                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
                var px = new Color32[w * h];
                var c = new Vector2(w / 2f, h / 2f);
                float r = Mathf.Min(w, h) / 2f;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // rounded blob with soft edge
                        float d = Vector2.Distance(new Vector2(x, y), c) / r;
                        float noise = Mathf.PerlinNoise(x * noiseScale, y * noiseScale);
                        // Alpha is full up to 0.375 of the radius and zero at the rim, then scaled
                        // by noise to between 55% and 100%; for example, d = 0.5 and noise 0.5
                        // give 0.8 × 0.775 = 0.62.
                        float alpha = Mathf.Clamp01((1f - d) * 1.6f) * (0.55f + 0.45f * noise);
                        byte v = (byte)(200f + 55f * noise);
                        // Row-major index with rows from the bottom, the layout SetPixels32
                        // expects.
                        px[y * w + x] = new Color32(v, v, v, (byte)(alpha * 255f));
                    }
                tex.SetPixels32(px);
                // Apply uploads the pixels; without it the sprite would show the unfilled texture.
                tex.Apply();
                tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, ppu);
                Plugin.Log.LogInfo($"FogIcon: {w}x{h} @ {ppu} ppu (template {(template != null ? template.name : "none")})");
                sprite.name = "Fog_Binding_Icon";
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sprite;
            }
            catch (Exception e)
            {
                // Logs the failure and returns null, which both callers in FogBinding check before
                // using the icon.
                Plugin.Log.LogWarning("FogIcon failed: " + e.Message);
                return null;
            }
        }
    }
}
