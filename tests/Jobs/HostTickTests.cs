/*
 * Checks the jobs the host runs on each Update event of the add-on API. These place findable guns
 * some seconds after a landing, point Merchant pictures at gun PNGs, swap a fresh starting Handgun
 * for the Snapper in the plug-in's suit, and undo marks found in saved kits. Time moves only
 * through Frames, which raises Update and then steps FrameLoop in 0.1 s frames, so every delay is
 * counted in those frames. Players and old kits are new session entries under ids from a static
 * counter, and the host's replies counted per id show whether a kit change was sent. Guns
 * registered here carry a find weight of 0, so Pool alone decides what can be placed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using RE4Company;
using RE9Gameplay.Data;
using RE9Gameplay.Gameplay;
using RE9Gameplay.Weapons;
using ResidentEvil.API;
using UnityEngine;
using Xunit;

namespace RE9Gameplay.Tests
{
    /// <summary>The host ticks driven by the add-on host's Update event (findable guns after a landing,
    /// Merchant pictures, the Alligator Snapper starter, the older kit given back). Every config value, flag, world
    /// object and FindWeight a test changes is put back in Dispose.</summary>
    public class HostTickTests : IDisposable
    {
        /// <summary>
        /// The Snapper's add-on id; its registry key, which Pool matches, is the part after the
        /// colon.
        /// </summary>
        private const string SnapId = "re9gameplay:alligator_snapper";
        /// <summary>
        /// Static and only ever incremented, so each joiner or old kit gets a client id no other
        /// test in the run has used.
        /// </summary>
        private static ulong nextId = 8100;
        /// <summary>
        /// Static, so the pair from OwnGuns is kept across test instances in one run.
        /// </summary>
        private static string gunA, gunB;
        /// <summary>
        /// A temp folder per test instance, created when the field is initialised and deleted in
        /// Dispose.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "re9tick_" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Restore actions, run in the order added when the test is disposed.
        /// </summary>
        private readonly List<Action> undo = new List<Action>();
        private readonly Session session;

        public HostTickTests()
        {
            // Load runs before Session.Instance and Plugin.Cfg are read.
            PluginWorld.Load();
            session = Session.Instance;
            var c = Plugin.Cfg;
            // Each of these config entries is put back to its current value afterwards.
            Keep(c.SnapperStarter); Keep(c.FindablesPerLanding); Keep(c.FindableChance); Keep(c.SkipOwnedFindables);
            bool compatible = GameApi.IsContentCompatible;
            var nodes = RoundManager.Instance.insideAINodes;
            var players = StartOfRound.Instance.allPlayerScripts;
            int seed = StartOfRound.Instance.randomMapSeed;
            string assets = RE4Company.Plugin.AssetPath;
            // A copy of the dictionary, so entries a test adds or replaces are undone; Loadout
            // objects already present are shared, so changes made inside them are not undone.
            var loadouts = new Dictionary<ulong, Loadout>(session.Players);
            // Weights are saved only for guns registered before this test, while Pool sets the
            // weight of every registered gun.
            var weights = WeaponRegistry.Registered.Select(e => (e, e.FindWeight)).ToList();
            undo.Add(() =>
            {
                GameApi.IsContentCompatible = compatible;
                RoundManager.Instance.insideAINodes = nodes;
                StartOfRound.Instance.allPlayerScripts = players;
                StartOfRound.Instance.randomMapSeed = seed;
                RE4Company.Plugin.AssetPath = assets;
                // The same dictionary is cleared and refilled from the copy.
                session.Players.Clear();
                foreach (var kv in loadouts) session.Players[kv.Key] = kv.Value;
                weights.ForEach(w => w.e.FindWeight = w.Item2);
            });
        }

        public void Dispose()
        {
            GameApi.Raise(ApiEventKind.LevelLoaded);   // drops a findable spawn still pending
            undo.ForEach(u => u());
            // An IOException while deleting is ignored, so cleanup alone cannot fail a test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Reads the value now and queues putting it back.
        /// </summary>
        private void Keep<T>(ConfigEntry<T> e) { T v = e.Value; undo.Add(() => e.Value = v); }

        /// <summary>Frames as the add-on host runs them: its Update event, then the engine's frame.</summary>
        private static void Frames(float seconds)
        {
            // The frame count is seconds over 0.1 rounded up, so Frames(1f) raises Update and
            // steps FrameLoop ten times.
            for (int i = 0; i < (int)Math.Ceiling(seconds / 0.1f); i++)
            {
                GameApi.Raise(ApiEventKind.Update);
                FrameLoop.Step(0.1f);
            }
        }

        /// <summary>
        /// "tick_", the given word, "_" and the first eight hex digits of a new GUID, so keys never
        /// repeat between tests.
        /// </summary>
        private static string Key(string what) => "tick_" + what + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Every entry gets findWeight 0, so a gun registered here is never placed unless Pool
        /// gives it a weight.
        /// </summary>
        private static string E(string key, string more = "") => "{\"key\":\"" + key + "\",\"findWeight\":0" + more + "}";
        private static WeaponSpec Spec(string key) => WeaponSpec.All.Last(s => s.Addon != null && s.Addon.Id == "re9gameplay:" + key);
        /// <summary>
        /// The case-item kind that AddonBridge maps the Snapper's add-on id to.
        /// </summary>
        private static string Snap => AddonBridge.Kind(SnapId);
        /// <summary>
        /// The Snapper's index in WeaponSpec.All, which is also its slot in kit.Loaded and the
        /// value kit.Weapon takes when it is selected.
        /// </summary>
        private static int SnapIdx => Array.FindIndex(WeaponSpec.All, s => s.Addon != null && s.Addon.Id == SnapId);

        /// <summary>Registers weapons.json entries through the plug-in's own call, under its module.</summary>
        private void Register(params string[] entries)
        {
            var module = PluginWorld.Module();
            // dir serves as the plug-in folder and holds the table, so relative paths would
            // resolve against it; the tests give icons as absolute paths.
            string file = Path.Combine(dir, "weapons.json");
            File.WriteAllText(file, "{\"weapons\":[" + string.Join(",", entries) + "]}");
            WeaponRegistry.RegisterAll(module, WeaponTable.Load(file), dir, file);
        }

        /// <summary>Two guns of this file's own (weight 0 unless a test sets the pool), registered once per run.</summary>
        private void OwnGuns()
        {
            if (gunA != null) return;
            string a = Key("a"), b = Key("b");
            Register(E(a), E(b));
            (gunA, gunB) = (a, b);
        }

        /// <summary>The findable pool: these weights, every other registered gun 0.</summary>
        private static void Pool(params (string Key, float Weight)[] pool)
        {
            // FirstOrDefault on a tuple array gives (null, 0) when no key matches, so any gun left
            // out of the pool gets weight 0.
            foreach (var e in WeaponRegistry.Registered) e.FindWeight = pool.FirstOrDefault(p => p.Key == e.Key).Weight;
        }

        private static List<Pickup> Land(float wait = 4.3f)
        {
            // Only pickups added after this count are returned.
            int before = GameApi.Pickups.Count;
            // SpawnScrapInLevel is the landing that starts the findable delay; the default 4.3 s
            // wait covers the four seconds the first test checks.
            RoundManager.Instance.SpawnScrapInLevel();
            Frames(wait);
            return GameApi.Pickups.Skip(before).ToList();
        }

        /// <summary>A connected player joining the session with a freshly built case.</summary>
        private (PlayerControllerB Player, ulong Id, Loadout Kit) Joiner(bool re9Suit)
        {
            // The player is marked as controlled and appended to allPlayerScripts, which the
            // constructor's undo restores.
            ulong id = nextId++;
            var p = new GameObject("Tick player " + id).AddComponent<PlayerControllerB>();
            p.actualClientId = id;
            p.isPlayerControlled = true;
            StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Append(p).ToArray();
            Wear(p, re9Suit);
            var kit = new Loadout();
            session.Players[id] = kit;
            return (p, id, kit);
        }

        /// <summary>
        /// The suit is the playable character registered under the plug-in's add-on id; otherwise
        /// the first playable character is worn.
        /// </summary>
        private static void Wear(PlayerControllerB p, bool re9) =>
            PlayableCharacters.Wear(p, re9 ? PlayableCharacters.All.First(c => c.Addon?.Id == "re9gameplay:leon") : PlayableCharacters.All[0]);

        /// <summary>
        /// Counts the replies the session holds for this client; tests use it to see that each kit
        /// change was sent once.
        /// </summary>
        private int Replies(ulong id) => session.Replies.Count(r => r.ClientId == id);
        private static (int, int, bool) At(CaseItem c) => (c.X, c.Y, c.Rotated);
        /// <summary>
        /// Single fails when the kind appears zero times or more than once, so it also checks there
        /// is exactly one such card.
        /// </summary>
        private static CaseItem Card(Loadout kit, string kind) => kit.Items.Single(i => i.Kind == kind);

        /// <summary>A session entry with no player in the game, holding an older version's marks.</summary>
        private (ulong Id, Loadout Kit) OldKit(Dictionary<string, string> marks, int snapX = -1, int snapY = -1)
        {
            ulong id = nextId++;
            var kit = new Loadout();
            if (snapX >= 0)
            {
                // A Snapper card is added only when snapX is given, and snapY is used together
                // with it.
                kit.Add(Snap, 1);
                kit.Items.Last().X = snapX;
                kit.Items.Last().Y = snapY;
            }
            foreach (var kv in marks) kit.AddonData[kv.Key] = kv.Value;
            session.Players[id] = kit;
            return (id, kit);
        }

        // ---- the jobs ----

        [Fact]
        public void ALandingPlacesFindableGunsOnTheHostFourSecondsLater()
        {
            // Pool keys are registry keys, without the re9gameplay: prefix.
            Pool(("alligator_snapper", 1f));
            Plugin.Cfg.FindableChance.Value = 1f;
            Plugin.Cfg.FindablesPerLanding.Value = 2;
            int mark = PluginWorld.Mark(), before = GameApi.Pickups.Count;
            // At 3.8 s nothing is placed yet; 0.5 s more must bring both guns.
            Assert.Empty(Land(3.8f));
            Frames(0.5f);
            var got = GameApi.Pickups.Skip(before).ToList();
            Assert.Equal(2, got.Count);
            var nodes = RoundManager.Instance.insideAINodes.Select(n => n.transform.position).ToList();
            Assert.All(got, p => Assert.Equal((SnapId, 1), (p.ItemId, p.Count)));
            // Each pickup sits exactly on the position of an inside AI node.
            Assert.All(got, p => Assert.Contains(new Vector3(p.At.X, p.At.Y, p.At.Z), nodes));
            Assert.Contains("[Info:RE9Gameplay] Placed 2 RE9 gun(s) in the facility", PluginWorld.Since(mark));
        }

        [Fact]
        public void MerchantPicturesPointFromTheShopFolderToEachGunsPng()
        {
            string pic = Key("pic"), bare = Key("bare");
            // The PNG sits under dir/mod/icons and the game assets under dir/game. The expected
            // path climbs three folders from the shop folder back to dir, then goes down to the
            // icon without its .png extension.
            string png = Path.Combine(dir, "mod", "icons", pic + ".png");
            Directory.CreateDirectory(Path.GetDirectoryName(png));
            File.WriteAllBytes(png, TestFiles.Png(2, 2, (x, y) => (9, 9, 9, 255)));
            RE4Company.Plugin.AssetPath = Path.Combine(dir, "game");
            int mark = PluginWorld.Mark();
            Register(E(pic, ",\"icon\":\"" + png + "\""), E(bare));
            Frames(1.3f);
            Assert.Equal("../../../mod/icons/" + pic, Spec(pic).Icon);
            Assert.Equal("addon/re9gameplay_" + bare, Spec(bare).Icon);   // no PNG: keeps its icon
            Assert.Contains(PluginWorld.Since(mark), l => l.StartsWith("[Info:RE9Gameplay] Merchant pictures: "));
        }

        [Fact]
        public void AFreshKitInAnRe9SuitGetsTheSnapperInTheHandgunsPlace()
        {
            // The kit is marked with its starting Handgun and ammo as soon as the player joins,
            // before any frame runs.
            var (_, id, kit) = Joiner(true);
            Assert.Contains("re9gameplay.freshkit=Handgun|Handgun Ammo", kit.SeenPickups);
            // Moving the Handgun to (5, 3) shows that the Snapper takes its exact spot, not a
            // default one.
            Card(kit, "Handgun").X = 5;
            Card(kit, "Handgun").Y = 3;
            Frames(0.8f);
            Assert.DoesNotContain(kit.Items, i => i.Kind == "Handgun");
            Assert.Equal((5, 3, false), At(Card(kit, Snap)));
            // The Snapper becomes the selected weapon with 10 rounds, the Handgun's slot 0 is
            // emptied, and one reply is sent.
            Assert.Equal((SnapIdx, 10, 0), (kit.Weapon, kit.Loaded[SnapIdx], kit.Loaded[0]));
            Assert.Equal(1, Replies(id));
        }

        [Fact]
        public void AnOlderVersionsMarksAreUndoneOnce()
        {
            // The resting entry Shotgun Shells|7|0|3|1|1 reads as kind, count, X, Y, rotated and
            // locked, as the assertion below shows: 7 shells at (0, 3), rotated and locked.
            // snapperAt 5|2|0 moves the Snapper from (0, 4) to (5, 2), unrotated.
            var (id, kit) = OldKit(new Dictionary<string, string>
            {
                ["re9gameplay.kit"] = "1", ["re9gameplay.snapperAt"] = "5|2|0", ["re9gameplay.resting"] = "Shotgun Shells|7|0|3|1|1;",
            }, 0, 4);
            kit.Weapon = 2;   // the Rifle, not owned
            Frames(1.3f);
            Assert.Equal((5, 2, false), At(Card(kit, Snap)));
            var shells = Card(kit, "Shotgun Shells");
            Assert.Equal((0, 3, true, true, 7), (shells.X, shells.Y, shells.Rotated, shells.Locked, shells.Count));
            Assert.Empty(kit.AddonData);
            Assert.Equal(0, kit.Weapon);   // an owned weapon, the Handgun
            int cards = kit.Items.Count;
            // A second pass finds no marks left, so there is no further reply and no extra card.
            Frames(1.3f);
            Assert.Equal((1, cards), (Replies(id), kit.Items.Count));
        }

        // ---- findables ----

        [Fact]
        public void FindablesPickByWeightAtDistinctNodesAndRepeatForTheSameSeed()
        {
            OwnGuns();
            Plugin.Cfg.FindableChance.Value = 1f;
            Plugin.Cfg.FindablesPerLanding.Value = 10;
            StartOfRound.Instance.randomMapSeed = 777;
            Pool((gunA, -1f), (gunB, 1f));   // weight 0 or less: never placed (and counts for nothing)
            var first = Land();
            Assert.Equal(5, first.Count);   // 10 rolls, 5 nodes, each node once
            Assert.Equal(5, first.Select(p => (p.At.X, p.At.Z)).Distinct().Count());
            Assert.All(first, p => Assert.Equal("re9gameplay:" + gunB, p.ItemId));
            // With weight 1000 against 1, every pick is gunB for this seed; the fixed seed makes
            // the result repeatable.
            Pool((gunA, 1f), (gunB, 1000f));
            Assert.All(Land(), p => Assert.Equal("re9gameplay:" + gunB, p.ItemId));
            Pool((gunA, 1f), (gunB, 1f));
            // Two landings with the same seed must pick the same guns at the same nodes, so the
            // random draw is tied to randomMapSeed on each landing. With equal weights, both guns
            // appear.
            var x = Land().Select(p => (p.ItemId, p.At.X, p.At.Z)).ToList();
            var y = Land().Select(p => (p.ItemId, p.At.X, p.At.Z)).ToList();
            Assert.Equal(x, y);
            Assert.Equal(2, x.Select(p => p.ItemId).Distinct().Count());
        }

        [Fact]
        public void FindablesSkipAGunEveryConnectedPlayerCarries()
        {
            OwnGuns();
            Pool((gunA, 1f));
            Plugin.Cfg.FindableChance.Value = 1f;
            Plugin.Cfg.FindablesPerLanding.Value = 1;
            var kit = new Loadout();
            // The host's kit carries gunA, the only gun with a weight.
            kit.Add(AddonBridge.Kind("re9gameplay:" + gunA), 1);
            session.Players[HostWorld.ClientId] = kit;
            // Every connected player carries it, so nothing is placed.
            Assert.Empty(Land());
            Plugin.Cfg.SkipOwnedFindables.Value = false;
            // With the option off, it is placed anyway.
            Assert.Single(Land());
            Plugin.Cfg.SkipOwnedFindables.Value = true;
            Joiner(false);   // a second player without it
            // A second connected player lacking the gun makes it placeable again.
            Assert.Single(Land());
        }

        [Fact]
        public void FindablesAreSkippedWithAWarningOnAMismatchedCatalogueOrWithoutNodes()
        {
            Pool(("alligator_snapper", 1f));
            Plugin.Cfg.FindableChance.Value = 1f;
            // Each check logs its own warning and places nothing; the constructor's undo restores
            // both the flag and the nodes.
            GameApi.IsContentCompatible = false;
            int mark = PluginWorld.Mark();
            Assert.Empty(Land());
            Assert.Contains("[Warning:RE9Gameplay] Findables skipped: add-on catalogs do not match in this lobby", PluginWorld.Since(mark));
            GameApi.IsContentCompatible = true;
            RoundManager.Instance.insideAINodes = new GameObject[0];
            mark = PluginWorld.Mark();
            Assert.Empty(Land());
            Assert.Contains("[Warning:RE9Gameplay] Findables skipped: no inside AI nodes on this moon", PluginWorld.Since(mark));
        }

        [Theory]
        [InlineData(ApiEventKind.SessionStarted)]
        [InlineData(ApiEventKind.LevelLoaded)]
        public void ANewSessionOrLevelCancelsAPendingSpawn(ApiEventKind kind)
        {
            Pool(("alligator_snapper", 1f));
            Plugin.Cfg.FindableChance.Value = 1f;
            int before = GameApi.Pickups.Count;
            // Land(1f) leaves the spawn waiting; after the event, four more seconds pass, beyond
            // the delay, and no pickup may appear.
            Land(1f);
            GameApi.Raise(kind);
            Frames(4f);
            Assert.Equal(before, GameApi.Pickups.Count);
        }

        // ---- Merchant pictures ----

        [Fact]
        public void PicturePathsClimbToTheSharedRootOrGiveTheNoPreviewKey()
        {
            // Relative is private, so it is called through Traverse. The first case shows paths
            // compared without regard to case and a trailing separator on the shop folder ignored,
            // climbing three folders to C:\Game.
            var shop = Traverse.Create(typeof(ShopPreviews));
            Assert.Equal("../../../Plugins/icons/x", shop.Method("Relative", @"C:\Game\RE4\ui\shop_previews\", @"c:\game\Plugins\icons\x").GetValue<string>());
            // Different drives share no root, so there is no relative path and null comes back.
            Assert.Null(shop.Method("Relative", @"C:\Game\ui\shop_previews", @"D:\mods\icons\x").GetValue<string>());
            // A Linux path always shares the root "/", so the drive mismatch above is stood in for in the tick.
            string pic = Key("nokey");
            string png = Path.Combine(dir, pic + ".png");
            File.WriteAllBytes(png, TestFiles.Png(1, 1, (x, y) => (1, 2, 3, 255)));
            var harmony = new Harmony("re9gameplay.tests.hostticks");
            // The Harmony prefix makes Relative return null inside the tick, and the icon must
            // then fall back to the no-preview key; the patch is removed in finally so later tests
            // get the real method.
            harmony.Patch(AccessTools.Method(typeof(ShopPreviews), "Relative"), prefix: new HarmonyMethod(typeof(HostTickTests), nameof(NoSharedRoot)));
            try
            {
                Register(E(pic, ",\"icon\":\"" + png + "\""));
                Frames(1.3f);
                Assert.Equal("re9gameplay_no_preview/re9gameplay_" + pic, Spec(pic).Icon);
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original, and the value set in __result
        /// becomes its return value.
        /// </summary>
        private static bool NoSharedRoot(ref string __result)
        {
            __result = null;
            return false;
        }

        // ---- the Snapper starter ----

        [Fact]
        public void LeavingTheSuitGivesTheHandgunBackWhileTheKitIsFresh()
        {
            var (p, id, kit) = Joiner(true);
            Frames(0.8f);
            // The Snapper holds 12 rounds when the suit changes.
            kit.Loaded[SnapIdx] = 12;
            // Back in the default character while the kit is still fresh: the Snapper goes, the
            // Handgun returns to (0, 0) and is selected, and a second reply is sent.
            Wear(p, false);
            Frames(0.8f);
            Assert.DoesNotContain(kit.Items, i => i.Kind == Snap);
            Assert.Equal((0, 0, false), At(Card(kit, "Handgun")));
            Assert.Equal((0, 10, 0), (kit.Weapon, kit.Loaded[0], kit.Loaded[SnapIdx]));   // rounds capped at the Handgun's 10
            Assert.Equal(2, Replies(id));
            // Putting the suit on again swaps once more, leaving a single Snapper card.
            Wear(p, true);
            Frames(0.8f);
            Assert.Single(kit.Items, i => i.Kind == Snap);
        }

        [Fact]
        public void OnlyAnUntouchedKitIsSwappedAndOnlyWithTheOptionOn()
        {
            var (_, changedId, changed) = Joiner(true);
            // Adding shells before any frame means this kit is no longer the starting kit.
            changed.Add("Shotgun Shells", 5);
            // The second joiner arrives with the option off and must keep its Handgun until the
            // option is turned on, so the option is read on each tick.
            Plugin.Cfg.SnapperStarter.Value = false;
            var (_, _, waiting) = Joiner(true);
            Frames(0.8f);
            Assert.Contains(waiting.Items, i => i.Kind == "Handgun");
            Plugin.Cfg.SnapperStarter.Value = true;
            Frames(0.8f);
            Assert.Contains(waiting.Items, i => i.Kind == Snap);
            Assert.Contains(changed.Items, i => i.Kind == "Handgun");
            Assert.DoesNotContain(changed.SeenPickups, s => s.StartsWith("re9gameplay."));
            changed.Items.RemoveAll(i => i.Kind == "Shotgun Shells");   // the starting kit again, but the marks are gone
            Frames(0.8f);
            Assert.Contains(changed.Items, i => i.Kind == "Handgun");
            // The changed kit was never swapped, so no reply went to it.
            Assert.Equal(0, Replies(changedId));
        }

        // ---- the older kit ----

        [Fact]
        public void PutAsidePiecesComeBackOnceWithTheirKindsUnescaped()
        {
            // lent=1 takes out the Snapper at (5, 3). Each resting entry comes back with %7C, %3B
            // and %25 turned back into |, ; and %, and only once: a%257C becomes a%7C, not a|.
            var (_, kit) = OldKit(new Dictionary<string, string>
            {
                ["re9gameplay.lent"] = "1",
                ["re9gameplay.resting"] = "Handgun Ammo|5|8|5|0|0;odd%7Ckind%3Bx%25|2|9|0|0|0;a%257C|1|9|1|0|0;Shotgun Shells|4|0|0|0|0;",
            }, 5, 3);
            // The Snapper is selected, so removing it must move the selection to slot 0.
            kit.Weapon = SnapIdx;
            Frames(1.3f);
            Assert.DoesNotContain(kit.Items, i => i.Kind == Snap);   // lent: taken out
            Assert.Equal(20, Card(kit, "Handgun Ammo").Count);   // already in the case: not doubled
            Assert.Equal((9, 0, 2), (Card(kit, "odd|kind;x%").X, Card(kit, "odd|kind;x%").Y, Card(kit, "odd|kind;x%").Count));
            Assert.Equal((9, 1), (Card(kit, "a%7C").X, Card(kit, "a%7C").Y));
            Assert.NotEqual((0, 0), (Card(kit, "Shotgun Shells").X, Card(kit, "Shotgun Shells").Y));   // its spot taken: wherever it fits
            Assert.Equal(0, kit.Weapon);
        }

        [Fact]
        public void TheSnapperMovesOnlyToAFreeWellFormedSpot()
        {
            // "0|4" lacks the rotation field, so it is ignored, and "0|0|0" names a spot a new
            // Loadout already fills. In both kits the Snapper stays at (5, 3) and the marks are
            // cleared, and the first kit still gets one reply.
            var (badId, bad) = OldKit(new Dictionary<string, string> { ["re9gameplay.snapperAt"] = "0|4" }, 5, 3);
            var (_, taken) = OldKit(new Dictionary<string, string> { ["re9gameplay.snapperAt"] = "0|0|0" }, 5, 3);
            Frames(1.3f);
            Assert.Equal((5, 3, false), At(Card(bad, Snap)));
            Assert.Empty(bad.AddonData);
            Assert.Equal(1, Replies(badId));
            Assert.Equal((5, 3, false), At(Card(taken, Snap)));
            Assert.Empty(taken.AddonData);
        }
    }
}
