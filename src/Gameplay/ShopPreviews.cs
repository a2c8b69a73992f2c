using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RE9Gameplay.Data;
using RE9Gameplay.Weapons;

namespace RE9Gameplay.Gameplay
{
    // Points the Merchant's listing pictures for our guns at their own preview images: each
    // WeaponSpec whose add-on is one of our weapons gets an Icon key relative to the game's
    // ui/shop_previews folder, leading to the .png shipped beside this plugin. A gun whose
    // picture can't be reached that way gets a key that shows no picture.
    internal static class ShopPreviews
    {
        static FieldInfo all, icon, addon, assetPath;
        static bool resolved, broken;
        static float next;
        static object lastAll;
        static int fixedCount;

        // every second, but only does work when the spec list or the number of our guns changed
        public static void Tick(float now)
        {
            if (now < next) return;
            next = now + 1f;
            if (!Resolve()) return;
            try
            {
                var specs = all.GetValue(null) as Array;
                // Work is redone only when All is a new array or the guns set last time differ in
                // number from the registered guns.
                if (specs is null || (ReferenceEquals(specs, lastAll) && fixedCount == WeaponRegistry.Registered.Count)) return;
                lastAll = specs;
                string dir = assetPath.GetValue(null) as string;
                if (string.IsNullOrEmpty(dir)) return;     // no asset folder known yet

                // our preview images beside the plugin, by item id
                string root = Path.GetFullPath(Path.Combine(dir, "ui", "shop_previews"));
                var pngById = new Dictionary<string, string>();
                string pluginDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                foreach (var w in WeaponRegistry.Registered)
                {
                    string png = Path.GetFullPath(Path.Combine(pluginDir, w.Icon));
                    // Guns whose picture file is missing keep the Icon they have.
                    if (File.Exists(png)) pngById[w.ItemId] = png;
                }

                int fixedIcons = 0;
                foreach (var spec in specs)
                {
                    if (spec is null) continue;
                    var wd = addon.GetValue(spec) as ResidentEvil.API.WeaponDefinition;
                    if (wd is null || !pngById.TryGetValue(wd.Id, out string png)) continue;  // not one of ours
                    string key = Relative(root, png.Substring(0, png.Length - 4));
                    // Null means the two paths share no leading segment; ":" in the id becomes
                    // "_".
                    if (key is null) key = "re9gameplay_no_preview/" + wd.Id.Replace(':', '_');
                    // Written only when different, so unchanged specs aren't touched each time.
                    if (!string.Equals(icon.GetValue(spec) as string, key, StringComparison.Ordinal))
                        icon.SetValue(spec, key);
                    // Counted even when unchanged, so the count matches the guns we handle.
                    fixedIcons++;
                }
                // Logged only when the number changes, not every time the list is redone.
                if (fixedIcons > 0 && fixedIcons != fixedCount)
                    Plugin.Log.LogInfo($"Merchant pictures: {fixedIcons} RE9 guns show their own pictures.");
                fixedCount = fixedIcons;
            }
            catch (Exception e)
            {
                // Resolve returns false from now on, so a failure isn't retried every second.
                broken = true;
                Plugin.Log.LogWarning($"Merchant pictures could not be set ({e.Message}); the Merchant shows the RE4 pictures.");
            }
        }

        private static string Relative(string fromDir, string toFile)
        {
            char[] sep = { '\\', '/' };
            // A trailing separator is trimmed so it adds no empty segment.
            var f = fromDir.TrimEnd(sep).Split(sep);
            var t = toFile.Split(sep);
            int i = 0;
            while (i < f.Length && i < t.Length - 1 && string.Equals(f[i], t[i], StringComparison.OrdinalIgnoreCase)) i++;
            if (i == 0) return null;
            var parts = new List<string>();
            for (int j = i; j < f.Length; j++) parts.Add("..");
            for (int j = i; j < t.Length; j++) parts.Add(t[j]);
            return string.Join("/", parts);
        }

        private static bool Resolve()
        {
            if (resolved) return !broken;
            resolved = true;
            var specType = AccessTools.TypeByName("RE4Company.WeaponSpec");
            var game = AccessTools.TypeByName("RE4Company.Plugin");
            all = specType is null ? null : AccessTools.Field(specType, "All");
            icon = specType is null ? null : AccessTools.Field(specType, "Icon");
            addon = specType is null ? null : AccessTools.Field(specType, "Addon");
            assetPath = game is null ? null : AccessTools.Field(game, "AssetPath");
            broken = all is null || icon is null || addon is null || assetPath is null;
            if (broken)
                Plugin.Log.LogWarning("RE4Gameplay's Merchant pictures were not found; the Merchant shows the RE4 pictures for RE9 guns.");
            return !broken;
        }
    }
}
