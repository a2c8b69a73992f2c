using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using ResidentEvil.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RE9Gameplay.Tests
{
    /// <summary>The plug-in is loaded once per run, as the game loads it: the example's world, then
    /// the mod loader's AddComponent. Tests that need it call Load() first.</summary>
    internal static class PluginWorld
    {
        private static Plugin plugin;

        public static Plugin Load()
        {
            if (plugin != null) return plugin;
            HostWorld.Setup();
            plugin = HostWorld.LoadPlugin();
            HostWorld.Join();
            return plugin;
        }

        /// <summary>The module the loaded plug-in registered, to register test files under it as Awake does.</summary>
        public static ModuleInfo Module() => Traverse.Create(Load()).Field<ModuleInfo>("module").Value;

        /// <summary>Log lines written since the given mark.</summary>
        public static int Mark() => ManualLogSource.History.Count;
        public static List<string> Since(int mark) => ManualLogSource.History.Skip(mark).ToList();
    }
}
