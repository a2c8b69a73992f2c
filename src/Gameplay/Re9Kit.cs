using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using RE9Gameplay.Data;
using RE9Gameplay.Weapons;
using ResidentEvil.API;

namespace RE9Gameplay.Gameplay
{
    // Gives back what an older RE9Gameplay put aside in a player's loadout. Its markers in the
    // loadout's add-on data say where the Snapper lay, which pieces were taken out of the case
    // and whether the Snapper was lent. Each is undone once, the markers are removed and the
    // player is sent a reply.
    internal static class Re9Kit
    {
        private const string KitKey = "re9gameplay.kit";

        /// <summary>
        /// The kind field is escaped: "|" as %7C, ";" as %3B, "%" as %25, undone by Unescape.
        /// </summary>
        private const string RestKey = "re9gameplay.resting";       // 'kind|count|x|y|rotated|locked;' - given back, in that order
        private const string SnapKey = "re9gameplay.snapperAt";     // 'x|y|rotated' - where the Snapper lay

        private const string LentKey = "re9gameplay.lent";           // the Snapper was lent out of the case
        /// <summary>
        /// resolved is set on the first Resolve; broken then holds for the rest of the run, and
        /// Tick's catch can also set it.
        /// </summary>
        private static bool resolved, broken;

        private static FieldInfo sessionInstance, sessionPlayers;
        private static FieldInfo loItems, loAddonData, loWeapon;
        private static FieldInfo ciKind, ciCount, ciX, ciY, ciRotated, ciLocked;
        private static MethodInfo loAdd, loCanPlace, loOwns, reply, kindOf;
        private static ConstructorInfo caseItemCtor;
        private static FieldInfo specAll, specName;    // WeaponSpec - for the weapon's name
        /// <summary>
        /// Starts at 0, so the first Tick does work at once.
        /// </summary>
        private static float next;

        // Weapon names preferred when a new weapon has to be selected.
        private static readonly string[] PreferredPistols = { "Handgun", "M92F" };

        // Once a second: every player whose add-on data still holds a marker is restored.
        public static void Tick(float now)
        {
            if (now < next) return;
            next = now + 1f;
            if (!Resolve()) return;
            try
            {
                object s = sessionInstance.GetValue(null);
                if (s is null) return;
                var pl = sessionPlayers.GetValue(s) as IDictionary;
                if (pl is null) return;
                var ids = new List<ulong>();
                // Keys are copied first, since changing a dictionary while enumerating it throws.
                // A key that isn't a boxed ulong makes the cast throw and switches the give-back
                // off.
                foreach (object id in pl.Keys) ids.Add((ulong)id);
                foreach (ulong id in ids)
                {
                    object st = pl[id];
                    var data = st is null ? null : loAddonData.GetValue(st) as Dictionary<string, string>;
                    if (data is null) continue;
                    bool hasKit = data.ContainsKey(KitKey);
                    bool hasRest = data.ContainsKey(RestKey);
                    bool hasSnap = data.ContainsKey(SnapKey);
                    bool hasLent = data.ContainsKey(LentKey);
                    // Restore removes all four keys, so a player is restored once and skipped on
                    // later ticks.
                    if (!hasKit && !hasRest && !hasSnap && !hasLent) continue;
                    Restore(st, data);
                    reply.Invoke(s, new object[] { id, "", 0, 0f });
                    Plugin.Log.LogInfo($"Player {id}: pistols put aside by an older RE9Gameplay given back.");
                }
            }
            catch (Exception e)
            {
                // Gives up instead of retrying every second, and says why once
                broken = true;
                Plugin.Log.LogWarning($"Could not give back pistols put aside by an older RE9Gameplay: {(e.InnerException ?? e).Message}");
            }
        }

