/*
 * Harmony hooks that feed game events to the fog's state. Bag-close, perk and vendor times go to
 * AttentionGuard; item pickups, item-to-hand moves and new perks touch EntityClock; and eating,
 * dropping, placing and buying go to ActionMemory. Player sounds are skipped while FogSilence is
 * active, and the same flag keeps the fog's own moves from counting as bag closes or item uses.
 * Several recorders run through Safe or SafeEcho, which log an exception instead of letting it
 * reach the game method. ItemKey builds the shared item key that Patches and the bag mechanics use
 * for EntityClock.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SubStructureFog
{
    //
    // Harmony patches: every place a fog can be felt.
    //
    [HarmonyPatch]
    internal static class Patches
    {
        // ---- bind the cast once the asset database is up ------------------

        [HarmonyPostfix, HarmonyPatch(typeof(CL_AssetManager), nameof(CL_AssetManager.InitializeAssetManager))]
        private static void AssetManagerReady() => FogBinding.TryRegister();

        // ---- remember when the player last closed the bag ------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.HideInventory))]
        private static void BagClosed()
        {
            if (!FogSilence.Active) AttentionGuard.LastBagClosed = FogState.RunTime;
        }

        // ---- player sounds: silenced during the fog's own moves, echoed otherwise

        [HarmonyPrefix, HarmonyPatch(typeof(UT_AudioClipHandler), nameof(UT_AudioClipHandler.PlaySound), new Type[] { typeof(string) })]
        private static bool Sound1(UT_AudioClipHandler __instance, string sound)
        {
            if (FogSilence.Active) return false;    // the fog's own moves make no sound
            SafeEcho(__instance, sound);            // never let an echo exception cancel the REAL sound
            return true;
        }
        /// <summary>
        /// Returning false skips the original PlaySound. Harmony binds parameters by name, so the
        /// float argument of this overload can be left out.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(UT_AudioClipHandler), nameof(UT_AudioClipHandler.PlaySound), new Type[] { typeof(string), typeof(float) })]
        private static bool Sound2(UT_AudioClipHandler __instance, string sound)
        {
            if (FogSilence.Active) return false;    // the fog's own moves make no sound
            SafeEcho(__instance, sound);
            return true;
        }
        private static void SafeEcho(UT_AudioClipHandler h, string sound)
        {
            try { SoundEcho.OnPlayed(h, sound); }
            catch (Exception e) { Plugin.Log.LogError("SoundEcho: " + e); }
        }

        // ---- using an item resets its clock --------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Item_Object), nameof(Item_Object.OnPickup))]
        private static void ItemPicked(Item_Object __instance)
        {
            // Picking up a world object touches the clock of the item data it carries.
            var it = __instance != null ? __instance.itemData : null;
            if (it != null) EntityClock.Touch(ItemKey(it));
        }

        // A disguised item gets its original look back before it goes into
        // the hand.
        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItemToHand),
            new Type[] { typeof(Item), typeof(ENT_Player.Hand) })]
        private static void BeforeItemToHand(Item i)
        {
            try
            {
                // Runs before the game adds the item to the hand, so the drop object shows its own
                // look when held. A failure is logged and the hand change still goes ahead.
                if (i != null) WorldDisguise.Restore(i.GetDropObject());
            }
            catch (Exception e) { Plugin.Log.LogError("Disguise restore: " + e); }
        }

        /// <summary>
        /// Pairs with the prefix above: the prefix restores the look before the move, and this
        /// postfix records the use after it.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItemToHand),
            new Type[] { typeof(Item), typeof(ENT_Player.Hand) })]
        private static void ItemToHand(Item i)
        {
            if (i == null) return;
            if (FogSilence.Active) return;   // the fog's own moves are not a use
            EntityClock.Touch(ItemKey(i));
            BagBlur.Clear(i);   // using it clears the blur too
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ENT_Player), nameof(ENT_Player.AddPerk))]
        private static void PerkAdded(Perk perk)
        {
            // The perk-change time is stamped even when perk is null.
            AttentionGuard.LastPerkChange = FogState.RunTime;
            // The key matches the one PerkFade.StageFor ages, so a new perk stays unfaded until
            // PerkFadeFreshSeconds have passed.
            if (perk != null) EntityClock.Touch("perk:" + perk.id);     // fresh perks show true for a while
        }

        // ---- memory needs to know what has actually been USED -------------

        [HarmonyPrefix, HarmonyPatch(typeof(HandItem_Food), nameof(HandItem_Food.Eat))]
        private static void AteFood(HandItem_Food __instance)
            => Safe(() => ActionMemory.RecordEat(__instance.item));

        [HarmonyPrefix, HarmonyPatch(typeof(HandItem_Buff), nameof(HandItem_Buff.StartBuff))]
        private static void UsedBuffItem(HandItem_Buff __instance) => Safe(() =>
        {
            var item = __instance.item;
            // Pill-tagged buff items also notify FogState before being recorded as eaten, the same
            // as food.
            if (item != null && item.HasTag("pills")) FogState.OnPillItemUsed();
            ActionMemory.RecordEat(item);
        });

        [HarmonyPrefix, HarmonyPatch(typeof(Inventory), nameof(Inventory.DropItemIntoWorld))]
        private static void Dropped(Item item) => Safe(() =>
        {
            // As a prefix, this clears the blur and records the drop before the game's drop code
            // runs.
            BagBlur.Clear(item);
            ActionMemory.RecordDrop(item);
        });

        [HarmonyPostfix, HarmonyPatch(typeof(M_Level), nameof(M_Level.AddPlacedObject))]
        private static void Placed(GameObject o) => Safe(() => ActionMemory.RecordPlaced(o));

        // The attention guard keeps track of the last vendor buy.
        [HarmonyPostfix, HarmonyPatch(typeof(ENV_VendingMachine), nameof(ENV_VendingMachine.Buy),
            new Type[] { typeof(int), typeof(bool), typeof(bool) })]
        private static void VendorBuy(ENV_VendingMachine __instance, int i)
        {
            // Stamped outside Safe, so the time still updates if recording the buy throws.
            AttentionGuard.LastVendorUse = FogState.RunTime;
            Safe(() => ActionMemory.RecordBuy(__instance, i));
        }

        /// <summary>
        /// Catches and logs any exception from a recorder, so a recorder failure does not abort the
        /// patched game method.
        /// </summary>
        private static void Safe(Action a)
        { try { a(); } catch (Exception e) { Plugin.Log.LogError("Record: " + e); } }

        [HarmonyPostfix, HarmonyPatch(typeof(M_Level), nameof(M_Level.OnEnter))]
        private static void LevelEntered(M_Level __instance) => Safe(() => LevelCopyPatches.OnEnter(__instance));

        // ---- shared keying (used by the patches above) ---------------------

        public static string ItemKey(Item d)
        {
            // The item's GUID; the name is the fallback for items that were
            // never given one.
            return "item:" + (string.IsNullOrEmpty(d.itemGUID) ? d.prefabName : d.itemGUID);
        }
    }
}
