/*
 * Loads a binary glTF (.glb) file and turns it into Unity objects: meshes, skinned renderers,
 * materials and textures, with X mirrored into Unity's left-handed space. Open reads the chunks
 * and buffers and hands the parsed JSON to the constructor, which indexes node names, parents and
 * scene roots and rejects files that list required extensions. Build makes all materials first,
 * because BuildMesh looks meshes' materials up in that array, then measures the bind-pose height.
 * Instantiate calls Build, then creates one transform per reachable node and binds skinned meshes
 * to those transforms. Meshes and textures are cached by keyed longs, so repeated instances share
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RE9Gameplay.Data;
using UnityEngine;
using UnityEngine.Rendering;

namespace RE9Gameplay.Assets
{
    /// <summary>
    /// Binary glTF (.glb) loader: node hierarchy, skinning and textures.
    /// Files that require glTF extensions are rejected; keep to the core format
    /// (Blender's default).
    ///
    /// No third-party dependency. Bone-tip nodes (children with no mesh) are created as
    /// real transforms like every other node.
    ///
    /// Also indexes the hierarchy so hand-authored animation clips can address nodes
    /// by their joint names.
    ///
    /// Coordinates: glTF is right-handed, Unity left-handed - mirror X
    /// throughout, reversing triangle winding.
    /// </summary>
    internal sealed class GlbModel
    {
        public readonly string FilePath;
        /// <summary>
        /// Root JSON object of the file; every other JSON list below is pulled from it once in the
        /// constructor.
        /// </summary>
        private readonly Dictionary<string, object> json;
        /// <summary>
        /// Raw bytes for each entry of the glTF "buffers" list, in the same order, so a
        /// bufferView's "buffer" index selects from it directly.
        /// </summary>
        private readonly List<byte[]> buffers = new List<byte[]>();
        private readonly List<object> accessors;
        private readonly List<object> views;
        private readonly List<object> nodesJson;
        private readonly List<object> meshesJson;
        private readonly List<object> skinsJson;
        private readonly List<object> materialsJson;
        private readonly List<object> texturesJson;
        private readonly List<object> imagesJson;
        private readonly int[] sceneRoots;
        /// <summary>
        /// Sanitized node names indexed by node number; unnamed nodes get "node" plus their index.
        /// </summary>
        private readonly string[] nodeNames;
        /// <summary>
        /// Parent node index for each node, or -1 for nodes no "children" list mentions.
        /// </summary>
        private readonly int[] nodeParent;
        /// <summary>
        /// Built meshes keyed by mesh index in the high 32 bits and skin index plus one in the low
        /// bits; failed builds are stored as null so they are not retried.
        /// </summary>
        private readonly Dictionary<long, BuiltMesh> meshCache = new Dictionary<long, BuiltMesh>();
        /// <summary>
        /// Decoded textures keyed by image index and usage, plus the packed mask maps under a
        /// separate key layout; null results are cached too.
        /// </summary>
        private readonly Dictionary<long, Texture2D> textureCache = new Dictionary<long, Texture2D>();
        /// <summary>
        /// Set by the first Build call so later calls, including the one inside Instantiate, do
        /// nothing.
        /// </summary>
        private bool built;
        /// <summary>
        /// Filled by Build and read by BuildMesh, so no mesh may be built before Build has created
        /// it.
        /// </summary>
        private Material[] materials;
        /// <summary>
        /// Usage codes go into the low byte of a texture cache key; a colour image decodes as sRGB,
        /// anything else as linear.
        /// </summary>
        private const int UsageColor = 0;
        private const int UsageNormal = 1;

        /// <summary>
        /// Takes already-parsed JSON and buffer bytes from Open; missing top-level arrays become
        /// empty lists so later index checks never see null.
        /// </summary>
        private GlbModel(string path, Dictionary<string, object> root, List<byte[]> bufferData)
        {
            FilePath = path;
            json = root;
            buffers = bufferData;
            accessors = MiniJson.GetArr(json, "accessors") ?? new List<object>();
            views = MiniJson.GetArr(json, "bufferViews") ?? new List<object>();
            nodesJson = MiniJson.GetArr(json, "nodes") ?? new List<object>();
            meshesJson = MiniJson.GetArr(json, "meshes") ?? new List<object>();
            skinsJson = MiniJson.GetArr(json, "skins") ?? new List<object>();
            materialsJson = MiniJson.GetArr(json, "materials") ?? new List<object>();
            texturesJson = MiniJson.GetArr(json, "textures") ?? new List<object>();
            imagesJson = MiniJson.GetArr(json, "images") ?? new List<object>();

            nodeNames = new string[nodesJson.Count];
            nodeParent = new int[nodesJson.Count];
            // Start every node parentless so nodes that no "children" list names stay roots.
            for (int i = 0; i < nodeParent.Length; i++) nodeParent[i] = -1;
            for (int i = 0; i < nodesJson.Count; i++)
            {
                var node = MiniJson.Obj(nodesJson[i]);
                string name = MiniJson.GetString(node, "name", null);
                // An empty or missing name falls back to "node" plus the index before slashes are
                // replaced, e.g. node 7 with no name becomes "node7".
                nodeNames[i] = Sanitize(string.IsNullOrEmpty(name) ? "node" + i : name);
                var children = MiniJson.GetArr(node, "children");
                if (children != null)
                    foreach (var c in children)
                    {
                        int ci = MiniJson.AsInt(c, -1);
                        // Out-of-range child indices are ignored; if a node is listed under
                        // several parents, the last one scanned wins.
                        if (ci >= 0 && ci < nodeParent.Length) nodeParent[ci] = i;
                    }
            }
            var scenes = MiniJson.GetArr(json, "scenes");
            // The "scene" property picks which scene supplies the roots; when absent scene 0 is
            // used.
            int sceneIndex = MiniJson.GetInt(json, "scene", 0);
            var roots = MiniJson.GetArr(scenes != null && sceneIndex >= 0 && sceneIndex < scenes.Count
                ? MiniJson.Obj(scenes[sceneIndex]) : null, "nodes");
            if (roots != null)
            {
                sceneRoots = new int[roots.Count];
                // Non-integer entries become -1, which CreateNode later ignores.
                for (int i = 0; i < roots.Count; i++) sceneRoots[i] = MiniJson.AsInt(roots[i], -1);
            }
            else
            {
                // no usable scene list: every node without a parent
                var list = new List<int>();
                // Example: with parents [-1, 0, -1], nodes 0 and 2 become the roots.
                for (int i = 0; i < nodeParent.Length; i++) if (nodeParent[i] < 0) list.Add(i);
                sceneRoots = list.ToArray();
            }

            // The extension check runs after all indexing, so a rejected file still fails from the
            // constructor and no GlbModel is returned.
            var required = MiniJson.GetArr(json, "extensionsRequired");
            if (required != null && required.Count > 0)
            {
                var names = new List<string>();
                // Entries that are not strings become null and show as empty names in the joined
                // message.
                foreach (var e in required) names.Add(e as string);
                throw new NotSupportedException(DisplayName + " requires glTF extensions this loader does not support: "
                    + string.Join(", ", names)
                    + ". Export without Draco/meshopt compression and with PNG/JPG images.");
            }
        }

        /// <summary>
        /// Reads the whole file, checks the 12-byte header (magic then version 2), then walks the
        /// 8-byte-headed chunks to pull out the JSON text and the binary chunk.
        /// </summary>
        public static GlbModel Open(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // Under 20 bytes cannot hold the 12-byte header plus one chunk header, so such files
            // fail here with the same message as a wrong magic.
            if (data.Length < 20 || BitConverter.ToUInt32(data, 0) != 0x46546C67)
                throw new FormatException(Path.GetFileName(path) + " is not a binary glTF (.glb) file");
            uint version = BitConverter.ToUInt32(data, 4);
            if (version != 2) throw new FormatException(Path.GetFileName(path) + ": glTF version " + version + " (need 2)");

            string jsonText = null;
            byte[] bin = null;
            int pos = 12;
            // Each chunk is a 4-byte length, a 4-byte type and the body; the loop stops once fewer
            // than 8 bytes remain.
            while (pos + 8 <= data.Length)
            {
                int len = (int)BitConverter.ToUInt32(data, pos);
                uint type = BitConverter.ToUInt32(data, pos + 4);
                int body = pos + 8;
                if (body + len > data.Length) throw new FormatException(Path.GetFileName(path) + ": truncated chunk");
                // Chunk types other than JSON and the first binary chunk are skipped by just
                // advancing past them.
                if (type == 0x4E4F534A) jsonText = Encoding.UTF8.GetString(data, body, len);
                else if (type == 0x004E4942 && bin == null) { bin = new byte[len]; Buffer.BlockCopy(data, body, bin, 0, len); }
                // Chunk lengths are taken as stored, with no realignment, so the next header is
                // read straight after the body.
                pos = body + len;
            }
            if (jsonText == null) throw new FormatException(Path.GetFileName(path) + ": no JSON chunk");

            // MiniJson.Parse result is cast to an object; the constructor then reads everything
            // else from this root.
            var root = MiniJson.Obj(MiniJson.Parse(jsonText));
            var buffersData = new List<byte[]>();
            var bufs = MiniJson.GetArr(root, "buffers");
            string folder = Path.GetDirectoryName(path);
            if (bufs != null)
            {
                for (int i = 0; i < bufs.Count; i++)
                {
                    string uri = MiniJson.GetString(MiniJson.Obj(bufs[i]), "uri", null);
                    // A buffer without a uri refers to the embedded binary chunk, which only
                    // buffer 0 may use; any other uri-less buffer, or buffer 0 when the file has
                    // no binary chunk, becomes an empty array.
                    if (uri == null) buffersData.Add(i == 0 ? bin ?? new byte[0] : new byte[0]);
                    else buffersData.Add(ReadUri(folder, uri));
                }
            }
            return new GlbModel(path, root, buffersData);
        }

        /// <summary>
        /// Returns buffer or image bytes for a uri: data URIs are base64-decoded after the first
        /// comma, and other uris are read as files relative to the model's folder.
        /// </summary>
        private static byte[] ReadUri(string folder, string uri)
        {
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int comma = uri.IndexOf(',');
                return Convert.FromBase64String(uri.Substring(comma + 1));
            }
            // An empty folder means a bare file name was passed to Open, so the current directory
            // is used as the base.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            // Uris are percent-decoded before combining, e.g. "tex%20a.png" reads "tex a.png".
            string full = Path.GetFullPath(Path.Combine(baseDir, Uri.UnescapeDataString(uri)));
            // Adding the trailing separator makes a sibling folder whose name merely starts with
            // the base name fail the prefix test.
            string prefix = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? baseDir : baseDir + Path.DirectorySeparatorChar;
            // Files resolving anywhere outside the model folder, such as through "../", are
            // refused with a FormatException.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new FormatException("external file " + uri + " lies outside the model folder");
            return File.ReadAllBytes(full);
        }

        /// <summary>
        /// Slashes are replaced because FindNodePath and node paths use "/" as the separator, so a
        /// name containing one would split into two path parts.
        /// </summary>
        private static string Sanitize(string name) => name.Replace('/', '_');

        public string DisplayName => Path.GetFileName(FilePath);
        public string TopName => Path.GetFileNameWithoutExtension(FilePath);
        /// <summary>
        /// Set by Build: vertical extent of the model in bind pose, at least 0.001, or 1 when no
        /// mesh could be built.
        /// </summary>
        public float BindHeight { get; private set; }

        /// <summary>Height of the skinned meshes, from the POSITION accessors' declared minimum/maximum,
        /// cheap enough to ask before building the model.</summary>
        public float QuickHeight()
        {
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < nodesJson.Count; i++)
            {
                var node = MiniJson.Obj(nodesJson[i]);
                int mi = MiniJson.GetInt(node, "mesh", -1);
                if (mi < 0 || mi >= meshesJson.Count || MiniJson.GetInt(node, "skin", -1) < 0) continue;
                var prims = MiniJson.GetArr(MiniJson.Obj(meshesJson[mi]), "primitives");
                if (prims == null) continue;
                foreach (var p in prims)
                {
                    int posIdx = MiniJson.GetInt(MiniJson.GetObj(MiniJson.Obj(p), "attributes"), "POSITION", -1);
                    if (posIdx < 0 || posIdx >= accessors.Count) continue;
                    var acc = MiniJson.Obj(accessors[posIdx]);
                    float[] mn = MiniJson.GetFloats(acc, "min"), mx = MiniJson.GetFloats(acc, "max");
                    if (mn == null || mx == null || mn.Length < 2 || mx.Length < 2) continue;
                    minY = Mathf.Min(minY, mn[1]);
                    maxY = Mathf.Max(maxY, mx[1]);
                }
            }
            // Index 1 of each min/max array is the Y component; the Y axis is not mirrored, so the
            // raw values apply.
            return maxY > minY ? maxY - minY : 0f;
        }
        /// <summary>
        /// Set by Build: lowest bind-pose Y of all built meshes, or 0 when none was built.
        /// </summary>
        public float BindMinY { get; private set; }

        // ---------------- hierarchy index (used by the animation backend) ----------------

        public int NodeCount => nodeNames.Length;
        /// <summary>
        /// Returns the sanitized name, so it may differ from the file's name where that contained
        /// "/".
        /// </summary>
        public string NodeName(int i) => nodeNames[i];
        /// <summary>
        /// Returns -1 for a root node.
        /// </summary>
        public int NodeParent(int i) => nodeParent[i];

        /// <summary>Path of the first node whose name passes the predicate, e.g. "Root/Weapon_grip/Weapon_s0".</summary>
        public string FindNodePath(Func<string, bool> match)
        {
            for (int i = 0; i < nodeNames.Length; i++)
            {
                if (!match(nodeNames[i])) continue;
                var parts = new List<string>();
                // Walks up parent links until -1; the result starts with the node itself, hence
                // the Reverse below.
                for (int n = i; n >= 0; n = nodeParent[n]) parts.Add(nodeNames[n]);
                parts.Reverse();
                return string.Join("/", parts);
            }
            return null;
        }

        // ---------------- build ----------------

        public void Build()
        {
            if (built) return;
            built = true;
            materials = new Material[materialsJson.Count];
            for (int i = 0; i < materials.Length; i++)
            {
                // A failing material is replaced by a plain one so meshes that use it still get a
                // material slot.
                try { materials[i] = BuildMaterial(i); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(DisplayName + ": material " + i + " failed (" + e.Message + "); using a plain one");
                    materials[i] = MaterialFactory.Plain("fallback");
                }
            }

            // The model's vertical extent in bind pose. An unskinned mesh's bounds are carried through
            // its node's composed rest transform; a skinned mesh's bounds are taken as they are.
            float minY = float.MaxValue, maxY = float.MinValue;
            bool any = false;
            for (int i = 0; i < nodesJson.Count; i++)
            {
                var node = MiniJson.Obj(nodesJson[i]);
                int mi = MiniJson.GetInt(node, "mesh", -1);
                if (mi < 0) continue;
                int skin = MiniJson.GetInt(node, "skin", -1);
                // GetMesh builds and caches the mesh under this mesh and skin pair, the same key
                // Instantiate and CreateNode later use.
                var built = GetMesh(mi, skin);
                if (built == null) continue;
                var bounds = built.Mesh.bounds;
                if (skin < 0)
                {
                    // An unskinned mesh's vertices are in its node's local space, so its box must
                    // be moved by the node's rest transform to compare heights.
                    Matrix4x4 world = NodeWorldMatrix(i);
                    Vector3 c = bounds.center, ext = bounds.extents;
                    // All eight box corners are transformed, since a rotated box's Y range depends
                    // on every corner; bit 0, 1 and 2 of k choose the sign on X, Y and Z.
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = c + new Vector3((k & 1) == 0 ? -ext.x : ext.x,
                                                         (k & 2) == 0 ? -ext.y : ext.y,
                                                         (k & 4) == 0 ? -ext.z : ext.z);
                        float y = world.MultiplyPoint3x4(corner).y;
                        minY = Mathf.Min(minY, y);
                        maxY = Mathf.Max(maxY, y);
                    }
                }
                else
                {
                    // Skinned mesh bounds are used untransformed, as taken from the vertex data.
                    minY = Mathf.Min(minY, bounds.min.y);
                    maxY = Mathf.Max(maxY, bounds.max.y);
                }
                any = true;
            }
            BindMinY = any ? minY : 0f;
            // Example: meshes spanning Y from -0.1 to 1.7 give BindMinY -0.1 and BindHeight 1.8.
            BindHeight = any ? Mathf.Max(0.001f, maxY - minY) : 1f;
        }

        /// <summary>Instantiates the model under a new child of parent. Every node gets a transform, bone
        /// tips included, and skinned meshes are bound to the real joint transforms. headParent is optional:
        /// when given, skinned meshes whose lower-cased mesh and node name passes isHeadMesh are mounted
        /// under that transform instead.</summary>
        public Transform Instantiate(Transform parent, Func<string, bool> isHeadMesh = null, Transform headParent = null)
        {
            // Build guarantees materials and meshes exist before any node is created.
            Build();
            // Filled by CreateNode; nodes not reachable from a scene root stay null and get no
            // renderer.
            var transforms = new Transform[nodesJson.Count];
            var model = new GameObject(TopName).transform;
            model.SetParent(parent, false);
            // Creates the hierarchy recursively from each root; unskinned meshes are attached
            // during this pass.
            foreach (int r in sceneRoots) CreateNode(r, model, transforms);

            for (int i = 0; i < nodesJson.Count; i++)
            {
                // Skinned meshes are handled in a second pass because their bones can be any node,
                // so every transform must exist first.
                if (transforms[i] == null) continue;
                var node = MiniJson.Obj(nodesJson[i]);
                int meshIndex = MiniJson.GetInt(node, "mesh", -1);
                int skin = MiniJson.GetInt(node, "skin", -1);
                // Nodes with a mesh but no skin were already given a MeshRenderer in CreateNode.
                if (meshIndex < 0 || skin < 0) continue;
                var built = GetMesh(meshIndex, skin);
                if (built == null) continue;
                var skinJson = MiniJson.Obj(skinsJson[skin]);
                var joints = MiniJson.GetArr(skinJson, "joints");
                // A skin without joints cannot drive a SkinnedMeshRenderer, so such a node is left
                // without one.
                if (joints == null || joints.Count == 0) continue;
                var bones = new Transform[joints.Count];
                for (int j = 0; j < bones.Length; j++)
                {
                    int nodeIndex = MiniJson.AsInt(joints[j], -1);
                    bones[j] = nodeIndex >= 0 && nodeIndex < transforms.Length ? transforms[nodeIndex] : null;
                    // A joint that points at a missing or unreachable node is bound to the model
                    // root instead, keeping the bone array the length the bind poses expect.
                    if (bones[j] == null) bones[j] = model;
                }
                // Example: mesh "Face" on node "Head_geo" gives the label "face head_geo" that
                // isHeadMesh receives.
                string label = (built.Name + " " + nodeNames[i]).ToLowerInvariant();
                bool onHead = isHeadMesh != null && headParent != null && isHeadMesh(label);
                var mount = new GameObject("skin_" + built.Name);
                // The renderer object is a new child, not the node itself, so its mount can be
                // moved under headParent without moving the joint hierarchy.
                mount.transform.SetParent(onHead ? headParent : model, false);
                if (onHead)
                {
                    // full world pose, not just position
                    mount.transform.position = model.position;
                    // The mount is placed where the model is, so the same bind poses line up
                    // whichever parent holds it.
                    mount.transform.rotation = model.rotation;
                }
                var smr = mount.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = built.Mesh;
                smr.bones = bones;
                int skeleton = MiniJson.GetInt(skinJson, "skeleton", -1);
                // Uses the skin's "skeleton" node when it exists and was created, else the first
                // bone.
                smr.rootBone = skeleton >= 0 && skeleton < transforms.Length && transforms[skeleton] != null
                    ? transforms[skeleton] : (bones.Length > 0 ? bones[0] : model);
                smr.sharedMaterials = built.Materials;
                // Bounds are recomputed from the moving bones every frame, so animated poses
                // outside the bind-pose bounds are not culled.
                smr.updateWhenOffscreen = true;
            }
            return model;
        }

        /// <summary>
        /// Creates a GameObject for one node, sets its local pose in Unity space, attaches an
        /// unskinned mesh if any, then recurses into children.
        /// </summary>
        private void CreateNode(int index, Transform parent, Transform[] transforms)
        {
            // Skips invalid indices and nodes already created, so a node listed twice, or a loop
            // in the children lists, is created only once.
            if (index < 0 || index >= nodesJson.Count || transforms[index] != null) return;
            var node = MiniJson.Obj(nodesJson[index]);
            var go = new GameObject(nodeNames[index]);
            var t = go.transform;
            t.SetParent(parent, false);
            transforms[index] = t;
            float[] matrix = MiniJson.GetFloats(node, "matrix");
            if (matrix != null && matrix.Length == 16)
            {
                // A full matrix is converted and then split into position, rotation and scale,
                // since a Transform cannot take a matrix directly.
                var m = ConvertMatrix(matrix);
                t.localPosition = m.GetColumn(3);
                t.localRotation = m.rotation;
                t.localScale = m.lossyScale;
            }
            else
            {
                float[] tr = MiniJson.GetFloats(node, "translation");
                float[] rot = MiniJson.GetFloats(node, "rotation");
                float[] sc = MiniJson.GetFloats(node, "scale");
                // Mirroring X negates the X translation and the Y and Z parts of the quaternion;
                // scale is unchanged by the mirror.
                if (tr != null && tr.Length == 3) t.localPosition = new Vector3(-tr[0], tr[1], tr[2]);
                if (rot != null && rot.Length == 4) t.localRotation = new Quaternion(rot[0], -rot[1], -rot[2], rot[3]);
                if (sc != null && sc.Length == 3) t.localScale = new Vector3(sc[0], sc[1], sc[2]);
            }
            int meshIndex = MiniJson.GetInt(node, "mesh", -1);
            int skin = MiniJson.GetInt(node, "skin", -1);
            if (meshIndex >= 0 && skin < 0)
            {
                // Unskinned meshes are cached under skin -1, the key Build also uses, so the same
                // Mesh is shared.
                var built = GetMesh(meshIndex, -1);
                if (built != null)
                {
                    go.AddComponent<MeshFilter>().sharedMesh = built.Mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterials = built.Materials;
                }
            }
            var children = MiniJson.GetArr(node, "children");
            if (children != null)
                foreach (var c in children) CreateNode(MiniJson.AsInt(c, -1), t, transforms);
        }

        /// <summary>Rest matrix of a node relative to the model root (Unity space): product of its chain's local TRS.</summary>
        private Matrix4x4 NodeWorldMatrix(int index)
        {
            var local = Matrix4x4.identity;
            // Each parent's matrix is multiplied on the left, giving root times ... times node;
            // the chain stops at the node with parent -1.
            for (int i = index; i >= 0; i = nodeParent[i]) local = NodeLocalMatrix(i) * local;
            return local;
        }

        /// <summary>Local bind-pose matrix of a node in Unity space (X mirrored, matching CreateNode).</summary>
        private Matrix4x4 NodeLocalMatrix(int index)
        {
            var node = MiniJson.Obj(nodesJson[index]);
            float[] matrix = MiniJson.GetFloats(node, "matrix");
            // Mirrors the TRS branch of CreateNode, so Build's measurements match the transforms
            // Instantiate creates.
            if (matrix != null && matrix.Length == 16) return ConvertMatrix(matrix);
            float[] tr = MiniJson.GetFloats(node, "translation");
            float[] rot = MiniJson.GetFloats(node, "rotation");
            float[] sc = MiniJson.GetFloats(node, "scale");
            var t = tr != null && tr.Length == 3 ? new Vector3(-tr[0], tr[1], tr[2]) : Vector3.zero;
            var q = rot != null && rot.Length == 4 ? new Quaternion(rot[0], -rot[1], -rot[2], rot[3]) : Quaternion.identity;
            var s = sc != null && sc.Length == 3 ? new Vector3(sc[0], sc[1], sc[2]) : Vector3.one;
            return Matrix4x4.TRS(t, q, s);
        }

        /// <summary>
        /// Returns the cached mesh for this mesh and skin pair, building it on first request;
        /// exceptions are logged and cached as null.
        /// </summary>
        private BuiltMesh GetMesh(int meshIndex, int skinIndex)
        {
            // Skin -1 maps to 0 in the low bits, e.g. mesh 3 unskinned gives 3<<32, and mesh 3
            // with skin 0 gives (3<<32)|1.
            long key = ((long)meshIndex << 32) | (uint)(skinIndex + 1);
            if (meshCache.TryGetValue(key, out var cached)) return cached;
            BuiltMesh result;
            try { result = BuildMesh(meshIndex, skinIndex); }
            catch (Exception e) { Plugin.Log.LogError(DisplayName + ": mesh " + meshIndex + " failed: " + e.Message); result = null; }
            meshCache[key] = result;
            return result;
        }

        /// <summary>
        /// Concatenates all triangle primitives of one glTF mesh into one Unity mesh, one submesh
        /// and material per primitive; returns null when no primitive is usable.
        /// </summary>
        private BuiltMesh BuildMesh(int meshIndex, int skinIndex)
        {
            var meshJson = MiniJson.Obj(meshesJson[meshIndex]);
            var primitives = MiniJson.GetArr(meshJson, "primitives");
            if (primitives == null || primitives.Count == 0) return null;

            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var tris = new List<int[]>();
            var mats = new List<Material>();
            // Set when any primitive lacks normals; the whole mesh is then renormalised after
            // assembly.
            bool needNormals = false;
            foreach (var p in primitives)
            {
                var prim = MiniJson.Obj(p);
                // Mode defaults to 4, the triangle list; any other mode is skipped with a warning.
                int mode = MiniJson.GetInt(prim, "mode", 4);
                if (mode != 4) { Plugin.Log.LogWarning(DisplayName + ": skipping a non-triangle primitive (mode " + mode + ")"); continue; }
                var attrs = MiniJson.GetObj(prim, "attributes");
                int posIdx = MiniJson.GetInt(attrs, "POSITION", -1);
                if (posIdx < 0) continue;
                // Offset of this primitive's first vertex in the shared lists, added to its
                // indices below.
                int base0 = verts.Count;
                int n;
                float[] pos = ReadFloats(posIdx, out n, out int _);
                // Each primitive's attributes are read per vertex count n; shorter normal or UV
                // arrays are padded so all lists stay the same length as verts.
                for (int i = 0; i < n; i++) verts.Add(new Vector3(-pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]));
                int nrmIdx = MiniJson.GetInt(attrs, "NORMAL", -1);
                if (nrmIdx >= 0)
                {
                    float[] nrm = ReadFloats(nrmIdx, out int ncount, out int _);
                    for (int i = 0; i < n; i++)
                        normals.Add(i < ncount ? new Vector3(-nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2]) : Vector3.up);
                }
                else
                {
                    needNormals = true;
                    for (int i = 0; i < n; i++) normals.Add(Vector3.up);
                }
                int uvIdx = MiniJson.GetInt(attrs, "TEXCOORD_0", -1);
                if (uvIdx >= 0)
                {
                    float[] uv = ReadFloats(uvIdx, out int ucount, out int _);
                    for (int i = 0; i < n; i++)
                        uvs.Add(i < ucount ? new Vector2(uv[i * 2], 1f - uv[i * 2 + 1]) : Vector2.zero);
                }
                else for (int i = 0; i < n; i++) uvs.Add(Vector2.zero);
                if (skinIndex >= 0)
                {
                    int joIdx = MiniJson.GetInt(attrs, "JOINTS_0", -1);
                    int weIdx = MiniJson.GetInt(attrs, "WEIGHTS_0", -1);
                    float[] jo = joIdx >= 0 ? ReadFloats(joIdx, out _, out int _) : null;
                    float[] we = weIdx >= 0 ? ReadFloats(weIdx, out int _, out int _) : null;
                    for (int i = 0; i < n; i++)
                    {
                        // A vertex with no readable joints or weights is bound fully to bone 0,
                        // keeping one weight per vertex.
                        if (jo == null || we == null || i * 4 + 3 >= jo.Length || i * 4 + 3 >= we.Length)
                            weights.Add(new BoneWeight { boneIndex0 = 0, weight0 = 1 });
                        else weights.Add(MakeWeight(jo, we, i * 4));
                    }
                }
                int indicesIdx = MiniJson.GetInt(prim, "indices", -1);
                int[] faces;
                if (indicesIdx >= 0)
                {
                    int[] src = ReadIndices(indicesIdx);
                    // Any trailing indices that do not fill a triangle are dropped, e.g. 7 indices
                    // give 6.
                    faces = new int[src.Length - src.Length % 3];
                    // Unity is left-handed: mirrored geometry needs reversed winding
                    for (int i = 0; i < faces.Length; i += 3) { faces[i] = src[i] + base0; faces[i + 1] = src[i + 2] + base0; faces[i + 2] = src[i + 1] + base0; }
                }
                else
                {
                    faces = new int[n - n % 3];
                    // Non-indexed primitives use consecutive vertices, reordered the same way as
                    // indexed ones.
                    for (int i = 0; i < faces.Length; i += 3) { faces[i] = base0 + i; faces[i + 1] = base0 + i + 2; faces[i + 2] = base0 + i + 1; }
                }
                tris.Add(faces);
                int matIndex = MiniJson.GetInt(prim, "material", -1);
                // An out-of-range or missing material index gets a plain default material.
                mats.Add(matIndex >= 0 && matIndex < materials.Length ? materials[matIndex] : MaterialFactory.Plain("default"));
            }
            if (tris.Count == 0) return null;

            var mesh = new Mesh();
            string meshName = MiniJson.GetString(meshJson, "name", "mesh" + meshIndex);
            mesh.name = Sanitize(meshName);
            // Needed because Unity's default 16-bit index buffer cannot address more than 65535
            // vertices.
            if (verts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = tris.Count;
            // calculateBounds is false since bounds are recalculated once after all data is set.
            for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(tris[i], i, false);
            if (skinIndex >= 0)
            {
                mesh.boneWeights = weights.ToArray();
                mesh.bindposes = ReadBindPoses(skinIndex);
            }
            if (needNormals) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Tangent failures are ignored so the mesh is still returned.
            try { mesh.RecalculateTangents(); } catch (Exception) { }
            // markNoLongerReadable is false, so the vertex data stays readable on the CPU after
            // upload.
            mesh.UploadMeshData(false);
            return new BuiltMesh { Mesh = mesh, Materials = mats.ToArray(), Name = mesh.name };
        }

        /// <summary>
        /// Turns four joint indices and weights starting at offset o into a BoneWeight whose
        /// weights sum to 1.
        /// </summary>
        private static BoneWeight MakeWeight(float[] j, float[] w, int o)
        {
            float sum = w[o] + w[o + 1] + w[o + 2] + w[o + 3];
            // All-zero weights bind the vertex fully to its first joint.
            if (sum <= 1e-6f) return new BoneWeight { boneIndex0 = (int)j[o], weight0 = 1 };
            // Example: weights 0.5, 0.3, 0.1, 0 sum to 0.9 and become about 0.556, 0.333, 0.111,
            // 0.
            float inv = 1f / sum;
            return new BoneWeight
            {
                boneIndex0 = (int)j[o], weight0 = w[o] * inv,
                boneIndex1 = (int)j[o + 1], weight1 = w[o + 1] * inv,
                boneIndex2 = (int)j[o + 2], weight2 = w[o + 2] * inv,
                boneIndex3 = (int)j[o + 3], weight3 = w[o + 3] * inv
            };
        }

        /// <summary>
        /// Returns one bind pose per joint, in joint order, matching the bones array Instantiate
        /// builds.
        /// </summary>
        private Matrix4x4[] ReadBindPoses(int skinIndex)
        {
            var skin = MiniJson.Obj(skinsJson[skinIndex]);
            var joints = MiniJson.GetArr(skin, "joints");
            int jointCount = joints == null ? 0 : joints.Count;
            var poses = new Matrix4x4[jointCount];
            int accessor = MiniJson.GetInt(skin, "inverseBindMatrices", -1);
            if (accessor < 0)
            {
                // No inverse bind matrices means every joint uses identity.
                for (int i = 0; i < jointCount; i++) poses[i] = Matrix4x4.identity;
                return poses;
            }
            int n;
            float[] data = ReadFloats(accessor, out n, out int _);
            var m4 = new float[16];
            for (int i = 0; i < jointCount; i++)
            {
                // Joints beyond the matrices supplied get identity rather than reading past the
                // data.
                if (i >= n)
                {
                    poses[i] = Matrix4x4.identity;
                    continue;
                }
                // Each matrix occupies 16 consecutive floats in column-major order, which
                // ConvertMatrix expects.
                Array.Copy(data, i * 16, m4, 0, 16);
                poses[i] = ConvertMatrix(m4);
            }
            return poses;
        }

        /// <summary>glTF matrices are column-major with a right-handed basis; the
        /// matrix is conjugated by the X mirror to bring it into Unity space.</summary>
        internal static Matrix4x4 ConvertMatrix(float[] m)
        {
            // Example: the X translation, row 0 column 3, is negated, while the diagonal and the Y
            // and Z translation stay as they are.
            var result = new Matrix4x4();
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                {
                    float v = m[c * 4 + r];
                    // Conjugating by the X mirror flips row 0 and column 0; entries in both are
                    // flipped twice and stay unchanged.
                    if ((r == 0) != (c == 0)) v = -v;   // conjugate by mirror X: flip any entry on exactly one mirrored axis
                    result[r, c] = v;
                }
            return result;
        }

        // ---------------- accessors ----------------

        private static int Components(string type)
        {
            switch (type)
            {
                case "SCALAR": return 1;
                case "VEC2": return 2;
                case "VEC3": return 3;
                case "VEC4": return 4;
                case "MAT2": return 4;
                case "MAT3": return 9;
                case "MAT4": return 16;
                default: throw new FormatException("Unknown accessor type " + type);
            }
        }

        /// <summary>
        /// Byte size of one component for the glTF componentType codes; unknown codes throw.
        /// </summary>
        private static int ComponentSize(int componentType)
        {
            switch (componentType)
            {
                case 5120: case 5121: return 1;
                case 5122: case 5123: return 2;
                case 5125: case 5126: return 4;
                default: throw new FormatException("Unknown component type " + componentType);
            }
        }

        /// <summary>
        /// Resolves an accessor to its buffer, first byte, stride, element count, component count
        /// and component type, and checks the last element lies inside the buffer.
        /// </summary>
        private void Locate(int accessor, out Dictionary<string, object> acc, out byte[] data,
                            out int start, out int stride, out int count, out int comps, out int ctype)
        {
            acc = MiniJson.Obj(accessors[accessor]);
            // Sparse accessors are refused outright, so callers never see partial data.
            if (MiniJson.Get(acc, "sparse") != null) throw new NotSupportedException("sparse accessors (re-export without them)");
            count = MiniJson.GetInt(acc, "count", 0);
            comps = Components(MiniJson.GetString(acc, "type", "SCALAR"));
            // A missing componentType defaults to the float code that ReadFloats reads with
            // ToSingle.
            ctype = MiniJson.GetInt(acc, "componentType", 0x1406);
            int bv = MiniJson.GetInt(acc, "bufferView", -1);
            // An accessor without a bufferView yields a null buffer; ReadFloats and ReadIndices
            // then return zero-filled arrays of the declared size.
            if (bv < 0) { data = null; start = 0; stride = 0; return; }
            var view = MiniJson.Obj(views[bv]);
            int bufIndex = MiniJson.GetInt(view, "buffer", 0);
            data = bufIndex >= 0 && bufIndex < buffers.Count ? buffers[bufIndex] : null;
            if (data == null) throw new FormatException("missing buffer " + bufIndex);
            // The view's and the accessor's offsets add, e.g. 64 and 12 give a start of 76.
            start = MiniJson.GetInt(view, "byteOffset", 0) + MiniJson.GetInt(acc, "byteOffset", 0);
            int elem = ComponentSize(ctype) * comps;
            int stride0 = MiniJson.GetInt(view, "byteStride", 0);
            // A byteStride of 0 or absent means tightly packed elements.
            stride = stride0 > 0 ? stride0 : elem;
            // Example: count 10, stride 16, element 12 and start 0 need 9*16+12 = 156 bytes.
            if (count > 0 && start + (count - 1) * stride + elem > data.Length)
                throw new FormatException("accessor " + accessor + " runs past its buffer");
        }

        /// <summary>
        /// Reads an accessor into a flat float array, count times comps long, converting each
        /// component according to how it is read below.
        /// </summary>
        private float[] ReadFloats(int accessor, out int count, out int comps)
        {
            Locate(accessor, out var acc, out var data, out int start, out int stride, out count, out comps, out int ctype);
            var result = new float[count * comps];
            if (data == null) return result;
            bool normalized = MiniJson.GetBool(acc, "normalized", false);
            int cs = ComponentSize(ctype);
            for (int i = 0; i < count; i++)
            {
                int off = start + i * stride;
                // Components within an element are read back to back; only the element start uses
                // the stride.
                for (int c = 0; c < comps; c++, off += cs)
                {
                    float v;
                    switch (ctype)
                    {
                        case 0x1406: v = BitConverter.ToSingle(data, off); break;
                        // Normalized unsigned byte and short values are divided by their maximum,
                        // e.g. 128 as a byte gives about 0.502.
                        case 0x1401: v = data[off]; if (normalized) v /= 255f; break;
                        // Signed values are divided by their maximum and clamped to -1, since the
                        // most negative value would otherwise give slightly less, e.g. -128/127.
                        case 0x1400: v = (sbyte)data[off]; if (normalized) v = Mathf.Max(v / 127f, -1f); break;
                        case 0x1403: v = BitConverter.ToUInt16(data, off); if (normalized) v /= 65535f; break;
                        case 0x1402: v = BitConverter.ToInt16(data, off); if (normalized) v = Mathf.Max(v / 32767f, -1f); break;
                        // 32-bit unsigned values are never normalized.
                        case 0x1405: v = BitConverter.ToUInt32(data, off); break;
                        default: v = 0; break;
                    }
                    result[i * comps + c] = v;
                }
            }
            return result;
        }

        /// <summary>
        /// Reads index values as ints; unsigned byte, short and int component types are accepted
        /// and any other type throws.
        /// </summary>
        private int[] ReadIndices(int accessor)
        {
            Locate(accessor, out var acc, out var data, out int start, out int stride, out int count, out int comps, out int ctype);
            var result = new int[count * comps];
            if (data == null) return result;
            for (int i = 0; i < count; i++)
            {
                int off = start + i * stride;
                switch (ctype)
                {
                    case 0x1401: result[i] = data[off]; break;
                    case 0x1403: result[i] = BitConverter.ToUInt16(data, off); break;
                    case 0x1405: result[i] = (int)BitConverter.ToUInt32(data, off); break;
                    default: throw new FormatException("index accessor has component type " + ctype);
                }
            }
            return result;
        }

        // ---------------- materials & textures ----------------

        private Material BuildMaterial(int index)
        {
            var mat = MiniJson.Obj(materialsJson[index]);
            string name = MiniJson.GetString(mat, "name", "material" + index);
            var pbr = MiniJson.GetObj(mat, "pbrMetallicRoughness");
            float[] bc = MiniJson.GetFloats(pbr, "baseColorFactor");
            var color = bc != null && bc.Length == 4 ? new Color(bc[0], bc[1], bc[2], bc[3]) : Color.white;
            // Metallic and roughness both default to 1 when the material does not give them.
            float metallic = MiniJson.GetFloat(pbr, "metallicFactor", 1f);
            float roughness = MiniJson.GetFloat(pbr, "roughnessFactor", 1f);
            var albedo = TextureFor(MiniJson.GetObj(pbr, "baseColorTexture"), UsageColor);
            var normalTex = MiniJson.GetObj(mat, "normalTexture");
            var bump = TextureFor(normalTex, UsageNormal);
            float bumpScale = MiniJson.GetFloat(normalTex, "scale", 1f);
            int mrImage = ImageIndex(MiniJson.GetObj(pbr, "metallicRoughnessTexture"));
            int aoImage = ImageIndex(MiniJson.GetObj(mat, "occlusionTexture"));
            // A mask map is only built when a metallic-roughness or occlusion texture exists;
            // otherwise the factors alone are passed on.
            Texture2D mask = (mrImage >= 0 || aoImage >= 0) ? MaskMap(mrImage, aoImage, metallic, roughness) : null;
            float[] em = MiniJson.GetFloats(mat, "emissiveFactor");
            var emission = em != null && em.Length == 3 ? new Color(em[0], em[1], em[2]) : Color.black;
            var emissionTex = TextureFor(MiniJson.GetObj(mat, "emissiveTexture"), UsageColor);
            string alphaMode = MiniJson.GetString(mat, "alphaMode", "OPAQUE");
            // BLEND is rendered as an alpha cutout, not as transparency.
            bool cutout = alphaMode == "MASK" || alphaMode == "BLEND";
            float cutoff = MiniJson.GetFloat(mat, "alphaCutoff", 0.5f);
            // Without an explicit cutoff, BLEND materials whose names mention hair, fur, beard,
            // brow or lash get a lower threshold than the default 0.5.
            if (alphaMode == "BLEND" && !mat.ContainsKey("alphaCutoff"))
            {
                string mn = (name ?? "").ToLowerInvariant();
                if (mn.Contains("hair") || mn.Contains("fur")) cutoff = 0.12f;
                else if (mn.Contains("beard") || mn.Contains("brow") || mn.Contains("lash")) cutoff = 0.25f;
            }
            bool twoSided = MiniJson.GetBool(mat, "doubleSided", false);
            return MaterialFactory.Lit(name, color, albedo, bump, bumpScale, mask, metallic, 1f - roughness,
                emissionTex, emission, cutout, cutoff, twoSided);
        }

        /// <summary>
        /// Follows texture info to its texture and then to that texture's image, returning -1 when
        /// any link is missing or out of range.
        /// </summary>
        private int ImageIndex(Dictionary<string, object> textureInfo)
        {
            if (textureInfo == null) return -1;
            int textureIndex = MiniJson.GetInt(textureInfo, "index", -1);
            if (textureIndex < 0 || textureIndex >= texturesJson.Count) return -1;
            int source = MiniJson.GetInt(MiniJson.Obj(texturesJson[textureIndex]), "source", -1);
            return source >= 0 && source < imagesJson.Count ? source : -1;
        }

        /// <summary>
        /// Decodes and caches the image behind a texture reference for one usage, so one image used
        /// as colour and as normal is decoded twice.
        /// </summary>
        private Texture2D TextureFor(Dictionary<string, object> textureInfo, int usage)
        {
            int source = ImageIndex(textureInfo);
            if (source < 0) return null;
            // Example: image 3 as a normal map gives key (3<<8)|1 = 769.
            long key = ((long)source << 8) | (uint)usage;
            if (textureCache.TryGetValue(key, out var cached)) return cached;
            var tex = DecodeImage(source, usage != UsageColor);
            if (tex != null && usage == UsageNormal)
            {
                // Normal maps: force opaque alpha
                var pixels = tex.GetPixels32();
                for (int i = 0; i < pixels.Length; i++) pixels[i].a = 255;
                tex.SetPixels32(pixels);
            }
            // Apply generates mipmaps and makes the texture unreadable on the CPU after upload.
            if (tex != null) tex.Apply(true, true);
            textureCache[key] = tex;
            return tex;
        }

        /// <summary>
        /// Returns a copy of an image's bytes from its bufferView, or reads its uri; returns null
        /// when it has neither.
        /// </summary>
        private byte[] ImageBytes(int image)
        {
            var img = MiniJson.Obj(imagesJson[image]);
            int view = MiniJson.GetInt(img, "bufferView", -1);
            if (view >= 0)
            {
                var v = MiniJson.Obj(views[view]);
                var bin = buffers[MiniJson.GetInt(v, "buffer", 0)];
                int off = MiniJson.GetInt(v, "byteOffset", 0);
                int len = MiniJson.GetInt(v, "byteLength", 0);
                var copy = new byte[len];
                Buffer.BlockCopy(bin, off, copy, 0, len);
                return copy;
            }
            string uri = MiniJson.GetString(img, "uri", null);
            return uri == null ? null : ReadUri(Path.GetDirectoryName(FilePath), uri);
        }

        /// <summary>
        /// Decodes PNG or JPG bytes into a mipmapped RGBA texture; the 2 by 2 size is replaced by
        /// LoadImage with the image's real size.
        /// </summary>
        private Texture2D DecodeImage(int image, bool linear)
        {
            byte[] bytes = ImageBytes(image);
            if (bytes == null || bytes.Length == 0) return null;
            // linear is true for non-colour data so Unity does not apply sRGB conversion when
            // sampling.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            tex.name = DisplayName + "_img" + image;
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // On failure the texture object is destroyed and null returned, which the callers
            // treat as no texture.
            if (!ImageConversion.LoadImage(tex, bytes, false))
            {
                Plugin.Log.LogWarning(DisplayName + ": image " + image + " is not PNG/JPG; skipped");
                UnityEngine.Object.Destroy(tex);
                return null;
            }
            return tex;
        }

        /// <summary>Pack metallic-roughness and occlusion (or the red channel of the metallic-roughness map
        /// when both are the same image) into the shader's mask map: red metalness, green AO, alpha smoothness.</summary>
        private Texture2D MaskMap(int mrImage, int aoImage, float metallicFactor, float roughnessFactor)
        {
            // The low byte is 255, a value TextureFor keys never use since their usage byte is 0
            // or 1, so mask keys and texture keys cannot collide.
            long key = ((long)(mrImage + 1) << 40) | ((long)(aoImage + 1) << 8) | 255;
            if (textureCache.TryGetValue(key, out var cached)) return cached;
            // Both sources are decoded as linear data and destroyed after packing, as only the
            // packed result is kept.
            var mr = mrImage >= 0 ? DecodeImage(mrImage, true) : null;
            var ao = aoImage >= 0 && aoImage != mrImage ? DecodeImage(aoImage, true) : null;
            var sizeSource = mr ?? ao;   // sets the mask's size
            if (sizeSource == null) { textureCache[key] = null; return null; }
            int w = sizeSource.width, h = sizeSource.height;
            var mrPixels = mr != null ? mr.GetPixels32() : null;          // metallic B, roughness G
            // An occlusion image of a different size than the metallic-roughness image is ignored,
            // since pixels are matched by index.
            var aoPixels = ao != null && ao.width == w && ao.height == h ? ao.GetPixels32() : null;
            bool mrIsAo = aoImage >= 0 && aoImage == mrImage;
            var pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                byte metal = 0, rough = 255, occ = 255;
                // With a metallic-roughness image, metal comes from blue and roughness from green;
                // occlusion from red only when the same image is both.
                if (mrPixels != null) { metal = mrPixels[i].b; rough = mrPixels[i].g; if (mrIsAo) occ = mrPixels[i].r; }
                else { metal = (byte)(metallicFactor * 255); rough = (byte)(roughnessFactor * 255); }
                if (aoPixels != null) occ = aoPixels[i].r;
                // Texture values are scaled by the factors; without a texture the factors are used
                // directly. Example: blue 204 with metallicFactor 0.5 gives 0.4, stored as 102.
                float metalValue = mrPixels != null ? (metal / 255f) * metallicFactor : metal / 255f;
                float roughValue = mrPixels != null ? (rough / 255f) * roughnessFactor : rough / 255f;
                pixels[i] = new Color32(
                    (byte)(Mathf.Clamp01(metalValue) * 255f),
                    occ,
                    0,
                    (byte)(Mathf.Clamp01(1f - roughValue) * 255f));
            }
            var result = new Texture2D(w, h, TextureFormat.RGBA32, true, true);
            result.name = DisplayName + "_mask";
            result.SetPixels32(pixels);
            result.Apply(true, true);
            if (mr != null) UnityEngine.Object.Destroy(mr);
            if (ao != null) UnityEngine.Object.Destroy(ao);
            textureCache[key] = result;
            return result;
        }

        /// <summary>
        /// One built mesh and its per-submesh materials, shared through meshCache by every renderer
        /// that uses the same mesh and skin pair.
        /// </summary>
        private sealed class BuiltMesh
        {
            public Mesh Mesh;
            public Material[] Materials;
            public string Name;
        }
    }
}