        // Undoes the markers:
        //  - the Snapper is moved back to where it lay, if that spot is free; otherwise it stays put;
        //  - a lent Snapper is taken out of the case;
        //  - each piece put aside is given back unless the case already holds one of its kind:
        //    at its old spot if it fits there, else wherever the case has room;
        //  - the selected weapon is made one the player owns.
        private static bool Restore(object state, Dictionary<string, string> data)
        {
            var items = loItems.GetValue(state) as IList;
            if (items is null) return false;
            // With no Snapper kind or no Snapper in the case, the Snapper steps do nothing but the
            // markers are still removed.
            string snapKind = SnapperKind();
            object snapItem = string.IsNullOrEmpty(snapKind) ? null : Find(items, snapKind);
            string at;
            if (snapItem != null && data.TryGetValue(SnapKey, out at))
            {
                string[] p = at.Split('|');
                // A spot without exactly three fields is dropped with its marker.
                if (p.Length == 3)
                {
                    // moved only when the stored spot is free with the Snapper itself taken out
                    int nx = (int)ciX.GetValue(snapItem), ny = (int)ciY.GetValue(snapItem);
                    bool nr = (bool)ciRotated.GetValue(snapItem);
                    // A value that isn't a number throws here; Tick's catch then switches the
                    // give-back off for the run.
                    int tx = int.Parse(p[0], CultureInfo.InvariantCulture),
                        ty = int.Parse(p[1], CultureInfo.InvariantCulture);
                    // Only "1" means rotated.
                    bool tr = p[2] == "1";
                    // Position is set on the item before CanPlace, since CanPlace checks the item
                    // where it now stands.
                    items.Remove(snapItem);
                    ciX.SetValue(snapItem, tx); ciY.SetValue(snapItem, ty); ciRotated.SetValue(snapItem, tr);
                    // Either branch adds the Snapper back, so it is never lost from the case, only
                    // moved or kept.
                    if ((bool)loCanPlace.Invoke(state, new object[] { snapItem, tx, ty, tr }))
                        items.Add(snapItem);
                    else { ciX.SetValue(snapItem, nx); ciY.SetValue(snapItem, ny); ciRotated.SetValue(snapItem, nr); items.Add(snapItem); }
                }
            }
            data.Remove(SnapKey);
            // Removed after the move so a lent Snapper leaves the case whatever its spot.
            if (snapItem != null && data.ContainsKey(LentKey)) items.Remove(snapItem);   // lent: it leaves the case
            data.Remove(LentKey);
            string rest;
            if (data.TryGetValue(RestKey, out rest) && !string.IsNullOrEmpty(rest))
            {
                // each entry is placed where it lay (x/y/rotated/locked) if it fits there,
                // otherwise added wherever the case has room
                foreach (string part in rest.Split(';'))
                {
                    var f = part.Split('|');
                    if (f.Length < 6) continue;
                    string kind = Unescape(f[0]);
                    int count = int.Parse(f[1], CultureInfo.InvariantCulture);
                    // A kind already in the case is skipped, so a piece the player got back
                    // another way isn't doubled.
                    if (Has(items, kind)) continue;
                    object rc = caseItemCtor.Invoke(new object[] { kind, count });
                    int rx = int.Parse(f[2], CultureInfo.InvariantCulture), ry = int.Parse(f[3], CultureInfo.InvariantCulture);
                    bool rr = f[4] == "1";
                    ciX.SetValue(rc, rx); ciY.SetValue(rc, ry); ciRotated.SetValue(rc, rr);
                    ciLocked.SetValue(rc, f[5] == "1");
                    bool fits = (bool)loCanPlace.Invoke(state, new object[] { rc, rx, ry, rr });
                    // Add gets only kind and count, so the stored spot, rotation and lock are not
                    // kept on that path.
                    if (fits)
                        items.Add(rc);
                    else if (!(bool)loAdd.Invoke(state, new object[] { kind, count }))
                        Plugin.Log.LogWarning($"No room in the case to give back the {kind}.");
                }
            }
            data.Remove(RestKey);
            // The kit marker has no step of its own; it is only removed.
            data.Remove(KitKey);
            // Needed because the selected weapon may have been the Snapper just taken out of the
            // case.
            DrawAnyOwnedWeapon(state);
            return true;
        }

        private static object Find(IList items, string kind)
        {
            foreach (object x in items)
                if (ciKind.GetValue(x) as string == kind) return x;
            return null;
        }
        private static bool Has(IList items, string kind)
        {
            foreach (object x in items)
                if (ciKind.GetValue(x) as string == kind) return true;
            return false;
        }

        private static string SnapperKind()
        {
            foreach (var w in WeaponRegistry.Registered)
                if (w.Key == "alligator_snapper")
                    try { return kindOf.Invoke(null, new object[] { w.ItemId }) as string; } catch (Exception) { return null; }
            return null;
        }

