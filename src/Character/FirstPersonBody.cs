using System;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using ResidentEvil.API;
using UnityEngine;

namespace RE9Gameplay.Character
{
    // In first person, while one of our suits is worn, RE4Gameplay's separate first-person arms
    // are hidden and their per-frame update is skipped, so the suit's own body stays the view
    // (its head is already hidden by LeonRig.HideHeadInFirstPerson). With the config entry off,
    // or in any other suit, the arms work as before.
    internal static class FirstPersonBody
    {
        private static bool resolved, broken;
        private static MethodInfo characterFor;
        private static FieldInfo pcAddon, armsField;

        public static void Install(Harmony harmony)
        {
            var armsType = AccessTools.TypeByName("RE4Company.FirstPersonArms");
            var lateUpdate = armsType is null ? null : AccessTools.Method(armsType, "LateUpdate");
            armsField = armsType is null ? null : AccessTools.Field(armsType, "Arms");
            // Plugin logs this as "First-person patch failed".
            if (lateUpdate is null || armsField is null)
                throw new Exception("RE4Gameplay's first-person arms were not found");

            // The prefix is always installed; it reads the config entry on every frame, so
            // switching it takes effect at once.
            harmony.Patch(lateUpdate, prefix: new HarmonyMethod(typeof(FirstPersonBody), nameof(ArmsPrefix)));
        }

        /// <summary>Returning false skips the host's arms update, which would show them again.</summary>
        private static bool ArmsPrefix(object __instance)
        {
            try
            {
                if (!Plugin.Cfg.FirstPersonBody.Value || !WearingOurs()) return true;
                var arms = armsField.GetValue(__instance) as GameObject;
                if (arms != null) arms.SetActive(false);
                return false;
            }
            catch (Exception)
            {
                // Any failure leaves the host's arms to work as before.
                return true;
            }
        }

        /// <summary>The local player wears a character registered from our characters.json.
        ///    False when the player, the host's characters or the add-on entry are missing.</summary>
        public static bool WearingOurs()
        {
            try
            {
                if (!Resolve()) return false;
                var manager = GameNetworkManager.Instance;
                PlayerControllerB player = manager != null ? manager.localPlayerController : null;
                if (player == null) return false;
                var character = characterFor.Invoke(null, new object[] { player });
                var addon = character == null ? null : pcAddon.GetValue(character) as CharacterDefinition;
                // This prefix is the one SkinEntry.CharacterId puts on every skin.
                return addon != null && addon.Id != null
                    && addon.Id.StartsWith("re9gameplay:", StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool Resolve()
        {
            // Lookup happens only once. Later calls return the cached result.
            if (resolved) return !broken;
            resolved = true;

            var playersType = AccessTools.TypeByName("RE4Company.PlayableCharacters");
            var characterType = AccessTools.TypeByName("RE4Company.PlayableCharacter");
            characterFor = playersType is null ? null
                : AccessTools.Method(playersType, "For", new[] { typeof(PlayerControllerB) });
            pcAddon = characterType is null ? null : AccessTools.Field(characterType, "Addon");
            broken = characterFor is null || pcAddon is null;
            if (broken)
                Plugin.Log.LogWarning("RE4Gameplay's characters could not be reached; RE9 suits keep "
                    + "RE4Gameplay's first-person arms and case look.");
            return !broken;
        }
    }
}
