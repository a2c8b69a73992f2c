/*
 * Turns an RE9 weapon's WAV files into the sound callback the API invokes for each fired or reload
 * event. For returns null when the fired WAV is missing, so no callback is registered. Otherwise
 * it returns the Play method of a per-weapon instance that remembers both paths. Play loads each
 * clip lazily, at most once, then plays it from a short-lived GameObject at the event position and
 * destroys that object when the clip ends. The mixer group is looked up once by reflection on the
 * local player and cached statically for all weapons.
 */
using System;
using System.IO;
using RE9Gameplay.Assets;
using RE9Gameplay.Data;
using ResidentEvil.API;
using UnityEngine;
using UnityEngine.Audio;

namespace RE9Gameplay.Weapons
{
    /// <summary>
    /// Plays the RE9 gun's WAV through a temporary world-space source at the
    /// shooter (the API raises each sound on every player).
    /// </summary>
    internal sealed class WeaponAudio
    {
        /// <summary>
        /// Always an existing file, because For returns before construction when it is missing.
        /// </summary>
        private readonly string firePath;
        /// <summary>
        /// Null when no reload WAV exists, and Reload then returns null without loading anything.
        /// </summary>
        private readonly string reloadPath;
        private readonly string key;
        private AudioClip fire;
        private AudioClip reload;
        /// <summary>
        /// Set before loading, so a failed load stays null and is not retried or logged again on
        /// every shot.
        /// </summary>
        private bool loadedFire;
        private bool loadedReload;

        /// <summary>
        /// Shared by every weapon. Null means the AudioSource uses Unity's default output.
        /// </summary>
        private static AudioMixerGroup mixer;
        private static bool mixerSearched;

        private WeaponAudio(string key, string firePath, string reloadPath)
        {
            this.key = key;
            this.firePath = firePath;
            this.reloadPath = reloadPath;
        }

        /// <summary>Null if the entry has no fired sound in its folder.</summary>
        public static Action<WeaponAudioContext> For(WeaponEntry entry, string pluginDir)
        {
            string fire = Path.Combine(pluginDir, entry.FireSound);
            if (!File.Exists(fire)) return null;
            string reload = Path.Combine(pluginDir, entry.ReloadSound);
            // Only the reload path is optional; a missing fired WAV has already returned null
            // above.
            var audio = new WeaponAudio(entry.Key, fire, File.Exists(reload) ? reload : null);
            return audio.Play;
        }

        private sealed class MissingSoundException : Exception
        {
            public MissingSoundException(string key, WeaponSound sound)
                : base(key + " has no " + sound + " WAV; using the template sound") { }
        }

        private void Play(WeaponAudioContext ctx)
        {
            AudioClip clip = ctx.Sound == WeaponSound.Fired ? Fire() : Reload();
            // Thrown when the needed clip is missing or failed to load. Its message says the
            // template sound is used instead.
            if (clip == null) throw new MissingSoundException(key, ctx.Sound);

            var go = new GameObject("RE9_" + key + "_" + ctx.Sound)
            {
                transform = { position = new Vector3(ctx.Position.X, ctx.Position.Y, ctx.Position.Z) }
            };
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            // The event volume is clamped to 0–1, then scaled by the 0–2 config value. For
            // example, 0.8 × 1.5 gives 1.2.
            src.volume = Mathf.Clamp01(ctx.Volume) * Plugin.Cfg.WeaponVolume.Value;
            // The shooter's own sound is only partly spatial (0.6), while other players' sounds
            // are fully 3D.
            src.spatialBlend = ctx.IsLocal ? 0.6f : 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 3f;
            // With linear rolloff, gunshots fade out over 3 to 90 units, and reloads over 3 to 25
            // units.
            src.maxDistance = ctx.Sound == WeaponSound.Fired ? 90f : 25f;
            src.dopplerLevel = 0f;
            src.outputAudioMixerGroup = Mixer();
            src.Play();
            // The extra 0.25 s lets the clip finish before the object is destroyed.
            UnityEngine.Object.Destroy(go, clip.length + 0.25f);
        }

        private AudioClip Fire()
        {
            if (!loadedFire)
            {
                loadedFire = true;
                fire = TryLoad(firePath);
            }
            return fire;
        }

        private AudioClip Reload()
        {
            if (!loadedReload)
            {
                loadedReload = true;
                reload = reloadPath != null ? TryLoad(reloadPath) : null;
            }
            return reload;
        }

        private static AudioClip TryLoad(string path)
        {
            // A failed load is logged and returns null, which Play then turns into
            // MissingSoundException.
            try { return WavLoader.Load(path); }
            catch (Exception e) { Plugin.Log.LogError("Could not load " + path + ": " + e.Message); return null; }
        }

        /// <summary>Mirror the weapon sounds the rest of the game uses so they follow the same mix.</summary>
        private static AudioMixerGroup Mixer()
        {
            if (mixer != null || mixerSearched) return mixer;
            mixerSearched = true;
            try
            {
                var ply = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                // With no local player yet, the searched flag is cleared so a later call tries
                // again. After a search with a player present, a null result is kept for good.
                if (ply == null) { mixerSearched = false; return null; }
                // Fields are tried in order, and the first AudioSource that has a mixer group
                // wins.
                foreach (string f in new[] { "itemAudio", "movementAudio" })
                {
                    var src = typeof(GameNetcodeStuff.PlayerControllerB)
                        .GetField(f, System.Reflection.BindingFlags.Public |
                                     System.Reflection.BindingFlags.NonPublic |
                                     System.Reflection.BindingFlags.Instance)
                        ?.GetValue(ply) as AudioSource;
                    if (src != null && src.outputAudioMixerGroup != null) { mixer = src.outputAudioMixerGroup; break; }
                }
            }
            catch (Exception) { mixer = null; }
            return mixer;
        }
    }
}