        // If the selected weapon is no longer owned, the first owned one is selected instead,
        // a pistol if the player owns one.
        private static void DrawAnyOwnedWeapon(object state)
        {
            // Weapon is an index into WeaponSpec.All, the same index Owns takes.
            int w = (int)loWeapon.GetValue(state);
            if (!(bool)loOwns.Invoke(state, new object[] { w }))
            {
                var specs = specAll.GetValue(null) as Array;
                if (specs is null) return;
                int first = -1;
                for (int i = 0; i < specs.Length; i++)
                    if ((bool)loOwns.Invoke(state, new object[] { i }))
                    {
                        // The first owned index is the fallback; a name in PreferredPistols replaces it
                        // and ends the search. Owned 2 (a rifle) and 5 ("M92F") selects 5.
                        if (first < 0) first = i;
                        // prefer a pistol
                        if (specName != null && Array.IndexOf(PreferredPistols, specName.GetValue(specs.GetValue(i)) as string) >= 0)
                        {
                            first = i;
                            break;
                        }
                    }
                // If nothing is owned, the selection is left as it was.
                if (first < 0) return;
                w = first;
            }
            loWeapon.SetValue(state, w);
        }

        /// <summary>
        /// %25 is replaced last, so "%257C" becomes "%7C", not "|".
        /// </summary>
        private static string Unescape(string s) => s.Replace("%7C", "|").Replace("%3B", ";").Replace("%25", "%");

        private static bool Resolve()
        {
            if (resolved) return !broken;
            resolved = true;
            var session = AccessTools.TypeByName("RE4Company.Session");
            var loadout = AccessTools.TypeByName("RE4Company.Loadout");
            var caseItem = AccessTools.TypeByName("RE4Company.CaseItem");
            var bridge = AccessTools.TypeByName("RE4Company.AddonBridge");
            var specType = AccessTools.TypeByName("RE4Company.WeaponSpec");
            if (session is null || loadout is null || caseItem is null || bridge is null || specType is null)
                broken = true;
            else
            {
                sessionInstance = AccessTools.Field(session, "Instance");
                sessionPlayers = AccessTools.Field(session, "Players");
                reply = AccessTools.Method(session, "Reply", new[] { typeof(ulong), typeof(string), typeof(int), typeof(float) });
                loItems = AccessTools.Field(loadout, "Items");
                loAddonData = AccessTools.Field(loadout, "AddonData");
                loWeapon = AccessTools.Field(loadout, "Weapon");
                loAdd = AccessTools.Method(loadout, "Add", new[] { typeof(string), typeof(int) });
                loCanPlace = AccessTools.Method(loadout, "CanPlace", new[] { caseItem, typeof(int), typeof(int), typeof(bool) });
                loOwns = AccessTools.Method(loadout, "Owns", new[] { typeof(int) });
                ciKind = AccessTools.Field(caseItem, "Kind");
                ciCount = AccessTools.Field(caseItem, "Count");
                ciX = AccessTools.Field(caseItem, "X");
                ciY = AccessTools.Field(caseItem, "Y");
                ciRotated = AccessTools.Field(caseItem, "Rotated");
                ciLocked = AccessTools.Field(caseItem, "Locked");
                caseItemCtor = AccessTools.Constructor(caseItem, new[] { typeof(string), typeof(int) });
                kindOf = AccessTools.Method(bridge, "Kind", new[] { typeof(string) });
                specAll = AccessTools.Field(specType, "All");
                specName = AccessTools.Field(specType, "Name");
                // specName isn't required; without it only the pistol preference is lost.
                broken = sessionInstance is null || sessionPlayers is null || reply is null
                    || loItems is null || loAddonData is null || loWeapon is null || loAdd is null
                    || loCanPlace is null || loOwns is null
                    || ciKind is null || ciCount is null || ciX is null || ciY is null
                    || ciRotated is null || ciLocked is null || caseItemCtor is null || kindOf is null
                    || specAll is null;
            }
            if (broken)
                // logged once; the give-back stays off for the rest of the run
                Plugin.Log.LogWarning("RE4Gameplay's inventory could not be reached; pistols put aside by an older RE9Gameplay can't be given back.");
            return !broken;
        }
    }
}
