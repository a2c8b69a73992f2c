// Stand-in for the add-on host's public API (ResidentEvil.API): the module, weapon and character
// registries, events, the item catalogue, pickups and player snapshots the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using RE4Company;

namespace ResidentEvil.API
{
    public enum WeaponTemplate { Pistol, Magnum, Shotgun, Rifle, SubmachineGun }
    public enum WeaponSound { Fired, Reloaded }
    public enum CharacterTemplate { Leon, Ashley, Luis, Ada }
    public enum ApiEventKind { SessionStarted, LevelLoaded, Update }

    public struct Position
    {
        public float X, Y, Z;
        public Position(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public sealed class ModuleInfo
    {
        public string Id, Name, Version;
    }

    public sealed class ApiEvent
    {
        public ApiEventKind Kind;
        public bool IsHost;
    }

    public sealed class Result
    {
        public bool Success;
        public string Message;
    }

    public sealed class ItemDefinition
    {
        public string Id, Name, Description, IconPath;
        public int Width, Height, MaxStack, SellPrice;
        public int? Price;

        public ItemDefinition(string id, string name, int width, int height, int maxStack, string description,
                              string iconPath, int? price, int sellPrice)
        {
            Id = id; Name = name; Width = width; Height = height; MaxStack = maxStack;
            Description = description; IconPath = iconPath; Price = price; SellPrice = sellPrice;
        }
    }

    public sealed class WeaponAudioContext
    {
        public WeaponSound Sound;
        public Position Position;
        public float Volume;
        public bool IsLocal;
    }

    public sealed class WeaponDefinition
    {
        public ItemDefinition Item;
        public WeaponTemplate Template;
        public int Capacity, Pellets, Burst, Upgrades;
        public float Damage, Interval, Reload, Range, Spread;
        public string AmmoId, MuzzlePath;
        public bool Automatic, TwoHanded;
        public Func<object> ModelFactory, PickupFactory;
        public Action<WeaponAudioContext> Sound;
        public string Id => Item.Id;

        public WeaponDefinition(ItemDefinition item, WeaponTemplate template, int capacity, float damage,
                                float interval, float reload, string ammoId, float range, float spread, int pellets,
                                int burst, bool automatic, bool twoHanded, Func<object> modelFactory,
                                Func<object> pickupFactory, Action<WeaponAudioContext> sound, int upgrades,
                                string muzzlePath)
        {
            Item = item; Template = template; Capacity = capacity; Damage = damage; Interval = interval;
            Reload = reload; AmmoId = ammoId; Range = range; Spread = spread; Pellets = pellets; Burst = burst;
            Automatic = automatic; TwoHanded = twoHanded; ModelFactory = modelFactory; PickupFactory = pickupFactory;
            Sound = sound; Upgrades = upgrades; MuzzlePath = muzzlePath;
        }
    }

    public sealed class ModelTransform
    {
        public Position Offset, Euler;
        public float Scale;
        public ModelTransform(Position offset, Position euler, float scale) { Offset = offset; Euler = euler; Scale = scale; }
    }

    public sealed class CharacterAnimationContext
    {
        public object NativeRoot, NativePlayer;
        public string Action, WeaponId;
        public float DeltaTime, ActionAge, ActionDuration;
        public bool Armed, Aiming, Climbing, NativeInteraction;
        public Position AimDirection;
    }

    public sealed class CharacterDefinition
    {
        public string Id, Name, HandAnchor, HeadAnchor, ChestAnchor;
        public CharacterTemplate Template;
        public Func<object> Factory;
        public Action<CharacterAnimationContext> Animate;
        public ModelTransform Model;

        public CharacterDefinition(string id, string name, CharacterTemplate template, Func<object> factory,
                                   Action<CharacterAnimationContext> animate, ModelTransform model,
                                   string handAnchor, string headAnchor, string chestAnchor)
        {
            Id = id; Name = name; Template = template; Factory = factory; Animate = animate; Model = model;
            HandAnchor = handAnchor; HeadAnchor = headAnchor; ChestAnchor = chestAnchor;
        }
    }

    public sealed class ItemSnapshot
    {
        public string ItemId;
        public int Count;
    }

    public sealed class PlayerSnapshot
    {
        public bool IsResidentEvilMode;
        public List<ItemSnapshot> Items = new List<ItemSnapshot>();
    }

    public sealed class Pickup
    {
        public string ItemId;
        public int Count;
        public Position At;
    }

    public static class GameApi
    {
        public const string ApiVersion = "1.4.0";
        public static bool IsHost { get; set; }
        public static bool IsConnected { get; set; }
        public static bool IsContentCompatible { get; set; }

        private static readonly Dictionary<string, ModuleInfo> modules = new Dictionary<string, ModuleInfo>();
        private static readonly List<Action<ApiEvent>> subscribers = new List<Action<ApiEvent>>();
        private static readonly List<ItemDefinition> items = new List<ItemDefinition>
        {
            new ItemDefinition("re4:handgun", "Handgun", 3, 2, 1, "", null, 0, 0),
            new ItemDefinition("re4:handgun_ammo", "Handgun Ammo", 2, 1, 50, "", null, 0, 0),
            new ItemDefinition("re4:shotgun_shells", "Shotgun Shells", 2, 1, 15, "", null, 0, 0),
            new ItemDefinition("re4:rifle_ammo", "Rifle Ammo", 2, 1, 10, "", null, 0, 0),
            new ItemDefinition("re4:magnum_ammo", "Magnum Ammo", 2, 1, 10, "", null, 0, 0),
        };
        private static readonly List<string> registered = new List<string>();
        public static readonly List<Pickup> Pickups = new List<Pickup>();

        public static IEnumerable<ItemDefinition> Items => items;

        /// <summary>The ids of every registered module, weapon and character, as peers compare them.</summary>
        public static string Manifest => string.Join(";", registered);

        public static ModuleInfo RegisterModule(string id, string name, string version)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("a module needs an id");
            if (modules.ContainsKey(id)) throw new InvalidOperationException("module " + id + " is already registered");
            var m = new ModuleInfo { Id = id, Name = name, Version = version };
            modules[id] = m;
            registered.Add(id + "@" + version);
            return m;
        }

        public static IDisposable Subscribe(ModuleInfo module, Action<ApiEvent> handler)
        {
            Known(module);
            subscribers.Add(handler);
            return new Unsubscriber(handler);
        }

        /// <summary>Stand-in call: the host raising an event to every subscriber.</summary>
        public static void Raise(ApiEventKind kind)
        {
            var e = new ApiEvent { Kind = kind, IsHost = IsHost };
            foreach (var s in subscribers.ToArray()) s(e);
        }

        public static void RegisterWeapon(ModuleInfo module, WeaponDefinition def)
        {
            Known(module);
            if (FindItem(def.Id) != null) throw new InvalidOperationException("item " + def.Id + " is already registered");
            items.Add(def.Item);
            WeaponSpec.AddAddon(def);
            registered.Add(def.Id);
        }

        public static void RegisterCharacter(ModuleInfo module, CharacterDefinition def)
        {
            Known(module);
            if (PlayableCharacters.All.Any(c => c.Addon != null && c.Addon.Id == def.Id))
                throw new InvalidOperationException("character " + def.Id + " is already registered");
            PlayableCharacters.AddAddon(def);
            registered.Add(def.Id);
        }

        public static ItemDefinition FindItem(string id) => items.FirstOrDefault(i => i.Id == id);

        public static Result SpawnPickup(string itemId, int count, Position at)
        {
            if (FindItem(itemId) == null) return new Result { Message = "unknown item " + itemId };
            if (count < 1) return new Result { Message = "count must be at least 1" };
            Pickups.Add(new Pickup { ItemId = itemId, Count = count, At = at });
            return new Result { Success = true, Message = "" };
        }

        public static PlayerSnapshot GetPlayer(ulong clientId)
        {
            var session = Session.Instance;
            if (session == null || !session.Players.TryGetValue(clientId, out Loadout loadout) || loadout == null) return null;
            var snap = new PlayerSnapshot { IsResidentEvilMode = true };
            foreach (CaseItem card in loadout.Items)
                snap.Items.Add(new ItemSnapshot { ItemId = AddonBridge.ItemOf(card.Kind), Count = card.Count });
            return snap;
        }

        private static void Known(ModuleInfo module)
        {
            if (module == null || !modules.TryGetValue(module.Id, out var m) || m != module)
                throw new InvalidOperationException("unknown module");
        }

        private sealed class Unsubscriber : IDisposable
        {
            private readonly Action<ApiEvent> handler;
            public Unsubscriber(Action<ApiEvent> handler) { this.handler = handler; }
            public void Dispose() => subscribers.Remove(handler);
        }
    }
}
