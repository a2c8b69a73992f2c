/*
 * BepInEx entry point that wires the add-on into the ResidentEvil API and the game. Awake binds
 * the config, registers the module, loads weapons.json and characters.json, subscribes to API
 * events and installs the Harmony patches. Registering the module must come first: every later
 * registration takes the module, and if the API refuses it, Awake returns before any data, events
 * or patches are set up. After that, each step sits in its own try, so one failure is logged
 * without stopping the rest. OnEvent then drives the per-frame work, and the findable timer is
 * reset on session start and level load.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ResidentEvil.API;
using RE9Gameplay.Character;
using RE9Gameplay.Data;
using RE9Gameplay.Gameplay;
using RE9Gameplay.Weapons;
using UnityEngine;

namespace RE9Gameplay
{
    /// <summary>
    /// RE9's weapons as RE4Gameplay add-on guns (with the Alligator Snapper as the starter
    /// in an RE9 suit), sold at the Merchant and placed in the facility, with RE9's own
    /// models and sounds. Loaded by ResidentEvilAPI as a separate add-on; needs RE4Gameplay.
    /// </summary>
    [BepInPlugin(Guid, DisplayName, Version)]
    [BepInDependency("re4company.overhaul", "0.35.0")]
    [BepInDependency("evnonor.re5gameplay", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "link.re9gameplay";
        public const string DisplayName = "RE9Gameplay";
        public const string Version = "1.0.2";
        public const string ModuleId = "re9gameplay";

        /// <summary>
        /// Static so that every other class logs through Plugin.Log. It is assigned first in Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Assigned before any other step, because registration (for example, the Merchant price in
        /// WeaponRegistry.Build) reads config values.
        /// </summary>
        internal static PluginConfig Cfg;
        private ModuleInfo module;
        private IDisposable events;
        private Harmony harmony;

        private void Awake()
        {
            Log = Logger;
            Cfg = new PluginConfig(Config);
            // The data files are expected in a data folder next to the plugin assembly. The same
            // folder is passed on as the base for model, icon and sound paths.
            string dir = System.IO.Path.GetDirectoryName(Info.Location);
            string data = System.IO.Path.Combine(dir, "data", "weapons.json");
            string characterData = System.IO.Path.Combine(dir, "data", "characters.json");

            try
            {
                Log.LogInfo("RE4Gameplay add-on API " + GameApi.ApiVersion);
                module = GameApi.RegisterModule(ModuleId, DisplayName, Version);
            }
            catch (Exception e)
            {
                Log.LogError("RE4Gameplay's add-on API refused the module, so RE9Gameplay is off: " + e.Message);
                return;
            }
            // An exception here loses the whole weapon table. Errors in single entries are instead
            // caught inside RegisterAll, which skips only that entry.
            try { WeaponRegistry.RegisterAll(module, WeaponTable.Load(data), dir, data); }
            catch (Exception e) { Log.LogError("data/weapons.json: " + e.Message); }
            try { LeonCharacters.RegisterAll(module, CharacterTable.Load(characterData), dir, characterData); }
            catch (Exception e) { Log.LogError("data/characters.json: " + e.Message); }

            // Holds the subscription returned by the API. OnEvent is an instance method, so events
            // reach this plugin object.
            events = GameApi.Subscribe(module, OnEvent);
            // The same Harmony instance is passed to each Install call below. PatchAll applies
            // attribute patches such as SpawnScrapPatch, which is why a failure here turns the
            // findable guns off.
            harmony = new Harmony(Guid);
            try { harmony.PatchAll(typeof(Plugin).Assembly); }
            catch (Exception e) { Log.LogError("Harmony patches failed; findable guns are off: " + e.Message); }
            try { StarterSwap.Install(harmony); }
            catch (Exception e) { Log.LogError("Alligator Snapper starter patch failed: " + e.Message); }
            try { Re9CaseStyle.Install(harmony); }
            catch (Exception e) { Log.LogError("RE9 case look patch failed: " + e.Message); }
            try { Re5Compat.Install(harmony); }
            catch (Exception e) { Log.LogError("RE5Gameplay compatibility patch failed: " + e.Message); }
            try { FirstPersonBody.Install(harmony); }
            catch (Exception e) { Log.LogError("First-person patch failed: " + e.Message); }
            // The count covers only entries that registered successfully.
            Log.LogInfo("RE9Gameplay " + Version + " loaded: "
                        + WeaponRegistry.Registered.Count + " guns");
        }

        private static void LogCompatibility()
        {
            // Encodes the lobby as -1 (not connected), 1 (catalogs match) or 0 (mismatch).
            int state = !GameApi.IsConnected ? -1 : GameApi.IsContentCompatible ? 1 : 0;
            // Logs only on a change of state. Joining a mismatched lobby warns once (-1 to 0). A
            // later match logs info once (0 to 1). Leaving stores -1 silently.
            if (state == CompatLog.Last) return;
            CompatLog.Last = state;
            if (state == 1)
                Log.LogInfo("Add-on catalog matches in this lobby: RE9 guns and Leon are active.");
            else if (state == 0)
                Log.LogWarning("Add-on catalog does not match in this lobby (yet): RE9 guns are "
                               + "paused until every player has the same RE9Gameplay version and config.");
        }

        private void OnEvent(ApiEvent e)
        {
            switch (e.Kind)
            {
                case ApiEventKind.SessionStarted:
                case ApiEventKind.LevelLoaded:
                    // Both events disarm any pending findable spawn, so a timer armed for an
                    // earlier level can't fire in the new one.
                    Findables.Reset();
                    break;
                case ApiEventKind.Update:
                    LogCompatibility();
                    // Shop previews tick on every client, host or not.
                    ShopPreviews.Tick(Time.realtimeSinceStartup);
                    // Clients stop here; findables, the kit and the starter swap run only on the
                    // host.
                    if (!e.IsHost) break;
                    {
                        // All three host ticks share one timestamp per frame.
                        float now = Time.realtimeSinceStartup;
                        Findables.Tick(now);
                        Re9Kit.Tick(now);
                        StarterSwap.Tick(now);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Holds the last logged compatibility state across frames. It starts at -1 so that nothing is
    /// logged before connecting.
    /// </summary>
    internal static class CompatLog
    {
        public static int Last = -1;
    }

    /// <summary>
    /// Binds each setting to the BepInEx config file under its section and key. Those strings are
    /// the saved names, so renaming one starts it over at its default. Where an
    /// AcceptableValueRange is given, BepInEx keeps the value inside that range.
    /// </summary>
    internal sealed class PluginConfig
    {
        public readonly ConfigEntry<bool> SnapperStarter;
        public readonly ConfigEntry<bool> FindablesEnabled;
        public readonly ConfigEntry<int> FindablesPerLanding;
        public readonly ConfigEntry<float> FindableChance;
        public readonly ConfigEntry<bool> SkipOwnedFindables;
        public readonly ConfigEntry<bool> SellFindables;
        public readonly ConfigEntry<float> WeaponVolume;
        public readonly ConfigEntry<bool> LogRig;
        public readonly ConfigEntry<bool> FirstPersonBody;
        public readonly ConfigEntry<bool> Re4Animations;
        public readonly ConfigEntry<bool> Re4Skeleton;
        public readonly ConfigEntry<bool> Re4Hands;
        public readonly ConfigEntry<string> Re4HandTint;
        public readonly ConfigEntry<bool> Re9CaseLook;
        public readonly ConfigEntry<bool> LiveGripTuning;

        public PluginConfig(ConfigFile c)
        {
            SnapperStarter = c.Bind("Starter", "AlligatorSnapperInRE9Suits", true,
                "Host: while a player's case is still the untouched starting kit, its pistol follows "
                + "the suit: the Alligator Snapper in an RE9 suit, the Handgun in any other (like "
                + "RE5Gameplay's M92F for Chris and Sheva). Once anything is added to or taken from "
                + "the case, whichever pistol it holds stays, and changing suits never changes it.");
            FindablesEnabled = c.Bind("Findables", "Enabled", true,
                "Host: place RE9 guns inside the facility on each landing.");
            // Findables also applies Max(0, value) to this, so a negative value yields no rolls.
            FindablesPerLanding = c.Bind("Findables", "RollsPerLanding", 2,
                new ConfigDescription("Host: how many chances per landing to place a gun.",
                                      new AcceptableValueRange<int>(0, 10)));
            // Findables also passes this through Clamp01 before use.
            FindableChance = c.Bind("Findables", "ChancePerRoll", 0.7f,
                new ConfigDescription("Host: chance (0-1) that each roll places a gun. "
                                      + "Which gun is weighted by weapons.json \"findWeight\".",
                                      new AcceptableValueRange<float>(0f, 1f)));
            SkipOwnedFindables = c.Bind("Findables", "SkipGunsEveryoneOwns", true,
                "Host: do not place a gun that every RE player already carries.");
            // Read once, when weapons are registered in Awake, so changing it during play does not
            // change prices that are already registered.
            SellFindables = c.Bind("Merchant", "SellAllRE9Guns", true,
                "Sell every RE9 gun at the Merchant (weapons.json \"price\"); off = only the "
                + "Alligator Snapper and the Hound Wolf guns. Changes the add-on catalog: every "
                + "player must use the same value.");
            WeaponVolume = c.Bind("Audio", "WeaponVolume", 1.0f,
                new ConfigDescription("Volume of RE9 gun sounds that come from this add-on's WAV files.",
                                      new AcceptableValueRange<float>(0f, 2f)));
            Re9CaseLook = c.Bind("Suits", "RE9InventoryLook", true,
                "While wearing an RE9 suit, show the case in Resident Evil Requiem's style (dark grid) instead of RE4's attache case.");
            Re4Skeleton = c.Bind("Suits", "RE4Skeleton", true,
                "With RE4Animations on: put the RE9 suit's skin on the RE4 skeleton itself (like RE5Gameplay's "
                + "Chris and Sheva), so RE4's animations fit exactly and guns sit where RE4 puts them, while the "
                + "suit keeps its RE9 proportions. Off: the RE9 skeleton copies the RE4 pose instead.");
            Re4Hands = c.Bind("Suits", "RE4Hands", true,
                "With RE4Skeleton on: the RE9 suits use RE4 Leon's own hands (the ones RE4Gameplay shapes around "
                + "each gun), with the RE9 hands tucked away underneath, so every gun and the knife is held "
                + "exactly like RE4 Leon holds it.");
            // Parsed as R,G,B components; an empty string keeps RE4's own colours.
            Re4HandTint = c.Bind("Suits", "RE4HandTint", "0.13,0.13,0.14",
                "Colour multiplied onto RE4's hands on the RE9 suits, as R,G,B from 0 to 1 (the default darkens "
                + "them to the RE9 gloves). Leave empty to keep RE4's own colours.");
            Re4Animations = c.Bind("Suits", "RE4Animations", true,
                "Animate RE9 suits with RE4Gameplay's own RE4 animations (a hidden RE4 skeleton drives the RE9 "
                + "model). Off: copy Lethal Company's player animations instead.");
            FirstPersonBody = c.Bind("Suits", "FirstPersonBody", true,
                "In first person while wearing an RE9 suit, show the suit's own body (head hidden) instead of "
                + "RE4Gameplay's separate first-person arms, which can't be made from an add-on model.");
            LogRig = c.Bind("Debug", "LogRig", false,
                "Log how each RE9 suit is fitted to the RE4 skeleton (bones, joints, RE4's hand meshes, a check "
                + "a moment after it is worn). Turn on when a suit looks wrong.");
            LiveGripTuning = c.Bind("Debug", "LiveGripTuning", false,
                "Re-read the grip/holster numbers from the data files every time a gun or Leon model is created, "
                + "so you can tune them in game (re-equip / re-select the suit).");
        }
    }
}
