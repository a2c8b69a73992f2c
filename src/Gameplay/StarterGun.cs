/*
 * Scans players on the host at most every two seconds and, for each one who is alive,
 * player-controlled and in Resident Evil mode, reads that player's JSON data for this module and
 * looks for a given flag. If the flag is missing, it sets the flag when the player already holds
 * or carries the weapon, or it gives one and sets the flag only if the give succeeds. A failed
 * give is logged once per client, and the next scan retries it. Reset clears the throttle and the
 * set of clients already warned about.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ResidentEvil.API;
using RE9Gameplay.Data;
using RE9Gameplay.Weapons;
using UnityEngine;

namespace RE9Gameplay.Gameplay
{
    /// <summary>
    /// Hands the starter weapon once to every living player in Resident Evil mode, checked by the host every two seconds.
    /// Stands down when StarterPatch has hooked case creation, since that class puts the weapon in place instead.
    /// </summary>
    internal static class StarterGun
    {
        /// <summary>
        /// Key stored in each player's data; renaming it makes every player look unserved, so each
        /// would get the weapon again.
        /// </summary>
        private const string Flag = "starterGiven2";
        /// <summary>
        /// HashSet.Add returns false for a client already present, so the waiting message is
        /// printed once per client until Reset.
        /// </summary>
        private static readonly HashSet<ulong> warned = new HashSet<ulong>();
        /// <summary>
        /// With now = 10 a scan runs and sets this to 12, so calls at 10.5 or 11.9 return early and
        /// the call at 12 scans again.
        /// </summary>
        private static float nextCheck;

        /// <summary>
        /// A zero throttle lets the next Tick with a non-negative time scan at once.
        /// </summary>
        public static void Reset() { nextCheck = 0f; warned.Clear(); }

        public static void Tick(ModuleInfo module, float now)
        {
            if (!Plugin.Cfg.GiveStarter.Value || WeaponRegistry.Starter == null) return;
            if (StarterPatch.Installed) return;                  // that one puts it in place at creation time
            if (!GameApi.IsHost || !GameApi.IsContentCompatible) return;
            if (now < nextCheck) return;
            nextCheck = now + 2f;

            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;
            string id = WeaponRegistry.Starter.ItemId;

            foreach (var p in round.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                ulong client = p.actualClientId;
                var snap = GameApi.GetPlayer(client);
                if (snap == null || !snap.IsResidentEvilMode || snap.IsDead) continue;

                var data = ReadData(module, client);
                if (MiniJson.GetBool(data, Flag, false)) continue;          // already given once

                // Recording the flag here stops a second copy being given, and it stays set even
                // if the player later drops the weapon.
                if (Owns(snap, id)) { MarkGiven(module, client, data); continue; }   // had it already, nothing to give

                // When this fails the flag stays unset, so the same player is retried on the next
                // scan.
                var result = GameApi.GiveItem(client, id, 1);
                if (result.Success)
                {
                    MarkGiven(module, client, data);
                    Plugin.Log.LogInfo("Gave " + WeaponRegistry.Starter.Name + " to client " + client);
                }
                else if (warned.Add(client))
                {
                    Plugin.Log.LogInfo("Starter gun for client " + client + " is waiting: " + result.Message);
                }
            }
        }

        /// <summary>
        /// Counts as owned if the equipped item matches or any non-null carried item has the same
        /// id; a null item list counts only the equipped item.
        /// </summary>
        private static bool Owns(PlayerSnapshot snap, string id)
        {
            if (snap.EquippedItemId == id) return true;
            if (snap.Items == null) return false;
            foreach (var item in snap.Items)
                if (item != null && item.ItemId == id) return true;
            return false;
        }

        internal static Dictionary<string, object> ReadData(ModuleInfo module, ulong client)
        {
            string raw = GameApi.GetPlayerData(module, client);
            // Missing, empty, unparsable or non-object data all produce a fresh empty dictionary,
            // so callers can always add keys to the result.
            if (string.IsNullOrEmpty(raw)) return new Dictionary<string, object>();
            try { return MiniJson.Obj(MiniJson.Parse(raw)) ?? new Dictionary<string, object>(); }
            catch (Exception) { return new Dictionary<string, object>(); }
        }

        private static void MarkGiven(ModuleInfo module, ulong client, Dictionary<string, object> data)
        {
            // Writes into the dictionary that was read, so any other keys already in the player's
            // data are kept when it is saved back.
            data[Flag] = true;
            data["v"] = 1.0;
            var result = GameApi.SetPlayerData(module, client, MiniJson.Write(data));
            // A failed save is only logged; the next scan reads the old data again and repeats the
            // ownership check or the give.
            if (!result.Success) Plugin.Log.LogWarning("Could not save starter flag for client " + client + ": " + result.Message);
        }
    }
}
