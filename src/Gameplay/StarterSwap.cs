/*
 * Patches every instance constructor of RE4Gameplay's Loadout, so each new inventory gets a fresh
 * marker and a kit signature in its SeenPickups list. A polling Tick then swaps that loadout's
 * Handgun card for the Alligator Snapper card when the owning player wears a skin whose id has the
 * re9gameplay: prefix, and swaps it back when they no longer do. All access to the other mod goes
 * through reflection handles that Resolve looks up once and caches in static fields; if any is
 * missing, broken is set and both MarkFresh and Tick do nothing from then on. The kit signature is
 * the sorted list of card kinds, so any change to those kinds after construction, other than this
 * class's own swap, ends tracking for that loadout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using ResidentEvil.API;
using RE9Gameplay.Weapons;
using UnityEngine;

namespace RE9Gameplay.Gameplay
{
    /// <summary>Start a new game in an RE9 suit with the Alligator Snapper instead of
    ///    RE4Gameplay's Handgun.
    ///
    ///    Every freshly built Loadout is marked in its SeenPickups, together with the kit it
    ///    was built with. A periodic tick then swaps the Handgun card for an Alligator Snapper
    ///    card, once per kit, for every player whose suit is one of ours.</summary>
    internal static class StarterSwap
    {
        /// <summary>
        /// The markers are plain strings inside the loadout's own SeenPickups list: FreshMarker
        /// flags a loadout still being followed, the KitPrefix entry carries the kit signature
        /// after the '=', and SnapperMarker records that the Snapper is currently in place.
        /// </summary>
        private const string FreshMarker = "re9gameplay.fresh";
        private const string KitPrefix = "re9gameplay.freshkit=";
        private const string SnapperMarker = "re9gameplay.freshsnapper";
        /// <summary>
        /// Minimum gap between Tick passes, in the same units as Tick's now argument.
        /// </summary>
        private const float PollSeconds = 0.5f;

        /// <summary>
        /// resolved means Resolve has run; broken, once true from a failed lookup or a Tick
        /// exception, is never reset, so the feature stays off.
        /// </summary>
        private static bool resolved, broken;
        /// <summary>
        /// Tick returns at once while now is below this.
        /// </summary>
        private static float next;
        private static FieldInfo sessionInstance, sessionPlayers;
        private static FieldInfo loItems, loSeen, loWeapon, loLoaded;
        private static FieldInfo ciKind, ciX, ciY, ciRotated;
        private static FieldInfo pcAddon;
        private static FieldInfo specAll, specAddon, specName;
        private static MethodInfo findPlayer, characterFor;
        private static MethodInfo loAdd, loOwns, loCapacity, loCanPlace;
        private static MethodInfo reply, kindOf;

        public static void Install(Harmony harmony)
        {
            var loadout = AccessTools.TypeByName("RE4Company.Loadout");
            if (loadout == null)
                throw new Exception("RE4Gameplay's inventory type was not found");

            // MarkFresh is bound by name, so the postfix must keep that name and its __instance
            // parameter for Harmony to find and feed it.
            var mark = new HarmonyMethod(typeof(StarterSwap), "MarkFresh");
            int patched = 0;
            foreach (var constructor in AccessTools.GetDeclaredConstructors(loadout))
            {
                // A static constructor has no instance to mark, so it is not patched.
                if (constructor.IsStatic) continue;
                harmony.Patch(constructor, postfix: mark);
                patched++;
            }
            if (patched == 0)
                throw new Exception("RE4Gameplay's inventory has no constructor to follow");
        }

        /// <summary>
        /// Harmony postfix that runs after each patched Loadout constructor; if one constructor
        /// calls another, both postfixes run, and Forget keeps that to a single marker set.
        /// </summary>
        private static void MarkFresh(object __instance)
        {
            try
            {
                if (!Resolve()) return;

                // A missing list is created and stored on the loadout so the markers have
                // somewhere to live.
                var seen = loSeen.GetValue(__instance) as List<string>;
                if (seen == null)
                {
                    seen = new List<string>();
                    loSeen.SetValue(__instance, seen);
                }

                // A kit that is still waiting is forgotten, not refreshed, so only one
                // marker and one kit are ever stamped.
                Forget(seen);
                seen.Add(FreshMarker);
                // Signature of the kit as built, e.g. cards Knife and Handgun give
                // "re9gameplay.freshkit=Handgun|Knife".
                seen.Add(KitPrefix + Contents(__instance));
            }
            catch (Exception)
            {
                // Reporting a marker failure is impossible from here.
            }
        }

        public static void Tick(float now)
        {
            if (now < next) return;
            next = now + PollSeconds;

            // The config switch is read on every pass, so turning it off stops further swaps but
            // does not undo ones already made.
            if (!Plugin.Cfg.SnapperStarter.Value || !Resolve()) return;
            try
            {
                var session = sessionInstance.GetValue(null);
                var players = session == null ? null : sessionPlayers.GetValue(session) as IDictionary;
                if (players == null) return;

                // Replying to a player mutates the dictionary, so they are walked over a copy.
                var ids = new List<ulong>();
                // Keys are cast to ulong here; any other key type throws and lands in the catch
                // below.
                foreach (ulong id in players.Keys) ids.Add(id);

                foreach (var id in ids)
                {
                    // Each value is read as a Loadout through the cached field and method handles.
                    var state = players[id];
                    if (state == null) continue;
                    var seen = loSeen.GetValue(state) as List<string>;
                    // Only loadouts still carrying FreshMarker are looked at; once Forget clears
                    // it, that loadout is never considered again.
                    if (seen == null || !seen.Contains(FreshMarker)) continue;

                    var memory = seen.Find(delegate (string mark)
                    {
                        return mark != null && mark.StartsWith(KitPrefix, StringComparison.Ordinal);
                    });
                    // A missing signature, or one that differs from the current cards, means the
                    // kit changed since it was stamped, so tracking for it ends here.
                    if (memory == null || memory.Substring(KitPrefix.Length) != Contents(state))
                    {
                        Forget(seen);
                        continue;
                    }

                    var player = findPlayer.Invoke(null, new object[] { id }) as PlayerControllerB;
                    // An unknown player keeps the markers, so the same loadout is tried again on
                    // the next pass.
                    if (player == null) continue;

                    // The swap follows the suit, so changing suit before the kit changes swaps
                    // back again; when suit and marker agree there is nothing to do.
                    bool wantSnapper = WearingOurs(player);
                    bool gotSnapper = seen.Contains(SnapperMarker);
                    if (wantSnapper == gotSnapper) continue;

                    // A failed swap also keeps the markers, so it is retried every pass until it
                    // works or the kit changes.
                    if (!Swap(state, wantSnapper)) continue;

                    // One swap per kit, and the kit is only good for the loadout it started from.
                    if (wantSnapper) seen.Add(SnapperMarker);
                    else seen.Remove(SnapperMarker);
                    // The signature is restamped from the swapped cards; otherwise the next pass
                    // would see the swap itself as a changed kit and drop tracking.
                    seen.Remove(memory);
                    seen.Add(KitPrefix + Contents(state));
                    reply.Invoke(session, new object[] { id, "", 0, 0f });
                    Plugin.Log.LogInfo("Player " + id + ": starting kit, "
                        + (wantSnapper ? "the Alligator Snapper in place of the Handgun (RE9 suit)."
                                       : "the Handgun back in place of the Alligator Snapper."));
                }
            }
            catch (Exception e)
            {
                broken = true;
                Plugin.Log.LogWarning("Alligator Snapper starter stopped: "
                    + (e.InnerException ?? e).Message);
            }
        }

        /// <summary>Drop everything that belongs to the kit being replaced, so one stray marker
        ///    cannot keep referring to a loadout that no longer exists.</summary>
        private static void Forget(List<string> seen)
        {
            // Removes every copy of all three marker kinds, so a repeated or stale stamp cannot
            // survive.
            seen.RemoveAll(delegate (string mark)
            {
                return mark == FreshMarker || mark == SnapperMarker
                    || (mark != null && mark.StartsWith(KitPrefix, StringComparison.Ordinal));
            });
        }

        /// <summary>The sorted kinds of every card in the inventory, used to tell whether a
        ///    kit is still the one that was marked.</summary>
        private static string Contents(object state)
        {
            // Null kinds become empty strings so each card still counts; sorting ignores list
            // order and grid position, so moving a card does not count as a change.
            var kinds = new List<string>();
            var items = loItems.GetValue(state) as IList;
            if (items != null)
                foreach (var item in items)
                    kinds.Add(ciKind.GetValue(item) as string ?? "");
            kinds.Sort(StringComparer.Ordinal);
            return string.Join("|", kinds.ToArray());
        }

        private static bool WearingOurs(PlayerControllerB player)
        {
            var character = characterFor.Invoke(null, new object[] { player });
            var addon = character == null ? null
                : pcAddon.GetValue(character) as CharacterDefinition;
            return addon != null && addon.Id.StartsWith("re9gameplay:", StringComparison.Ordinal);
        }

        /// <summary>Replace one hand between the built-in sidearm and the Alligator Snapper,
        ///    changing nothing else in the inventory. The replacement is put in the old hand's
        ///    own place on the grid when it fits there.</summary>
        private static bool Swap(object state, bool toSnapper)
        {
            string snapperKind = null;
            int snapperWeapon = -1, handgunWeapon = -1;
            // The index of each spec is used below as the weapon number: it goes to Owns and
            // Capacity, indexes Loaded and is stored in Weapon.
            var specs = specAll.GetValue(null) as Array;
            if (specs != null)
                for (int i = 0; i < specs.Length; i++)
                {
                    var spec = specs.GetValue(i);
                    var addon = specAddon.GetValue(spec) as WeaponDefinition;
                    if (addon != null)
                    {
                        if (addon.Id == "re9gameplay:alligator_snapper") snapperWeapon = i;
                    }
                    else if (handgunWeapon < 0 && SpecName(spec) == "Handgun") handgunWeapon = i;
                }

            foreach (var entry in WeaponRegistry.Registered)
                if (entry.Key == "alligator_snapper")
                    snapperKind = kindOf.Invoke(null, new object[] { entry.ItemId }) as string;

            // Any piece not found means no swap this time, and Tick tries again on its next pass.
            if (snapperWeapon < 0 || handgunWeapon < 0 || string.IsNullOrEmpty(snapperKind))
                return false;

            string from = toSnapper ? HandgunKind : snapperKind;
            string to = toSnapper ? snapperKind : HandgunKind;
            int fromWeapon = toSnapper ? handgunWeapon : snapperWeapon;
            int toWeapon = toSnapper ? snapperWeapon : handgunWeapon;

            // A kit that already holds the replacement weapon is left alone.
            if ((bool)loOwns.Invoke(state, new object[] { toWeapon }))
                return false;

            var items = loItems.GetValue(state) as IList;
            if (items == null) return false;

            object old = null;
            foreach (var item in items)
                if ((ciKind.GetValue(item) as string) == from) { old = item; break; }
            if (old == null) return false;

            int x = (int)ciX.GetValue(old), y = (int)ciY.GetValue(old);
            bool rotated = (bool)ciRotated.GetValue(old);

            // The old card comes out before Add; if Add refuses, that same card goes back with its
            // own X, Y and rotation, leaving the kinds unchanged.
            items.Remove(old);
            if (!(bool)loAdd.Invoke(state, new object[] { to, 1 }))
            {
                items.Add(old);
                return false;
            }

            // Add put the replacement wherever fitted; put it back where the old one was.
            object added = null;
            foreach (var item in items)
                if ((ciKind.GetValue(item) as string) == to) { added = item; break; }
            if (added != null)
            {
                int addedX = (int)ciX.GetValue(added), addedY = (int)ciY.GetValue(added);
                bool addedRotated = (bool)ciRotated.GetValue(added);
                // The card is out of the list while CanPlace is asked about the old place, then
                // goes back in with whichever place won.
                items.Remove(added);
                ciX.SetValue(added, x);
                ciY.SetValue(added, y);
                ciRotated.SetValue(added, rotated);
                // If the old place does not fit, the card keeps the place Add gave it.
                if (!(bool)loCanPlace.Invoke(state, new object[] { added, x, y, rotated }))
                {
                    ciX.SetValue(added, addedX);
                    ciY.SetValue(added, addedY);
                    ciRotated.SetValue(added, addedRotated);
                }
                items.Add(added);
            }

            // Both weapon numbers must index the array, or the rounds are left as they are. Rounds
            // carry over capped by the new capacity, e.g. 9 loaded with capacity 5 leaves 5 in the
            // new weapon and 0 in the old.
            var loaded = loLoaded.GetValue(state) as int[];
            if (loaded != null && fromWeapon < loaded.Length && toWeapon < loaded.Length)
            {
                loaded[toWeapon] = Math.Min(loaded[fromWeapon],
                    (int)loCapacity.Invoke(state, new object[] { toWeapon }));
                loaded[fromWeapon] = 0;
            }

            int held = (int)loWeapon.GetValue(state);
            // The held weapon moves to the new one when it was the old one, or when the kit no
            // longer owns the held number.
            if (held == fromWeapon || !(bool)loOwns.Invoke(state, new object[] { held }))
                loWeapon.SetValue(state, toWeapon);
            return true;
        }

        // The built-in sidearm's kind id.
        private const string HandgunKind = "Handgun";

        private static string SpecName(object spec)
        {
            // specName is optional in Resolve; when it is null, every spec is nameless and no
            // Handgun is ever found.
            return specName == null ? null : specName.GetValue(spec) as string;
        }

        private static bool Resolve()
        {
            // The lookups run once; later calls only report broken, which Tick can also set.
            if (resolved) return !broken;
            resolved = true;

            var sessionType = AccessTools.TypeByName("RE4Company.Session");
            var playersType = AccessTools.TypeByName("RE4Company.PlayableCharacters");
            var characterType = AccessTools.TypeByName("RE4Company.PlayableCharacter");
            var loadoutType = AccessTools.TypeByName("RE4Company.Loadout");
            var caseType = AccessTools.TypeByName("RE4Company.CaseItem");
            var bridgeType = AccessTools.TypeByName("RE4Company.AddonBridge");
            var specType = AccessTools.TypeByName("RE4Company.WeaponSpec");
            if (sessionType == null || playersType == null || characterType == null
                || loadoutType == null || caseType == null || bridgeType == null
                || specType == null)
            {
                broken = true;
            }
            else
            {
                sessionInstance = AccessTools.Field(sessionType, "Instance");
                sessionPlayers = AccessTools.Field(sessionType, "Players");
                findPlayer = AccessTools.Method(sessionType, "FindPlayer", new[] { typeof(ulong) });
                reply = AccessTools.Method(sessionType, "Reply", new[]
                    { typeof(ulong), typeof(string), typeof(int), typeof(float) });
                characterFor = AccessTools.Method(playersType, "For", new[] { typeof(PlayerControllerB) });
                pcAddon = AccessTools.Field(characterType, "Addon");
                loItems = AccessTools.Field(loadoutType, "Items");
                loSeen = AccessTools.Field(loadoutType, "SeenPickups");
                loWeapon = AccessTools.Field(loadoutType, "Weapon");
                loLoaded = AccessTools.Field(loadoutType, "Loaded");
                loAdd = AccessTools.Method(loadoutType, "Add", new[] { typeof(string), typeof(int) });
                loOwns = AccessTools.Method(loadoutType, "Owns", new[] { typeof(int) });
                loCapacity = AccessTools.Method(loadoutType, "Capacity", new[] { typeof(int) });
                ciKind = AccessTools.Field(caseType, "Kind");
                ciX = AccessTools.Field(caseType, "X");
                ciY = AccessTools.Field(caseType, "Y");
                ciRotated = AccessTools.Field(caseType, "Rotated");
                loCanPlace = AccessTools.Method(loadoutType, "CanPlace", new[]
                    { caseType, typeof(int), typeof(int), typeof(bool) });
                kindOf = AccessTools.Method(bridgeType, "Kind", new[] { typeof(string) });
                specAll = AccessTools.Field(specType, "All");
                specAddon = AccessTools.Field(specType, "Addon");
                specName = AccessTools.Field(specType, "Name");

                // specName is left out on purpose, since SpecName copes with it being null.
                broken = sessionInstance == null || sessionPlayers == null || findPlayer == null
                    || reply == null || characterFor == null || pcAddon == null
                    || loItems == null || loSeen == null || loWeapon == null || loLoaded == null
                    || loAdd == null || loOwns == null || loCapacity == null || loCanPlace == null
                    || ciKind == null || ciX == null || ciY == null || ciRotated == null
                    || kindOf == null || specAll == null || specAddon == null;
            }
            // Because resolved is set before this point, the warning is logged only once.
            if (broken)
                Plugin.Log.LogWarning("RE4Gameplay's inventory could not be reached;"
                    + " new games in an RE9 suit start with the Handgun.");
            return !broken;
        }
    }
}
