/*
 * Writes small WAV, PNG and binary glTF files byte by byte for tests. Wav packs samples into a
 * RIFF stream, and Png zlib-compresses raw RGBA rows and wraps them in CRC-checked chunks. The glb
 * builders append every array to one binary buffer through Writer, which keeps the accessor and
 * buffer view JSON as strings. Save then joins that JSON with the node and mesh strings into the
 * JSON chunk, followed by the BIN chunk. Each Writer serves one file, because view and accessor
 * indices are positions in its own lists, so the JSON that refers to them must come from the same
 * Writer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace RE9Gameplay.Tests;

// Small files the tests write: TestFiles.Wav/Png here, the .glb writers in Glb below.
public static class TestFiles
{
    // Interleaved samples (-1..1) as PCM 8/16/24-bit, or 32-bit float when bits is 32.
    public static void Wav(string path, float[] samples, int channels, int rate, int bits)
    {
        // Samples are encoded first so the data length is known when the RIFF and data headers are
        // written.
        var data = new MemoryStream();
        var w = new BinaryWriter(data);
        foreach (float s0 in samples)
        {
            float s = Math.Clamp(s0, -1f, 1f);
            // Scales to the signed peak of the bit depth. For example, 0.5 at 16 bits gives
            // Math.Round(16383.5) = 16384, and clamping first keeps the product in range.
            int v = (int)Math.Round(s * (bits == 8 ? 127 : bits == 16 ? 32767 : 8388607));
            // 8-bit WAV is unsigned, with silence at 128. The 24-bit branch writes the low byte
            // and then the upper 16 bits, giving three little-endian bytes.
            if (bits == 8) w.Write((byte)(v + 128));
            else if (bits == 16) w.Write((short)v);
            else if (bits == 24) { w.Write((byte)v); w.Write((short)(v >> 8)); }
            else if (bits == 32) w.Write(s);
            else throw new ArgumentException("bits " + bits);
        }
        using var o = new BinaryWriter(File.Create(path));
        // Bytes per frame: stereo 16-bit gives 4, so the byte rate is rate * 4.
        int block = channels * bits / 8;
        // The RIFF size excludes its own 8-byte header, so it is the 36 remaining header bytes
        // plus the data.
        o.Write("RIFF"u8); o.Write((int)(36 + data.Length)); o.Write("WAVEfmt "u8); o.Write(16);
        // Format tag 3 marks IEEE float and 1 marks integer PCM.
        o.Write((short)(bits == 32 ? 3 : 1)); o.Write((short)channels); o.Write(rate); o.Write(rate * block);
        o.Write((short)block); o.Write((short)bits); o.Write("data"u8); o.Write((int)data.Length); o.Write(data.ToArray());
    }

    // An RGBA8 PNG; pixel gives the colour at (x, y), y from the top.
    public static byte[] Png(int w, int h, Func<int, int, (byte r, byte g, byte b, byte a)> pixel)
    {
        var z = new MemoryStream();
        // leaveOpen keeps z usable after the zlib stream is disposed, and that disposal flushes
        // the compressed tail before z.ToArray reads it below.
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
            for (int y = 0; y < h; y++)
            {
                // Each scanline starts with filter type 0 (none), as PNG requires.
                zs.WriteByte(0);
                for (int x = 0; x < w; x++) { var c = pixel(x, y); zs.Write(new[] { c.r, c.g, c.b, c.a }); }
            }
        var png = new MemoryStream();
        // The PNG file signature.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        // Bit depth 8 and colour type 6 (RGBA), while the compression, filter and interlace bytes
        // stay 0.
        BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = 6;
        Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    /// <summary>
    /// Writes v big-endian at offset o, as PNG chunk fields require.
    /// </summary>
    private static void BE(byte[] b, int o, uint v) { for (int i = 0; i < 4; i++) b[o + i] = (byte)(v >> (24 - 8 * i)); }

    private static void Chunk(Stream s, string type, byte[] body)
    {
        // The chunk layout is a 4-byte length, a 4-byte type, the body, then a 4-byte CRC.
        var b = new byte[body.Length + 12];
        BE(b, 0, (uint)body.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
        body.CopyTo(b, 8);
        uint crc = 0xFFFFFFFF;
        // A bitwise CRC-32 (reflected polynomial, all-ones start, final inversion) runs over the
        // type and body but not the length.
        for (int i = 4; i < b.Length - 4; i++)
        {
            crc ^= b[i];
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        BE(b, b.Length - 4, ~crc);
        s.Write(b);
    }
}

// Binary glTF 2.0 (right-handed, +y up; models face +z, their left is +x): header, JSON and BIN chunks, one buffer.
public static class Glb
{
    // A T-posed skinned humanoid, feet at y 0, head top at 1.8 m, translations only. Bones (mixamo names): Hips,
    // Spine, Chest, UpperChest, Neck, Head; Left/Right + Shoulder, Arm, ForeArm, Hand, Hand{Thumb,Index,Middle,Ring,
    // Pinky}1-3, UpLeg, Leg, Foot, ToeBase. rename gives the name written; null drops the bone (its children hang from
    // its parent). Skinned meshes "Body" (a box per bone) and "Head" (node "Head_geo").
    public static void Humanoid(string path, Func<string, string> rename = null)
    {
        // Each entry holds a name, a parent index, an absolute position and a box thickness.
        var bones = new List<(string n, int p, float[] pos, float t)>();
        int Add(string n, int p, float x, float y, float z, float t)
        {
            var pos = new[] { x, y, z };
            // Offsets are relative to the parent, so pos becomes absolute, and a parent must be
            // added before its children. Spine, for example, is Hips (0,1,0) plus (0,0.1,0), which
            // is (0,1.1,0).
            if (p >= 0) for (int i = 0; i < 3; i++) pos[i] += bones[p].pos[i];
            bones.Add((n, p, pos, t));
            return bones.Count - 1;
        }
        int hips = Add("Hips", -1, 0, 1f, 0, .24f), spine = Add("Spine", hips, 0, .1f, 0, .22f);
        int upper = Add("UpperChest", Add("Chest", spine, 0, .15f, 0, .26f), 0, .15f, 0, .28f);
        // The absolute heights up the column are Hips 1, Spine 1.1, Chest 1.25, UpperChest 1.4,
        // Neck 1.52 and Head 1.62.
        int head = Add("Head", Add("Neck", upper, 0, .12f, 0, .08f), 0, .1f, 0, .1f);
        string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        // x mirrors every sideways offset, putting the left side at +x.
        foreach (var (side, x) in new[] { ("Left", 1f), ("Right", -1f) })
        {
            int hand = Add(side + "Hand", Add(side + "ForeArm", Add(side + "Arm",
                Add(side + "Shoulder", upper, .05f * x, .05f, 0, .08f), .13f * x, 0, 0, .08f), .28f * x, 0, 0, .07f), .25f * x, 0, 0, .06f);
            // Each finger is a chain of three bones, and p advances to the bone just added.
            for (int f = 0; f < 5; f++)
                for (int k = 1, p = hand; k <= 3; k++)
                    p = Add(side + "Hand" + fingers[f] + k, p, (k > 1 || f == 0 ? .03f : .08f) * x,
                        f == 0 && k == 1 ? -.01f : 0, k == 1 ? .04f - .02f * f + (f == 0 ? 0 : .01f) : f == 0 ? .02f : 0, .015f);
            int foot = Add(side + "Foot", Add(side + "Leg", Add(side + "UpLeg", hips, .1f * x, -.05f, 0, .12f), 0, -.43f, 0, .1f), 0, -.42f, 0, .06f);
            Add(side + "ToeBase", foot, 0, -.07f, .12f, .06f);
        }

        var name = bones.Select(b => rename == null ? b.n : rename(b.n)).ToArray();
        var kept = Enumerable.Range(0, bones.Count).Where(i => name[i] != null).ToList();
        // Walks up to the nearest kept ancestor, or returns -1 when none is kept.
        int Up(int i) { while (i >= 0 && name[i] == null) i = bones[i].p; return i; }
        // Kept bones become nodes in order, so a bone's node index is its position in kept. A bone
        // with no kept ancestor falls back to joint 0.
        int J(int i) => Math.Max(0, kept.IndexOf(Up(i)));   // node index = joint index
        var nodes = new List<string>();
        var roots = new List<int>();
        foreach (int i in kept)
        {
            int p = Up(bones[i].p);
            // A bone's children are the kept bones whose nearest kept ancestor is that bone, so
            // dropping Spine makes Chest a child of Hips.
            var kids = kept.Where(c => Up(bones[c].p) == i).Select(c => kept.IndexOf(c)).ToList();
            // The translation is relative to the nearest kept ancestor. With Spine dropped, Chest
            // gets (0,0.25,0) instead of (0,0.15,0).
            nodes.Add("{\"name\":" + Q(name[i]) + ",\"translation\":" + Fs(bones[i].pos.Select((v, a) => v - (p >= 0 ? bones[p].pos[a] : 0)))
                + (kids.Count > 0 ? ",\"children\":[" + string.Join(",", kids) + "]" : "") + "}");
            // Bones with no kept ancestor become scene roots.
            if (p < 0) roots.Add(nodes.Count - 1);
        }
        var body = new List<(float[], float[], int)>();
        for (int i = 0; i < bones.Count; i++)
        {
            // Only the first child counts. A bone's box spans from the bone to that child, padded
            // by half its thickness on every side, and a leaf gets a cube of side t around its
            // joint.
            int c = bones.FindIndex(b => b.p == i);
            float[] a = bones[i].pos, e = c >= 0 ? bones[c].pos : a;
            float h = bones[i].t / 2;
            // Dropped bones still get boxes, skinned to their nearest kept ancestor.
            if (i != head) body.Add((a.Zip(e, (u, v) => Math.Min(u, v) - h).ToArray(), a.Zip(e, (u, v) => Math.Max(u, v) + h).ToArray(), J(i)));
        }
        var hp = bones[head].pos;
        // The head box runs from 0.04 m below the Head joint (1.58 m) up to the 1.8 m top.
        var headBox = (new[] { hp[0] - .1f, hp[1] - .04f, hp[2] - .1f }, new[] { hp[0] + .1f, 1.8f, hp[2] + .12f }, J(head));
        var g = new Writer();
        // Inverse bind matrices are pure translations by -position in column-major order, so the
        // last column holds the offset. There is one per kept bone, in joint order.
        int ibm = g.Floats(kept.SelectMany(i => new[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0,
            -bones[i].pos[0], -bones[i].pos[1], -bones[i].pos[2], 1 }).ToArray(), 16, false);
        var meshes = new List<string> { g.Mesh("Body", body, true, false), g.Mesh("Head", new() { headBox }, true, false) };
        // Mesh nodes go after the bone nodes so that node indices 0 to kept.Count-1 stay equal to
        // joint indices.
        roots.Add(nodes.Count); nodes.Add("{\"name\":\"Body\",\"mesh\":0,\"skin\":0}");
        roots.Add(nodes.Count); nodes.Add("{\"name\":\"Head_geo\",\"mesh\":1,\"skin\":0}");
        g.Save(path, roots, nodes, meshes, "\"skins\":[{\"joints\":[" + string.Join(",", kept.Select((_, k) => k))
            + "],\"inverseBindMatrices\":" + ibm + "}]", null);
    }

    // An unskinned gun: node rootName holding mesh node "body" (a 0.04 x 0.12 x 0.25 m box, z 0..0.25) and optionally a
    // "muzzle" node at (0, 0, 0.25). texture: PNG bytes for a base-colour material. For the refusals: extensionsRequired,
    // externalUri (buffer 0's uri; the bytes are written there too when it lies inside the file's folder).
    public static void Gun(string path, bool withMuzzleNode = true, byte[] texture = null,
        string[] extensionsRequired = null, string externalUri = null, string rootName = "gun")
    {
        var g = new Writer();
        var extra = new List<string>();
        // The texture bytes become a buffer view, and the image refers to that view.
        if (texture != null)
            extra.Add("\"materials\":[{\"name\":\"gun\",\"pbrMetallicRoughness\":{\"baseColorTexture\":{\"index\":0},\"metallicFactor\":0.5}}],"
                + "\"textures\":[{\"source\":0}],\"images\":[{\"bufferView\":" + g.View(texture) + ",\"mimeType\":\"image/png\"}]");
        if (extensionsRequired != null)
        {
            string list = "[" + string.Join(",", extensionsRequired.Select(Q)) + "]";
            // The same list is written as both used and required.
            extra.Add("\"extensionsUsed\":" + list + ",\"extensionsRequired\":" + list);
        }
        // Node 0 is the root, body is node 1, and the muzzle, when present, is node 2 at the box's
        // front end.
        var nodes = new List<string> { "{\"name\":" + Q(rootName) + ",\"children\":[1" + (withMuzzleNode ? ",2" : "") + "]}", "{\"name\":\"body\",\"mesh\":0}" };
        if (withMuzzleNode) nodes.Add("{\"name\":\"muzzle\",\"translation\":[0,0,0.25]}");
        // Spans x -0.02..0.02, y -0.08..0.04 and z 0..0.25. The joint 0 is ignored because the
        // mesh is unskinned.
        var box = (new[] { -.02f, -.08f, 0f }, new[] { .02f, .04f, .25f }, 0);
        g.Save(path, new List<int> { 0 }, nodes, new List<string> { g.Mesh("gun_mesh", new() { box }, false, texture != null) },
            extra.Count > 0 ? string.Join(",", extra) : null, externalUri);
    }

    /// <summary>
    /// Produces a JSON string literal with escaping.
    /// </summary>
    private static string Q(string s) => System.Text.Json.JsonSerializer.Serialize(s);
    /// <summary>
    /// "R" and the invariant culture give round-trippable numbers with a dot decimal separator.
    /// </summary>
    private static string Fs(IEnumerable<float> v) => "[" + string.Join(",", v.Select(f => f.ToString("R", CultureInfo.InvariantCulture))) + "]";

    private sealed class Writer
    {
        // Box corner k takes x from bit 0, y from bit 1, z from bit 2; quads wound counter-clockwise from outside.
        private static readonly int[] Quads = { 1, 3, 7, 5, 0, 4, 6, 2, 2, 6, 7, 3, 0, 1, 5, 4, 4, 5, 7, 6, 0, 2, 3, 1 };
        /// <summary>
        /// Every view is a slice of this one shared buffer.
        /// </summary>
        private readonly MemoryStream bin = new MemoryStream();
        private readonly List<string> views = new List<string>(), accessors = new List<string>();

        /// <summary>
        /// Pads the buffer to a 4-byte boundary before each view so float data stays aligned, and
        /// returns the view's index.
        /// </summary>
        public int View(byte[] data)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            views.Add("{\"buffer\":0,\"byteOffset\":" + bin.Length + ",\"byteLength\":" + data.Length + "}");
            bin.Write(data);
            return views.Count - 1;
        }

        /// <summary>
        /// Each accessor gets a view of its own. componentType is the glTF code: 5126 float, 5123
        /// unsigned short, 5121 unsigned byte.
        /// </summary>
        private int Acc(byte[] data, int componentType, int count, int comps, string extra = "")
        {
            string type = comps == 1 ? "SCALAR" : comps == 16 ? "MAT4" : "VEC" + comps;
            accessors.Add("{\"bufferView\":" + View(data) + ",\"componentType\":" + componentType + ",\"count\":" + count + ",\"type\":\"" + type + "\"" + extra + "}");
            return accessors.Count - 1;
        }

        public int Floats(float[] v, int comps, bool minMax)
        {
            // Splits the interleaved values into one column per component to compute min and max,
            // which glTF requires on POSITION.
            var col = Enumerable.Range(0, comps).Select(c => v.Where((_, i) => i % comps == c).ToArray()).ToArray();
            string extra = minMax ? ",\"min\":" + Fs(col.Select(c => c.Min())) + ",\"max\":" + Fs(col.Select(c => c.Max())) : "";
            return Acc(v.SelectMany(BitConverter.GetBytes).ToArray(), 5126, v.Length / comps, comps, extra);
        }

        // One primitive of boxes; every vertex is bound to its box's joint with weight 1.
        public string Mesh(string name, List<(float[] min, float[] max, int joint)> boxes, bool skinned, bool uvs)
        {
            var pos = new List<float>();
            var idx = new List<byte>();
            foreach (var (min, max, _) in boxes)
            {
                // Six quads of two triangles each give 36 unsigned 16-bit indices per box. The
                // base is pos.Count / 3 taken before this box's eight corners are appended, which
                // is why indices are written first.
                for (int q = 0; q < 24; q += 4)
                    foreach (int c in new[] { 0, 1, 2, 0, 2, 3 }) idx.AddRange(BitConverter.GetBytes((ushort)(pos.Count / 3 + Quads[q + c])));
                for (int k = 0; k < 8; k++)
                    for (int a = 0; a < 3; a++) pos.Add((k >> a & 1) != 0 ? max[a] : min[a]);
            }
            int n = pos.Count / 3;
            string attrs = "\"POSITION\":" + Floats(pos.ToArray(), 3, true);
            // Vertex i / 2 % 8 gives its corner number, so u is the corner's x bit and v its y
            // bit.
            if (uvs) attrs += ",\"TEXCOORD_0\":" + Floats(Enumerable.Range(0, n * 2).Select(i => (float)(i / 2 % 8 >> i % 2 & 1)).ToArray(), 2, false);
            // Eight vertices per box give 32 joint bytes: each vertex gets joints (joint,0,0,0) as
            // unsigned bytes and weights (1,0,0,0).
            if (skinned)
                attrs += ",\"JOINTS_0\":" + Acc(boxes.SelectMany(b => Enumerable.Range(0, 32).Select(i => (byte)(i % 4 == 0 ? b.joint : 0))).ToArray(), 5121, n, 4)
                    + ",\"WEIGHTS_0\":" + Floats(Enumerable.Range(0, n * 4).Select(i => i % 4 == 0 ? 1f : 0f).ToArray(), 4, false);
            // The material reference follows uvs. Gun writes a material only when it also asks for
            // UVs.
            return "{\"name\":" + Q(name) + ",\"primitives\":[{\"attributes\":{" + attrs + "},\"indices\":" + Acc(idx.ToArray(), 5123, idx.Count / 2, 1)
                + (uvs ? ",\"material\":0" : "") + "}]}";
        }

        public void Save(string path, List<int> roots, List<string> nodes, List<string> meshes, string extra, string uri)
        {
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            byte[] data = bin.ToArray();
            string dir = Path.GetDirectoryName(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
            // The buffer is also written to an external file only for a non-data uri that resolves
            // inside the .glb's folder. dir ends in a separator, so a sibling folder sharing the
            // prefix does not match.
            if (uri != null && !uri.StartsWith("data:") && Path.GetFullPath(Path.Combine(dir, uri)).StartsWith(dir))
                File.WriteAllBytes(Path.Combine(dir, uri), data);
            string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[" + string.Join(",", roots)
                + "]}],\"nodes\":[" + string.Join(",", nodes) + "],\"meshes\":[" + string.Join(",", meshes)
                + "],\"accessors\":[" + string.Join(",", accessors) + "],\"bufferViews\":[" + string.Join(",", views)
                + "],\"buffers\":[{\"byteLength\":" + data.Length + (uri != null ? ",\"uri\":" + Q(uri) : "") + "}]"
                + (extra != null ? "," + extra : "") + "}";
            // GLB pads the JSON chunk with spaces and the BIN chunk with zeros to 4-byte lengths.
            var js = Encoding.UTF8.GetBytes(json).ToList();
            while (js.Count % 4 != 0) js.Add(0x20);
            using var o = new BinaryWriter(File.Create(path));
            // The header holds magic, version 2 and total length, where 28 is the 12-byte header
            // plus two 8-byte chunk headers.
            o.Write(0x46546C67u); o.Write(2u); o.Write((uint)(28 + js.Count + data.Length));
            // Chunk type words are ASCII read as little-endian integers, per the glTF binary
            // format.
            o.Write((uint)js.Count); o.Write(0x4E4F534Au); o.Write(js.ToArray());
            o.Write((uint)data.Length); o.Write(0x004E4942u); o.Write(data);
        }
    }
}
