/*
 * Turns each weapons.json entry into an API weapon registration and keeps the list of entries that
 * succeeded. Build first clamps the entry's numbers in place, validates its ammo id and works out
 * its Merchant price. It then assembles the item definition, the optional model factory and the
 * optional audio callback into a WeaponDefinition. Each entry is registered inside its own try, so
 * a bad entry is logged and skipped. Registered is what Findables draws its pool from and what
 * Find searches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RE9Gameplay.Assets;
using RE9Gameplay.Data;
using ResidentEvil.API;

namespace RE9Gameplay.Weapons
{
    /// <summary>
    /// Builds an API weapon (definition + RE9 model + RE9 sounds) from each data entry.
    /// Ammo/stats/grips/Merchant price are data, not C#; the templates come from
    /// RE4Gameplay, the model and the sounds from the entry's files.
    /// </summary>
    internal static class WeaponRegistry
    {
        /// <summary>
        /// Holds only entries that built and registered without throwing, in data-file order.
        /// </summary>
        public static readonly List<WeaponEntry> Registered = new List<WeaponEntry>();

        public static void RegisterAll(ModuleInfo module, List<WeaponEntry> entries,
                                       string pluginDir, string dataFile)
        {
            foreach (WeaponEntry e in entries)
            {
                try
                {
                    WeaponDefinition def = Build(e, pluginDir, dataFile);
                    GameApi.RegisterWeapon(module, def);
                    Registered.Add(e);
                    Plugin.Log.LogInfo("Registered " + e.ItemId + " (" + e.Name + ", "
                                       + e.Template + " behaviour)");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Could not register " + e.Key + ": " + ex.Message);
                }
            }
        }

        private static WeaponDefinition Build(WeaponEntry e, string pluginDir, string dataFile)
        {
            // Clamping happens in place, so the stored entry and later readers see the clamped
            // values. A null Name or Description throws here, and the entry is then skipped.
            Sanitize(e);
            CheckAmmo(e);
            // Sold when the entry is flagged for the Merchant or SellAllRE9Guns is on. An explicit
            // price wins, otherwise DefaultPrice applies. A null price means the gun is not sold.
            int? price = e.Merchant || Plugin.Cfg.SellFindables.Value
                ? e.Price ?? DefaultPrice(e)
                : null;
            string icon = Path.Combine(pluginDir, e.Icon);
            var item = new ItemDefinition(e.ItemId, e.Name, e.Width, e.Height, 1, e.Description,
                                          File.Exists(icon) ? icon : null,
                                          price, Math.Max(0, e.Sell));

            var model = WeaponModel.TryOpen(e, pluginDir, dataFile);
            // A null factory leaves the template's model in place.
            Func<object> factory = model != null ? model.Create : null;

            return new WeaponDefinition(
                item, e.Template, e.Capacity, e.Damage, e.Interval, e.Reload, e.AmmoId,
                e.Range, e.Spread, e.Pellets, e.Burst, e.Automatic, false,
                factory, null, WeaponAudio.For(e, pluginDir), e.Upgrades,
                model != null ? model.MuzzlePath : "Muzzle");
        }

        /// <summary>
        /// Twice the sell value, with a floor of 1000. Sell 300 gives 1000, and Sell 800 gives
        /// 1600.
        /// </summary>
        private static int DefaultPrice(WeaponEntry e) => Math.Max(1000, e.Sell * 2);

        /// <summary>An RE4Gameplay ammo catalogue id the API can find; anything else (typos,
        /// or RE5Gameplay's ammo on the starter pistols) falls back to the template's ammo.</summary>
        private static void CheckAmmo(WeaponEntry e)
        {
            // An empty id becomes null, which means the template's ammo is used.
            if (string.IsNullOrEmpty(e.AmmoId))
            {
                e.AmmoId = null;
                return;
            }
            try
            {
                // The check runs only when at least one "re4:" item is in the catalogue. Without
                // one, the id is kept as written.
                bool re4Catalog = false;
                foreach (ItemDefinition it in GameApi.Items)
                {
                    if (it != null && it.Id != null && it.Id.StartsWith("re4:", StringComparison.Ordinal))
                    {
                        re4Catalog = true;
                        break;
                    }
                }
                if (re4Catalog && GameApi.FindItem(e.AmmoId) == null)
                {
                    Plugin.Log.LogWarning(e.Key + ": ammo \"" + e.AmmoId + "\" is not an RE4Gameplay item; using the "
                                          + e.Template + "'s ammo");
                    e.AmmoId = null;
                }
            }
            catch (Exception) { }
        }

        private static void Sanitize(WeaponEntry e)
        {
            e.Capacity = Clamp(e, "capacity", e.Capacity, 1, 9999);
            e.Damage = Clamp(e, "damage", e.Damage, 0.01f, 1000000f);
            e.Interval = Clamp(e, "interval", e.Interval, 0.02f, 120f);
            e.Reload = Clamp(e, "reload", e.Reload, 0.01f, 120f);
            e.Range = Clamp(e, "range", e.Range, 0.5f, 1000f);
            e.Spread = Clamp(e, "spread", e.Spread, 0f, 1f);
            e.Pellets = Clamp(e, "pellets", e.Pellets, 1, 32);
            e.Burst = Clamp(e, "burst", e.Burst, 1, 16);
            e.Width = Clamp(e, "width", e.Width, 1, 15);
            e.Height = Clamp(e, "height", e.Height, 1, 8);
            if (e.Name.Length > 128) e.Name = e.Name.Substring(0, 128);
            if (e.Description.Length > 2048) e.Description = e.Description.Substring(0, 2048);
        }

        private static int Clamp(WeaponEntry e, string what, int v, int min, int max)
        {
            // Clamped into [min, max] with a warning on any change. For example, capacity 0
            // becomes 1.
            int c = Math.Min(max, Math.Max(min, v));
            if (c != v) Plugin.Log.LogWarning(e.Key + ": " + what + " " + v + " clamped to " + c);
            return c;
        }

        private static float Clamp(WeaponEntry e, string what, float v, float min, float max)
        {
            // NaN becomes min, and infinities clamp to the nearest bound. Differences under 1e-6
            // are not reported.
            float c = float.IsNaN(v) ? min : UnityEngine.Mathf.Clamp(v, min, max);
            if (float.IsNaN(v) || Math.Abs(c - v) > 1e-6f) Plugin.Log.LogWarning(e.Key + ": " + what + " " + v + " clamped to " + c);
            return c;
        }

        public static bool IsOurs(string itemId)
        {
            // Matches only by the "re9gameplay:" prefix, not against Registered.
            return itemId != null && itemId.StartsWith("re9gameplay:", StringComparison.Ordinal);
        }

        public static WeaponEntry Find(string itemId)
        {
            // Linear search that returns the first registered entry with that id, or null.
            foreach (WeaponEntry e in Registered) if (e.ItemId == itemId) return e;
            return null;
        }
    }
}
