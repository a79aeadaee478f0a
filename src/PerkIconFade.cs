/*
 * Swaps the sprites on the player's perk icons to match each perk's fade stage, polled twice a
 * second from Update. Tick reads the player's private perkIcons dictionary by reflection. It gives
 * the Perk_Binding_Fog icon the picture FogPerkDisplay picks, and maps every other perk's
 * PerkFade.StageFor value to the original, a blurred or a noise sprite. Make builds degraded
 * sprites from a GPU copy of the source pixels and caches them per sprite and look. The applied
 * map remembers what each icon shows, so an icon is only written when its wanted look changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace SubStructureFog {

    public static class PerkIconFade {

        private enum Look { Original, Blurred, Noise }

        /// <summary>
        /// Null when the player type has no such field, in which case Tick returns at once.
        /// </summary>
        private static readonly FieldInfo IconsField = typeof(ENT_Player)
            .GetField("perkIcons", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// An icon missing from this map is taken to show its original sprite, since TryGetValue
        /// then yields Look.Original, the enum's first value.
        /// </summary>
        private static readonly Dictionary<UI_Perk_Icon, Look> applied =
            new Dictionary<UI_Perk_Icon, Look>();

        // The one fog-created icon has its own picture per tier (FogPerkDisplay).
        private static readonly Dictionary<UI_Perk_Icon, Sprite> fogShown =
            new Dictionary<UI_Perk_Icon, Sprite>();

        // Degraded copies of an icon are built once per (sprite, look).
        private static readonly Dictionary<(Sprite, Look), Sprite> cache =
            new Dictionary<(Sprite, Look), Sprite>();

        /// <summary>
        /// How many icons currently show a blurred or noise copy.
        /// </summary>
        public static int Changed => applied.Count;

        private static float nextAt;

        // Does its real work twice a second.
        public static void Update() {
            // Unscaled time keeps the half-second poll running while the game's time scale is
            // zero.
            if (Time.unscaledTime < nextAt) return;
            nextAt = Time.unscaledTime + 0.5f;
            try {
                Tick();
            } catch (Exception e) {
                Plugin.Log.LogError("PerkIconFade: " + e);
            }
        }

        private static void Tick() {
            var player = ENT_Player.GetPlayer();
            if (player == null || IconsField == null) return;
            // The pattern test also rejects a null field value, so a player without icons is
            // skipped quietly.
            if (!(IconsField.GetValue(player) is Dictionary<Perk, UI_Perk_Icon> icons)) return;

            // While the bag is open, other perks' icons keep whatever look they already have; only
            // the fog perk's picture is updated.
            bool browser = AttentionGuard.BagOpen;

            foreach (var kv in icons) {
                Perk perk = kv.Key;
                UI_Perk_Icon icon = kv.Value;
                if (perk == null || icon == null || perk.icon == null) continue;

                if (perk.id == FogBinding.PerkId) {
                    // Our own perk: a different picture per tier, never blurred.
                    Sprite want = FogPerkDisplay.CurrentIcon() ?? perk.icon;
                    // Set is called only when the wanted picture differs from the one recorded, so
                    // an unchanged tier costs nothing.
                    if (!fogShown.TryGetValue(icon, out Sprite have) || have != want) {
                        Set(icon, want);
                        fogShown[icon] = want;
                    }
                    continue;
                }
                if (browser) continue;

                // With the option off the stage is forced to 0, which restores every degraded icon
                // to its original on the next tick.
                int stage = FogConfig.PerkIconFadeEnabled.Value ? PerkFade.StageFor(perk) : 0;
                // Stage 0 or 1 gives Original, 2 gives Blurred, 3 or higher gives Noise.
                Look wantLook = stage >= 3 ? Look.Noise : stage == 2 ? Look.Blurred : Look.Original;
                applied.TryGetValue(icon, out Look haveLook);
                if (haveLook == wantLook) continue;

                Sprite sprite = wantLook == Look.Original ? perk.icon : Make(perk.icon, wantLook);
                // Make returns null when the pixels cannot be read; the icon is then left alone
                // and unrecorded, so the next tick tries again.
                if (sprite == null) continue;
                Set(icon, sprite);

                // Restored icons leave the map so Changed counts only degraded ones.
                if (wantLook == Look.Original) applied.Remove(icon);
                else applied[icon] = wantLook;
            }

            // Destroyed icons compare equal to null under Unity's equality; they are gathered
            // first because the dictionary cannot be changed while it is being enumerated.
            var stale = new List<UI_Perk_Icon>();
            foreach (var held in applied.Keys)
                if (held == null) stale.Add(held);
            foreach (var dead in stale) applied.Remove(dead);
        }

        private static void Set(UI_Perk_Icon icon, Sprite s) {
            // Writes to imageObject when set, otherwise to the icon's own object; a SpriteRenderer
            // is preferred over a UI Image.
            var go = icon.imageObject != null ? icon.imageObject : icon.gameObject;
            var sr = go.GetComponent<SpriteRenderer>();
            if (sr != null) sr.sprite = s;
            else {
                var img = go.GetComponent<Image>();
                if (img != null) img.sprite = s;
            }
        }

        private static Sprite Make(Sprite src, Look look) {
            // A cached sprite that has been destroyed compares equal to null and is rebuilt.
            if (cache.TryGetValue((src, look), out Sprite done) && done != null) return done;

            Color32[] px = ReadPixels(src, out int w, out int h);
            if (px == null) return null;

            // Radius 2 averages a 5 by 5 block around each pixel.
            Color32[] made = look == Look.Blurred ? Blur(px, w, h, 2) : Noise(px, w, h);

            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = src.texture.filterMode;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(made);
            tex.Apply();
            // The flag keeps an unused-asset unload from freeing cached textures that the cache
            // still points to.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // Sprite.Create wants the pivot as a fraction of the rect, so pixel offsets are
            // divided by its size: a 64 by 64 sprite pivoted at (32, 32) gives (0.5, 0.5).
            var pivot = new Vector2(src.pivot.x / src.rect.width, src.pivot.y / src.rect.height);
            var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), pivot, src.pixelsPerUnit);
            sprite.name = src.name + "_fog_" + look;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cache[(src, look)] = sprite;
            return sprite;
        }

        private static Color32[] ReadPixels(Sprite s, out int w, out int h) {
            Rect r = s.textureRect;
            // The sprite's area on its texture, rounded and never below 1 pixel.
            w = Mathf.Max(1, Mathf.RoundToInt(r.width));
            h = Mathf.Max(1, Mathf.RoundToInt(r.height));

            var tex = s.texture;
            // The whole texture is blitted into a temporary render target so its pixels can be
            // read back even if the texture itself is not CPU-readable.
            var temp = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture prev = RenderTexture.active;
            try {
                Graphics.Blit(tex, temp);
                RenderTexture.active = temp;
                var readable = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels copies from the active render target, starting at the sprite's own
                // corner of the atlas.
                readable.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                readable.Apply();
                Color32[] px = readable.GetPixels32();
                UnityEngine.Object.Destroy(readable);
                return px;
            } catch (Exception e) {
                Plugin.Log.LogWarning("PerkIconFade: cannot read " + s.name + ": " + e.Message);
                return null;
            } finally {
                // Restored in every case so other rendering does not keep drawing into the
                // released target.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(temp);
            }
        }

        // Weighted by alpha so the soft edge stays soft and the icon's outline stays intact.
        private static Color32[] Blur(Color32[] px, int w, int h, int radius) {
            var blurred = new Color32[px.Length];
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    // Colour sums are weighted by alpha and divided by total alpha, while alpha is
                    // divided by the sample count. For example, 10 opaque and 15 transparent
                    // samples give alpha 2550 / 25 = 102 with the plain mean colour of the opaque
                    // ones.
                    int r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int dy = -radius; dy <= radius; dy++)
                    for (int dx = -radius; dx <= radius; dx++) {
                        int xx = Mathf.Clamp(x + dx, 0, w - 1);
                        int yy = Mathf.Clamp(y + dy, 0, h - 1);
                        Color32 p = px[yy * w + xx];
                        r += p.r * p.a; g += p.g * p.a; b += p.b * p.a; a += p.a; n++;
                    }
                    // A block with no alpha at all becomes fully transparent black.
                    blurred[y * w + x] = a == 0
                        ? new Color32(0, 0, 0, 0)
                        : new Color32((byte)(r / a), (byte)(g / a), (byte)(b / a), (byte)(a / n));
                }
            }
            return blurred;
        }

        // Each pixel gets a random grey at its own alpha: contrast fully broken,
        // outline and overall icon shape kept.
        private static Color32[] Noise(Color32[] px, int w, int h) {
            var noisy = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) {
                // The shared FogState.Rng draws a grey between 60 and 230, so fully dark and fully
                // white are avoided.
                byte grey = (byte)FogState.Rng.Range(60, 230);
                noisy[i] = new Color32(grey, grey, grey, px[i].a);
            }
            return noisy;
        }
    }
}
