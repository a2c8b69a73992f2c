/*
 * Checks start-up. A normal load registers a manifest entry, a weapon, a weapon spec, the Leon
 * character and a summary log line. A landing sets the findables' spawn time, and a level load
 * clears it. A second Plugin instance that the host refuses logs an error and no summary. A copy
 * of the build with one data file corrupted, run as a separate process, still loads the other
 * file.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using RE4Company;
using RE9Gameplay.Weapons;
using ResidentEvil.API;
using UnityEngine;
using Xunit;

namespace RE9Gameplay.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadedLikeTheExampleItRegistersItsModuleGunsAndSuitAndALandingSchedulesFindables()
        {
            PluginWorld.Load();
            // Manifest entries are ';'-separated, so the version entry must match a whole entry,
            // not a substring.
            Assert.Contains("re9gameplay@1.0.2", GameApi.Manifest.Split(';'));
            Assert.Contains(WeaponRegistry.Registered, e => e.ItemId == "re9gameplay:alligator_snapper");
            Assert.Contains(WeaponSpec.All, s => s.Addon != null && s.Addon.Id == "re9gameplay:alligator_snapper");
            Assert.Contains(PlayableCharacters.All, c => c.Addon != null && c.Addon.Id == "re9gameplay:leon");
            // The summary's wording and gun count are matched exactly against the log history.
            Assert.Contains("[Info:RE9Gameplay] RE9Gameplay 1.0.2 loaded: 1 guns", ManualLogSource.History);

            // Traverse reads the private static spawnAt field directly.
            var spawnAt = Traverse.Create(typeof(RE9Gameplay.Gameplay.Findables)).Field<float>("spawnAt");
            RoundManager.Instance.SpawnScrapInLevel();
            // Landing sets spawnAt to now plus 4 seconds, compared to 3 decimal places.
            Assert.Equal(Time.realtimeSinceStartup + 4f, spawnAt.Value, 3);
            GameApi.Raise(ApiEventKind.LevelLoaded);
            // A level-load event resets spawnAt to -1.
            Assert.Equal(-1f, spawnAt.Value);
        }

        [Fact]
        public void AModuleTheHostRefusesTurnsThePluginOff()
        {
            PluginWorld.Load();
            int mark = PluginWorld.Mark();
            // AddComponent runs the new Plugin's Awake at once, so its log lines are already
            // written when Since reads them.
            var second = new GameObject("Second loader").AddComponent<Plugin>();
            var lines = PluginWorld.Since(mark);
            Assert.Contains(lines, l => l.StartsWith("[Error:RE9Gameplay] RE4Gameplay's add-on API refused the module, so RE9Gameplay is off:"));
            // A refused module must not reach the loaded summary.
            Assert.DoesNotContain(lines, l => l.Contains("loaded:"));
            Object.Destroy(second.gameObject);
        }

        [Theory]
        [InlineData("weapons.json", "[Error:RE9Gameplay] data/weapons.json:", "Registered character re9gameplay:leon")]
        [InlineData("characters.json", "[Error:RE9Gameplay] data/characters.json:", "Registered re9gameplay:alligator_snapper")]
        public void ABrokenDataFileLeavesTheOtherLoading(string broken, string error, string stillLoaded)
        {
            // The example run as a user runs it, from a copy of the build with one data file broken.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "re9start_" + Path.GetRandomFileName())).FullName;
            string from = System.AppContext.BaseDirectory;
            // Only top-level .dll and .json files are copied, plus the data and models folders
            // below, which is what the example needs to run.
            foreach (string f in Directory.GetFiles(from).Where(f => f.EndsWith(".dll") || f.EndsWith(".json")))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            foreach (string sub in new[] { "data", "models" })
            {
                Directory.CreateDirectory(Path.Combine(dir, sub));
                foreach (string f in Directory.GetFiles(Path.Combine(from, sub)))
                    File.Copy(f, Path.Combine(dir, sub, Path.GetFileName(f)));
            }
            // Truncated JSON, so only the named data file fails to parse.
            File.WriteAllText(Path.Combine(dir, "data", broken), "{ \"broken\": ");
            var run = Process.Start(new ProcessStartInfo("dotnet", "Example.dll")
                { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true });
            // Reading standard output to the end before WaitForExit keeps the child from blocking
            // on a full pipe.
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Contains(error, output);
            Assert.Contains(stillLoaded, output);
            // The summary line must still appear despite the error.
            Assert.Contains("RE9Gameplay 1.0.2 loaded:", output);
        }
    }
}
