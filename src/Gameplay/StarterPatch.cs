/*
 * Finds RE4Company's loadout, bridge and weapon spec members by name, keeps them in static fields,
 * and patches the parameterless Loadout constructor only when all seven are found. After each new
 * Loadout is built, the postfix asks the bridge for the kind string of the starter id and adds one
 * of that kind. It then finds the weapon's slot in WeaponSpec.All by comparing each entry's Addon
 * definition id, and sets that slot of Loaded to Capacity of the slot. The kind and slot are
 * cached after the first lookup. StarterGun reads Installed to decide whether to hand the weapon
 * out itself.
 */
using System;
using HarmonyLib;
using RE9Gameplay.Data;
using RE9Gameplay.Weapons;
using ResidentEvil.API;

namespace RE9Gameplay.Gameplay
{
    /// <summary>
    /// Puts the Alligator Snapper, with a full magazine, into every case RE4Company creates, by patching the Loadout constructor.
    /// If RE4Company's loadout types or members cannot be found, nothing is installed and StarterGun delivers the weapon instead.
    /// </summary>
    internal static class StarterPatch
    {
        /// <summary>
        /// These stay null unless Install resolves them, and NewCase runs only once all of them are
        /// set.
        /// </summary>
        private static System.Reflection.MethodInfo add, capacity, kindOf;
        private static System.Reflection.FieldInfo loaded, weaponsAll, weaponAddon;
        /// <summary>
        /// A null result from the bridge is not cached and is asked again on the next case, but an
        /// empty string is cached and makes every later case skip the weapon.
        /// </summary>
        private static string cachedKind;
        /// <summary>
        /// A value of -1 means no slot has been found yet.
        /// </summary>
        private static int cachedIndex = -1;

        /// <summary>True when the hook is in place; the delivery path stands down on those machines.</summary>
        public static bool Installed { get; private set; }

        public static void Install(Harmony harmony)
        {
            var loadoutType = AccessTools.TypeByName("RE4Company.Loadout");
            var bridgeType = AccessTools.TypeByName("RE4Company.AddonBridge");
            var specType = AccessTools.TypeByName("RE4Company.WeaponSpec");
            // Only a public or non-public instance constructor with no parameters is looked up,
            // since static constructors are not searched.
            var ctor = loadoutType != null ? AccessTools.Constructor(loadoutType, Type.EmptyTypes, false) : null;
            add = loadoutType != null ? AccessTools.Method(loadoutType, "Add", new[] { typeof(string), typeof(int) }) : null;
            capacity = loadoutType != null ? AccessTools.Method(loadoutType, "Capacity", new[] { typeof(int) }) : null;
            loaded = loadoutType != null ? AccessTools.Field(loadoutType, "Loaded") : null;
            kindOf = bridgeType != null ? AccessTools.Method(bridgeType, "Kind", new[] { typeof(string) }) : null;
            weaponsAll = specType != null ? AccessTools.Field(specType, "All") : null;
            weaponAddon = specType != null ? AccessTools.Field(specType, "Addon") : null;

            // If any member is missing, Installed stays false and StarterGun hands out the weapon
            // instead.
            if (ctor == null || add == null || capacity == null || loaded == null || kindOf == null
                || weaponsAll == null || weaponAddon == null)
            {
                Plugin.Log.LogWarning("RE4Gameplay's inventory could not be hooked; the Alligator Snapper is handed over afterwards instead.");
                return;
            }

            // As a postfix this runs after the constructor body, so the new loadout's fields are
            // already set up, and Harmony passes the object in as __instance.
            harmony.Patch(ctor, postfix: new HarmonyMethod(typeof(StarterPatch), nameof(NewCase)));
            Installed = true;
        }

        /// <summary>Runs on every new Loadout; adds the starter and fills its magazine.</summary>
        private static void NewCase(object __instance)
        {
            // Errors are caught so that they do not escape into code building the loadout; errors
            // thrown inside an invoked method arrive wrapped, which is why the inner exception's
            // message is logged.
            try
            {
                if (!Plugin.Cfg.GiveStarter.Value || WeaponRegistry.Starter == null) return;
                string id = WeaponRegistry.Starter.ItemId;

                if (cachedKind == null) cachedKind = kindOf.Invoke(null, new object[] { id }) as string;
                if (string.IsNullOrEmpty(cachedKind)) return;

                // A false result from Add means the weapon was not added, so no magazine is
                // filled.
                if (!(bool)add.Invoke(__instance, new object[] { cachedKind, 1 })) return;
                int idx = WeaponIndex(id);
                int[] mags = loaded.GetValue(__instance) as int[];
                // A slot outside the array is skipped; for example, slot 3 with a Loaded array of
                // length 2 leaves the magazines unchanged.
                if (idx >= 0 && mags != null && idx < mags.Length) mags[idx] = (int)capacity.Invoke(__instance, new object[] { idx });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not add the Alligator Snapper to a new case: " + (e.InnerException ?? e).Message);
            }
        }

        private static int WeaponIndex(string id)
        {
            // All is a static field, so it is read with a null target.
            var arr = weaponsAll.GetValue(null) as Array;
            if (arr == null) return -1;
            // The cached slot is trusted only if that entry still matches the id; otherwise a
            // linear scan runs and stores the new match.
            if (cachedIndex >= 0 && cachedIndex < arr.Length && Matches(arr.GetValue(cachedIndex), id)) return cachedIndex;
            for (int i = 0; i < arr.Length; i++)
                if (Matches(arr.GetValue(i), id)) return cachedIndex = i;
            return -1;
        }

        private static bool Matches(object spec, string id)
        {
            // A null spec, or an Addon that is null or not a WeaponDefinition, counts as no match.
            if (spec != null && weaponAddon.GetValue(spec) is WeaponDefinition d) return d.Id == id;
            return false;
        }
    }
}
