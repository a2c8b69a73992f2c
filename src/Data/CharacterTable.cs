/*
 * Reads the "skins" array of a characters.json file into SkinEntry objects, one per enabled entry,
 * in file order. Each field comes from the JSON or from a default written at the call. The nested
 * "melee", "grip", "holster" and "aim" objects are optional: an absent "aim" keeps the AimTuning
 * initialisers, and an absent or disabled "melee" keeps the melee and holster fields as declared.
 * A missing array, a missing key or an unknown voiceTemplate throws FormatException, which stops
 * the whole load instead of skipping the one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ResidentEvil.API;
using UnityEngine;

namespace RE9Gameplay.Data
{
    /// <summary>One character skin: a model swapped onto a base template, with its size,
    ///    its grip, its melee and holster placement and its aim tuning.</summary>
    internal sealed class SkinEntry
    {
        /// <summary>
        /// Required for every loaded skin, and also the fallback for Name and for the model file
        /// name.
        /// </summary>
        public string Key;
        public string Name;
        /// <summary>
        /// Parsed from the JSON "voiceTemplate" name, with Leon used when the name is absent.
        /// </summary>
        public CharacterTemplate Template;

        /// <summary>Path on disk, relative to the plugin folder.</summary>
        public string Model;
        /// <summary>Height of the character in the world, in metres.</summary>
        public float TargetHeight = 2.5f;
        /// <summary>Offset added to the character's model.</summary>
        public Vector3 Offset;
        /// <summary>Extra rotation about the vertical axis.</summary>
        public float Yaw;
        /// <summary>
        /// Read from "rackYaw"; the initialiser and Load's default agree at 180.
        /// </summary>
        public float RackYaw = 180f;
        /// <summary>
        /// Load stores these lower-cased and drops empty or non-string entries.
        /// </summary>
        public List<string> HeadMeshes = new List<string>();
        /// <summary>
        /// Keys are case-insensitive, so "Head" and "head" in one "bones" object end up as a single
        /// entry, one replacing the other.
        /// </summary>
        public Dictionary<string, string> BoneOverrides
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public AimTuning Aim = new AimTuning();
        // The melee weapon model and its grip.
        public string MeleeModel;
        public float MeleeScale = 1f;
        public Vector3 MeleeOffset, MeleeEuler;
        public bool Holster;
        public Vector3 HolsterOffset, HolsterEuler;
        /// <summary>
        /// Built from Key on every read, e.g. key "jill" gives "re9gameplay:jill".
        /// </summary>
        public string CharacterId { get { return "re9gameplay:" + Key; } }
    }

    /// <summary>How the character holds and aims a gun.</summary>
    internal sealed class AimTuning
    {
        /// <summary>
        /// Defaults for a skin whose "aim" object leaves a value out, because Load passes each
        /// current value back as the fallback.
        /// </summary>
        public float ReachPistol = 0.82f, ReachLong = 0.55f;
        public float SupportForward = 0.28f;
        public float LowReadyPitch = 35f;
        /// <summary>Share of the aim pitch turned at the spine.</summary>
        public float ChestPitchShare = 0.45f;
        public float BlendSpeed = 12f;
    }

    internal static class CharacterTable
    {
        public static List<SkinEntry> Load(string path)
        {
            var doc = MiniJson.Obj(MiniJson.Parse(File.ReadAllText(path)));
            var list = new List<SkinEntry>();
            var items = MiniJson.GetArr(doc, "skins");
            // Without the array there is nothing to load, so this is an error rather than an empty
            // list.
            if (items == null) throw new FormatException("characters.json has no \"skins\" array");

            foreach (var raw in items)
            {
                var o = MiniJson.Obj(raw);
                // Entries that do not convert to an object, or whose "enabled" is false, are
                // skipped silently; a missing "enabled" counts as on.
                if (o == null || !MiniJson.GetBool(o, "enabled", true)) continue;
                var e = new SkinEntry();
                e.Key = MiniJson.GetString(o, "key", null);
                if (string.IsNullOrEmpty(e.Key)) throw new FormatException("A skin has no \"key\"");
                e.Name = MiniJson.GetString(o, "name", e.Key);
                var tmpl = MiniJson.GetString(o, "voiceTemplate", "Leon");
                // ignoreCase is true, so "leon" and "LEON" both match; a name that fits no
                // CharacterTemplate member aborts the whole load.
                if (!Enum.TryParse(tmpl, true, out e.Template))
                    throw new FormatException(e.Key + ": unknown voiceTemplate \"" + tmpl + "\"");
                // The default path follows the key, e.g. key "jill" gives "models/jill.glb".
                e.Model = MiniJson.GetString(o, "model", "models/" + e.Key + ".glb");
                e.TargetHeight = MiniJson.GetFloat(o, "targetHeight", 2.5f);
                e.Offset = WeaponTable.Vec(MiniJson.GetFloats(o, "offset"), Vector3.zero);
                e.Yaw = MiniJson.GetFloat(o, "yaw", 0f);
                e.RackYaw = MiniJson.GetFloat(o, "rackYaw", 180f);
                var heads = MiniJson.GetArr(o, "headMeshes");
                if (heads != null)
                    foreach (var m in heads)
                    {
                        string name = m as string;
                        if (name != null && name.Length > 0) e.HeadMeshes.Add(name.ToLowerInvariant());
                    }
                var bones = MiniJson.GetObj(o, "bones");
                if (bones != null)
                    foreach (var p in bones)
                    {
                        string target = p.Value as string;
                        // Empty or non-string targets are ignored rather than stored.
                        if (target != null && target.Length > 0) e.BoneOverrides[p.Key] = target;
                    }
                // The melee weapon this skin carries, its grip and its holster.
                var melee = MiniJson.GetObj(o, "melee");
                // A melee object with "enabled" false is treated like an absent one, leaving
                // MeleeModel unset.
                if (melee != null && MiniJson.GetBool(melee, "enabled", true))
                {
                    e.MeleeModel = MiniJson.GetString(melee, "model", null);
                    var grip = MiniJson.GetObj(melee, "grip");
                    e.MeleeOffset = WeaponTable.Vec(MiniJson.GetFloats(grip, "offset"), Vector3.zero);
                    e.MeleeEuler = WeaponTable.Vec(MiniJson.GetFloats(grip, "euler"), Vector3.zero);
                    e.MeleeScale = MiniJson.GetFloat(grip, "scale", 1f);
                    var holster = MiniJson.GetObj(melee, "holster");
                    // Holster is on only when a holster object exists and does not switch itself
                    // off; its offset and euler are read either way.
                    e.Holster = holster != null && MiniJson.GetBool(holster, "enabled", true);
                    e.HolsterOffset = WeaponTable.Vec(MiniJson.GetFloats(holster, "offset"), Vector3.zero);
                    e.HolsterEuler = WeaponTable.Vec(MiniJson.GetFloats(holster, "euler"), Vector3.zero);
                }
                var aim = MiniJson.GetObj(o, "aim");
                if (aim != null)
                {
                    // Each key falls back to the value already in the AimTuning, so a partial
                    // "aim" object changes only the keys it names.
                    e.Aim.ReachPistol = MiniJson.GetFloat(aim, "reachPistol", e.Aim.ReachPistol);
                    e.Aim.ReachLong = MiniJson.GetFloat(aim, "reachLong", e.Aim.ReachLong);
                    e.Aim.SupportForward = MiniJson.GetFloat(aim, "supportForward", e.Aim.SupportForward);
                    e.Aim.LowReadyPitch = MiniJson.GetFloat(aim, "lowReadyPitch", e.Aim.LowReadyPitch);
                    e.Aim.ChestPitchShare = MiniJson.GetFloat(aim, "chestPitchShare", e.Aim.ChestPitchShare);
                    e.Aim.BlendSpeed = MiniJson.GetFloat(aim, "blendSpeed", e.Aim.BlendSpeed);
                }
                list.Add(e);
            }
            return list;
        }
    }
}
