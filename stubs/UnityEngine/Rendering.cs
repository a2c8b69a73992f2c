// Stand-in for the game engine (UnityEngine, UnityEngine.Rendering): meshes, renderers, skinning, materials, shaders, cameras, layers.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tangs = new Vector4[0];
        Color[] cols = new Color[0];
        BoneWeight[] weights = new BoneWeight[0];
        Matrix4x4[] poses = new Matrix4x4[0];
        readonly Vector2[][] uvs = new Vector2[8][];
        List<int[]> subMeshes = new List<int[]> { new int[0] };

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

        /// <summary>
        /// No accessor here checks isReadable, so the data stays reachable after
        /// UploadMeshData(true); Unity refuses access to a non-readable mesh's data at runtime. A
        /// vertex count above 65535 is also not rejected under the 16-bit indexFormat, as Unity
        /// does.
        /// </summary>
        public Vector3[] vertices { get { return Copy(verts); } set { verts = Copy(value); } }
        public Vector3[] normals { get { return Copy(norms); } set { norms = Copy(value); } }
        public Vector4[] tangents { get { return Copy(tangs); } set { tangs = Copy(value); } }
        public Color[] colors { get { return Copy(cols); } set { cols = Copy(value); } }
        public BoneWeight[] boneWeights { get { return Copy(weights); } set { weights = Copy(value); } }
        public Matrix4x4[] bindposes { get { return Copy(poses); } set { poses = Copy(value); } }
        public Vector2[] uv { get { return Copy(uvs[0]); } set { uvs[0] = Copy(value); } }

        public void SetVertices(List<Vector3> v) { verts = v.ToArray(); }
        public void SetNormals(List<Vector3> n) { norms = n.ToArray(); }
        public void SetUVs(int channel, List<Vector2> u) { uvs[channel] = u.ToArray(); }
        public void GetUVs(int channel, List<Vector2> u) { u.Clear(); if (uvs[channel] != null) u.AddRange(uvs[channel]); }

        public int subMeshCount
        {
            get { return subMeshes.Count; }
            set
            {
                while (subMeshes.Count > value) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add(new int[0]);
            }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in subMeshes) all.AddRange(s); return all.ToArray(); }
            set { subMeshes = new List<int[]> { new int[0] }; SetTriangles(value, 0, true); }
        }
        public int[] GetTriangles(int submesh) { return Copy(subMeshes[submesh]); }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) { SetTriangles(tris.ToArray(), submesh, calculateBounds); }
        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
                throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            if (tris.Length % 3 != 0 || Array.Exists(tris, i => i < 0 || i >= verts.Length))
            {
                Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                return;
            }
            subMeshes[submesh] = Copy(tris);
            if (calculateBounds)
                RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts)
                b.Encapsulate(v);
            bounds = b;
        }

        // area-weighted face normals summed per vertex; front faces wind clockwise, so the normal is (b-a) x (c-a)
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (int[] s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f;
                    n[s[i + 1]] += f;
                    n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            norms = n;
        }

        public void RecalculateTangents()
        {
            Vector2[] uv0 = uvs[0];
            if (uv0 == null || uv0.Length != verts.Length || norms.Length != verts.Length)
                throw new UnityException("RecalculateTangents needs normals and UVs for every vertex");
            var tan = new Vector3[verts.Length];
            var bit = new Vector3[verts.Length];
            foreach (int[] s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], c = s[i + 2];
                    Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f)
                        continue;
                    float r = 1f / det;
                    Vector3 t = (e1 * d2.y - e2 * d1.y) * r, bt = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += t; tan[b] += t; tan[c] += t;
                    bit[a] += bt; bit[b] += bt; bit[c] += bt;
                }
            var result = new Vector4[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 n = norms[i], t = Vector3.ProjectOnPlane(tan[i], n).normalized;
                if (t.sqrMagnitude == 0f)
                    t = Vector3.ProjectOnPlane(Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.up, n).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            tangs = result;
        }

        /// <summary>
        /// Only the readable flag changes here, and no GPU upload happens.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable)
                isReadable = false;
        }

        // copies everything but the skin (used by BakeMesh)
        internal void CopyShapeFrom(Mesh src, Vector3[] v, Vector3[] n)
        {
            verts = v;
            norms = n;
            tangs = Copy(src.tangs);
            cols = Copy(src.cols);
            for (int i = 0; i < uvs.Length; i++)
                uvs[i] = src.uvs[i] == null ? null : Copy(src.uvs[i]);
            subMeshes = src.subMeshes.ConvertAll(Copy);
            indexFormat = src.indexFormat;
            weights = new BoneWeight[0];
            poses = new Matrix4x4[0];
            RecalculateBounds();
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        internal readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool forceRenderingOff { get; set; }

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); }
        }
        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(block); }
        public void SetPropertyBlock(MaterialPropertyBlock src)
        {
            if (src == null) block.Clear();
            else block.CopyFrom(src);
        }

        public virtual Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f == null || f.sharedMesh == null ? new Bounds(transform.position, Vector3.zero) : ToWorld(f.sharedMesh.bounds, transform.localToWorldMatrix);
            }
        }

        internal static Bounds ToWorld(Bounds b, Matrix4x4 m)
        {
            Vector3 c = b.center, e = b.extents;
            var r = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
            for (int k = 0; k < 8; k++)
                r.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((k & 1) == 0 ? -e.x : e.x, (k & 2) == 0 ? -e.y : e.y, (k & 4) == 0 ? -e.z : e.z)));
            return r;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArray = new Transform[0];
        Mesh mesh;

        public Mesh sharedMesh
        {
            get { return mesh; }
            set { mesh = value; if (value != null) localBounds = value.bounds; }
        }
        public Transform[] bones
        {
            get { return (Transform[])boneArray.Clone(); }
            set { boneArray = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }

        // linear blend skinning by the bones' current pose, into this renderer's space (with or without its scale)
        public void BakeMesh(Mesh target, bool useScale)
        {
            if (mesh == null)
                return;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Vector3[] v;
            Vector3[] n;
            Skin(out v, out n);
            for (int i = 0; i < v.Length; i++)
            {
                v[i] = toLocal.MultiplyPoint3x4(v[i]);
                if (i < n.Length)
                    n[i] = toLocal.MultiplyVector(n[i]).normalized;
            }
            target.CopyShapeFrom(mesh, v, n);
        }

        // world-space skinned vertices and normals
        void Skin(out Vector3[] v, out Vector3[] n)
        {
            v = mesh.vertices;
            n = mesh.normals;
            BoneWeight[] w = mesh.boneWeights;
            Matrix4x4[] bind = mesh.bindposes;
            Matrix4x4 self = transform.localToWorldMatrix;
            if (w.Length != v.Length || boneArray.Length == 0)
            {
                for (int i = 0; i < v.Length; i++)
                {
                    v[i] = self.MultiplyPoint3x4(v[i]);
                    if (i < n.Length)
                        n[i] = self.MultiplyVector(n[i]);
                }
                return;
            }
            var skin = new Matrix4x4[boneArray.Length];
            for (int b = 0; b < skin.Length; b++)
                skin[b] = boneArray[b] == null ? self : boneArray[b].localToWorldMatrix * (b < bind.Length ? bind[b] : Matrix4x4.identity);
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight bw = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero;
                Add(ref p, ref q, skin, bw.boneIndex0, bw.weight0, v[i], i < n.Length ? n[i] : Vector3.zero);
                Add(ref p, ref q, skin, bw.boneIndex1, bw.weight1, v[i], i < n.Length ? n[i] : Vector3.zero);
                Add(ref p, ref q, skin, bw.boneIndex2, bw.weight2, v[i], i < n.Length ? n[i] : Vector3.zero);
                Add(ref p, ref q, skin, bw.boneIndex3, bw.weight3, v[i], i < n.Length ? n[i] : Vector3.zero);
                v[i] = p;
                if (i < n.Length)
                    n[i] = q;
            }
        }

        static void Add(ref Vector3 p, ref Vector3 q, Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3 n)
        {
            if (weight == 0f || bone < 0 || bone >= skin.Length)
                return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            q += skin[bone].MultiplyVector(n) * weight;
        }

        public override Bounds bounds
        {
            get
            {
                if (mesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                if (!updateWhenOffscreen)
                    return ToWorld(localBounds, (rootBone != null ? rootBone : transform).localToWorldMatrix);
                Skin(out Vector3[] v, out _);
                if (v.Length == 0)
                    return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(v[0], Vector3.zero);
                foreach (Vector3 p in v)
                    b.Encapsulate(p);
                return b;
            }
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>
        /// Any non-null name yields a shader, created once and then cached by name. Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null)
                return null;
            if (!found.TryGetValue(name, out Shader s))
                found[name] = s = new Shader { name = name };
            return s;
        }
    }

    // the property values shared by materials and property blocks
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Clear() { values.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (var kv in other.values)
                values[kv.Key] = kv.Value;
        }
        internal T Get<T>(string name) { return values.TryGetValue(name, out object v) && v is T t ? t : default; }

        public void SetColor(string name, Color value) { values[name] = value; }
        public Color GetColor(string name) { return Get<Color>(name); }
        public void SetFloat(string name, float value) { values[name] = value; }
        public float GetFloat(string name) { return Get<float>(name); }
        public void SetTexture(string name, Texture value) { values[name] = value; }
        public Texture GetTexture(string name) { return Get<Texture>(name); }
    }

    public class Material : Object
    {
        readonly MaterialPropertyBlock props = new MaterialPropertyBlock();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }

        public Shader shader { get; set; }

        /// <summary>
        /// This is true only for properties already set on this material, and getters of unset ones
        /// give zero or null. In Unity both the answer and the defaults come from the properties
        /// the shader declares.
        /// </summary>
        public bool HasProperty(string name) { return props.values.ContainsKey(name); }
        public void SetColor(string name, Color value) { props.SetColor(name, value); }
        public Color GetColor(string name) { return props.GetColor(name); }
        public void SetFloat(string name, float value) { props.SetFloat(name, value); }
        public float GetFloat(string name) { return props.GetFloat(name); }
        public void SetTexture(string name, Texture value) { props.SetTexture(name, value); }
        public Texture GetTexture(string name) { return props.GetTexture(name); }
        public void EnableKeyword(string k) { keywords.Add(k); }
    }

    /// <summary>
    /// This is an empty Behaviour, with none of Unity's camera properties or rendering.
    /// </summary>
    public class Camera : Behaviour
    {
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value;
        /// <summary>
        /// Only the names in the table above are known. User-defined layer names from Unity's
        /// project settings are never returned, and any other index gives an empty string.
        /// </summary>
        public static string LayerToName(int layer) { return layer >= 0 && layer < names.Length ? names[layer] : ""; }
    }
}
