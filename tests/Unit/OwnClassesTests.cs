/*
 * Exercises project classes against real inputs: a JSON reader's parse results, typed getters and
 * error cases; a weapon table loaded from a JSON file; a WAV loader fed hand-built RIFF byte
 * streams; and a bone resolver mapping a prefixed humanoid hierarchy to numbered slots. The
 * file-backed test classes derive from TempFolder. Its Dir exists from construction and is deleted
 * when xUnit disposes the test instance after each test. The RIFF helper writes a placeholder size
 * and patches it once the total length is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RE9Gameplay.Assets;
using RE9Gameplay.Character;
using RE9Gameplay.Data;
using ResidentEvil.API;
using UnityEngine;
using Xunit;

namespace RE9Gameplay.Tests
{
    /// <summary>A fresh temp folder per test, removed afterwards.</summary>
    public abstract class TempFolder : IDisposable
    {
        /// <summary>
        /// A field initializer runs once per instance, and xUnit builds a new instance for every
        /// test, so each test gets its own folder; the GUID in "N" format is 32 hex digits without
        /// hyphens.
        /// </summary>
        protected readonly string Dir = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "re9own_" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Overwrites any file of the same name and returns the full path, so a test can pass the
        /// result straight to a loader.
        /// </summary>
        protected string Write(string name, string text) { string p = Path.Combine(Dir, name); File.WriteAllText(p, text); return p; }
        protected string Write(string name, byte[] data) { string p = Path.Combine(Dir, name); File.WriteAllBytes(p, data); return p; }
        /// <summary>
        /// Only IOException is swallowed, so a file still held open cannot fail a test that
        /// otherwise passed; other exceptions still propagate.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }

    public class MiniJsonTests
    {
        [Fact]
        public void NestedObjectsAndArraysKeepTheirShapeAndTypes()
        {
            // Whitespace around the root value is accepted, and Obj turns the parsed root into the
            // dictionary that the getters read.
            var o = MiniJson.Obj(MiniJson.Parse(" {\"a\": {\"b\": [1, [true, {\"c\": null}]]}, \"s\": \"x\", \"f\": false} "));
            var b = MiniJson.GetArr(MiniJson.GetObj(o, "a"), "b");
            // Numbers come back boxed as double even when they are integral, so 1 parses as 1.0.
            Assert.Equal(1.0, Assert.IsType<double>(b[0]));
            var inner = Assert.IsType<List<object>>(b[1]);
            Assert.Equal(true, inner[0]);
            var c = MiniJson.Obj(inner[1]);
            Assert.True(c.ContainsKey("c"));
            Assert.Null(c["c"]);
            Assert.Equal("x", MiniJson.GetString(o, "s", null));
            Assert.False(MiniJson.GetBool(o, "f", true));
        }

        [Fact]
        public void EscapesDecodeIncludingUnicode()
        {
            string s = (string)MiniJson.Parse("\"q\\\"b\\\\s\\/n\\nt\\tr\\rb\\bf\\f\\u00e9\\u0041\\ud83d\\ude00\"");
            Assert.Equal("q\"b\\s/n\nt\tr\rb\bf\féA\U0001F600", s);
        }

        [Theory]
        [InlineData("0", 0.0)]
        [InlineData("-12", -12.0)]
        [InlineData("3.25", 3.25)]
        [InlineData("1e3", 1000.0)]
        [InlineData("-2.5E-2", -0.025)]
        public void NumbersParseAsDoubles(string text, double expected)
        {
            // Comparing to 12 decimal places absorbs binary rounding in values such as -0.025.
            Assert.Equal(expected, Assert.IsType<double>(MiniJson.Parse(text)), 12);
        }

        [Theory]
        [InlineData("")]
        [InlineData("{")]
        [InlineData("[1,]")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\" 1}")]
        [InlineData("01")]
        [InlineData("1.")]
        [InlineData("-")]
        [InlineData("\"abc")]
        [InlineData("\"\\x\"")]
        [InlineData("\"\\u12G4\"")]
        [InlineData("{} x")]
        [InlineData("'a'")]
        public void MalformedTextThrowsFormatException(string text)
        {
            Assert.Throws<FormatException>(() => MiniJson.Parse(text));
        }

        [Fact]
        public void GettersOnANullDictionaryGiveTheirDefaults()
        {
            Dictionary<string, object> none = null;
            // Each getter returns null for a null dictionary rather than throwing.
            Assert.True(MiniJson.Obj(null) == null && MiniJson.Get(none, "a") == null && MiniJson.GetArr(none, "a") == null
                        && MiniJson.GetObj(none, "a") == null && MiniJson.GetFloats(none, "a") == null);
            Assert.Equal(("d", true, 2.5f, 7), (MiniJson.GetString(none, "a", "d"), MiniJson.GetBool(none, "a", true),
                                                 MiniJson.GetFloat(none, "a", 2.5f), MiniJson.GetInt(none, "a", 7)));
        }

        [Fact]
        public void WrongTypesGiveDefaults()
        {
            var o = MiniJson.Obj(MiniJson.Parse("{\"h\":1.5,\"s\":\"3\",\"v\":[1,2.5],\"bad\":[1,\"2\"]}"));
            // No getter converts between types: GetInt rejects 1.5 rather than truncating it,
            // GetFloat ignores the string "3", and GetString ignores a number, so each returns its
            // default.
            Assert.Equal((-1, 0f, (string)null), (MiniJson.GetInt(o, "h", -1), MiniJson.GetFloat(o, "s", 0f), MiniJson.GetString(o, "h", null)));
            Assert.Equal(new[] { 1f, 2.5f }, MiniJson.GetFloats(o, "v"));
            // GetFloats is all-or-nothing: one non-number element gives null, not a partial array.
            Assert.Null(MiniJson.GetFloats(o, "bad"));
        }
    }

    public class WeaponTableTests : TempFolder
    {
        /// <summary>
        /// Wraps the given entries in {"weapons":[...]} and writes them to weapons.json inside Dir
        /// before loading.
        /// </summary>
        private List<WeaponEntry> Load(string weapons) => WeaponTable.Load(Write("weapons.json", "{\"weapons\":[" + weapons + "]}"));

        [Fact]
        public void AKeyAloneGivesPathsNameAndStatsFromTheDefaults()
        {
            var e = Assert.Single(Load("{\"key\":\"abc\"}"));
            // With only a key, ItemId gets the "re9gameplay:" prefix, Name falls back to the key,
            // Description is empty and the template is Pistol.
            Assert.Equal(("re9gameplay:abc", "abc", "", WeaponTemplate.Pistol), (e.ItemId, e.Name, e.Description, e.Template));
            // Asset paths follow fixed patterns built from the key, so key abc gives
            // models/abc.glb and sounds/abc_reload.wav.
            Assert.Equal(("models/abc.glb", "icons/abc.png", "sounds/abc_fire.wav", "sounds/abc_reload.wav"), (e.Model, e.Icon, e.FireSound, e.ReloadSound));
            // These three stay null to mean unset, unlike the fields that take numeric defaults.
            Assert.True(e.Price == null && e.AmmoId == null && e.MuzzleOffset == null);
            // Load's defaults are the field initializers'.
            var fresh = new WeaponEntry();
            // Comparing against a fresh WeaponEntry keeps the test valid if a default value
            // changes.
            Assert.Equal((fresh.Width, fresh.Height, fresh.Sell, fresh.Merchant, fresh.Capacity, fresh.Pellets, fresh.Burst, fresh.Automatic, fresh.Upgrades),
                         (e.Width, e.Height, e.Sell, e.Merchant, e.Capacity, e.Pellets, e.Burst, e.Automatic, e.Upgrades));
            Assert.Equal((fresh.Damage, fresh.Interval, fresh.Reload, fresh.Range, fresh.Spread, fresh.FindWeight, fresh.GripScale),
                         (e.Damage, e.Interval, e.Reload, e.Range, e.Spread, e.FindWeight, e.GripScale));
            Assert.Equal((Vector3.zero, Vector3.zero), (e.GripOffset, e.GripEuler));
        }

        [Fact]
        public void CamelCaseNamesFillTheEntry()
        {
            // JSON names are camelCase, the lower-case "shotgun" still maps to
            // WeaponTemplate.Shotgun, and grip is a nested object holding three-element offset and
            // euler arrays plus a scale.
            var e = Assert.Single(Load("{\"key\":\"k\",\"name\":\"N\",\"description\":\"D\",\"template\":\"shotgun\",\"width\":4,\"height\":3,"
                + "\"price\":1500,\"sell\":700,\"merchant\":true,\"icon\":\"i.png\",\"model\":\"m.glb\",\"fireSound\":\"f.wav\",\"reloadSound\":\"r.wav\","
                + "\"capacity\":6,\"damage\":2.5,\"interval\":0.5,\"reload\":2,\"ammo\":\"re4:shells\",\"range\":30,\"spread\":0.1,\"pellets\":8,"
                + "\"burst\":3,\"automatic\":true,\"upgrades\":2,\"findWeight\":0.25,"
                + "\"grip\":{\"offset\":[0,0.1,0.2],\"euler\":[0,90,0],\"scale\":2},\"muzzleOffset\":[0,0.05,0.3]}"));
            // Price is an int?, so the expected 1500 is cast to match.
            Assert.Equal(("N", "D", WeaponTemplate.Shotgun, 4, 3, (int?)1500, 700, true), (e.Name, e.Description, e.Template, e.Width, e.Height, e.Price, e.Sell, e.Merchant));
            Assert.Equal(("i.png", "m.glb", "f.wav", "r.wav", "re4:shells"), (e.Icon, e.Model, e.FireSound, e.ReloadSound, e.AmmoId));
            Assert.Equal((6, 2.5f, 0.5f, 2f, 30f, 0.1f, 8, 3, true, 2, 0.25f),
                         (e.Capacity, e.Damage, e.Interval, e.Reload, e.Range, e.Spread, e.Pellets, e.Burst, e.Automatic, e.Upgrades, e.FindWeight));
            Assert.Equal(new Vector3(0, 0.1f, 0.2f), e.GripOffset);
            Assert.Equal(new Vector3(0, 90, 0), e.GripEuler);
            Assert.Equal(2f, e.GripScale);
            Assert.Equal(new Vector3(0, 0.05f, 0.3f), e.MuzzleOffset);
        }

        [Fact]
        public void NonObjectsAndDisabledEntriesAreSkipped()
        {
            // A number, a string, a null or an array in the list is skipped without error;
            // enabled:false drops an entry, a missing enabled counts as enabled, and order is
            // kept.
            var list = Load("5, \"x\", null, [], {\"key\":\"off\",\"enabled\":false}, {\"key\":\"on\",\"enabled\":true}, {\"key\":\"plain\"}");
            Assert.Equal(new[] { "on", "plain" }, list.Select(e => e.Key));
        }

        [Theory]
        [InlineData("{\"key\":\"a\"}, {\"name\":\"no key\"}")]
        [InlineData("{\"key\":\"\"}")]
        [InlineData("{\"key\":\"a\",\"template\":\"Bazooka\"}")]
        public void AMissingKeyOrAnUnknownTemplateAbortsTheLoad(string weapons)
        {
            // Unlike skipped items, an object with a missing or empty key or an unknown template
            // fails the whole load, even after a valid entry.
            Assert.Throws<FormatException>(() => Load(weapons));
        }

        [Fact]
        public void AFileWithoutAWeaponsArrayThrows()
        {
            Assert.Throws<FormatException>(() => WeaponTable.Load(Write("w.json", "{\"skins\":[]}")));
            // A file without a weapons array and truncated JSON both surface as FormatException;
            // the second write replaces the first file.
            Assert.Throws<FormatException>(() => WeaponTable.Load(Write("w.json", "{\"weapons\":[")));
        }
    }

    public class WavLoaderTests : TempFolder
    {
        /// <summary>
        /// samples counts frames per channel, and GetData fills interleaved values, so the buffer
        /// needs samples × channels floats.
        /// </summary>
        private static float[] Data(AudioClip clip) { var d = new float[clip.samples * clip.channels]; clip.GetData(d, 0); return d; }

        /// <summary>
        /// Each chunk is written as id, little-endian length, body and a pad byte when the length
        /// is odd; the length field keeps the unpadded size.
        /// </summary>
        private static byte[] Riff(params (string id, byte[] body)[] chunks)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            foreach (var (id, body) in chunks)
            {
                w.Write(Encoding.ASCII.GetBytes(id)); w.Write(body.Length); w.Write(body);
                if (body.Length % 2 == 1) w.Write((byte)0);
            }
            var bytes = m.ToArray();
            // The RIFF size excludes the "RIFF" tag and the size field itself, e.g. a 36-byte file
            // stores 28 over the placeholder 0 at offset 4.
            BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
            return bytes;
        }

        private static byte[] Fmt(short format, short channels, int rate, short bits)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // Byte rate is rate × channels × bits / 8 and block align is channels × bits / 8, so
            // mono 8-bit at 1000 Hz gives 1000 and 1.
            w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            return m.ToArray();
        }

        [Fact]
        public void EightBitIsUnsignedAndUnknownOddChunksAreSkipped()
        {
            // The 3-byte LIST chunk is padded to 4 and placed before fmt, so the loader has to
            // walk the chunks and honour padding to find fmt and data.
            string p = Write("u8.wav", Riff(("LIST", new byte[] { 1, 2, 3 }), ("fmt ", Fmt(1, 1, 1000, 8)), ("data", new byte[] { 0, 128, 255, 64 })));
            var clip = WavLoader.Load(p);
            Assert.Equal((4, 1, 1000), (clip.samples, clip.channels, clip.frequency));
            // Length is samples / frequency: 4 / 1000 = 0.004 s.
            Assert.Equal(0.004f, clip.length, 5);
            // 8-bit samples are unsigned with 128 as silence, scaled as (b − 128) / 128: 0 → −1,
            // 128 → 0, 255 → 127/128, 64 → −0.5.
            Assert.Equal(new[] { -1f, 0f, 127f / 128f, -0.5f }, Data(clip));
        }

        [Fact]
        public void SixteenBitStereoGivesInterleavedSamplesAndLength()
        {
            var src = new[] { 0f, 0.5f, -0.5f, 1f, -1f, 0.25f };
            string p = Path.Combine(Dir, "s16.wav");
            TestFiles.Wav(p, src, 2, 8000, 16);
            var clip = WavLoader.Load(p);
            // Six interleaved values over two channels make three frames, which gives samples 3
            // and a length of 3/8000 s.
            Assert.Equal((3, 2, 8000), (clip.samples, clip.channels, clip.frequency));
            Assert.Equal(3f / 8000f, clip.length, 6);
            var got = Data(clip);
            // 16-bit quantization loses precision, so values are compared to 3 decimals.
            for (int i = 0; i < src.Length; i++) Assert.Equal(src[i], got[i], 3);
        }

        [Fact]
        public void FloatSamplesArePassedThrough()
        {
            var src = new[] { 0.125f, -0.75f, 0.3f };
            string p = Path.Combine(Dir, "f32.wav");
            TestFiles.Wav(p, src, 1, 22050, 32);
            var clip = WavLoader.Load(p);
            Assert.Equal((3, 1, 22050), (clip.samples, clip.channels, clip.frequency));
            // The comparison is exact, so 32-bit float samples must pass through unscaled.
            Assert.Equal(src, Data(clip));
        }

        [Fact]
        public void TextThatIsNotAWaveThrows()
        {
            // A malformed file or one without a data chunk gives FormatException, while a
            // well-formed file in an unsupported encoding (format tag 2, or PCM at 12 bits) gives
            // NotSupportedException.
            Assert.Throws<FormatException>(() => WavLoader.Load(Write("x.wav", "hello, this is not a sound file")));
            Assert.Throws<FormatException>(() => WavLoader.Load(Write("nodata.wav", Riff(("fmt ", Fmt(1, 1, 8000, 16))))));
            Assert.Throws<NotSupportedException>(() => WavLoader.Load(Write("adpcm.wav", Riff(("fmt ", Fmt(2, 1, 8000, 4)), ("data", new byte[4])))));
            Assert.Throws<NotSupportedException>(() => WavLoader.Load(Write("b12.wav", Riff(("fmt ", Fmt(1, 1, 8000, 12)), ("data", new byte[4])))));
        }
    }

    public class SlotTests
    {
        // Mixamo bone names in slot order (index = the fixed slot number), with their parents' indices.
        private static readonly string[] Names = { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head",
            "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand", "RightShoulder", "RightArm", "RightForeArm", "RightHand",
            "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase", "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" };
        /// <summary>
        /// -1 means the bone attaches to the root; every parent index is lower than its child's, so
        /// the loop always finds the parent already built.
        /// </summary>
        private static readonly int[] Parents = { -1, 0, 1, 2, 3, 4, 3, 6, 7, 8, 3, 10, 11, 12, 0, 14, 15, 16, 0, 18, 19, 20 };

        [Fact]
        public void AMixamoRigLandsEachBoneInItsNumberedSlot()
        {
            var root = new GameObject("Armature").transform;
            var bones = new Transform[Names.Length];
            for (int i = 0; i < Names.Length; i++)
            {
                // Each name carries a colon-separated prefix, so Resolve has to match bones with
                // the prefix present.
                bones[i] = new GameObject("mixamorig:" + Names[i]).transform;
                bones[i].SetParent(Parents[i] < 0 ? root : bones[Parents[i]], false);
            }
            // Only the root is passed; the other three arguments are null.
            var map = HumanBones.Resolve(root, null, null, null);
            Assert.Equal(22, (int)Slot.Count);
            // Slot.Count equals Names.Length at 22, so map[i] lines up with Names[i] and bones[i].
            Assert.Equal((int)Slot.Count, map.Length);
            // By number, so HandPoser's 7, 8, 9 / 11, 12, 13 are the left / right upper arm, lower arm, hand.
            for (int i = 0; i < Names.Length; i++)
                Assert.True(map[i] == bones[i], (Slot)i + " should hold " + Names[i] + ", holds " + (map[i] == null ? "nothing" : map[i].name));
        }
    }
}
