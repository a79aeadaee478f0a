/*
 * Checks that the fog effects consult before altering anything the player might notice. The times
 * of the last bag close, vendor use and perk change are public fields set from outside this class.
 * Each CanTouch check passes only once the configured grace period has elapsed on FogState.RunTime
 * since that event. The world-point checks use the main camera's viewport and a physics linecast
 * to decide whether a point is visible or may change unnoticed.
 */

namespace SubStructureFog
{
    public static class AttentionGuard
    {
        /// <summary>
        /// Starting far in the past lets every grace check under 9999 seconds pass before any event
        /// is recorded.
        /// </summary>
        public static float LastBagClosed = -9999f;
        public static float LastVendorUse = -9999f;
        public static float LastPerkChange = -9999f;

        private static float Since(float t) { return FogState.RunTime - t; }

        public static bool BagOpen => Inventory.IsShowingInventory();

        public static bool CanTouchBag() { return !BagOpen && Since(LastBagClosed) >= FogConfig.GraceSeconds.Value; }

        // Your free hands (innate fists don't count).
        public static bool HandsEmpty()
        {
            Inventory inv = Inventory.instance;
            // With no inventory or hand list, the hands count as not empty.
            if (inv == null || inv.itemHands == null) return false;
            foreach (Inventory.ItemHand hand in inv.itemHands)
                if (hand != null && hand.currentItem != null && !hand.currentItem.HasTag("innate")) return false;
            return true;
        }

        public static bool CanTouchPerks() { return Since(LastPerkChange) >= FogConfig.GraceSeconds.Value; }
        public static bool CanTouchVendor() { return Since(LastVendorUse) >= FogConfig.GraceSeconds.Value; }

        public static bool InChamber()
        {
            // Any exception from the loader is treated as not being in a chamber.
            try { return WorldLoader.instance != null && WorldLoader.instance.GetActiveChamber() != null; } catch { return false; }
        }

        // Visibility check: the point is inside the camera's viewport, at a positive depth,
        // and there's nothing between the camera and the point except the point's own
        // owner.
        public static bool IsSeen(UnityEngine.Camera cam, UnityEngine.Vector3 p, UnityEngine.Transform owner)
        {
            UnityEngine.Vector3 v = cam.WorldToViewportPoint(p);
            // z <= 0 means the point is behind the camera; the 0.1 margin counts points slightly
            // past the frame edge as seen.
            if (v.z <= 0f || v.x < -0.1f || v.x > 1.1f || v.y < -0.1f || v.y > 1.1f) return false;
            if (UnityEngine.Physics.Linecast(cam.transform.position, p, out UnityEngine.RaycastHit h))
            {
                // A hit on the owner or one of its children means the camera is looking at the
                // point's own object.
                if (owner != null && h.collider != null && h.collider.transform.IsChildOf(owner)) return true;
                return (h.point - p).sqrMagnitude < 0.36f; // 0.6 m
            }
            return true;
        }

        // A point may be changed when it's far enough from the camera and either outside
        // the frame or hidden behind something.
        public static bool CanChangeWorldPoint(UnityEngine.Vector3 point)
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            if (cam == null) return false;
            UnityEngine.Vector3 eye = cam.transform.position;
            // Never inside arm's reach.
            if (UnityEngine.Vector3.Distance(eye, point) < FogConfig.MinWorldDistance.Value) return false;
            UnityEngine.Vector3 v = cam.WorldToViewportPoint(point);
            // The 0.15 margin is wider than IsSeen's 0.1, so points near the edge are treated as
            // in frame here.
            bool inFrame = v.z > 0f && v.x > -0.15f && v.x < 1.15f && v.y > -0.15f && v.y < 1.15f;
            if (!inFrame) return true;
            // An in-frame point may change only if the linecast hits something more than 0.5 m
            // (squared 0.25) short of it; with no hit at all, the point is in plain view and
            // stays.
            return UnityEngine.Physics.Linecast(eye, point, out UnityEngine.RaycastHit h) && (h.point - point).sqrMagnitude > 0.25f;
        }
    }
}
