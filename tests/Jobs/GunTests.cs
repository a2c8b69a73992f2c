/*
 * Drives weapon registration end to end. Each test writes a weapons.json under its temp folder
 * with P, plus a .glb model, .wav sounds or a .png icon where it needs them, then registers it
 * through WeaponRegistry.RegisterAll under the loaded plug-in's module and keeps the log lines
 * written from that call on. The definitions are then looked up in WeaponSpec.All by their
 * prefixed id and checked for item fields, clamped stats, the built model hierarchy, and the
 * AudioSource a sound leaves on FrameLoop's pending list. The registry and item catalogue are
 * shared across tests, so every key gets a random suffix and registered counts are taken from a
 * mark. Config entries a test changes are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using RE4Company;
using RE9Gameplay.Data;
using RE9Gameplay.Weapons;
using ResidentEvil.API;
using UnityEngine;
using Xunit;

namespace RE9Gameplay.Tests
{
    /// <summary>Add-on guns from weapons.json, their .glb models and .wav sounds, registered through the
    /// plug-in's own call under the loaded plug-in's module, in a temp plug-in folder.</summary>
    public class GunTests : TempFolder
    {
        /// <summary>
        /// Path of the weapons.json that Register wrote last; the live-tuning test rewrites this
        /// same file to see whether the model factory reads it again.
        /// </summary>
        private string file;

        /// <summary>
        /// Builds "gun_", the given word, "_" and the first eight hex digits of a new GUID; a
        /// repeated key is refused as already registered, as
        /// ABadEntryIsLoggedAndSkippedAndTheRestRegister shows, so every call must differ.
        /// </summary>
        private static string Key(string what) => "gun_" + what + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// Builds one entry object: E("k", ",\"price\":5") gives {"key":"k","price":5}. The extra
        /// text is pasted in raw, so it must begin with a comma and hold valid JSON members.
        /// </summary>
        private static string E(string key, string more = "") => "{\"key\":\"" + key + "\"" + more + "}";
        /// <summary>
        /// Takes the last spec whose add-on id is the key with the re9gameplay: prefix; LINQ's Last
        /// throws when nothing matches, so the test fails at once if registration skipped the
        /// entry.
        /// </summary>
        private static WeaponDefinition Def(string key) => WeaponSpec.All.Last(s => s.Addon != null && s.Addon.Id == "re9gameplay:" + key).Addon;

        /// <summary>
        /// Creates the parent folders before returning the path under the test folder, so callers
        /// can write straight to it.
        /// </summary>
        private string P(string rel)
        {
            string p = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            return p;
        }

        /// <summary>
        /// Writes a mono 16-bit WAV at 8000 Hz named sounds/&lt;key&gt;_&lt;sound&gt;.wav, holding
        /// 8000 × seconds samples of a sine at half amplitude; 0.5 s gives 4000 samples, which the
        /// sound test reads back as a 0.5 s clip.
        /// </summary>
        private void Wav(string key, string sound = "fire", float seconds = 0.5f) =>
            TestFiles.Wav(P("sounds/" + key + "_" + sound + ".wav"), Enumerable.Range(0, (int)(8000 * seconds)).Select(i => MathF.Sin(i * 0.3f) * 0.5f).ToArray(), 1, 8000, 16);

        /// <summary>
        /// Wraps the entries in the top-level object's weapons array.
        /// </summary>
        private string Json(params string[] entries) => "{\"weapons\":[" + string.Join(",", entries) + "]}";

        /// <summary>Writes data/weapons.json and registers it as Plugin.Awake does; gives the log lines written.</summary>
        private List<string> Register(string json, Action<List<WeaponEntry>> edit = null)
        {
            var module = PluginWorld.Module();
            File.WriteAllText(file = P("data/weapons.json"), json);
            var entries = WeaponTable.Load(file);
            // The edit hook runs between parsing and registering, so a test can set values JSON
            // cannot hold, such as a NaN spread.
            edit?.Invoke(entries);
            // The mark is taken after loading, so the returned lines are only those written from
            // RegisterAll onward.
            int mark = PluginWorld.Mark();
            // Dir is the folder that the models/, sounds/ and icons/ paths resolve against; the
            // table path is passed too, and live grip tuning reads that file again later.
            WeaponRegistry.RegisterAll(module, entries, Dir, file);
            return PluginWorld.Since(mark);
        }

        /// <summary>
        /// Calls the definition's sound hook at the fixed spot (1, 2, 3). It then reads FrameLoop's
        /// private pending list, whose entries pair an object with the time it is due, through
        /// Harmony's Traverse. The newest entry is taken to be the sound's GameObject, and its
        /// AudioSource is returned.
        /// </summary>
        private static AudioSource Play(WeaponDefinition def, WeaponSound sound, float volume, bool local)
        {
            def.Sound(new WeaponAudioContext { Sound = sound, Position = new Position(1, 2, 3), Volume = volume, IsLocal = local });
            var pending = Traverse.Create(typeof(FrameLoop)).Field("pending").GetValue<List<(UnityEngine.Object obj, float due)>>();
            return ((GameObject)pending.Last().obj).GetComponent<AudioSource>();
        }

        /// <summary>
        /// Compares vectors by distance within 1e-4, so rounding in matrix and quaternion math does
        /// not fail a test; the message shows both vectors.
        /// </summary>
        private static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);

        /// <summary>
        /// One full entry and one with only a key. The full one must carry every field to its item
        /// and definition. The bare one must fall back to its key as name, with no icon, no model
        /// factory or sound, and the default muzzle path.
        /// </summary>
        [Fact]
        public void EachEntryBecomesARegisteredWeaponWithItsFiles()
        {
            string k = Key("job"), bare = Key("bare");
            Glb.Gun(P("models/" + k + ".glb"));
            Wav(k);
            File.WriteAllBytes(P("icons/" + k + ".png"), TestFiles.Png(2, 2, (x, y) => (200, 0, 0, 255)));
            // The registry is shared with other tests, so only entries added after this count are
            // compared, in file order.
            int before = WeaponRegistry.Registered.Count;
            var log = Register(Json(E(k, ",\"name\":\"Job Gun\",\"description\":\"d\",\"template\":\"shotgun\",\"merchant\":true,\"price\":4321,"
                + "\"sell\":700,\"width\":4,\"height\":1,\"capacity\":6,\"damage\":2.5,\"pellets\":8,\"ammo\":\"re4:shotgun_shells\""), E(bare)));

            Assert.Equal(new[] { k, bare }, WeaponRegistry.Registered.Skip(before).Select(e => e.Key));
            Assert.Contains("[Info:RE9Gameplay] Registered re9gameplay:" + k + " (Job Gun, Shotgun behaviour)", log);
            var item = GameApi.FindItem("re9gameplay:" + k);
            Assert.Equal(("Job Gun", "d", 4, 1, P("icons/" + k + ".png"), (int?)4321, 700),
                (item.Name, item.Description, item.Width, item.Height, item.IconPath, item.Price, item.SellPrice));
            var def = Def(k);
            Assert.Same(item, def.Item);
            Assert.Equal((WeaponTemplate.Shotgun, 6, 2.5f, 8, "re4:shotgun_shells"), (def.Template, def.Capacity, def.Damage, def.Pellets, def.AmmoId));
            Assert.NotNull(def.ModelFactory);
            Assert.NotNull(def.Sound);
            // With a model, the muzzle path runs from the grip through the model's own nodes down
            // to its muzzle node.
            Assert.Equal("grip/" + k + "/gun/muzzle", def.MuzzlePath);

            var plain = Def(bare);
            Assert.Equal((bare, (string)null, (Func<object>)null, (Action<WeaponAudioContext>)null, "Muzzle"),
                (plain.Item.Name, plain.Item.IconPath, plain.ModelFactory, plain.Sound, plain.MuzzlePath));
        }

        /// <summary>
        /// Builds the model and checks the hierarchy: a root named RE9_&lt;key&gt;, a grip child,
        /// and the model's nodes under the grip, with mesh, material and muzzle as the loader
        /// leaves them.
        /// </summary>
        [Fact]
        public void TheModelFactoryBuildsRootGripModelAndMuzzleThatGrowsOnce()
        {
            string k = Key("model");
            Glb.Gun(P("models/" + k + ".glb"), texture: TestFiles.Png(4, 2, (x, y) => (10, 200, 30, 255)));
            Register(Json(E(k, ",\"grip\":{\"offset\":[0,0,0.1]}")));
            var def = Def(k);

            var root = Assert.IsType<GameObject>(def.ModelFactory());
            Assert.Equal("RE9_" + k, root.name);
            var grip = root.transform.Find("grip");
            // The grip offset (0, 0, 0.1) shows up negated on the grip node, which puts the grip
            // point on the root.
            Near(new Vector3(0, 0, -0.1f), grip.localPosition);
            var body = grip.Find(k + "/gun/body");
            var mesh = body.GetComponent<MeshFilter>().sharedMesh;
            Near(new Vector3(0, -0.02f, 0.125f), mesh.bounds.center);
            // X mirrored with the winding reversed: every face still turns outwards.
            var (v, t) = (mesh.vertices, mesh.triangles);
            // The cross product of two edges gives each triangle's normal. The sum of its three
            // vertices minus three times the bounds centre points from the centre towards that
            // triangle, so a positive dot product means the face points outwards.
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]), v[t[i]] + v[t[i + 1]] + v[t[i + 2]] - 3 * mesh.bounds.center) > 0);
            var mat = body.GetComponent<MeshRenderer>().sharedMaterial;
            var tex = (Texture2D)mat.GetTexture("_BaseColorMap");
            // The 4 × 2 texture from the file must reach the material's _BaseColorMap, with
            // metallic set to 0.5.
            Assert.Equal((4, 2, 0.5f), (tex.width, tex.height, mat.GetFloat("_Metallic")));
            Near(new Vector3(0, 0, 0.15f), root.transform.Find(def.MuzzlePath).position);

            // One frame must scale the root uniformly to 1.36 and leave no PickupScale component
            // behind, so the growth happens a single time.
            FrameLoop.Step();
            Near(Vector3.one * 1.36f, root.transform.localScale);
            Assert.Null(root.GetComponent<PickupScale>());
        }

        [Fact]
        public void TheSoundPlaysAtTheShotAndGoesAfterTheClip()
        {
            string k = Key("sound");
            Wav(k, seconds: 0.5f);
            Register(Json(E(k)));
            // Volume 0.8, and not the local player's own shot.
            var src = Play(Def(k), WeaponSound.Fired, 0.8f, false);

            Assert.Equal("RE9_" + k + "_Fired", src.gameObject.name);
            Assert.True(src.isPlaying);
            // 4000 samples at 8000 Hz give 0.5 s, checked to four decimals.
            Assert.Equal(0.5f, src.clip.length, 4);
            Near(new Vector3(1, 2, 3), src.transform.position);
            // Someone else's shot is fully 3D (spatial blend 1) with max distance 90, and its
            // volume is the event volume times the WeaponVolume setting.
            Assert.Equal((0.8f * Plugin.Cfg.WeaponVolume.Value, 1f, 90f), (src.volume, src.spatialBlend, src.maxDistance));
            // The object must still exist at 0.7 s, past the 0.5 s clip, and be gone by 0.8 s; a
            // destroyed engine object compares equal to null.
            FrameLoop.Step(0.7f);
            Assert.True(src.gameObject != null);
            FrameLoop.Step(0.1f);
            Assert.True(src.gameObject == null);
        }

        /// <summary>
        /// There are four entries: a Merchant gun with a price, a Merchant gun with only a sell
        /// value, a non-Merchant gun with both, and a non-Merchant gun with only a sell value.
        /// Merchant guns are priced either way (4000 given, 1000 by default). The others get a
        /// price only when SellFindables is on (5000 given, 1600 by default); otherwise it is null.
        /// </summary>
        [Theory]
        [InlineData(true, 4000, 1000, 5000, 1600)]
        [InlineData(false, 4000, 1000, null, null)]
        public void PriceComesFromTheEntryOrDefaultsWhenSoldElseNone(bool sellAll, int? merchant, int? merchantDefault, int? other, int? otherDefault)
        {
            string[] k = { Key("p1"), Key("p2"), Key("p3"), Key("p4") };
            // The setting is restored before the prices are checked, so the price must be fixed at
            // registration; finally restores it even if registration throws.
            bool was = Plugin.Cfg.SellFindables.Value;
            Plugin.Cfg.SellFindables.Value = sellAll;
            try
            {
                Register(Json(E(k[0], ",\"merchant\":true,\"price\":4000"), E(k[1], ",\"merchant\":true,\"sell\":300"),
                    E(k[2], ",\"price\":5000,\"sell\":100"), E(k[3], ",\"sell\":800")));
            }
            finally { Plugin.Cfg.SellFindables.Value = was; }
            Assert.Equal(new[] { merchant, merchantDefault, other, otherDefault }, k.Select(x => GameApi.FindItem("re9gameplay:" + x).Price));
        }

        /// <summary>
        /// Every stat is out of range except reload 1.5, which stays as it is and logs nothing.
        /// </summary>
        [Fact]
        public void OutOfRangeStatsAreClampedWithAWarningEachNaNIncluded()
        {
            string k = Key("clamp");
            var log = Register(Json(E(k, ",\"capacity\":0,\"damage\":-3,\"interval\":500,\"reload\":1.5,\"pellets\":99,\"width\":20,\"height\":0,\"name\":\""
                + new string('n', 200) + "\"")), l => l[0].Spread = float.NaN);
            var d = Def(k);
            // The 200-character name is cut to 128 without a warning, since no name line appears
            // in the expected list.
            Assert.Equal((1, 0.01f, 120f, 1.5f, 0f, 32, 15, 1, 128),
                (d.Capacity, d.Damage, d.Interval, d.Reload, d.Spread, d.Pellets, d.Item.Width, d.Item.Height, d.Item.Name.Length));
            // The level tag has a colon with no space, so the first ": " follows the key and the
            // rest is the bare message; the expected list also fixes the order of the warnings.
            var warnings = log.Where(l => l.StartsWith("[Warning:RE9Gameplay] " + k + ": ")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToList();
            Assert.Equal(new[] { "capacity 0 clamped to 1", "damage -3 clamped to 0.01", "interval 500 clamped to 120", "spread NaN clamped to 0",
                "pellets 99 clamped to 32", "width 20 clamped to 15", "height 0 clamped to 1" }, warnings);
        }

        /// <summary>
        /// An ammo id missing from the catalogue becomes null, so the template's ammo is used, and
        /// it logs one warning; a known id is kept and draws no warning.
        /// </summary>
        [Fact]
        public void AnAmmoIdTheCatalogueLacksFallsBackToTheTemplatesWithAWarning()
        {
            string bad = Key("ammo_bad"), good = Key("ammo_ok");
            var log = Register(Json(E(bad, ",\"template\":\"Rifle\",\"ammo\":\"re4:laser_cells\""), E(good, ",\"ammo\":\"re4:rifle_ammo\"")));
            Assert.Null(Def(bad).AmmoId);
            Assert.Contains("[Warning:RE9Gameplay] " + bad + ": ammo \"re4:laser_cells\" is not an RE4Gameplay item; using the Rifle's ammo", log);
            Assert.Equal("re4:rifle_ammo", Def(good).AmmoId);
            Assert.DoesNotContain(log, l => l.Contains(good + ": ammo"));
        }

        /// <summary>
        /// The second entry repeats key a. It fails with an error, the first a keeps its name (its
        /// key, since it has none) instead of "Twin", and b after it still registers.
        /// </summary>
        [Fact]
        public void ABadEntryIsLoggedAndSkippedAndTheRestRegister()
        {
            string a = Key("a"), b = Key("b");
            int before = WeaponRegistry.Registered.Count;
            var log = Register(Json(E(a), E(a, ",\"name\":\"Twin\""), E(b)));
            Assert.Equal(new[] { a, b }, WeaponRegistry.Registered.Skip(before).Select(e => e.Key));
            Assert.Contains("[Error:RE9Gameplay] Could not register " + a + ": item re9gameplay:" + a + " is already registered", log);
            Assert.Equal(a, GameApi.FindItem("re9gameplay:" + a).Name);
        }

        /// <summary>
        /// A model without a muzzle node gets a muzzle child of the grip. It sits at the entry's
        /// muzzleOffset when one is given; otherwise the loader places it from the mesh, which is
        /// expected at (0, -0.02, 0.255).
        /// </summary>
        [Theory]
        [InlineData(null, 0f, -0.02f, 0.255f)]
        [InlineData("[0.01,0.03,0.3]", 0.01f, 0.03f, 0.3f)]
        public void WithoutAMuzzleNodeTheMuzzleIsItsOffsetOrJustPastTheMeshFront(string offset, float x, float y, float z)
        {
            string k = Key("muzzle");
            Glb.Gun(P("models/" + k + ".glb"), withMuzzleNode: false);
            Register(Json(E(k, offset == null ? "" : ",\"muzzleOffset\":" + offset)));
            var def = Def(k);
            Assert.Equal("grip/muzzle", def.MuzzlePath);
            var root = (GameObject)def.ModelFactory();
            Near(new Vector3(x, y, z), root.transform.Find(def.MuzzlePath).localPosition);
        }

        /// <summary>
        /// Scale 2 is used as given, while 0 falls back to 1.
        /// </summary>
        [Theory]
        [InlineData(2f, 2f)]
        [InlineData(0f, 1f)]
        public void TheGripPointLandsOnTheRootWithScaleAndRotation(float scale, float used)
        {
            string k = Key("grip");
            Glb.Gun(P("models/" + k + ".glb"));
            Register(Json(E(k, ",\"grip\":{\"offset\":[0.01,0.03,0.1],\"euler\":[10,90,0],\"scale\":" + scale + "}")));
            var root = (GameObject)Def(k).ModelFactory();
            var grip = root.transform.Find("grip");
            Near(Vector3.one * used, grip.localScale);
            // Rotations are compared by turning the same vector, since a quaternion and its
            // negation are the same rotation but differ component by component.
            Near(Quaternion.Euler(10, 90, 0) * new Vector3(1, 2, 3), grip.localRotation * new Vector3(1, 2, 3));
            // Whatever the scale and rotation, the grip offset taken in the grip's space must land
            // on the root's origin.
            Near(Vector3.zero, root.transform.InverseTransformPoint(grip.TransformPoint(new Vector3(0.01f, 0.03f, 0.1f))));
        }

        /// <summary>
        /// A 4096-byte file is written one folder above models/, so "../outside.bin" from the model
        /// names a real file that the loader must still refuse. A required extension is refused
        /// too, while "inside.bin" gives a working factory.
        /// </summary>
        [Theory]
        [InlineData(null, "../outside.bin", "lies outside the model folder")]
        [InlineData("KHR_draco_mesh_compression", null, "requires glTF extensions this loader does not support: KHR_draco_mesh_compression")]
        [InlineData(null, "inside.bin", null)]
        public void TheGlbLoaderRefusesRequiredExtensionsAndFilesOutsideItsFolder(string extension, string uri, string error)
        {
            string k = Key("glb");
            File.WriteAllBytes(P("outside.bin"), new byte[4096]);
            Glb.Gun(P("models/" + k + ".glb"), extensionsRequired: extension == null ? null : new[] { extension }, externalUri: uri);
            var log = Register(Json(E(k)));
            var def = Def(k);
            if (error == null)
            {
                Assert.NotNull(def.ModelFactory());
                return;
            }
            // A failed read logs an error naming the model path. The gun still registers, only
            // without a model factory and with the default muzzle path.
            Assert.Contains(log, l => l.StartsWith("[Error:RE9Gameplay] " + k + ": could not read models/" + k + ".glb: ") && l.Contains(error));
            Assert.Equal(((Func<object>)null, "Muzzle"), (def.ModelFactory, def.MuzzlePath));
        }

        /// <summary>
        /// Only the fire WAV exists, so the Reloaded sound throws; the message names the key and
        /// the sound.
        /// </summary>
        [Fact]
        public void AMissingReloadWavThrowsTheMessageNamingTheTemplateSound()
        {
            string k = Key("noreload");
            Wav(k);
            Register(Json(E(k)));
            var ex = Assert.ThrowsAny<Exception>(() => Def(k).Sound(new WeaponAudioContext { Sound = WeaponSound.Reloaded, Volume = 1f }));
            Assert.Equal(k + " has no Reloaded WAV; using the template sound", ex.Message);
        }

        /// <summary>
        /// With LiveGripTuning on, each factory call reads weapons.json again, so scale 3 replaces
        /// the registered 1. Once it is off, rewriting the file to 5 changes nothing and the last
        /// value read, 3, stays.
        /// </summary>
        [Fact]
        public void LiveGripTuningRereadsTheGripOnEachCreation()
        {
            string k = Key("live");
            Glb.Gun(P("models/" + k + ".glb"));
            Register(Json(E(k, ",\"grip\":{\"scale\":1}")));
            var def = Def(k);
            bool was = Plugin.Cfg.LiveGripTuning.Value;
            try
            {
                Plugin.Cfg.LiveGripTuning.Value = true;
                File.WriteAllText(file, Json(E(k, ",\"grip\":{\"scale\":3},\"muzzleOffset\":[0,0,1]")));
                Assert.Equal(3f, ((GameObject)def.ModelFactory()).transform.Find("grip").localScale.x, 4);
                Plugin.Cfg.LiveGripTuning.Value = false;
                File.WriteAllText(file, Json(E(k, ",\"grip\":{\"scale\":5}")));
                Assert.Equal(3f, ((GameObject)def.ModelFactory()).transform.Find("grip").localScale.x, 4);
            }
            finally { Plugin.Cfg.LiveGripTuning.Value = was; }
        }

        /// <summary>
        /// The holder is just a parent object with that name, set without keeping world position.
        /// One frame later the root must still have scale 1, where an unheld model grows.
        /// </summary>
        [Fact]
        public void AModelHeldByAnAddonWeaponHolderDoesNotGrow()
        {
            string k = Key("held");
            Glb.Gun(P("models/" + k + ".glb"));
            Register(Json(E(k)));
            var root = (GameObject)Def(k).ModelFactory();
            root.transform.SetParent(new GameObject("Add-on weapon (Handgun)").transform, false);
            FrameLoop.Step();
            Near(Vector3.one, root.transform.localScale);
        }

        /// <summary>
        /// The local player's own sound is clamped, then scaled: 1.7 clamps to 1, and times
        /// WeaponVolume 0.5 gives 0.5, with spatial blend 0.6 and max distance 25. A Fired event at
        /// -0.4 clamps to 0 and stays 0 after scaling.
        /// </summary>
        [Fact]
        public void OwnShotsAreHalfPositionalAndTheEventVolumeIsClampedBeforeTheConfigScale()
        {
            string k = Key("vol");
            Wav(k);
            Wav(k, "reload");
            Register(Json(E(k)));
            float was = Plugin.Cfg.WeaponVolume.Value;
            try
            {
                Plugin.Cfg.WeaponVolume.Value = 0.5f;
                var own = Play(Def(k), WeaponSound.Reloaded, 1.7f, true);
                Assert.Equal((0.5f, 0.6f, 25f), (own.volume, own.spatialBlend, own.maxDistance));
                Assert.Equal(0f, Play(Def(k), WeaponSound.Fired, -0.4f, false).volume);
            }
            finally { Plugin.Cfg.WeaponVolume.Value = was; }
        }
    }
}
