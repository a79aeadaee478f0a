/*
 * A bag mechanic with MinStage 2 that moves one item between a pouch and the loose bag.
 * GetCandidates offers each possible move as a Candidate whose Target is a Move. CanExecuteNow
 * allows execution only while AttentionGuard permits touching the bag with empty hands. Execute
 * re-checks the move, performs it inside a FogSilence scope, and returns a short description, or
 * null when it did nothing.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SubStructureFog
{
    // A bag item moves to the other place, by itself: out of its pouch into
    // the bag, or from the bag into a pouch with room.
    internal sealed class MisplaceMechanic : IMechanic
    {
        public string Id => "misplace";
        public string Title => "Misplaced";
        public FogCategory Category => FogCategory.Bag;
        public bool Enabled => FogConfig.MisplaceEnabled.Value;
        public int MinStage => 2;

        /// <summary>
        /// Only one of From and To is set: From for a pouch-to-bag move, To for a bag-to-pouch
        /// move.
        /// </summary>
        private sealed class Move { public Item Item; public Inventory.Pouch From, To; }

        public IEnumerable<Candidate> GetCandidates()
        {
            var inv = Inventory.instance;
            if (inv == null || inv.bagItems == null) yield break;

            var pouches = inv.GetAllPouches().Where(p => p != null).ToList();

            // Iterates a copy of bagItems. Every non-null item that is not in use has its clock
            // entry started if it has none, even when no move is offered for it.
            foreach (var it in inv.bagItems.ToList())
            {
                if (it == null || it.HasInUseTag()) continue;    // an item in use is never touched

                // Already in a pouch -> out into the bag, but only the item
                // at the front of its pouch.
                var holder = pouches.FirstOrDefault(p => p.pouchItems.Contains(it));
                var key = Patches.ItemKey(it);
                EntityClock.TouchIfNew(key);

                if (holder != null)
                {
                    if (holder.pouchItems.Count == 0 || !ReferenceEquals(holder.pouchItems[0], it)) continue;
                    yield return new Candidate
                    {
                        Key = key,
                        Label = Util.Pretty(it.prefabName) + " out of pouch",
                        Target = new Move { Item = it, From = holder }
                    };
                    continue;
                }

                // Sitting free in the bag -> into a pouch, if one has room.
                var pouch = pouches.FirstOrDefault(p => p.CanAddItemToPouch(it));
                if (pouch == null) continue;
                yield return new Candidate
                {
                    Key = key,
                    Label = Util.Pretty(it.prefabName) + " into pouch",
                    Target = new Move { Item = it, To = pouch }
                };
            }
        }

        public bool CanExecuteNow(Candidate c)
        {
            // Only while the bag may be touched and the hands are empty.
            return AttentionGuard.CanTouchBag() && AttentionGuard.HandsEmpty();
        }

        public string Execute(Candidate c)
        {
            var inv = Inventory.instance;
            var mv = c.Target as Move;
            // The candidate may be stale by now, so the item must still be in the bag.
            if (inv == null || mv == null || mv.Item == null || !inv.bagItems.Contains(mv.Item)) return null;

            var drop = mv.Item.GetDropObject();
            if (drop == null) return null;                  // no object for it: leave it be
            var name = Util.Pretty(mv.Item.prefabName);

            // While the scope is open, Patches drops player sounds and ignores bag-close and
            // item-to-hand events.
            using (FogSilence.Scope())
            {
                if (mv.From != null)
                {
                    // Bails out if the item has left that pouch since the candidate was built.
                    if (!mv.From.pouchItems.Contains(mv.Item)) return null;

                    mv.From.RemoveItemFromPouch(mv.Item);
                    // Put it at a random spot in the bag.
                    var a = FogState.Rng.Range(0f, Mathf.PI * 2f);
                    // The vector (cos a, sin a, 1) has length √2, so every spot lies 1.6 from the
                    // bag origin with z at about 1.13. For example, a = 0 gives about (1.13, 0,
                    // 1.13).
                    var pos = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 1f).normalized * 1.6f;
                    drop.gameObject.SetActive(true);
                    drop.transform.localPosition = pos;
                    // bagPosition is kept equal to the drop object's local position, and
                    // encumbrance is recomputed once the item is loose.
                    mv.Item.bagPosition = pos;
                    inv.CalculateEncumberance();
                    return name + ": pouch -> bag";
                }

                // To a pouch with room.
                if (mv.To == null || !mv.To.CanAddItemToPouch(mv.Item)) return null;
                mv.To.AddItemToPouch(mv.Item);
                return name + ": bag -> pouch";
            }
        }
    }
}
