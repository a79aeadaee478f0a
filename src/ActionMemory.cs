/*
 * Records what the player eats, drops, places and buys while the fog is active, and lets five
 * mechanics replay those actions later as echoes. Each record gets a key stamped through
 * EntityClock, and each list keeps only its 30 newest entries. A mechanic offers a record as a
 * Candidate only once it is old enough and still within the configured maximum age. It checks
 * conditions again in CanExecuteNow and Execute, and marks the record so it is not offered again.
 * The mod's own changes run inside FogSilence scopes, which the Record methods skip, except
 * RecordPlaced, which marks such holds as Ours instead.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SubStructureFog
{
    /// <summary>
    /// One ledger of what the player did with their bag, kept for the echoes - food that comes back, a dropped thing that comes
    /// back, a placed thing that vanishes or appears a second time, a bought slot that is in stock again.
    /// </summary>
    public static class ActionMemory
    {
        /// <summary>
        /// Stores only the prefab name of the eaten food, so AddPrefabToBag can later build a new
        /// copy.
        /// </summary>
        public sealed class Eaten { public string Prefab; public string Key; public bool Used; }
        public sealed class Dropped { public Item Item; public string Key; public bool Used; }

        /// <summary>A placed hold. Ours is set when it was placed while the mod itself was acting.</summary>
        public sealed class Placed
        {
            public GameObject Obj;
            public string Key;
            public bool Vanished;
            public bool Phantomed;
            public bool Ours;
        }

        public sealed class Bought { public ENV_VendingMachine Vendor; public int Index; public string Key; public bool Used; }

        public static readonly List<Eaten> Eats = new List<Eaten>();
        public static readonly List<Dropped> Drops = new List<Dropped>();
        public static readonly List<Placed> Places = new List<Placed>();
        public static readonly List<Bought> Buys = new List<Bought>();
        /// <summary>
        /// Feeds NewKey and is not cleared by ResetRun, so keys stay unique across runs.
        /// </summary>
        private static int counter;

        public static void ResetRun()
        {
            Eats.Clear(); Drops.Clear(); Places.Clear(); Buys.Clear();
        }

        /// <summary>
        /// Keys look like "eat:0" or "drop:1"; the shared counter makes each one distinct, and the
        /// key is stamped in EntityClock when created so that Fresh and the mechanics can read its
        /// Age.
        /// </summary>
        private static string NewKey(string kind) { string k = kind + ":" + (counter++); EntityClock.Touch(k); return k; }

        /// <summary>
        /// Called after every Add, so a list never exceeds 30: the 31st entry pushes out the
        /// oldest.
        /// </summary>
        private static void Trim<T>(List<T> l) { if (l.Count > 30) l.RemoveAt(0); }

        /// <summary>
        /// Upper bound on age; each mechanic also sets its own lower bound, so a record is offered
        /// only inside that window, e.g. between 10 seconds and the maximum for eaten food.
        /// </summary>
        public static bool Fresh(string key) { return EntityClock.Age(key) <= FogConfig.EchoMaxActionAgeSeconds.Value; }

        public static void RecordEat(Item item)
        {
            if (!FogState.Active || FogSilence.Active || item == null || string.IsNullOrEmpty(item.prefabName)) return;
            if (!item.HasTag("food")) return;
            Eats.Add(new Eaten { Prefab = item.prefabName, Key = NewKey("eat") });
            Trim(Eats);
        }

        /// <summary>Remembers a dropped item, except required, artifact, trinket, innate and key items.</summary>
        public static void RecordDrop(Item item)
        {
            if (!FogState.Active || FogSilence.Active || item == null) return;
            if (item.HasTag("required") || item.HasTag("artifact") || item.HasTag("trinket")
                || item.HasTag("innate") || item.HasTag("key")) return;
            Drops.Add(new Dropped { Item = item, Key = NewKey("drop") });
            Trim(Drops);
        }

        /// <summary>Remembers a placed hold; one placed while the mod is silent is marked as its own.</summary>
        public static void RecordPlaced(GameObject o)
        {
            if (!FogState.Active || o == null) return;
            if (o.GetComponent<CL_Handhold>() == null) return;
            // Unlike the other Record methods, this one also runs while FogSilence is active, so
            // holds the mod places are recorded but flagged Ours.
            Places.Add(new Placed { Obj = o, Key = NewKey("placed"), Ours = FogSilence.Active });
            Trim(Places);
        }

        /// <summary>Remembers a vending slot that has gone out of stock.</summary>
        public static void RecordBuy(ENV_VendingMachine v, int i)
        {
            if (!FogState.Active || FogSilence.Active || v == null || v.buttons == null || i < 0 || i >= v.buttons.Length) return;
            // Only a purchase that left the slot unavailable is recorded.
            if (v.buttons[i].available) return;
            Buys.Add(new Bought { Vendor = v, Index = i, Key = NewKey("buy") });
            Trim(Buys);
        }

        /// <summary>A random spot on the bag screen for an item put back into it.</summary>
        public static Vector3 RandomBagPosition()
        {
            // Example: a = 0 gives (1, 0, 1), normalized to about (0.71, 0, 0.71) and scaled by
            // 1.6 to about (1.13, 0, 1.13); every angle lands on a circle of radius about 1.13 at
            // that same depth.
            float a = FogState.Rng.Range(0f, Mathf.PI * 2f);
            return new Vector3(Mathf.Cos(a), Mathf.Sin(a), 1f).normalized * 1.6f;
        }

        /// <summary>Puts a fresh copy of a prefab's item in the bag.</summary>
        public static bool AddPrefabToBag(string prefab)
        {
            Inventory inv = Inventory.instance;
            GameObject o = CL_AssetManager.GetAssetGameObject(prefab, "");
            Item_Object io = o != null ? o.GetComponent<Item_Object>() : null;
            // Returns false if there is no inventory or the prefab has no Item_Object with item
            // data, which leaves the caller's record unused.
            if (inv == null || io == null || io.itemData == null) return false;
            Item item = io.itemData.GetClone(null, false);
            // Added inside a FogSilence scope so the Record methods ignore it; the new item's key
            // is then stamped in EntityClock.
            using (FogSilence.Scope()) inv.AddItemToInventoryScreen(RandomBagPosition(), item, true, false, true);
            EntityClock.Touch(Patches.ItemKey(item));
            return true;
        }
    }

    /// <summary>
    /// Puts eaten food back in the bag once its record is at least 10 seconds old and still fresh.
    /// </summary>
    internal sealed class EchoUneaten : IMechanic
    {
        public string Id => "echo-uneaten";
        public string Title => "Echo: uneaten";
        public FogCategory Category => FogCategory.Bag;
        public bool Enabled => FogConfig.EchoUneatenEnabled.Value;
        public int MinStage => 1;

        public IEnumerable<Candidate> GetCandidates()
        {
            foreach (ActionMemory.Eaten e in ActionMemory.Eats)
            {
                if (e.Used || !ActionMemory.Fresh(e.Key)) continue;
                float age = EntityClock.Age(e.Key);
                if (age < 10f) continue;
                yield return new Candidate { Key = e.Key, Label = Util.Pretty(e.Prefab), Target = e };
            }
        }

        public bool CanExecuteNow(Candidate c) { return AttentionGuard.CanTouchBag(); }

        public string Execute(Candidate c)
        {
            ActionMemory.Eaten e = c.Target as ActionMemory.Eaten;
            // Used is set only after the prefab was added, so a failed attempt leaves the record
            // for a later try.
            if (e == null || e.Used || !ActionMemory.AddPrefabToBag(e.Prefab)) return null;
            e.Used = true;
            return Util.Pretty(e.Prefab) + " you ate is in the bag again";
        }
    }

    internal sealed class EchoDropped : IMechanic
    {
        public string Id => "echo-dropped";
        public string Title => "Echo: dropped";
        public FogCategory Category => FogCategory.Bag;
        public bool Enabled => FogConfig.EchoDroppedEnabled.Value;
        public int MinStage => 1;

        public IEnumerable<Candidate> GetCandidates()
        {
            foreach (ActionMemory.Dropped d in ActionMemory.Drops)
            {
                if (d.Used || d.Item == null || !ActionMemory.Fresh(d.Key)) continue;
                float age = EntityClock.Age(d.Key);
                if (age < 10f) continue;
                // The dropped item's world object must still exist.
                if (d.Item.GetDropObject(false) == null) continue;
                if (d.Item.inventory != null) continue; // already back in a bag
                yield return new Candidate { Key = d.Key, Label = Util.Pretty(d.Item.prefabName), Target = d };
            }
        }

        public bool CanExecuteNow(Candidate c)
        {
            Item_Object n = (c.Target as ActionMemory.Dropped)?.Item?.GetDropObject(false);
            // AttentionGuard must allow a change both in the bag and at the item's world position.
            return n != null && AttentionGuard.CanTouchBag() && AttentionGuard.CanChangeWorldPoint(n.transform.position);
        }

        public string Execute(Candidate c)
        {
            ActionMemory.Dropped d = c.Target as ActionMemory.Dropped;
            Inventory inv = Inventory.instance;
            if (d == null || d.Used || inv == null || d.Item.inventory != null) return null;
            if (d.Item.GetDropObject(false) == null) return null;
            Item fresh = d.Item.GetClone(null, false);
            // The clone is made before the original is destroyed, and both steps run silenced so
            // neither is recorded as a new action.
            using (FogSilence.Scope()) { d.Item.Destroy(false); inv.AddItemToInventoryScreen(ActionMemory.RandomBagPosition(), fresh, true, false, true); }
            d.Used = true;
            return Util.Pretty(fresh.prefabName) + " you dropped is back in the bag";
        }
    }

    /// <summary>
    /// Removes a recorded hold once it is at least 30 seconds old and the camera is 8 or more units
    /// away; holds flagged Ours are not excluded here.
    /// </summary>
    internal sealed class EchoPlacedVanish : IMechanic
    {
        public string Id => "echo-vanish";
        public string Title => "Echo: placed vanishes";
        public FogCategory Category => FogCategory.World;
        public bool Enabled => FogConfig.EchoPlacedVanishEnabled.Value;
        public int MinStage => 1;

        public IEnumerable<Candidate> GetCandidates()
        {
            Camera cam = Camera.main;
            if (cam == null) yield break;
            foreach (ActionMemory.Placed p in ActionMemory.Places)
            {
                if (p.Vanished || p.Obj == null || !ActionMemory.Fresh(p.Key)) continue;
                float age = EntityClock.Age(p.Key);
                if (age < 30f) continue;
                if (Vector3.Distance(cam.transform.position, p.Obj.transform.position) < 8f) continue;
                yield return new Candidate { Key = p.Key, Label = p.Obj.name, Target = p };
            }
        }

        public bool CanExecuteNow(Candidate c)
        {
            ActionMemory.Placed p = c.Target as ActionMemory.Placed;
            return p?.Obj != null && AttentionGuard.CanChangeWorldPoint(p.Obj.transform.position);
        }

        public string Execute(Candidate c)
        {
            ActionMemory.Placed p = c.Target as ActionMemory.Placed;
            if (p == null || p.Obj == null) return null;
            string n = p.Obj.name.Replace("(Clone)", "");
            UnityEngine.Object.Destroy(p.Obj);
            p.Vanished = true;
            return n + " you placed is gone";
        }
    }

    /// <summary>
    /// Adds a second copy beside a recorded hold that is at least 20 seconds old, from stage 2 on,
    /// and skips holds the mod placed itself.
    /// </summary>
    internal sealed class EchoPlacedPhantom : IMechanic
    {
        public string Id => "echo-phantom";
        public string Title => "Echo: placed twice";
        public FogCategory Category => FogCategory.World;
        public bool Enabled => FogConfig.EchoPlacedPhantomEnabled.Value;
        public int MinStage => 2;

        /// <summary>
        /// Public or private instance method, looked up once; if it is missing, the clone is not
        /// registered with its level.
        /// </summary>
        private static readonly MethodInfo AddPlaced =
            typeof(M_Level).GetMethod("AddPlacedObject", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        public IEnumerable<Candidate> GetCandidates()
        {
            foreach (ActionMemory.Placed p in ActionMemory.Places)
            {
                if (p.Phantomed || p.Ours || p.Obj == null || !ActionMemory.Fresh(p.Key)) continue;
                float age = EntityClock.Age(p.Key);
                if (age < 20f) continue;
                yield return new Candidate { Key = p.Key, Label = p.Obj.name, Target = p };
            }
        }

        public bool CanExecuteNow(Candidate c)
        {
            ActionMemory.Placed p = c.Target as ActionMemory.Placed;
            // FindSpot runs here and again in Execute; the position repeats if the surfaces are
            // unchanged, but the random roll is drawn again.
            if (p?.Obj == null || !FindSpot(p.Obj.transform, out Vector3 pos, out Quaternion rot, out Transform surface)) return false;
            return AttentionGuard.CanChangeWorldPoint(pos);
        }

        public string Execute(Candidate c)
        {
            ActionMemory.Placed p = c.Target as ActionMemory.Placed;
            if (p == null || p.Obj == null || !FindSpot(p.Obj.transform, out Vector3 pos, out Quaternion rot, out Transform surface)) return null;
            GameObject e;
            using (FogSilence.Scope())
            {
                // Instantiated under the same parent inside a FogSilence scope, so if the clone's
                // placement is recorded, it is flagged Ours and never phantomed again.
                e = UnityEngine.Object.Instantiate(p.Obj, pos, rot, p.Obj.transform.parent);
                // The clone is attached to the surface it was put on.
                UT_SoftParent sp = e.GetComponent<UT_SoftParent>();
                if (sp != null) sp.Initialize(surface);
                // The clone is registered with its level as a placed object.
                M_Level host = p.Obj.GetComponentInParent<M_Level>();
                // A hold outside any M_Level hierarchy is registered with the current level when
                // the world loader is initialized.
                if (host == null && WorldLoader.initialized) host = WorldLoader.instance.GetCurrentLevel()?.GetLevel();
                if (host != null) AddPlaced?.Invoke(host, new object[] { e });
            }
            p.Phantomed = true;
            return "There are two " + p.Obj.name.Replace("(Clone)", "") + "s where you placed one";
        }

        /// <summary>
        /// Looks for a surface beside the original that faces the same way, trying start points
        /// offset sideways by 1, -1, 1.4, -1.4, 0.8 and -0.8 along the hold's side axis, in that
        /// order.
        /// </summary>
        private static bool FindSpot(Transform orig, out Vector3 pos, out Quaternion rot, out Transform surface)
        {
            pos = default; rot = default; surface = null;
            Vector3 fwd = orig.forward;
            Vector3 side = Vector3.Cross(fwd, Vector3.up);
            // When forward is nearly vertical, its cross product with up is near zero (length
            // under 0.1), so right is used for the side axis instead.
            if (side.sqrMagnitude < 0.01f) side = Vector3.Cross(fwd, Vector3.right);
            side.Normalize();
            Vector3 up = Vector3.Cross(side, fwd).normalized;
            float[] lats = { 1f, -1f, 1.4f, -1.4f, 0.8f, -0.8f };
            foreach (float lat in lats)
            {
                // Example: lat = 1 starts 1 unit to the side, 0.3 up and 0.5 in front of the hold;
                // the ray then runs 1.2 units back, ending 0.7 behind the hold's plane.
                Vector3 start = orig.position + side * lat + up * (lat > 0 ? 0.3f : -0.3f) + fwd * 0.5f;
                // A hit counts only if its normal is within about 45.6 degrees of the original's
                // forward (dot above 0.7).
                if (Physics.Raycast(start, -fwd, out RaycastHit hit, 1.2f) && Vector3.Dot(hit.normal, fwd) > 0.7f)
                {
                    pos = hit.point;
                    // The copy faces out along the surface normal, with a random roll of up to 30
                    // degrees either way.
                    rot = Quaternion.LookRotation(hit.normal) * Quaternion.Euler(0, 0, FogState.Rng.Range(-30f, 30f));
                    surface = hit.collider.transform;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Puts a bought vending slot back in stock once its record is at least 10 seconds old, the
    /// vendor is active and the slot is still empty.
    /// </summary>
    internal sealed class EchoVendor : IMechanic
    {
        public string Id => "echo-vendor";
        public string Title => "Echo: bought";
        public FogCategory Category => FogCategory.Vendors;
        public bool Enabled => FogConfig.EchoVendorEnabled.Value;
        public int MinStage => 1;

        public IEnumerable<Candidate> GetCandidates()
        {
            foreach (ActionMemory.Bought b in ActionMemory.Buys)
            {
                if (b.Used || b.Vendor == null || !b.Vendor.isActiveAndEnabled || !ActionMemory.Fresh(b.Key)) continue;
                float age = EntityClock.Age(b.Key);
                if (age < 10f) continue;
                if (b.Vendor.buttons[b.Index].available) continue; // already back
                yield return new Candidate
                {
                    Key = b.Key,
                    Label = b.Vendor.buttons[b.Index].purchase?.name ?? "slot",
                    Target = b
                };
            }
        }

        public bool CanExecuteNow(Candidate c)
        {
            ActionMemory.Bought b = c.Target as ActionMemory.Bought;
            return b?.Vendor != null && AttentionGuard.CanTouchVendor()
                && AttentionGuard.CanChangeWorldPoint(b.Vendor.transform.position);
        }

        private static readonly MethodInfo UpdateButtons =
            typeof(ENV_VendingMachine).GetMethod("UpdateButtons", BindingFlags.Instance | BindingFlags.NonPublic);

        public string Execute(Candidate c)
        {
            ActionMemory.Bought b = c.Target as ActionMemory.Bought;
            if (b == null || b.Vendor == null || UpdateButtons == null) return null;
            // Index was in range when the purchase was recorded; the private UpdateButtons is then
            // invoked inside a FogSilence scope.
            b.Vendor.buttons[b.Index].available = true;
            using (FogSilence.Scope()) UpdateButtons.Invoke(b.Vendor, null);
            b.Used = true;
            return b.Vendor.buttons[b.Index].purchase?.name + " you bought is in stock again";
        }
    }
}
