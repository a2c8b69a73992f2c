using System;
using System.Collections.Generic;
using System.IO;
using ResidentEvil.API;
using RE9Gameplay.Assets;
using RE9Gameplay.Data;
using UnityEngine;

namespace RE9Gameplay.Character
{
    /// <summary>Puts Leon's suits into the library and alongside the enemies.</summary>
    internal static class LeonCharacters
    {
        /// <summary>
        /// Each model file is opened once. The cache is keyed case-insensitively because config
        /// and data paths are user written.
        /// </summary>
        private static readonly Dictionary<string, GlbModel> glbCache =
            new Dictionary<string, GlbModel>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Suits whose rig report has already been logged.</summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Each skin is registered in its own try, so one failing model does not stop the rest.
        /// </summary>
        public static void RegisterAll(ModuleInfo module, List<SkinEntry> skins, string pluginDir, string dataFile)
        {
            foreach (SkinEntry skin in skins)
            {
                string modelPath = Path.Combine(pluginDir, skin.Model);
                // A skin whose model file is absent is not registered at all.
                if (!File.Exists(modelPath))
                {
                    Plugin.Log.LogInfo("Skin " + skin.Key + ": no model at " + skin.Model + " yet; not added to the suit rack");
                    continue;
                }

                try
                {
                    // Models are shared through the cache, so several skins naming one file use
                    // one GlbModel.
                    GlbModel glb = Open(modelPath), melee = null;
                    if (!string.IsNullOrEmpty(skin.MeleeModel))
                    {
                        string weaponPath = Path.Combine(pluginDir, skin.MeleeModel);
                        // A missing melee file only drops the weapon; the skin still registers.
                        if (File.Exists(weaponPath)) melee = Open(weaponPath);
                        else Plugin.Log.LogInfo("Skin " + skin.Key + ": no melee model at " + skin.MeleeModel + "; the knife stays");
                    }

                    // Captured per registration so "Suit 2" never asks for skin 1's data
                    SkinEntry current = skin;
                    // Runs on every spawn. With live tuning on, the data file is read again and
                    // the last good entry is kept when reading fails or the key is gone. Models
                    // and the registration scale are not reloaded.
                    Func<object> factory = () =>
                    {
                        if (Plugin.Cfg.LiveGripTuning.Value)
                        {
                            SkinEntry fresh = Reload(dataFile, skin.Key);
                            if (fresh != null) current = fresh;
                        }
                        return Create(current, glb, melee);
                    };

                    // Scale from the mesh's own height so one TargetHeight suits every model.
                    float quick = glb.QuickHeight();
                    // TargetHeight 1.8 on a 1.75 mesh gives 1.029. Heights up to 0.1 use 1 rather
                    // than divide by a near-zero height.
                    float scale = quick > 0.1f ? skin.TargetHeight / quick : 1f;

                    // "RightHand", "Head" and "Chest" must equal the child names Create makes.
                    CharacterDefinition def = new CharacterDefinition(
                        skin.CharacterId,
                        skin.Name,
                        skin.Template,
                        factory,
                        Animate,
                        new ModelTransform(new Position(0f, 0f, 0f), new Position(0f, 0f, 0f), scale),
                        "RightHand",
                        "Head",
                        "Chest");
                    GameApi.RegisterCharacter(module, def);
                    Plugin.Log.LogInfo("Registered character " + skin.CharacterId + " (" + skin.Name + ")");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Could not register skin " + skin.Key + ": " + ex.Message);
                }
            }
        }

        private static GlbModel Open(string path)
        {
            GlbModel glb;
            // Keyed by the combined path, compared case-insensitively.
            if (!glbCache.TryGetValue(path, out glb)) glbCache[path] = glb = GlbModel.Open(path);
            return glb;
        }

