/*
 * Harmony patches decide, on the player's first hit against an eligible denizen, whether it is a
 * phantom, and cancel hits on phantoms. Player damage is booked per denizen instance ID by a
 * prefix that snapshots health and a postfix that records the loss. Booking happens for every
 * attributed loss, so health a foe took before it was exposed is also returned. A phantom runs the
 * Dissolve coroutine: it is frozen and silenced, faded out, and the owed health is healed before
 * the foe is marked dead and destroyed. ResetRun clears the per-foe state shared by these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SubStructureFog {

    // Some of the foes you hit do not exist at all: rolled once per foe, on the player's hit,
    // a phantom takes no damage, fades out over a few seconds, and the health it cost you
    // comes back.
    [HarmonyPatch]
    public static class PhantomEnemies {

        // The kinds of denizen that can turn out to be phantoms.
        private static readonly HashSet<string> Allowed = new HashSet<string> {
            "DEN_Barnacle", "DEN_Barnacle_Zombie", "DEN_BasicDenizen", "DEN_BasicDenizen_Flier",
            "DEN_BasicDenizen_Flier_Swarm", "DEN_BasicFlier", "DEN_Bloodbug", "DEN_Crawler",
            "DEN_Gasbag", "DEN_Hopper", "DEN_Hopper_Tick", "DEN_Phage", "DEN_Strider",
            "DEN_Tracker", "DEN_Turret", "DEN_Drone", "DEN_Ravelin", "DEN_PathSteerer", "DEN_VentThing",
        };

        /// <summary>
        /// Instance IDs of foes whose phantom roll has been made, so each foe is rolled at most
        /// once.
        /// </summary>
        private static readonly HashSet<int> rolled = new HashSet<int>();
        /// <summary>
        /// Health lost to each foe, keyed by instance ID and refunded if that foe dissolves.
        /// </summary>
        private static readonly Dictionary<int, float> damageTaken = new Dictionary<int, float>();
        /// <summary>
        /// Foes whose fade is under way; hits on them are swallowed.
        /// </summary>
        private static readonly HashSet<Denizen> dissolving = new HashSet<Denizen>();

        public static int Dissolving => dissolving.Count;

        // Forget everything from the previous run.
        public static void ResetRun() {
            rolled.Clear();
            damageTaken.Clear();
            dissolving.Clear();
        }

        // The player's hit on a foe decides, once per foe, whether it was ever there.
        [HarmonyPatch(typeof(GameEntity), "Damage")]
        [HarmonyPrefix]
        private static bool OnEntityDamage(GameEntity __instance, Damageable.DamageInfo info) {
            try {
                var d = __instance as Denizen;
                // Returning true lets the game's own Damage run; only player hits on denizens are
                // considered, but a foe already melting absorbs every hit.
                if (d == null || info == null) return true;
                // Checked before the config and state tests so a fade already started keeps
                // absorbing hits even if the option is turned off meanwhile.
                if (dissolving.Contains(d)) return false;   // already melting
                if (!(info.sourceEntity is ENT_Player)) return true;
                if (!FogConfig.PhantomEnabled.Value || !FogState.Active || FogState.Medicated) return true;
                if (!Eligible(d)) return true;
                // The foe is marked before the chance roll, so a foe that rolls real stays real
                // for every later hit; ineligible foes are never marked.
                if (!rolled.Add(d.GetInstanceID())) return true;

                float[] chance = FogConfig.Floats(FogConfig.PhantomChanceByStage, 4, 0f);
                // The chance for the current FogState.Stage is drawn from the configured per-stage
                // list.
                if (!FogState.Rng.Chance(chance[FogState.Stage])) return true;

                // Runs on the game manager, which keeps the fade going independently of the
                // denizen's own components.
                CL_GameManager.gMan.StartCoroutine(Dissolve(d));
                return false;   // the hit goes nowhere
            } catch (Exception e) {
                Plugin.Log.LogError("PhantomEnemies hit: " + e);
                // On error the hit goes through as normal.
                return true;
            }
        }

        // Health the player loses is booked to the foe that caused it, or the nearest one,
        // and given back if that foe turns out to be a phantom.
        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        [HarmonyPrefix]
        private static void BeforePlayerHit(ENT_Player __instance, out float __state) {
            // Harmony hands this snapshot to the postfix as its __state.
            __state = __instance.health;
        }

        [HarmonyPatch(typeof(ENT_Player), "Damage")]
        [HarmonyPostfix]
        private static void AfterPlayerHit(ENT_Player __instance, Damageable.DamageInfo info,
                                           float __state) {
            try {
                float lost = __state - __instance.health;
                // Heals or blocked hits leave lost at zero or below and book nothing.
                if (lost <= 0f || info == null) return;

                // Blame goes to the source entity, then to a denizen above the source object, then
                // to the nearest eligible foe within 4 units. Health 100 dropping to 85 adds 15 to
                // that foe's total.
                Denizen maker = info.sourceEntity as Denizen;
                if (maker == null && info.sourceObject != null)
                    maker = info.sourceObject.GetComponentInParent<Denizen>();
                if (maker == null) maker = Nearest(__instance.transform.position, 4f);
                if (maker == null) return;

                int id = maker.GetInstanceID();
                damageTaken.TryGetValue(id, out float owed);
                damageTaken[id] = owed + lost;
            } catch (Exception e) {
                Plugin.Log.LogError("PhantomEnemies damage: " + e);
            }
        }

        private static Denizen Nearest(Vector3 p, float radius) {
            Denizen best = null;
            // Starting the best distance at the radius means only foes strictly inside it can win;
            // none found gives null.
            float bestD = radius;
            foreach (var d in UnityEngine.Object.FindObjectsOfType<Denizen>()) {
                if (!Eligible(d)) continue;
                float dist = Vector3.Distance(d.transform.position, p);
                if (dist < bestD) { bestD = dist; best = d; }
            }
            return best;
        }

        /// <summary>
        /// Caches the alwaysTargetPlayer field per denizen type, including null when a type has
        /// none, so each type is looked up only once.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> alwaysTarget = new Dictionary<Type, FieldInfo>();

        // Passive foes and foes that always target the player are never phantoms.
        private static bool Eligible(Denizen d) {
            // Matches the exact runtime type name, so subclasses not named in Allowed are
            // excluded.
            if (d == null || d.dead || !Allowed.Contains(d.GetType().Name)) return false;
            if (d.name.IndexOf("Passive", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // Cached reflection lookup -- this is called on EVERY damage event (hot path).
            Type t = d.GetType();
            if (!alwaysTarget.TryGetValue(t, out FieldInfo af))
                alwaysTarget[t] = af = t.GetField("alwaysTargetPlayer",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Only a bool field that is set disqualifies the foe.
            if (af != null && af.FieldType == typeof(bool) && (bool)af.GetValue(d)) return false;
            return true;
        }

        private static IEnumerator Dissolve(Denizen d) {
            // Added first so any hit arriving during the fade is cancelled.
            dissolving.Add(d);
            // Cleans the object name for the log, so "Denizen_Crawler(Clone)" becomes "Crawler".
            string name = d.name.Replace("(Clone)", "").Replace("Denizen_", "").Replace("_", " ");

            ENT_Player player = ENT_Player.GetPlayer();
            using (FogSilence.Scope()) {
                // The grapple is released before the foe's scripts are disabled below.
                if (player != null && d is AIGameEntity.Grappler grappler) {
                    // Releases any hold AND unlocks the controls a grappling foe had taken.
                    try { player.SetGrappled(false, grappler); } catch { }
                }
                // Brain off, body left on: every game script on it stops.
                foreach (var mb in d.GetComponentsInChildren<MonoBehaviour>()) {
                    // Only components from the game's own assembly are disabled, so components
                    // from other assemblies on the object keep running.
                    if (mb != null && mb.GetType().Assembly == typeof(Denizen).Assembly)
                        mb.enabled = false;
                }

                // Velocity zeroed, kinematic, so nothing drifts or tumbles while it fades.
                foreach (var rb in d.GetComponentsInChildren<Rigidbody>()) {
                    // Velocity is zeroed before the body turns kinematic.
                    rb.linearVelocity = Vector3.zero;
                    rb.isKinematic = true;
                }
                // Goes silent.
                foreach (var a in d.GetComponentsInChildren<AudioSource>()) a.Stop();
            }

            // Particle renderers are left out of the fade.
            var renderers = d.GetComponentsInChildren<Renderer>()
                .Where(r => r != null && r.GetType().Name != "ParticleSystemRenderer")
                .ToList();
            var mpb = new MaterialPropertyBlock();
            var colors = new Dictionary<Renderer, Color>();
            foreach (var r in renderers) {
                // The original material is kept so its tint can be read after UseFadeMaterials
                // swaps the materials.
                var keep = r.sharedMaterial;
                Util.UseFadeMaterials(r, r.sharedMaterials, mpb);
                // Without GameFade, textured foes start light grey and untextured ones dark
                // reddish grey.
                Color c = Util.GameFade ? Util.TintOf(keep) :
                    (keep != null && keep.mainTexture != null ? new Color(0.95f, 0.95f, 0.95f, 1f)
                                                              : new Color(0.45f, 0.4f, 0.4f, 1f));
                colors[r] = c;
                r.GetPropertyBlock(mpb);
                // Full strength at k = 1 so the first frame matches before the fade begins.
                mpb.SetColor("_Color", Util.FadeColor(c, 1f, r.bounds.center));
                r.SetPropertyBlock(mpb);
            }

            float t = 0f;
            float dur = FogConfig.PhantomFadeSeconds.Value;
            Vector3 scale0 = d.transform.localScale;
            // Uses scaled delta time, so a paused game pauses the fade; the loop also ends early
            // if the foe is destroyed elsewhere. A duration of zero or less skips the fade.
            while (t < dur && d != null) {
                t += Time.deltaTime;
                // k runs from 1 to 0: with a 3 second fade, at t = 1.5 k is 0.5 and scale is 0.95
                // of the original.
                float k = 1f - Mathf.Clamp01(t / dur);
                foreach (var r in renderers) {
                    if (r == null) continue;
                    r.GetPropertyBlock(mpb);
                    mpb.SetColor("_Color", Util.FadeColor(colors[r], k, r.bounds.center));
                    r.SetPropertyBlock(mpb);
                }
                // Shrinks a little as it fades.
                d.transform.localScale = scale0 * Mathf.Lerp(0.9f, 1f, k);
                yield return null;
            }

            if (d != null) {
                int key = d.GetInstanceID();
                damageTaken.TryGetValue(key, out float owed);

                // Heals the full amount booked against this foe across all earlier hits.
                if (owed > 0f && player != null) player.Heal(owed);

                using (FogSilence.Scope()) {
                    // Set before _OnDeath so listeners, and Eligible, already see the foe as dead.
                    d.dead = true;
                    // Let whatever listens for a death hear of this one.
                    try {
                        d._OnDeath?.Invoke(d);
                    } catch (Exception e) {
                        Plugin.Log.LogWarning("PhantomEnemies: _OnDeath: " + e.Message);
                    }
                    UnityEngine.Object.Destroy(d.gameObject);
                }

                // Health is shown with at most one decimal, so 15 reads "+15 health back".
                MutationLog.Add("phantom-enemy", owed > 0
                    ? $"the {name} was never there (+{owed:0.#} health back)"
                    : $"the {name} was never there");
            }

            // Runs even if the foe was destroyed during the fade, so the set does not keep it.
            dissolving.Remove(d);
        }
    }
}
