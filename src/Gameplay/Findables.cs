/*
 * Hides randomly chosen RE9 guns at inside AI nodes a few seconds after the game's own scrap
 * spawn, on the host only. The Harmony postfix on SpawnScrapInLevel calls LevelReady, which arms a
 * timer four seconds ahead and captures the map seed. Plugin's per-frame host update calls Tick,
 * which disarms the timer and runs Spawn exactly once. Reset, called on session start and level
 * load, disarms it too. The two static fields spawnAt and seed are the only state these methods
 * share.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using RE9Gameplay.Data;
using RE9Gameplay.Weapons;
using ResidentEvil.API;
using UnityEngine;

namespace RE9Gameplay.Gameplay
{
    /// <summary>Hides RE9 guns inside the facility on each landing (host only). The pool
    /// is the registered RE9 guns, weighted by weapons.json "findWeight", optionally without
    /// guns that every RE player already owns.</summary>
    internal static class Findables
    {
        /// <summary>
        /// Captured in LevelReady so that Spawn, run later, draws from the landing's map seed;
        /// equal seeds, pool and nodes give equal picks.
        /// </summary>
        private static int seed;

        public static void Reset()
        {
            // -1 means nothing scheduled, so a pending spawn from a previous level can't fire in
            // the new one.
            spawnAt = -1f;
        }

        /// <summary>Called once per level (host), after the vanilla scrap spawn.</summary>
        public static void LevelReady()
        {
            if (!Plugin.Cfg.FindablesEnabled.Value || !GameApi.IsHost) return;
            // The four-second delay is measured on the realtime clock, which is the same clock
            // Plugin passes to Tick.
            spawnAt = Time.realtimeSinceStartup + 4f;
            seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : Environment.TickCount;
        }

        public static void Tick(float now)
        {
            // The timer is cleared before Spawn runs, so a throwing Spawn is logged once and not
            // retried every frame.
            if (spawnAt < 0f || now < spawnAt) return;
            spawnAt = -1f;
            try { Spawn(); }
            catch (Exception e) { Plugin.Log.LogError("Findable spawn failed: " + e); }
        }

        private static void Spawn()
        {
            // Checked again because Spawn runs seconds after LevelReady, and host status may have
            // changed in between.
            if (!GameApi.IsHost) return;
            if (!GameApi.IsContentCompatible)
            {
                Plugin.Log.LogWarning("Findables skipped: add-on catalogs do not match in this lobby");
                return;
            }
            var rm = RoundManager.Instance;
            var nodes = rm != null ? rm.insideAINodes : null;
            if (nodes == null || nodes.Length == 0)
            {
                Plugin.Log.LogWarning("Findables skipped: no inside AI nodes on this moon");
                return;
            }

            // The map seed is mixed with a fixed constant, so this stream differs from anything
            // else seeded with the raw map seed.
            var rng = new System.Random(seed ^ 0x5E9A11);
            HashSet<string> everyone = OwnedByEveryone();

            var pool = new List<KeyValuePair<string, float>>();
            float total = 0f;
            foreach (WeaponEntry e in WeaponRegistry.Registered)
            {
                if (e.FindWeight <= 0f) continue;
                // If the owned set is empty (no RE players), nothing is skipped here.
                if (Plugin.Cfg.SkipOwnedFindables.Value && everyone.Contains(e.ItemId)) continue;
                pool.Add(new KeyValuePair<string, float>(e.ItemId, e.FindWeight));
                total += e.FindWeight;
            }
            // An empty pool or a zero total weight places nothing, and there is no log message for
            // it.
            if (pool.Count == 0 || total <= 0f) return;

            int rolls = Mathf.Max(0, Plugin.Cfg.FindablesPerLanding.Value);
            float chance = Mathf.Clamp01(Plugin.Cfg.FindableChance.Value);

            var used = new HashSet<int>();
            int placed = 0;
            for (int i = 0; i < rolls; i++)
            {
                // The roll passes when the draw is at most chance. At 1, every roll passes because
                // NextDouble is below 1. At 0.7, about seven rolls in ten pass.
                if (rng.NextDouble() > chance) continue;

                // Weighted pick: with weights A=1 and B=3, total 4, a draw of 0.5 gives pick 2.
                // Subtracting A leaves 1, which is still positive; subtracting B leaves -2, so B
                // is chosen. The last entry is preset as a fallback in case float rounding leaves
                // pick slightly above zero.
                double pick = rng.NextDouble() * total;
                string itemId = pool[pool.Count - 1].Key;
                foreach (var kv in pool)
                {
                    pick -= kv.Value;
                    if (pick <= 0)
                    {
                        itemId = kv.Key;
                        break;
                    }
                }

                int node = -1;
                // Up to 12 random tries for a node that is non-null and not yet used this landing.
                // If every try fails, the roll is dropped, so no two guns share a node.
                for (int t = 0; t < 12; t++)
                {
                    int n = rng.Next(nodes.Length);
                    if (nodes[n] == null || !used.Add(n)) continue;
                    node = n;
                    break;
                }
                if (node < 0) continue;

                Vector3 at = nodes[node].transform.position;
                Result r = GameApi.SpawnPickup(itemId, 1, new Position(at.x, at.y, at.z));
                if (r.Success) placed++;
                else Plugin.Log.LogWarning("Could not place " + itemId + ": " + r.Message);
            }
            if (placed > 0) Plugin.Log.LogInfo("Placed " + placed + " RE9 gun(s) in the facility");
        }

        /// <summary>Catalogue ids carried by every connected RE player (empty if there are none).</summary>
        private static HashSet<string> OwnedByEveryone()
        {
            // The first RE player's items seed the set, and each later player's items intersect
            // it. A player with no items therefore empties the set.
            var owned = new HashSet<string>();
            var sr = StartOfRound.Instance;
            if (sr == null || sr.allPlayerScripts == null) return owned;

            bool first = true;
            foreach (PlayerControllerB p in sr.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled) continue;
                PlayerSnapshot snap = GameApi.GetPlayer(p.actualClientId);
                if (snap == null || !snap.IsResidentEvilMode) continue;

                var mine = new HashSet<string>();
                if (snap.Items != null)
                {
                    foreach (ItemSnapshot it in snap.Items)
                    {
                        if (it?.ItemId != null) mine.Add(it.ItemId);
                    }
                }
                if (first)
                {
                    owned.UnionWith(mine);
                    first = false;
                }
                else
                {
                    owned.IntersectWith(mine);
                }
            }
            return owned;
        }

        /// <summary>
        /// A realtimeSinceStartup timestamp at which Tick spawns, or -1 when idle.
        /// </summary>
        private static float spawnAt = -1f;
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    internal static class SpawnScrapPatch
    {
        /// <summary>
        /// Runs after the game's scrap spawn. The catch keeps a failure from propagating into the
        /// game's method.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix()
        {
            try { Findables.LevelReady(); }
            catch (Exception e) { Plugin.Log.LogError("Findables hook: " + e.Message); }
        }
    }
}
