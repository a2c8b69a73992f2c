using System;
using System.Collections.Generic;
using System.IO;
using ResidentEvil.API;
using UnityEngine;

namespace RE9Gameplay.Data
{
    /// <summary>One RE9 gun from weapons.json: its item, the RE4Gameplay template it behaves
    ///    like, its stats, its files and how the model sits in the hand.</summary>
    internal sealed class WeaponEntry
    {
        public string Key;
        /// <summary>Never null: Sanitize reads the lengths.</summary>
        public string Name;
        public string Description = "";
        public WeaponTemplate Template = WeaponTemplate.Pistol;

        /// <summary>Case size in cells, like RE4's handgun.</summary>
        public int Width = 3, Height = 2;
        /// <summary>Merchant price; null means the registry's default price.</summary>
        public int? Price;
        public int Sell = 500;
        /// <summary>Sold at the Merchant even with SellAllRE9Guns off.</summary>
        public bool Merchant;

        /// <summary>Paths on disk, relative to the plugin folder.</summary>
        public string Icon, Model, FireSound, ReloadSound;

        public int Capacity = 10;
        public float Damage = 1f;
        /// <summary>Seconds between shots.</summary>
        public float Interval = 0.25f;
        /// <summary>Seconds a reload takes.</summary>
        public float Reload = 1.5f;
        /// <summary>An RE4Gameplay ammo item id; null uses the template's ammo.</summary>
        public string AmmoId;
        public float Range = 50f;
        public float Spread = 0.02f;
        public int Pellets = 1, Burst = 1;
        public bool Automatic;
        public int Upgrades;

        /// <summary>The grip point in model units, the model's rotation and scale in the hand.</summary>
        public Vector3 GripOffset, GripEuler;
        public float GripScale = 1f;
        /// <summary>The muzzle in grip space; null guesses it from the mesh.</summary>
        public Vector3? MuzzleOffset;
        /// <summary>Relative chance of being the placed findable; 0 or less never placed.</summary>
        public float FindWeight = 1f;

        public string ItemId { get { return "re9gameplay:" + Key; } }
    }

    internal static class WeaponTable
    {
        public static List<WeaponEntry> Load(string path)
        {
            // Errors from reading or parsing the file are not caught here, so the caller gets
            // them.
            var doc = MiniJson.Obj(MiniJson.Parse(File.ReadAllText(path)));
            var list = new List<WeaponEntry>();
            var items = MiniJson.GetArr(doc, "weapons");
            if (items == null) throw new FormatException("weapons.json has no \"weapons\" array");

            foreach (var raw in items)
            {
                var o = MiniJson.Obj(raw);
                // Entries that are not objects, or that have enabled set to false, are skipped. An
                // entry with no enabled flag is enabled.
                if (o == null || !MiniJson.GetBool(o, "enabled", true)) continue;
                var e = new WeaponEntry();
                e.Key = MiniJson.GetString(o, "key", null);
                // A gun without a key aborts the whole load, not just that entry.
                if (string.IsNullOrEmpty(e.Key)) throw new FormatException("A weapon has no \"key\"");
                e.Name = MiniJson.GetString(o, "name", e.Key);
                e.Description = MiniJson.GetString(o, "description", e.Description);
                var tmpl = MiniJson.GetString(o, "template", "Pistol");
                // Parsing ignores case, as for voiceTemplate in characters.json.
                if (!Enum.TryParse(tmpl, true, out e.Template))
                    throw new FormatException(e.Key + ": unknown template \"" + tmpl + "\"");

                // Every default below is the field initializer's, read from the fresh entry, so
                // the two cannot drift apart.
                e.Width = MiniJson.GetInt(o, "width", e.Width);
                e.Height = MiniJson.GetInt(o, "height", e.Height);
                // A missing or negative price leaves it to the registry's default price.
                int price = MiniJson.GetInt(o, "price", -1);
                e.Price = price >= 0 ? price : null;
                e.Sell = MiniJson.GetInt(o, "sell", e.Sell);
                e.Merchant = MiniJson.GetBool(o, "merchant", e.Merchant);

                // File paths default from the key, so key "abc" gives "models/abc.glb".
                e.Icon = MiniJson.GetString(o, "icon", "icons/" + e.Key + ".png");
                e.Model = MiniJson.GetString(o, "model", "models/" + e.Key + ".glb");
                e.FireSound = MiniJson.GetString(o, "fireSound", "sounds/" + e.Key + "_fire.wav");
                e.ReloadSound = MiniJson.GetString(o, "reloadSound", "sounds/" + e.Key + "_reload.wav");

                e.Capacity = MiniJson.GetInt(o, "capacity", e.Capacity);
                e.Damage = MiniJson.GetFloat(o, "damage", e.Damage);
                e.Interval = MiniJson.GetFloat(o, "interval", e.Interval);
                e.Reload = MiniJson.GetFloat(o, "reload", e.Reload);
                e.AmmoId = MiniJson.GetString(o, "ammo", null);
                e.Range = MiniJson.GetFloat(o, "range", e.Range);
                e.Spread = MiniJson.GetFloat(o, "spread", e.Spread);
                e.Pellets = MiniJson.GetInt(o, "pellets", e.Pellets);
                e.Burst = MiniJson.GetInt(o, "burst", e.Burst);
                e.Automatic = MiniJson.GetBool(o, "automatic", e.Automatic);
                e.Upgrades = MiniJson.GetInt(o, "upgrades", e.Upgrades);
                e.FindWeight = MiniJson.GetFloat(o, "findWeight", e.FindWeight);

                var grip = MiniJson.GetObj(o, "grip");
                e.GripOffset = Vec(MiniJson.GetFloats(grip, "offset"), Vector3.zero);
                e.GripEuler = Vec(MiniJson.GetFloats(grip, "euler"), Vector3.zero);
                e.GripScale = MiniJson.GetFloat(grip, "scale", e.GripScale);
                var muzzle = MiniJson.GetFloats(o, "muzzleOffset");
                e.MuzzleOffset = muzzle != null && muzzle.Length == 3 ? Vec(muzzle, Vector3.zero) : null;
                list.Add(e);
            }
            return list;
        }

        /// <summary>Three numbers as a vector; anything else (null, another length) gives the
        ///    fallback.</summary>
        public static Vector3 Vec(float[] v, Vector3 fallback)
        {
            return v != null && v.Length == 3 ? new Vector3(v[0], v[1], v[2]) : fallback;
        }
    }
}
