// Stand-in for the add-on host's internals (namespace RE4Company): the attache case grid, its cards
// and the weapon specs the case's weapon numbers index.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ResidentEvil.API;

namespace RE4Company
{
    public class WeaponSpec
    {
        public static WeaponSpec[] All =
        {
            new WeaponSpec { Name = "Handgun", Icon = "weapons/handgun", Capacity = 10 },
            new WeaponSpec { Name = "Shotgun", Icon = "weapons/shotgun", Capacity = 6 },
            new WeaponSpec { Name = "Rifle", Icon = "weapons/rifle", Capacity = 5 },
            new WeaponSpec { Name = "TMP", Icon = "weapons/tmp", Capacity = 50 },
        };

        public string Name;
        public string Icon;
        public WeaponDefinition Addon;
        public int Capacity;

        // The card that stands for this weapon in a case.
        public string Kind => Addon != null ? AddonBridge.Kind(Addon.Id) : Name;

        // Called by GameApi.RegisterWeapon: the add-on gun gets a spec at the end of a new All array.
        public static void AddAddon(WeaponDefinition def)
        {
            All = [.. All, new WeaponSpec
            {
                Name = def.Item.Name,
                Icon = def.Item.IconPath ?? "addon/" + def.Id.Replace(':', '_'),
                Addon = def,
                Capacity = def.Capacity,
            }];
        }
    }

    public class CaseItem
    {
        public string Kind;
        public int Count;
        public int X, Y;
        public bool Rotated, Locked;

        public CaseItem(string kind, int count)
        {
            Kind = kind;
            Count = count;
        }

        // Cells the card covers, from its catalogue item (1x1 when it has none).
        public (int W, int H) Footprint(bool rotated)
        {
            var item = GameApi.FindItem(AddonBridge.ItemOf(Kind));
            var (w, h) = item != null ? (Math.Max(1, item.Width), Math.Max(1, item.Height)) : (1, 1);
            return rotated ? (h, w) : (w, h);
        }
    }

    public class Loadout
    {
        public const int Columns = 10, Rows = 6;

        public List<CaseItem> Items = new List<CaseItem>();
        public List<string> SeenPickups = new List<string>();
        public Dictionary<string, string> AddonData = new Dictionary<string, string>();
        public int Weapon;
        public int[] Loaded;

        // The starting kit: the Handgun (held, loaded) and a box of its ammo.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Loadout()
        {
            Loaded = new int[WeaponSpec.All.Length];
            Weapon = Array.FindIndex(WeaponSpec.All, s => s.Addon == null && s.Name == "Handgun");
            Add("Handgun", 1);
            Add("Handgun Ammo", 20);
            if (Weapon >= 0) Loaded[Weapon] = Capacity(Weapon);
        }

        // Places a new card at the first free spot, row by row, upright before rotated.
        public bool Add(string kind, int count)
        {
            var item = new CaseItem(kind, count);
            for (int r = 0; r < 2; r++)
                for (int y = 0; y < Rows; y++)
                    for (int x = 0; x < Columns; x++)
                        if (CanPlace(item, x, y, r == 1))
                        {
                            item.X = x;
                            item.Y = y;
                            item.Rotated = r == 1;
                            Items.Add(item);
                            return true;
                        }
            return false;
        }

        // Inside the grid and over no other card (the item itself is left out).
        public bool CanPlace(CaseItem item, int x, int y, bool rotated)
        {
            var (w, h) = item.Footprint(rotated);
            if (x < 0 || y < 0 || x + w > Columns || y + h > Rows) return false;
            foreach (var other in Items)
            {
                if (other == null || ReferenceEquals(other, item)) continue;
                var (ow, oh) = other.Footprint(other.Rotated);
                if (x < other.X + ow && other.X < x + w && y < other.Y + oh && other.Y < y + h) return false;
            }
            return true;
        }

        public bool Owns(int weapon)
        {
            if (weapon < 0 || weapon >= WeaponSpec.All.Length) return false;
            string kind = WeaponSpec.All[weapon].Kind;
            return Items.Exists(i => i != null && i.Kind == kind);
        }

        public int Capacity(int weapon)
        {
            return weapon >= 0 && weapon < WeaponSpec.All.Length ? WeaponSpec.All[weapon].Capacity : 0;
        }
    }
}
