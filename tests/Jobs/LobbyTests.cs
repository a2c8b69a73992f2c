/*
 * Loads the plug-in into the simulated host and checks four behaviours. The add-on catalogue log
 * line follows lobby connection and compatibility, and logs once per change. The inventory case
 * takes a different look while the local player wears the add-on suit. A hello packet carries the
 * manifest after a separator. The host's first-person arms stay hidden in that suit. In snapshots
 * and restores the suit, config switches, lobby flags and CompatLog.Last around each body, so one
 * test's state cannot reach the next; Updates and Request collect only the log lines and packet
 * texts produced by their own call.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using RE4Company;
using ResidentEvil.API;
using UnityEngine;
using Xunit;

namespace RE9Gameplay.Tests
{
    /// <summary>The catalogue log, the RE9 case look, the second add-on's hello and the first-person
    /// body, driven through the loaded plug-in's patches and the host's own calls.</summary>
    public class LobbyTests
    {
        /// <summary>
        /// Exact expected log lines, level and source prefix included; any change in the plug-in's
        /// wording fails the catalogue asserts.
        /// </summary>
        private const string Match = "[Info:RE9Gameplay] Add-on catalog matches in this lobby: RE9 guns and Leon are active.";
        private const string Mismatch = "[Warning:RE9Gameplay] Add-on catalog does not match in this lobby (yet): RE9 guns are "
                                        + "paused until every player has the same RE9Gameplay version and config.";
        /// <summary>
        /// U+001F, the separator expected between the peer's hello text and the manifest appended
        /// to it.
        /// </summary>
        private const char Sep = '\u001F';

        private static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;
        /// <summary>
        /// First throws if no registered character has this add-on id, so the plug-in must already
        /// be loaded when this is read.
        /// </summary>
        private static PlayableCharacter Ours => PlayableCharacters.All.First(c => c.Addon != null && c.Addon.Id == "re9gameplay:leon");
        /// <summary>
        /// Index 0 serves as the non-add-on suit; the reopen checks rely on it giving RE4's own
        /// case.
        /// </summary>
        private static PlayableCharacter BuiltIn => PlayableCharacters.All[0];

        /// <summary>Runs the body with the local player in the given suit, then puts back the suit, the config
        /// entries, the lobby flags and the log's last state.</summary>
        private static void In(PlayableCharacter suit, Action body)
        {
            // The snapshot is taken after loading, so the finally block restores the state the
            // load left rather than an earlier one.
            PluginWorld.Load();
            var worn = PlayableCharacters.For(Local);
            bool look = Plugin.Cfg.Re9CaseLook.Value, fp = Plugin.Cfg.FirstPersonBody.Value;
            bool host = GameApi.IsHost, connected = GameApi.IsConnected, compatible = GameApi.IsContentCompatible;
            // CompatLog.Last remembers the last logged lobby state; leaving it changed would make
            // the next test's first transition log or stay silent unexpectedly.
            int last = CompatLog.Last;
            PlayableCharacters.Wear(Local, suit);
            // The finally block runs even when an assert inside body throws, so a failing test
            // still restores the suit and flags.
            try { body(); }
            finally
            {
                PlayableCharacters.Wear(Local, worn);
                Plugin.Cfg.Re9CaseLook.Value = look;
                Plugin.Cfg.FirstPersonBody.Value = fp;
                GameApi.IsHost = host; GameApi.IsConnected = connected; GameApi.IsContentCompatible = compatible;
                CompatLog.Last = last;
            }
        }

        /// <summary>Sets the lobby, raises the host's Update event a few times and gives the catalogue lines logged.</summary>
        private static string[] Updates(bool connected, bool compatible, int frames = 3)
        {
            // Every Updates call runs as a client, whatever the caller had set.
            GameApi.IsHost = false;
            GameApi.IsConnected = connected;
            GameApi.IsContentCompatible = compatible;
            // Mark and Since slice out only the log lines written during these frames.
            int mark = PluginWorld.Mark();
            // Several Update events are raised so that a line written on every frame would show up
            // more than once, while the tests expect at most one per transition.
            for (int i = 0; i < frames; i++) GameApi.Raise(ApiEventKind.Update);
            return PluginWorld.Since(mark).Where(l => l.Contains("Add-on catalog")).ToArray();
        }

        /// <summary>
        /// Counts direct children only, not deeper descendants; the tests use it to catch
        /// duplicates, such as a second backdrop after opening the case twice.
        /// </summary>
        private static int Named(Transform parent, string name) =>
            Enumerable.Range(0, parent.childCount).Count(i => parent.GetChild(i).name == name);

        private static Transform Panel() => new GameObject("case panel", typeof(RectTransform)).transform;

        /// <summary>Opens the case again after the look was turned off: RE4's own case (background, heading, grid colours,
        /// untiled pieces) is back and Draw runs.</summary>
        private static void ReopenShowsTheRe4Case(NativeMenus menus, Transform panel, CaseModel model)
        {
            // Step runs one frame between opening the case and Draw, as in the tests' first open;
            // Drawn being 1 then shows Draw was not skipped.
            menus.Case(panel);
            FrameLoop.Step();
            model.Draw();

            Assert.Equal(1, model.Drawn);
            Assert.True(menus.background.Root.gameObject.activeSelf);
            Assert.True(menus.heading.Root.gameObject.activeSelf);
            Assert.Equal(0, Named(panel, "RE9 case backdrop"));
            // Black at 0.6 alpha is the RE4 grid colour; the RE9 look sets the pale colour checked
            // in the other test.
            Assert.All(menus.grid, g => Assert.Equal(new Color(0f, 0f, 0f, 0.6f), g.Item2.color));
            Assert.All(menus.pieces, p => Assert.Equal(0, Named(p.Item1, "RE9 tile")));
        }

        /// <summary>Sends a packet through the session; gives (its text after the call, the bridge's manifest, the texts Heard saw).</summary>
        private static (string Sent, string Bridge, string Heard) Request(string op, string text)
        {
            PluginWorld.Load();
            var heard = RE5Arsenal.Plugin.Instance.HeardTexts;
            // The count taken before the request lets Skip(n) keep only texts heard from this
            // packet.
            int n = heard.Count;
            // Reset so a request that never reaches the bridge reports "(none)", as the ping case
            // expects.
            AddonBridge.LastManifest = "(none)";
            Session.Instance.Request(op, text);
            return (Session.Instance.Sent.Last().Text, AddonBridge.LastManifest, string.Join(" | ", heard.Skip(n)));
        }

        [Fact]
        public void AConnectedLobbyWithMatchingCataloguesLogsOnce()
        {
            In(BuiltIn, () =>
            {
                // Puts the lobby in a disconnected state first so the next call is a transition;
                // its own lines are ignored.
                Updates(false, false);
                // Three Update frames in a connected, compatible lobby give exactly one Match
                // line.
                Assert.Equal(new[] { Match }, Updates(true, true));
            });
        }

        [Fact]
        public void OpeningTheCaseInAnRe9SuitGivesItTheRe9LookAndSkipsDraw()
        {
            In(Ours, () =>
            {
                var menus = new NativeMenus();
                var panel = Panel();
                menus.Case(panel);
                // Opening twice on the same panel must still leave one backdrop and one tile per
                // piece.
                menus.Case(panel);
                var model = new CaseModel();
                model.Draw();

                // Drawn staying 0 shows Draw is skipped while the RE9 look is active.
                Assert.Equal(0, model.Drawn);
                Assert.False(menus.background.Root.gameObject.activeSelf);
                Assert.False(menus.heading.Root.gameObject.activeSelf);
                Assert.Equal(1, Named(panel, "RE9 case backdrop"));
                // As the first sibling the backdrop is drawn behind the panel's other UI children.
                Assert.Equal("RE9 case backdrop", panel.GetChild(0).name);
                // NotEmpty guards Assert.All, which would pass on an empty collection.
                Assert.NotEmpty(menus.grid);
                Assert.All(menus.grid, g => Assert.Equal(new Color(0.82f, 0.83f, 0.86f, 0.30f), g.Item2.color));
                Assert.NotEmpty(menus.pieces);
                Assert.All(menus.pieces, p => Assert.Equal(1, Named(p.Item1, "RE9 tile")));

                PlayableCharacters.Wear(Local, BuiltIn);
                ReopenShowsTheRe4Case(menus, panel, model);
            });
        }

        [Fact]
        public void AnRe5HelloCarriesOurManifestAfterTheSeparator()
        {
            var (sent, bridge, heard) = Request("hello", "re5gameplay 1.1 chris");

            Assert.Contains("re9gameplay@" + Plugin.Version, GameApi.Manifest);
            // For text "re5gameplay 1.1 chris" the sent packet becomes that text, then U+001F,
            // then the whole manifest; the bridge receives only the manifest and Heard sees only
            // the original text.
            Assert.Equal("re5gameplay 1.1 chris" + Sep + GameApi.Manifest, sent);
            Assert.Equal(GameApi.Manifest, bridge);
            Assert.Equal("re5gameplay 1.1 chris", heard);
        }

        [Fact]
        public void InAnRe9SuitTheHostsFirstPersonArmsStayHidden()
        {
            In(Ours, () =>
            {
                var arms = new GameObject("arms");
                var fp = new GameObject("first-person").AddComponent<FirstPersonArms>();
                fp.Arms = arms;
                try
                {
                    // One frame in the RE9 suit deactivates the host's arms object.
                    FrameLoop.Step();
                    Assert.False(arms.activeSelf);

                    PlayableCharacters.Wear(Local, BuiltIn);
                    FrameLoop.Step();
                    Assert.True(arms.activeSelf);

                    PlayableCharacters.Wear(Local, Ours);
                    // With the first-person body switch off, arms deactivated by hand are expected
                    // to be active again after one frame, even in the RE9 suit.
                    Plugin.Cfg.FirstPersonBody.Value = false;
                    arms.SetActive(false);
                    FrameLoop.Step();
                    Assert.True(arms.activeSelf);
                }
                finally
                {
                    // Unity defers Destroy to the end of the frame, so the Step below lets both
                    // objects go before the next test.
                    UnityEngine.Object.Destroy(fp.gameObject);
                    UnityEngine.Object.Destroy(arms);
                    FrameLoop.Step();
                }
            });
        }

        [Fact]
        public void TheLogFollowsTheLobbyStateAndADisconnectLetsTheNextLobbyLogAgain()
        {
            In(BuiltIn, () =>
            {
                // Sequence: mismatch logs once, a repeat stays silent, a disconnect stays silent,
                // reconnecting mismatched logs again, a match logs, a disconnect stays silent, and
                // a new matching lobby logs Match again.
                Updates(true, true);
                Assert.Equal(new[] { Mismatch }, Updates(true, false));
                Assert.Empty(Updates(true, false));
                Assert.Empty(Updates(false, true));
                Assert.Equal(new[] { Mismatch }, Updates(true, false));
                Assert.Equal(new[] { Match }, Updates(true, true));
                Assert.Empty(Updates(false, false));
                Assert.Equal(new[] { Match }, Updates(true, true));
            });
        }

        /// <summary>
        /// Harmony prefix: it sets the getter's result to an empty string and returns false, so the
        /// real Manifest getter does not run.
        /// </summary>
        private static bool EmptyManifest(ref string __result)
        {
            __result = "";
            return false;
        }

        /// <summary>
        /// Harmony prefix that throws from the Manifest getter instead of returning a value.
        /// </summary>
        private static bool ThrowingManifest() => throw new InvalidOperationException("no manifest yet");

        [Theory]
        [InlineData(nameof(EmptyManifest))]
        [InlineData(nameof(ThrowingManifest))]
        public void AnEmptyOrThrowingManifestLeavesTheHelloUnchanged(string getter)
        {
            PluginWorld.Load();
            // A dedicated Harmony id lets the finally block remove only this test's patch.
            var harmony = new Harmony("re9gameplay.tests.lobby");
            harmony.Patch(AccessTools.PropertyGetter(typeof(GameApi), nameof(GameApi.Manifest)),
                          prefix: new HarmonyMethod(typeof(LobbyTests), getter));
            try
            {
                // With no usable manifest, the sent packet, the bridge slot and the heard text are
                // all expected to equal the input text.
                Assert.Equal(("re5gameplay 2", "re5gameplay 2", "re5gameplay 2"), Request("hello", "re5gameplay 2"));
            }
            finally
            {
                // Runs even on failure, so later tests see the real Manifest getter.
                harmony.UnpatchAll(harmony.Id);
            }
        }

        [Theory]
        // Already carrying the separator: not appended twice; each side still gets its own part.
        [InlineData("hello", "re5gameplay 3\u001Fpeer@1;peer:gun", "peer@1;peer:gun", "re5gameplay 3")]
        // Not RE5Gameplay's hello, so no separator: everyone gets the text unchanged.
        [InlineData("hello", "re4gameplay 0.35", "re4gameplay 0.35", "re4gameplay 0.35")]
        // Not a hello at all: nothing appended, the bridge is not called.
        [InlineData("ping", "re5gameplay 3", "(none)", "re5gameplay 3")]
        public void OnlyAnRe5HelloWithoutTheSeparatorIsChanged(string op, string text, string bridge, string heard)
        {
            // Request returns (sent, bridge, heard), so one tuple compare checks all three against
            // the case's expectations.
            Assert.Equal((text, bridge, heard), Request(op, text));
        }

        [Fact]
        public void TheCaseLookSwitchedOffMidGameIsUndoneOnTheNextOpen()
        {
            In(Ours, () =>
            {
                var menus = new NativeMenus();
                var panel = Panel();
                var model = new CaseModel();
                menus.Case(panel);
                Assert.Equal(1, Named(panel, "RE9 case backdrop"));

                // Switching the look off after one open; the next open must remove the backdrop
                // and tiles and let Draw run.
                Plugin.Cfg.Re9CaseLook.Value = false;
                ReopenShowsTheRe4Case(menus, panel, model);
            });
        }
    }
}
