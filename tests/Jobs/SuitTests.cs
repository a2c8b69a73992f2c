/*
 * Tests the character suits end to end. Each test registers a suit from files written into a temp
 * folder: a generated humanoid glb, a hatchet glb and a characters.json, all passed through
 * LeonCharacters.RegisterAll. It then spawns the suit through the definition's Factory and drives
 * def.Animate together with FrameLoop.Step. The cases cover registration and per-spawn building,
 * posing on the game's rig, fitting and rebinding on RE4's skeleton, bone-name resolution, weight
 * merging in Rebinder, hand placement on guns and hand-tint parsing. xUnit builds a new instance
 * per test, so each test gets its own folder and spawned-object list, which Dispose clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using RE9Gameplay.Assets;
using RE9Gameplay.Character;
using RE9Gameplay.Data;
using ResidentEvil.API;
using UnityEngine;
using Xunit;
using Re4 = RE4Company;

namespace RE9Gameplay.Tests
{
    public class SuitTests : IDisposable
    {
        /// <summary>
        /// Static so suit keys stay unique across test instances; registered characters go into the
        /// shared PlayableCharacters list.
        /// </summary>
        private static int next;
        private readonly string dir = Directory.CreateTempSubdirectory("suits").FullName;
        private readonly List<GameObject> made = new List<GameObject>();

        /// <summary>
        /// Every test starts with the plug-in loaded, since registration needs its module.
        /// </summary>
        public SuitTests() => PluginWorld.Load();

        public void Dispose()
        {
            foreach (var g in made) UnityEngine.Object.Destroy(g);
            // Destroy is deferred in Unity, so a frame is stepped to finish it before the folder
            // is removed.
            FrameLoop.Step();
            // Deletion can fail while a file is still held; the folder is then left behind rather
            // than failing the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // A suit's files in a temp plug-in folder (model, hatchet, characters.json), registered as Plugin.Awake does.
        private CharacterDefinition Register(out string key, string extra = "", Func<string, string> rename = null, string template = "Leon")
        {
            key = "suittest" + ++next;
            // rename maps each generated bone name; the missing-bone test returns null to leave
            // one bone out.
            Glb.Humanoid(Path.Combine(dir, key + ".glb"), rename);
            Glb.Gun(Path.Combine(dir, key + "_axe.glb"), rootName: "axe");
            string file = Path.Combine(dir, key + ".json");
            // extra is spliced just before this skin's closing brace, so it can add fields or, by
            // closing the object itself, add a second skin, as the registration test does with
            // suittest_nomodel.
            File.WriteAllText(file, "{\"skins\":[{\"key\":\"" + key + "\",\"model\":\"" + key + ".glb\",\"voiceTemplate\":\"" + template
                + "\",\"headMeshes\":[\"head\"],\"melee\":{\"model\":\"" + key + "_axe.glb\",\"grip\":{\"offset\":[0,0.1,0],\"euler\":[0,0,90],\"scale\":1.5},"
                + "\"holster\":{\"offset\":[0.15,0,-0.1],\"euler\":[0,90,0]}}" + extra + "}]}");
            LeonCharacters.RegisterAll(PluginWorld.Module(), CharacterTable.Load(file), dir, file);
            string id = "re9gameplay:" + key;
            // Gives the registered definition, or null when the skin was not added to the rack.
            return Re4.PlayableCharacters.All.Select(c => c.Addon).FirstOrDefault(a => a != null && a.Id == id);
        }

        private GameObject Spawn(CharacterDefinition def, Transform parent = null)
        {
            // Each spawn is tracked in made so Dispose destroys it.
            var root = (GameObject)def.Factory();
            made.Add(root);
            // SetParent with false keeps the spawn's local position and rotation relative to the
            // new parent.
            if (parent != null) root.transform.SetParent(parent, false);
            return root;
        }

        // Runs body with config switches set, restoring them after.
        private static void With(Action body, params (ConfigEntry<bool> entry, bool value)[] set)
        {
            // Old values are read before any are set and written back in finally, even if body
            // throws.
            var old = set.Select(s => s.entry.Value).ToArray();
            try { foreach (var s in set) s.entry.Value = s.value; body(); }
            finally { for (int i = 0; i < set.Length; i++) set[i].entry.Value = old[i]; }
        }

        /// <summary>
        /// Compares points by distance, and the message prints both to three decimals.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got, float tol = 0.005f, string what = "")
            => Assert.True(Vector3.Distance(want, got) < tol, what + ": want " + want.ToString("F3") + ", got " + got.ToString("F3"));

        /// <summary>
        /// Compares directions by angle only, so lengths don't matter.
        /// </summary>
        private static void Along(Vector3 want, Vector3 got, float degrees = 1.5f, string what = "")
            => Assert.True(Vector3.Angle(want, got) < degrees, what + ": " + Vector3.Angle(want, got) + " degrees off");

        /// <summary>
        /// Includes inactive transforms; First throws if no bone has the name.
        /// </summary>
        private static Transform Bone(GameObject root, string name)
            => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

        // A box mesh on a new child: the held objects the host hangs on the root.
        private static GameObject Box(string name, Transform parent, Vector3 size, Vector3 at)
        {
            var g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.localPosition = at;
            // Two vertices at minus and plus half of size give bounds of exactly that box around
            // the object, with no triangles needed.
            var mesh = new Mesh { vertices = new[] { size * -0.5f, size * 0.5f } };
            mesh.RecalculateBounds();
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            g.AddComponent<MeshRenderer>();
            return g;
        }

        // Lethal Company's naming for Glb.Humanoid's bones (fingers dropped).
        private static string GameName(string n)
        {
            // Trunk bones map by index: Hips to "spine", Spine to "spine.001", and so on up to
            // Head, which becomes "spine.005".
            int i = Array.IndexOf(new[] { "Hips", "Spine", "Chest", "UpperChest", "Neck", "Head" }, n);
            if (i >= 0) return i == 0 ? "spine" : "spine.00" + i;
            // Side words are stripped before the lookup and the side comes from the first letter:
            // "LeftForeArm" gives index 2 and "arm.L_lower", "RightUpLeg" gives "thigh.R"; any
            // other name, such as a finger, gives null.
            int j = Array.IndexOf(new[] { "Shoulder", "Arm", "ForeArm", "Hand", "UpLeg", "Leg", "Foot", "ToeBase" }, n.Replace("Left", "").Replace("Right", ""));
            return j < 0 ? null : string.Format("shoulder.{0} arm.{0}_upper arm.{0}_lower hand.{0} thigh.{0} shin.{0} foot.{0} toe.{0}".Split(' ')[j], n[0] == 'L' ? "L" : "R");
        }

        [Fact]
        public void SkinsWithModelsRegisterAndEachSpawnBuildsItsOwnSuit()
        {
            int mark = PluginWorld.Mark();
            // extra sets targetHeight 2.0 and opens a second skin whose model file doesn't exist,
            // which must be logged and left off the rack.
            var def = Register(out string key, ",\"targetHeight\":2.0},{\"key\":\"suittest_nomodel\",\"model\":\"nowhere.glb\"", template: "Ada");
            var log = PluginWorld.Since(mark);
            Assert.Contains(log, l => l.Contains("Registered character re9gameplay:" + key));
            Assert.Contains(log, l => l.Contains("Skin suittest_nomodel: no model at nowhere.glb yet; not added to the suit rack"));
            Assert.DoesNotContain(Re4.PlayableCharacters.All, c => c.Addon != null && c.Addon.Id == "re9gameplay:suittest_nomodel");
            Assert.Equal(CharacterTemplate.Ada, def.Template);
            // Model.Scale is expected to be targetHeight 2.0 divided by 1.8, about 1.111.
            Assert.Equal(2.0f / 1.8f, def.Model.Scale, 4);
            Assert.Equal(("RightHand", "Head", "Chest"), (def.HandAnchor, def.HeadAnchor, def.ChestAnchor));

            GameObject a = Spawn(def), b = Spawn(def);
            Assert.NotSame(a, b);
            foreach (var root in new[] { a, b })
            {
                Assert.NotNull(root.transform.Find("Head/skin_Head"));
                Transform grip = root.transform.Find("RightHand/melee/grip");
                Assert.NotNull(grip.Find(key + "_axe/axe/body"));
                // fit is the spawned model's own scale factor, which the grip follows.
                float fit = root.transform.Find("model").localScale.x;
                Near(Vector3.one * 1.5f * fit, grip.localScale, 1e-4f, "grip scale");
                // Euler(0,0,90) turns offset (0,0.1,0) into (-0.1,0,0); times 1.5 that is
                // (-0.15,0,0), so the grip's local position is (0.15,0,0) times fit.
                Near(-(Quaternion.Euler(0, 0, 90) * new Vector3(0, 0.1f, 0) * 1.5f * fit), grip.localPosition, 1e-4f, "grip point");
            }
            // Live tuning: the next spawn reads the skin again.
            With(() =>
            {
                string file = Path.Combine(dir, key + ".json");
                // Only the grip scale changes in the file on disk; with live tuning on, the next
                // spawn reads 3 and its grip scale is 3 times fit.
                File.WriteAllText(file, File.ReadAllText(file).Replace("\"scale\":1.5", "\"scale\":3"));
                GameObject c = Spawn(def);
                Assert.Equal(3f * c.transform.Find("model").localScale.x, c.transform.Find("RightHand/melee/grip").localScale.x, 4);
            }, (Plugin.Cfg.LiveGripTuning, true));
        }

        [Fact]
        public void OnTheGamesRigTheSuitCopiesThePoseAimsSwingsTheHatchetAndCarriesTheProxies()
        {
            // Body runs with RE4 animations off and rig logging on, so the suit is posed from the
            // player's own bones and the rig log lines exist.
            With(() =>
            {
                var def = Register(out string key);
                // A player whose body rig is in the game's naming (Glb.Humanoid renamed), with bind poses.
                var player = new GameObject("Game-rig player").AddComponent<PlayerControllerB>();
                made.Add(player.gameObject);
                // The same humanoid generator with GameName gives the player a rig in the game's
                // bone naming.
                Glb.Humanoid(Path.Combine(dir, "player.glb"), GameName);
                GlbModel.Open(Path.Combine(dir, "player.glb")).Instantiate(player.transform);
                player.thisPlayerModel = player.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "skin_Body");
                int mark = PluginWorld.Mark();
                GameObject root = Spawn(def, player.transform), model = root.transform.Find("model").gameObject;
                Transform Nat(string n) => Bone(player.gameObject, n);
                Transform Suit(string n) => Bone(model, n);
                // ActionAge and ActionDuration are overwritten by each Run; NativeRoot is the
                // spawned suit.
                var ctx = new CharacterAnimationContext { NativeRoot = root, NativePlayer = player, DeltaTime = 1 / 60f, Armed = true };
                var held = Box("held knife", root.transform.Find("RightHand"), Vector3.one * 0.1f, Vector3.zero).GetComponent<Renderer>();
                Transform sh = Suit("RightArm"), el = Suit("RightForeArm"), hand = Suit("RightHand"), hatchet = root.transform.Find("RightHand/melee");
                float armLen = 0;
                // Run sets the aim and action, runs twelve Animate and Step frames, then measures
                // arm length from shoulder to elbow to hand and returns the hand's position.
                Vector3 Run(string weapon, Vector3 aim, bool aiming = true, string action = "")
                {
                    (ctx.WeaponId, ctx.AimDirection, ctx.Aiming, ctx.Action, ctx.ActionAge, ctx.ActionDuration) = (weapon, new Position(aim.x, aim.y, aim.z), aiming, action, 0.3f, 1f);
                    for (int i = 0; i < 12; i++) { def.Animate(ctx); FrameLoop.Step(); }
                    armLen = Vector3.Distance(sh.position, el.position) + Vector3.Distance(el.position, hand.position);
                    return hand.position;
                }
                // The expected point is computed inside Check, after Run has moved the bones and
                // updated armLen.
                void Check(Vector3 got, Func<Vector3> want, string what) => Near(want(), got, 0.01f, what);
                void PoseCopied() => Along(Nat("shin.L").position - Nat("thigh.L").position, Suit("LeftLeg").position - Suit("LeftUpLeg").position, what: "pose copy");
                Vector3 fwd = Vector3.forward, up = Vector3.up, right = Vector3.right;
                // Pistol target: the point between both shoulders, raised 0.1 scaled by
                // armLen/0.58, plus the aim direction times 0.82 of the arm's length.
                Vector3 Pistol(Vector3 aim) => (sh.position + Suit("LeftArm").position) * 0.5f + up * (0.1f * armLen / 0.58f) + aim * (armLen * 0.82f);
                // Bending the player's left thigh lets PoseCopied check that the suit's left leg
                // points the same way.
                Nat("thigh.L").localRotation = Quaternion.Euler(-40, 0, 0);
                Check(Run("pistol", fwd), () => Pistol(fwd), "pistol aim");
                PoseCopied();
                Nat("thigh.L").localRotation = Quaternion.Euler(-70, 0, 20);
                Check(Run("re4:rifle", fwd), () => sh.position + fwd * (armLen * 0.55f) - (right * 0.05f + up * 0.03f) * (armLen / 0.58f), "long gun");
                PoseCopied();
                // Forward pitched 35 degrees about the right axis points downward; lowered and
                // reloading pistols are both expected there.
                Vector3 low = Quaternion.AngleAxis(35, right) * fwd;
                Check(Run("pistol", fwd, aiming: false), () => Pistol(low), "low ready");
                Check(Run("pistol", fwd, action: "reload"), () => Pistol(low), "reloading");
                Run("pistol", Quaternion.AngleAxis(-30, right) * fwd);
                // Aiming 30 degrees up is expected to pitch the upper chest by 0.45 of that, 13.5
                // degrees.
                Along(Quaternion.AngleAxis(-30 * 0.45f, right) * up, Suit("UpperChest").up, 0.5f, "chest pitch");
                Assert.True(held.enabled);

                // Knife: the arm at the swing's apex (the chest turned 20 degrees), the hatchet in the hand, what the hand held hidden; then holstered at the hips.
                Check(Run("pistol", fwd, action: "knife"), () => sh.position + Quaternion.AngleAxis(20, up) * (right * 0.3f + up * 0.4f + fwd * 0.05f) * armLen, "swing");
                // During the knife action the hatchet hangs under the hand proxy and the held
                // knife's renderer is off.
                Assert.True(hatchet.gameObject.activeSelf && hatchet.parent == root.transform.Find("RightHand"));
                Assert.False(held.enabled);
                Run("pistol", fwd);
                Assert.True(held.enabled, "what the hand held is shown again after the knife");
                Assert.True(hatchet.gameObject.activeSelf && hatchet.parent == root.transform);
                // Once holstered, the hatchet sits at the hips plus the skin's holster offset
                // (0.15,0,-0.1).
                Near(Suit("Hips").position + new Vector3(0.15f, 0, -0.1f), hatchet.position, 1e-3f, "holster");
                Near(hand.position, root.transform.Find("RightHand").position, 1e-4f, "hand proxy");
                Near(Suit("Head").position, root.transform.Find("Head").position, 1e-4f, "head proxy");
                Near(Suit("UpperChest").position, root.transform.Find("Chest").position, 1e-4f, "chest proxy");

                // First person: the head casts only shadows while the local camera is inside it, and is shown again outside.
                Renderer head = root.transform.Find("Head").GetComponentInChildren<Renderer>(true);
                // Shifts the player so the suit's head lands on the local gameplay camera.
                player.transform.position += GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform.position - Suit("Head").position;
                Run("pistol", fwd);
                Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly, head.shadowCastingMode);
                player.transform.position += Vector3.right * 2f;
                Run("pistol", fwd);
                Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, head.shadowCastingMode);

                // On the rack: turned by rackYaw, arms down.
                var rack = Spawn(def, new GameObject("Rack").AddComponent<UnlockableSuit>().transform);
                made.Add(rack.transform.parent.gameObject);
                FrameLoop.Step();
                Along(-Vector3.forward, rack.transform.Find("model").forward, what: "rack yaw");
                // Forearm below upper arm, pointing more than 0.9 straight down, means the arms
                // hang.
                Assert.True((Bone(rack, "LeftForeArm").position - Bone(rack, "LeftArm").position).normalized.y < -0.9f, "arms hang on the rack");
                var log = PluginWorld.Since(mark);
                Assert.Contains(log, l => l.Contains("RE9Gameplay rig for " + key) && l.Contains("arm.L_upper"));
                Assert.Contains(log, l => l.Contains("RE9 suit check (" + key + ", client"));
            }, (Plugin.Cfg.Re4Animations, false), (Plugin.Cfg.LogRig, true));
        }

        [Fact]
        public void OnRe4sSkeletonTheSuitIsFittedReboundAndHoldsWhatTheHostHangsOnIt()
        {
            // No config overrides here, so the suit is fitted onto RE4's skeleton.
            var def = Register(out _, template: "Ada");
            GameObject root = Spawn(def), model = root.transform.Find("model").gameObject;
            Transform Re(int id) => Bone(root, "bone_" + id);
            Transform Suit(string n) => Bone(model, n);
            Renderer R(string n) => Bone(root, n).GetComponent<Renderer>();
            var ctx = new CharacterAnimationContext { NativeRoot = root, NativePlayer = HostWorld.Player };
            // The host animates the wearer each frame; held objects are looked for every 0.25 s.
            void Frame() { for (int i = 0; i < 16; i++) { def.Animate(ctx); FrameLoop.Step(); } }
            Assert.Equal("Ada", root.name);
            // Fitting is checked by heights: suit foot on bone_24 and suit head on bone_4, to
            // three decimals.
            Assert.Equal(Re(24).position.y, Suit("LeftFoot").position.y, 3);
            Assert.Equal(Re(4).position.y, Suit("Head").position.y, 3);
            Near(Re(10).position, Suit("RightHand").position, 0.01f, "suit hand on RE4's hand");
            var body = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "skin_Body");
            // Rebinding points the body's skin at RE4's bones: bone_0 is the root, bone_18 is used
            // and the suit's own leg bone is not.
            Assert.Same(Re(0), body.rootBone);
            Assert.True(body.bones.Any(b => b.name == "bone_18") && !body.bones.Any(b => b.name == "RightUpLeg"));

            Frame();
            // After frames the suit model shows, RE4's body renderer is off and its two hand
            // renderers stay on.
            Assert.True(model.activeSelf && !R("re4_body").enabled && R("re4_right_hand").enabled && R("re4_left_hand").enabled);
            var block = new MaterialPropertyBlock();
            R("re4_right_hand").GetPropertyBlock(block);
            Color tint = block.GetColor("_BaseColor");
            Near(new Vector3(0.55f * 0.13f, 0.45f * 0.13f, 0.38f * 0.14f), new Vector3(tint.r, tint.g, tint.b), 1e-4f, "tint");
            // The RE9 right hand is shrunk to 0.001 so RE4's hand shows in its place.
            Near(Vector3.one * 0.001f, Suit("RightHand").localScale, 1e-6f, "RE9 hand shrunk");

            // The held gun: the gun hand's fingers run along the barrel.
            var gun = Box("Add-on weapon suittest", root.transform, new Vector3(0.04f, 0.12f, 0.25f), Re(10).position - Vector3.forward * 0.1f);
            gun.transform.rotation = Quaternion.Euler(0, 180, 0);
            Frame();
            // The middle finger must run along the gun's local (0, 0.28, 1), forward along the
            // barrel and tilted up.
            Along(gun.transform.TransformDirection(new Vector3(0, 0.28f, 1)), Suit("RightHandMiddle1").position - Suit("RightHand").position, 2f, "gun hand");
            Assert.True(gun.GetComponent<Renderer>().enabled);

            // The knife: hidden, the hatchet in its place on the knife's long axis.
            gun.SetActive(false);
            var knife = Box("RE4 combat knife", root.transform, new Vector3(0.02f, 0.03f, 0.3f), Re(10).position);
            Frame();
            Transform hatchet = root.transform.Find("RightHand/melee");
            Assert.True(hatchet.gameObject.activeSelf && !knife.GetComponent<Renderer>().enabled);
            Vector3 on = knife.transform.InverseTransformPoint(hatchet.position);
            // In the knife's own space the hatchet lies on its long axis, within 0.151 of its
            // origin.
            Assert.True(Mathf.Abs(on.x) < 1e-3f && Mathf.Abs(on.y) < 1e-3f && Mathf.Abs(on.z) <= 0.151f, "on the knife: " + on);
            Along(knife.transform.forward, hatchet.up, 1f, "hatchet along the knife");

            // The head casts only shadows while the local camera is inside it.
            Renderer head = root.transform.Find("Head").GetComponentInChildren<Renderer>(true);
            Transform cam = GameNetworkManager.Instance.localPlayerController.gameplayCamera.transform;
            root.transform.position += cam.position - Re(4).position;
            Frame();
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly, head.shadowCastingMode);
            root.transform.position += Vector3.right * 2f;
            Frame();
            Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, head.shadowCastingMode);

            // RE4Skeleton off: the suit keeps its own bones and copies RE4's pose each frame.
            With(() =>
            {
                GameObject copy = Spawn(def);
                var skin = copy.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "skin_Body");
                Assert.Contains(skin.bones, b => b.name == "RightUpLeg");
                Bone(copy, "bone_18").localRotation = Quaternion.Euler(-40, 0, 0);
                Frame();
                Along(Bone(copy, "bone_19").position - Bone(copy, "bone_18").position, Bone(copy, "RightLeg").position - Bone(copy, "RightUpLeg").position, 1f, "pose copy");
            }, (Plugin.Cfg.Re4Skeleton, false));
        }

        // A rig from "name<parent" entries under "Armature"; gives the bones by name.
        private static Dictionary<string, Transform> Rig(string spec)
        {
            // Key "" is the Armature root; an entry with an empty parent hangs directly under it.
            // Each parent must be listed before its children, since it is looked up when the child
            // is made.
            var bones = new Dictionary<string, Transform> { [""] = new GameObject("Armature").transform };
            foreach (var e in spec.Split(','))
            {
                string[] p = e.Split('<');
                (bones[p[0]] = new GameObject(p[0]).transform).SetParent(bones[p[1]], false);
            }
            return bones;
        }

        [Fact]
        public void BonesAreNamedBySideMarkersPrefixesAliasesTheGamesRigAndOverrides()
        {
            // In slot order; each bone's parent follows it.
            var rig = Rig("pelvis<,DEF-spine.001<pelvis,spine_02<DEF-spine.001,spine_03<spine_02,neck_01<spine_03,Head<neck_01,"
                + "clavicle_l<spine_03,upperarm_l<clavicle_l,arm_l_lower<upperarm_l,hand_l<arm_l_lower,"
                + "R_Collar<spine_03,r.UpperArm<R_Collar,mixamorig:RightForeArm<r.UpperArm,RightHand2<mixamorig:RightForeArm,"
                + "thigh.L<pelvis,calf.L<thigh.L,foot.L<calf.L,ball.L<foot.L,"
                + "DEF-thigh.R<pelvis,Leg_R<DEF-thigh.R,ik:RightFoot<Leg_R,RightFoot<Leg_R,RightToes<RightFoot,"
                + "index_01_l<hand_l,RightHandWeapon<RightHand2");
            // Expected slots are the rig's bones in listed order without ik:RightFoot, which must
            // lose to RightFoot; taking 22 stops at RightToes, so index_01_l and RightHandWeapon
            // are left over.
            string[] want = rig.Keys.Skip(1).Where(n => n != "ik:RightFoot").Take(22).ToArray();
            // Resolve returns one transform per slot, null where nothing matched.
            Assert.Equal(want, HumanBones.Resolve(rig[""], null, null, null).Select(t => t?.name));

            var log = new StringBuilder();
            // lhand in lower case still sets the left-hand slot. Count and Tail are expected to
            // leave no trace in the log. A missing bone is logged and the name match is kept. A
            // slash path picks calf.L.
            var map = HumanBones.Resolve(rig[""], new Dictionary<string, string> { ["lhand"] = "index_01_l",
                ["Count"] = "pelvis", ["Tail"] = "pelvis", ["RFoot"] = "nosuch", ["LFoot"] = "pelvis/thigh.L/calf.L" }, null, log);
            Assert.Equal(("index_01_l", "RightHand2", "RightFoot", "calf.L"),
                (map[(int)Slot.LHand].name, map[(int)Slot.RHand].name, map[(int)Slot.RFoot].name, map[(int)Slot.LFoot].name));
            Assert.Contains("override RFoot = nosuch: no such bone", log.ToString());
            Assert.DoesNotContain("Tail", log.ToString());

            // The game's rig: the spine line split at the shoulders' bone; a prefixed override wins, an unprefixed one is not read.
            var game = Rig("spine<,spine.001<spine,spine.002<spine.001,spine.003<spine.002,spine.004<spine.003,"
                + "shoulder.L<spine.002,arm.L_upper<shoulder.L,arm.L_lower<arm.L_upper,hand.L<arm.L_lower,thigh.R<spine,shin.R<thigh.R,foot.R<shin.R,toe.R<foot.R");
            // With prefix "native.", only native.Head is read, so Head becomes spine.003 and the
            // unprefixed spine.001 override is ignored.
            map = HumanBones.Resolve(game[""], new Dictionary<string, string> { ["native.Head"] = "spine.003", ["Head"] = "spine.001" }, "native.", null);
            string[] names = map.Select(t => t?.name).ToArray();
            // spine.002 is parent of the shoulder, so it takes the fourth slot and the third stays
            // null; the fifth and sixth are both spine.003 through the override. The eight nulls
            // are the right arm and left leg bones this rig lacks.
            Assert.Equal(new[] { "spine", "spine.001", null, "spine.002", "spine.003", "spine.003", "shoulder.L", "arm.L_upper", "arm.L_lower", "hand.L",
                null, null, null, null, null, null, null, null, "thigh.R", "shin.R", "foot.R", "toe.R" }, names);
        }

        [Theory]
        [InlineData("Head")]
        [InlineData("LeftFoot")]
        public void ASuitWithoutHeadOrFeetLeavesRe4sModelShown(string missing)
        {
            int mark = PluginWorld.Mark();
            // The rename drops the one bone, so the generated suit lacks it.
            var def = Register(out string key, rename: n => n == missing ? null : n);
            GameObject root = Spawn(def);
            def.Animate(new CharacterAnimationContext { NativeRoot = root, NativePlayer = HostWorld.Player });
            FrameLoop.Step();
            Assert.Contains("[Warning:RE9Gameplay] RE9 suit " + key + ": the RE4 rig has no head/feet bones; showing the RE4 model.", PluginWorld.Since(mark));
            // Without head or feet no rig component or proxies are built and every RE4 renderer
            // stays enabled and active.
            Assert.True(root.GetComponent<LeonRig>() == null && root.transform.Find("model") == null && root.transform.Find("Head") == null);
            Assert.All(root.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled && r.gameObject.activeInHierarchy, r.name));
        }

        [Fact]
        public void RebindingSumsTheWeightsOfMergedBonesAndKeepsTheVerticesInPlace()
        {
            var root = Re4.Assets.Character(Re4.PlayableCharacters.All[0]).transform;
            var model = new GameObject("model").transform;
            model.SetParent(root, false);
            model.localRotation = Quaternion.Euler(0, 180, 0);   // as the factory turns it onto RE4's rig
            Glb.Humanoid(Path.Combine(dir, "rebind.glb"));
            Transform top = GlbModel.Open(Path.Combine(dir, "rebind.glb")).Instantiate(model);
            made.Add(root.gameObject);
            var smr = top.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "skin_Body");
            Transform[] bones = smr.bones, leo = HumanBones.Resolve(top, null, null, null), re4 = Re4Source.Bones(root);
            leo[(int)Slot.UpperChest] = null;   // as UseRe4 leaves it: its vertices go to the chest's RE4 bone
            int J(string n) => Array.FindIndex(bones, b => b.name == n);
            Mesh mesh = smr.sharedMesh;
            BoneWeight[] w = mesh.boneWeights;
            // Vertex 0 is weighted Chest 0.3, Spine 0.4 and UpperChest 0.3; with the UpperChest
            // slot cleared, its share joins Chest on one RE4 bone.
            w[0] = new BoneWeight { boneIndex0 = J("Chest"), weight0 = 0.3f, boneIndex1 = J("Spine"), weight1 = 0.4f, boneIndex2 = J("UpperChest"), weight2 = 0.3f };
            mesh.boneWeights = w;
            // A second renderer over the same mesh with the suit's own bones is baked later as the
            // reference shape.
            var before = new GameObject("as it stands").AddComponent<SkinnedMeshRenderer>();
            made.Add(before.gameObject);
            (before.sharedMesh, before.bones) = (mesh, bones);
            before.transform.SetPositionAndRotation(smr.transform.position, smr.transform.rotation);

            var rest = leo.Select(t => t != null ? t.rotation : Quaternion.identity).ToArray();
            // Identity corrections for all 22 slots, so rebinding alone is tested.
            var corr = Enumerable.Repeat(Quaternion.identity, 22).ToArray();
            Assert.True(Rebinder.Apply("suittest_rebind" + ++next, root, model, null, leo, re4, corr, rest, t => t.rotation, new List<Follower>()));
            BoneWeight v0 = smr.sharedMesh.boneWeights[0];
            // Merged weights: bone_2 gets 0.3 + 0.3 = 0.6, bone_1 keeps Spine's 0.4.
            Assert.Equal(("bone_2", 0.6f, "bone_1", 0.4f), (smr.bones[v0.boneIndex0].name, v0.weight0, smr.bones[v0.boneIndex1].name, v0.weight1));
            Mesh now = new Mesh(), then = new Mesh();
            // Both bakes include scale, so each vertex after rebinding must match its original
            // position within 1e-4.
            smr.BakeMesh(now, true);
            before.BakeMesh(then, true);
            Assert.All(now.vertices.Zip(then.vertices), p => Near(p.Second, p.First, 1e-4f, "vertex"));
        }

        [Theory]
        [InlineData(0.8f, true)]
        [InlineData(0.25f, false)]
        public void HandsHoldALongGunAtTheSupportAndCupAShortOne(float length, bool isLong)
        {
            GameObject root = Spawn(Register(out _)), model = root.transform.Find("model").gameObject;
            // A box 0.8 long counts as a long gun and one 0.25 long as a short one; both sit
            // behind the body, turned 180 degrees.
            var gun = Box("Add-on weapon suittest", root.transform, new Vector3(0.04f, 0.12f, length), new Vector3(-0.1f, 1.2f, -0.3f));
            gun.transform.rotation = Quaternion.Euler(0, 180, 0);
            for (int i = 0; i < 2; i++) FrameLoop.Step();
            Vector3 f = gun.transform.forward, up = gun.transform.up, across = Vector3.Cross(up, f);
            // On a long gun the support hand's fingers point mostly across the gun; on a short one
            // they run mostly along it, wrapping the grip hand.
            Along(isLong ? f * 0.3f + across * 0.9f : f * 0.92f + across * 0.37f - up * 0.14f,
                Bone(model, "LeftHandMiddle1").position - Bone(model, "LeftHand").position, 2f, "support hand");
        }

        [Theory]
        [InlineData("0.5, 0.25,1", 0.5f, 0.25f, 1f)]
        [InlineData("2,-1,0.5", 1f, 0f, 0.5f)]
        [InlineData("")]
        [InlineData("0.5,x,1")]
        [InlineData("0.5,0.5")]
        public void Re4HandsTakeTheTintTextOrKeepTheirOwnColour(string text, params float[] tint)   // no tint: no colour of ours
        {
            string old = Plugin.Cfg.Re4HandTint.Value;
            try
            {
                Plugin.Cfg.Re4HandTint.Value = text;
                GameObject root = Spawn(Register(out _));
                FrameLoop.Step();
                var hand = Bone(root, "re4_left_hand").GetComponent<Renderer>();
                var block = new MaterialPropertyBlock();
                hand.GetPropertyBlock(block);
                Color c = block.GetColor("_BaseColor"), own = hand.sharedMaterial.GetColor("_BaseColor");
                // The tint multiplies the material's own colour per channel; the no-tint cases
                // expect the block's colour to read as zero.
                Near(tint.Length == 0 ? Vector3.zero : new Vector3(own.r * tint[0], own.g * tint[1], own.b * tint[2]), new Vector3(c.r, c.g, c.b), 1e-4f, "tint");
            }
            finally { Plugin.Cfg.Re4HandTint.Value = old; }
        }
    }
}
