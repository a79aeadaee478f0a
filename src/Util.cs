/*
 * Holds display and perk-tag helpers plus fade material state. GameFade looks up the configured
 * shader again whenever the config name changes. FadeMaterial, UseFadeMaterials and FadeColor then
 * take one of two paths: per-material copies on that game shader, cached in fadeCache, or one
 * shared Sprites/Default material whose texture and colour are supplied per renderer and pulled
 * toward the fog colour by distance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SubStructureFog
{
    /// <summary>Small shared helpers: display names, perk tags, distance fog and fade materials.</summary>
    internal static class Util
    {
        /// <summary>
        /// Created on first use and shared by every renderer on the fallback path.
        /// </summary>
        private static Material spriteFade;
        private static Shader gameFade;
        private static string gameFadeName;

        // source material -> its fade copy on the game's fade shader
        private static readonly Dictionary<Material, Material> fadeCache = new Dictionary<Material, Material>();

        /// <summary>"Item_Food_Bar" reads as "Food Bar"; nothing reads as "?".</summary>
        public static string Pretty(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return "?";
            // Removes every "Item_" and turns each underscore into a space.
            return prefab.Replace("Item_", "").Replace("_", " ");
        }

        public static bool IsMetaPerk(Perk p) => Director.IsMetaPerk(p);

        /// <summary>A perk that may fade: not a binding, injury, debuff or dev perk.</summary>
        public static bool IsFadeablePerk(Perk p)
        {
            // A perk with no tags is treated as not fadeable.
            if (p == null || p.tags == null) return false;
            return !p.tags.Contains("binding") && !p.tags.Contains("injury")
                && !p.tags.Contains("debuff") && !p.tags.Contains("dev");
        }

        public static bool IsStandardPerk(Perk p) =>
            p != null && p.tags != null && p.tags.Contains("standard") && !IsMetaPerk(p);

        /// <summary>Blend a colour toward the level's fog colour by its distance from the camera.</summary>
        public static Color Fogged(Color c, Vector3 pos)
        {
            Camera cam = Camera.main;
            if (cam == null) return c;
            // keep falls off exponentially with distance: density 0.05 at 20 units gives exp(-1),
            // about 0.37, so the result is 63% fog colour; at distance 0 the colour is unchanged.
            float keep = Mathf.Exp(-Vector3.Distance(cam.transform.position, pos) * FogConfig.UnlitFogDensity.Value);
            // With no level effects data, the blend goes toward black.
            Color fogged = Color.Lerp(FXManager.fxData != null ? FXManager.fxData.fog : Color.black, c, keep);
            fogged.a = c.a;
            return fogged;
        }

        /// <summary>True when the configured fade shader is a game shader that was found.</summary>
        public static bool GameFade
        {
            get
            {
                string name = FogConfig.FadeShader.Value;
                // Shader.Find runs only when the configured name changes. The name
                // "Sprites/Default" selects the fallback, and cached copies are dropped because
                // they carry the previous shader.
                if (name != gameFadeName)
                {
                    gameFadeName = name;
                    gameFade = name == "Sprites/Default" ? null : Shader.Find(name);
                    fadeCache.Clear();
                }
                return gameFade != null;
            }
        }

        public static Material FadeMaterial(Material src)
        {
            if (GameFade && src != null)
            {
                // The null test also catches cached copies that Unity has destroyed.
                if (!fadeCache.TryGetValue(src, out Material fade) || fade == null)
                {
                    // The copy keeps the source's textures and properties; queue 3000 is where
                    // Unity's transparent range begins.
                    fade = new Material(src) { name = src.name + " (Fog fade)" };
                    fade.shader = gameFade;
                    fade.renderQueue = 3000;
                    fadeCache[src] = fade;
                }
                return fade;
            }
            if (spriteFade == null)
                spriteFade = new Material(Shader.Find("Sprites/Default")) { name = "FogFade" };
            return spriteFade;
        }

        /// <summary>Swap a renderer onto fade materials; on the sprite fallback the first texture is carried over.</summary>
        public static void UseFadeMaterials(Renderer r, Material[] originals, MaterialPropertyBlock mpb)
        {
            var mats = new Material[originals.Length];
            for (int i = 0; i < mats.Length; i++)
                mats[i] = FadeMaterial(originals[i]);
            r.sharedMaterials = mats;
            if (GameFade) return;

            // Every slot shares the one fallback material, so only the first original's main
            // texture is carried, and it is set for the whole renderer.
            Texture tex = originals.Length != 0 && originals[0] != null ? originals[0].mainTexture : null;
            // Reading the existing block first keeps any other properties already set on this
            // renderer.
            r.GetPropertyBlock(mpb);
            if (tex != null) mpb.SetTexture("_MainTex", tex);
            r.SetPropertyBlock(mpb);
        }

        public static Color TintOf(Material m) =>
            m != null && m.HasProperty("_Color") ? m.color : Color.white;

        public static Color FadeColor(Color tint, float alpha, Vector3 pos)
        {
            if (GameFade)
            {
                tint.a = alpha;
                return tint;
            }
            // The fallback shader is unlit, so the tint is darkened and fogged by distance here;
            // the 0.8 also scales alpha, which is then overwritten.
            Color c = tint * 0.8f;
            c.a = alpha;
            return Fogged(c, pos);
        }

        public static bool IsOwnedByPlayer(Perk p)
        {
            ENT_Player player = ENT_Player.GetPlayer();
            return p != null && player != null && player.perks != null && player.perks.Contains(p);
        }
    }
}
