/*
 * Builds and registers a custom binding: a perk cloned from a vanilla perk and a trinket cloned
 * from a vanilla binding trinket. Both go into a new asset database, and the trinket is appended
 * to every gamemode binding list found. TryRegister returns early, and can be called again, until
 * the base database and both templates are available; after that it sets Registered and does
 * nothing on later calls. IsSelectedOnPlayer checks the player for the perk. OnForThisRun decides
 * from the current state, the config and the current gamemode's saved trinket selection whether
 * the mode may start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SubStructureFog
{
    // The one piece of metagame content: "Endless Fog". It changes nothing itself — it
    // only selects this gate, which chooses this mod. It clones vanilla's Half Inventory
    // binding, so it behaves like the vanilla bindings.
    public static class FogBinding
    {
        /// <summary>
        /// Used as the asset name and matched against the gamemode's saved trinket list in
        /// OnForThisRun.
        /// </summary>
        public const string TrinketName = "Binding_Fog";
        /// <summary>
        /// Serves as both the perk's asset name and its id; IsSelectedOnPlayer looks it up on the
        /// player.
        /// </summary>
        public const string PerkId = "Perk_Binding_Fog";
        private const string DatabaseId = "substructure-fog";
        private const string TemplateTrinket = "Binding_HalfInventory";
        private const string TemplatePerk = "Perk_Binding_HalfInventory";

        /// <summary>
        /// Set only after every list is patched; any early return leaves it false so that a later
        /// call retries.
        /// </summary>
        public static bool Registered { get; private set; }
        public static Trinket Trinket { get; private set; }
        public static Perk Perk { get; private set; }

        public static void TryRegister()
        {
            if (Registered) return;
            WKAssetDatabase dbc = null;
            // An exception from the asset manager is treated like a database that is not loaded
            // yet.
            try { dbc = CL_AssetManager.GetBaseAssetDatabase(); } catch { }
            if (dbc == null) return; // not loaded yet

            var perkTemplate = CL_AssetManager.GetPerkAsset(TemplatePerk, "");
            Trinket trinketTemplate = null;
            var lists = new HashSet<TrinketList>();
            foreach (var gm in dbc.gamemodeAssets ?? new List<M_Gamemode>())
            {
                var tl = gm != null ? gm.availableTrinkets : null;
                if (tl == null || tl.bindings == null) continue;
                lists.Add(tl);
                // If several lists hold the template, the last match wins.
                foreach (var t in tl.bindings)
                    if (t != null && t.name == TemplateTrinket) trinketTemplate = t;
            }
            // Nothing has been created yet, so returning here leaves no partial assets behind.
            if (perkTemplate == null || trinketTemplate == null)
            {
                Plugin.Log.LogWarning("FogBinding: vanilla templates not found yet.");
                return;
            }

            // Perk first: the trinket grants it.
            var perk = UnityEngine.Object.Instantiate(perkTemplate);
            // The current perk icon is tried first, then a generated one sized to the template; if
            // both are null, the clone keeps the template's icon.
            var scaledIcon = FogPerkDisplay.CurrentIcon() ?? FogIcon.Create(perkTemplate.icon);
            if (scaledIcon != null) perk.icon = scaledIcon;
            perk.name = PerkId;
            perk.id = PerkId;
            perk.title = FogTexts.Get("binding.title");
            perk.description = "Things are not always where you left them.";
            perk.flavorText = "";
            perk.modules = new List<PerkModule>(); // mechanics are outside the perk system, by design
            perk.useBuff = false;
            perk.useBaseBuff = false;
            perk.canStack = false;
            perk.stackMax = 1;
            // The binding tag makes Director.IsMetaPerk treat this perk as meta.
            perk.tags = new List<string> { "binding" };
            // Protects the runtime clone from being freed when Unity unloads unused assets.
            perk.hideFlags = HideFlags.DontUnloadUnusedAsset;

            var trinket = UnityEngine.Object.Instantiate(trinketTemplate);
            trinket.name = TrinketName;
            trinket.title = FogTexts.Get("binding.title");
            trinket.description = FogTexts.Get("binding.description");
            trinket.flavorText = "";
            // The config value is read once, at registration, so later changes do not reach this
            // trinket during the session.
            trinket.scoreMultiplierBonus = FogConfig.BindingScoreBonus.Value;
            trinket.scoreBonus = 0f;
            trinket.itemsToGrant = new List<Item_Object>();
            // Granting this perk is what IsSelectedOnPlayer detects.
            trinket.perksToGrant = new List<Perk> { perk };
            trinket.pouchesToGrant = 0;
            trinket.progressionUnlock = null;
            trinket.comingSoon = false;
            trinket.settingBlacklist = new List<string>();

            // Composed tile first, the plain binding icon next, the generated icon last.
            var allBindings = new List<Trinket>();
            foreach (var l in lists) allBindings.AddRange(l.bindings);
            var vanillaIcon = FogPerkDisplay.LoadBindingIcon();
            // Bindings are gathered before the new trinket is added. A null composition falls back
            // to the vanilla icon, and with no vanilla icon the result is null.
            Sprite composed = vanillaIcon != null ? BindingTile.Compose(vanillaIcon, allBindings) ?? vanillaIcon : null;
            var icon = composed ?? FogIcon.Create(trinketTemplate.icon);
            if (icon != null) trinket.icon = icon;
            trinket.hideFlags = HideFlags.DontUnloadUnusedAsset;

            var db = ScriptableObject.CreateInstance<WKAssetDatabase>();
            db.id = DatabaseId;
            db.name = DatabaseId;
            db.perkAssets = new List<Perk> { perk };
            db.trinketAssets = new List<Trinket> { trinket };
            db.hideFlags = HideFlags.DontUnloadUnusedAsset;
            CL_AssetManager.AddNewDatabase(DatabaseId, db);

            // The Contains check keeps the trinket from being added to a list twice.
            foreach (var l in lists)
                if (!l.bindings.Contains(trinket)) l.bindings.Add(trinket);

            Perk = perk;
            Trinket = trinket;
            Registered = true;
            Plugin.Log.LogInfo($"FogBinding: registered {TrinketName} in {lists.Count} trinket lists.");
        }

        // Is the binding selected on the player right now?
        public static bool IsSelectedOnPlayer(ENT_Player p)
        {
            return p != null && p.HasPerk(PerkId);
        }

        // May this run be an endless fog run at all?
        public static bool OnForThisRun()
        {
            // An already active run stays on.
            if (FogState.Active) return true;
            // The config override skips the gamemode and competitive checks.
            if (FogConfig.ForceEnableWithoutBinding.Value) return true;
            try
            {
                var gm = CL_GameManager.GetCurrentGamemode();
                // With no gamemode, or a competitive one while DisableInCompetitive is set, the
                // mode stays off.
                if (gm == null || (FogConfig.DisableInCompetitive.Value && gm.IsCompetitive())) return false;
                var tl = StatManager.saveData.GetGamemodeTrinkets(gm.GetGamemodeName(true));
                return tl != null && tl.Contains(TrinketName);
            }
            catch { return false; }
        }
    }
}