        private static SkinEntry Reload(string dataFile, string key)
        {
            try
            {
                foreach (SkinEntry s in CharacterTable.Load(dataFile))
                    if (s.Key == key) return s;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Live tuning: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Builds a fresh character for one spawn; one character template can be shared by
        /// several slots of one spawn so sharing a GameObject would pose them all as one.
        /// </summary>
        private static object Create(SkinEntry skin, GlbModel glb, GlbModel melee)
        {
            glb.Build();

            // With RE4 animations on, RE4's own character becomes the root the suit rides on.
            bool re4 = Plugin.Cfg.Re4Animations.Value;
            // Re4Source.Create may return null; a plain root is used then.
            GameObject source = re4 ? Re4Source.Create(skin.CharacterId) : null;
            GameObject root = source != null ? source : new GameObject("RE9Gameplay_" + skin.Key);

            Transform grip = Child(root.transform, "RightHand");
            Transform head = Child(root.transform, "Head");
            Transform chest = Child(root.transform, "Chest");

            var model = Child(root.transform, "model");
            // Reset to one so FitToRe4 measures the model in unscaled space.
            model.localScale = Vector3.one;
            // Adds 180 degrees to the configured yaw only when riding on the RE4 root.
            model.localRotation = Quaternion.Euler(0f, skin.Yaw + (source != null ? 180f : 0f), 0f);
            model.localPosition = skin.Offset;

            var headLabels = skin.HeadMeshes;
            var kept = glb.Instantiate(model, (string label) =>
            {
                foreach (string l in headLabels) if (label.Contains(l)) return true;
                return false;
            }, head);

            // RE9 mesh scale and offset to fit RE4 skeleton
            float scale = 1f;
            Transform[] re4Bones = null;
            if (source != null)
            {
                re4Bones = Re4Source.Bones(source.transform);
                // A null prefix means override keys containing a dot are ignored.
                Transform[] leoBones = HumanBones.Resolve(kept, skin.BoneOverrides, null, null);
                if (!FitToRe4(root.transform, model, re4Bones, leoBones))
                {
                    // No foot- or head bones to scale against: show the RE4 model instead.
                    Plugin.Log.LogWarning("RE9 suit " + skin.Key + ": the RE4 rig has no head/feet bones; showing the RE4 model.");
                    UnityEngine.Object.Destroy(model.gameObject);
                    UnityEngine.Object.Destroy(head.gameObject);
                    // This root carries no rig component and no weapon, so Animate does nothing
                    // for it.
                    return root;
                }
                // Read back so the weapon follows the same resize.
                scale = model.localScale.x;

                string report = Re4Source.Refine(re4Bones, leoBones);
                if (Plugin.Cfg.LogRig.Value && Logged.Add(skin.Key))
                    Plugin.Log.LogInfo("RE9 suit " + skin.Key + " on RE4's skeleton: " + report);

                model.gameObject.SetActive(false);
                head.gameObject.SetActive(false);
            }

            Transform weapon = null;
            if (melee != null)
            {
                weapon = Child(grip, "melee");
                Transform wpn = Child(weapon, "grip");                   // the weapon's grip point is moved onto the hand
                Quaternion q = Quaternion.Euler(skin.MeleeEuler);
                // A MeleeScale of 0 or below means 1. A MeleeScale of 1.2 on a model fitted at 0.9
                // gives 1.08.
                float mScale = skin.MeleeScale > 0f ? skin.MeleeScale : 1f;
                mScale *= scale;                                         // the model was resized above
                wpn.localRotation = q;
                wpn.localScale = Vector3.one * mScale;
                // Puts the weapon's MeleeOffset point on the hand. An offset (0,0.1,0) at scale 1
                // with no rotation places the node at (0,-0.1,0).
                wpn.localPosition = -(q * (skin.MeleeOffset * mScale));
                melee.Instantiate(wpn, null, null);
            }

            LeonRig rig = root.AddComponent<LeonRig>();
            rig.Init(skin, kept, grip, head, chest, weapon);
            if (source != null) rig.UseRe4(root.transform, re4Bones, model);
            return root;
        }

        /// <summary>
        /// Scales the model so its feet-to-head height matches RE4's rig and puts its feet on
        /// the level of RE4's feet. Returns false when a head or foot bone is missing on either rig.
        /// </summary>
        private static bool FitToRe4(Transform root, Transform model, Transform[] re4, Transform[] leo)
        {
            Transform re4Head = re4[(int)Slot.Head];
            Transform re4Foot = re4[(int)Slot.LFoot], re4Foot2 = re4[(int)Slot.RFoot];
            Transform leHead = leo[(int)Slot.Head];
            Transform leFoot = leo[(int)Slot.LFoot], leFoot2 = leo[(int)Slot.RFoot];

            if (re4Head == null || re4Foot == null || re4Foot2 == null ||
                leHead == null || leFoot == null || leFoot2 == null) return false;

            // Both feet averaged so a raised foot on either rig does not tilt the result.
            float re4Base = (root.InverseTransformPoint(re4Foot.position).y + root.InverseTransformPoint(re4Foot2.position).y) * 0.5f;
            float re4Top = root.InverseTransformPoint(re4Head.position).y;
            float leBase = (model.InverseTransformPoint(leFoot.position).y + model.InverseTransformPoint(leFoot2.position).y) * 0.5f;
            float leTop = model.InverseTransformPoint(leHead.position).y;

            // Near-zero or inverted heights are refused rather than divided by.
            if (re4Top - re4Base < 0.0001f || leTop - leBase < 0.0001f) return false;

            // An RE4 height of 1.7 against a suit height of 1.85 gives s = 0.919.
            float s = (re4Top - re4Base) / (leTop - leBase);
            model.localScale = Vector3.one * s;
            // Puts the scaled feet on RE4's foot level. leBase 0.05, s 0.9 and re4Base 0 give y =
            // -0.045. The configured x/z offset is scaled with the model.
            model.localPosition = new Vector3(model.localPosition.x * s, re4Base - leBase * s, model.localPosition.z * s);
            return true;
        }

        private static Transform Child(Transform parent, string name)
        {
            GameObject g = new GameObject(name);
            Transform t = g.transform;
            // worldPositionStays false gives the new node an identity local transform under its
            // parent.
            t.SetParent(parent, false);
            return t;
        }

        private static void Animate(CharacterAnimationContext ctx)
        {
            // NativeRoot is whatever the factory returned.
            GameObject root = ctx.NativeRoot as GameObject;
            if (root == null) return;
            LeonRig rig = root.GetComponent<LeonRig>();
            if (rig != null) rig.Drive(ctx);
        }
    }
}
