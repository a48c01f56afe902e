// Stand-in for UnityEngine.Mesh, MeshFilter, MeshTopology, BoneWeight and UnityEngine.Rendering.IndexFormat:
// a mesh holds real vertex, index and sub-mesh data; bounds and normals are computed from it.
// Also builds the meshes of GameObject.CreatePrimitive (with a MeshFilter and MeshRenderer, as the engine does).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public partial struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public partial class Mesh : Object
    {
        class SubMesh { public int[] indices = new int[0]; public MeshTopology topology = MeshTopology.Triangles; }

        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Color[] _colors = new Color[0];
        readonly List<Vector4>[] _uvs = new List<Vector4>[8];
        readonly List<int> _uvDims = Enumerable.Repeat(2, 8).ToList();
        List<SubMesh> _subMeshes = new List<SubMesh> { new SubMesh() };
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        BoneWeight[] _boneWeights = new BoneWeight[0];
        readonly List<(string name, float weight, Vector3[] deltas)> _blendShapes = new List<(string, float, Vector3[])>();
        Bounds _bounds;

        /// <summary>
        /// A plain field that nothing here checks, so a UInt16 mesh takes more than 65535 vertices
        /// without complaint; Unity reports an error for such vertex data.
        /// </summary>
        public IndexFormat indexFormat = IndexFormat.UInt16;

        public Mesh() { }

        public int vertexCount => _vertices.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = value != null ? (Color[])value.Clone() : new Color[0]; }
        public Vector2[] uv { get => GetUV2(0); set => SetUV(0, value?.Select(v => (Vector4)v), 2); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0]; }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = value != null ? (BoneWeight[])value.Clone() : new BoneWeight[0]; }

        public int[] triangles
        {
            get => _subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set { _subMeshes = new List<SubMesh> { new SubMesh { indices = value != null ? (int[])value.Clone() : new int[0] } }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set { while (_subMeshes.Count > value) _subMeshes.RemoveAt(_subMeshes.Count - 1); while (_subMeshes.Count < value) _subMeshes.Add(new SubMesh()); }
        }

        Vector2[] GetUV2(int ch) => _uvs[ch] == null ? new Vector2[0] : _uvs[ch].Select(v => (Vector2)v).ToArray();
        void SetUV(int ch, IEnumerable<Vector4> values, int dim) { _uvs[ch] = values?.ToList(); _uvDims[ch] = dim; }

        public void Clear() => Clear(true);
        /// <summary>
        /// The keepVertexLayout argument is ignored and every attribute is dropped either way; in
        /// Unity it decides whether the vertex attribute layout is kept for the next data set.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _colors = new Color[0];
            for (int i = 0; i < _uvs.Length; i++) _uvs[i] = null;
            _subMeshes = new List<SubMesh> { new SubMesh() };
            _boneWeights = new BoneWeight[0];
            _blendShapes.Clear();
            _bounds = default;
        }

        /// <summary>
        /// Empty in this stub; in Unity it hints that the mesh's vertex data will change often, so
        /// its buffers are set up for frequent updates.
        /// </summary>
        public void MarkDynamic() { }

        // ---- list setters/getters ----
        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> list) { list.Clear(); list.AddRange(_vertices); }
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        public void GetNormals(List<Vector3> list) { list.Clear(); list.AddRange(_normals); }
        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs.Select(v => (Vector4)v), 2);
        public void SetUVs(int channel, List<Vector3> uvs) => SetUV(channel, uvs.Select(v => (Vector4)v), 3);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true, 0);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("submesh");
            // An index at or past subMeshCount grows the sub-mesh list to fit, and indices are not
            // checked against vertexCount; Unity instead reports an out-of-bounds sub-mesh or
            // index and leaves the mesh unchanged.
            if (submesh >= _subMeshes.Count) subMeshCount = submesh + 1;
            _subMeshes[submesh] = new SubMesh { indices = indices.Select(i => i + baseVertex).ToArray(), topology = topology };
            if (calculateBounds) RecalculateBounds();
        }

        // ---- blend shapes (held as data) ----
        public int blendShapeCount => _blendShapes.Count;
        internal Vector3[] BlendDeltas(int i) => _blendShapes[i].deltas;

        // ---- computed data ----
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var sm in _subMeshes)
            {
                if (sm.topology != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < sm.indices.Length; i += 3)
                {
                    int a = sm.indices[i], b = sm.indices[i + 1], c = sm.indices[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    var f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        /// <summary>
        /// Empty in this stub, so tangents stay unset; in Unity it computes tangents from the
        /// mesh's normals and first UV channel.
        /// </summary>
        public void RecalculateTangents() { }

        internal Mesh CopyInto(Mesh dst)
        {
            dst._vertices = (Vector3[])_vertices.Clone(); dst._normals = (Vector3[])_normals.Clone();
            dst._colors = (Color[])_colors.Clone();
            for (int i = 0; i < _uvs.Length; i++) { dst._uvs[i] = _uvs[i]?.ToList(); dst._uvDims[i] = _uvDims[i]; }
            dst._subMeshes = _subMeshes.Select(s => new SubMesh { indices = (int[])s.indices.Clone(), topology = s.topology }).ToList();
            dst._bindposes = (Matrix4x4[])_bindposes.Clone(); dst._boneWeights = (BoneWeight[])_boneWeights.Clone();
            dst._bounds = _bounds; dst.indexFormat = indexFormat;
            return dst;
        }

        internal void TransformVertices(Func<int, Vector3, Vector3> f)
        {
            for (int i = 0; i < _vertices.Length; i++) _vertices[i] = f(i, _vertices[i]);
        }

        // ---- primitive meshes ----
        static readonly Dictionary<PrimitiveType, Mesh> s_primitives = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// Sphere, capsule and cylinder are lathes of 24 segments here, so their vertex counts
        /// differ from Unity's built-in meshes, and the cylinder's cap rims share vertices with its
        /// side, which smooths its edge normals where Unity's cylinder keeps them hard.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_primitives.TryGetValue(type, out var m) && m) return m;
            m = type switch
            {
                PrimitiveType.Cube => Cube(),
                PrimitiveType.Quad => Grid("Quad", 1, 1f, false),
                PrimitiveType.Plane => Grid("Plane", 10, 10f, true),
                PrimitiveType.Sphere => Lathe("Sphere", 24, 16, t => Mathf.Sin(t * Mathf.PI) * 0.5f, t => -Mathf.Cos(t * Mathf.PI) * 0.5f),
                PrimitiveType.Capsule => Lathe("Capsule", 24, 16, t => CapsuleR(t), t => CapsuleY(t)),
                _ => Lathe("Cylinder", 24, 3, t => t <= 0f || t >= 1f ? 0f : 0.5f, t => t < 0.5f ? -1f : 1f),
            };
            s_primitives[type] = m;
            return m;
        }

        static float CapsuleR(float t) { float a = t < 0.5f ? t * 2f : (1f - t) * 2f; return Mathf.Sin(Mathf.Min(1f, a * 1.0f) * Mathf.PI * 0.5f) * 0.5f; }
        static float CapsuleY(float t) { float a = t < 0.5f ? t * 2f : (t - 0.5f) * 2f; return t < 0.5f ? -0.5f - Mathf.Cos(a * Mathf.PI * 0.5f) * 0.5f : 0.5f + Mathf.Sin(a * Mathf.PI * 0.5f) * 0.5f; }

        static Mesh Cube()
        {
            var verts = new List<Vector3>(); var nrms = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (var n in dirs)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n), v = Vector3.Cross(n, u);
                int b = verts.Count;
                for (int i = 0; i < 4; i++)
                {
                    float su = i == 1 || i == 2 ? 0.5f : -0.5f, sv = i >= 2 ? 0.5f : -0.5f;
                    verts.Add(n * 0.5f + u * su + v * sv); nrms.Add(n); uvs.Add(new Vector2(su + 0.5f, sv + 0.5f));
                }
                tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            return Build("Cube", verts, nrms, uvs, tris);
        }

        static Mesh Grid(string name, int cells, float size, bool horizontal)
        {
            var verts = new List<Vector3>(); var nrms = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int j = 0; j <= cells; j++)
                for (int i = 0; i <= cells; i++)
                {
                    float x = (i / (float)cells - 0.5f) * size, y = (j / (float)cells - 0.5f) * size;
                    verts.Add(horizontal ? new Vector3(x, 0f, y) : new Vector3(x, y, 0f));
                    nrms.Add(horizontal ? Vector3.up : Vector3.back);
                    uvs.Add(new Vector2(i / (float)cells, j / (float)cells));
                }
            for (int j = 0; j < cells; j++)
                for (int i = 0; i < cells; i++)
                {
                    int a = j * (cells + 1) + i, b = a + 1, c = a + cells + 1, d = c + 1;
                    tris.AddRange(new[] { a, c, b, b, c, d });
                }
            return Build(name, verts, nrms, uvs, tris);
        }

        // A surface of revolution around Y: radius(t) and height(t) for t in 0..1 from bottom to top.
        static Mesh Lathe(string name, int segments, int rings, Func<float, float> radius, Func<float, float> height)
        {
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int j = 0; j <= rings; j++)
            {
                float t = j / (float)rings, r = radius(t), y = height(t);
                for (int i = 0; i <= segments; i++)
                {
                    float a = i / (float)segments * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                    uvs.Add(new Vector2(i / (float)segments, t));
                }
            }
            for (int j = 0; j < rings; j++)
                for (int i = 0; i < segments; i++)
                {
                    int a = j * (segments + 1) + i, b = a + 1, c = a + segments + 1, d = c + 1;
                    tris.AddRange(new[] { a, c, b, b, c, d });
                }
            var m = Build(name, verts, null, uvs, tris);
            m.RecalculateNormals();
            return m;
        }

        static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var m = new Mesh { name = name };
            m.SetVertices(v);
            if (n != null) m.SetNormals(n);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            return m;
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InstallPrimitiveFactory()
        {
            EngineLoop.PrimitiveFactory += (go, type) =>
            {
                go.AddComponent<MeshFilter>().sharedMesh = Primitive(type);
                go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
            };
        }

        static Material s_default;
        internal static Material DefaultMaterial => s_default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Lit" };
    }

    public partial class MeshFilter : Component
    {
        Mesh _shared;

        public Mesh sharedMesh { get => _shared; set { _shared = value; } }
    }
}
