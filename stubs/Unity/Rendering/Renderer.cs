// Stand-in for UnityEngine.Renderer and its family (MeshRenderer, SkinnedMeshRenderer, LineRenderer,
// TrailRenderer, LineAlignment, LineTextureMode): what would be drawn is held as state (materials with Unity's
// instance-on-read `material`, property blocks, shadow settings, line points, trail points);
// bounds are computed from the mesh, bones, points or particles and the transform. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1 }

    public partial class Renderer : Component
    {
        Material[] _materials = new Material[0];
        readonly HashSet<Material> _owned = new HashSet<Material>();
        MaterialPropertyBlock _block;
        readonly Dictionary<int, MaterialPropertyBlock> _blocksPerMaterial = new Dictionary<int, MaterialPropertyBlock>();
        Bounds? _boundsOverride, _localBoundsOverride;

        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic = true;

        // ---- materials ----
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value != null ? (Material[])value.Clone() : new Material[0]; }

        // The first read gives this renderer its own copy of each shared material, as the engine does.
        public Material material
        {
            get { if (_materials.Length == 0 || _materials[0] == null) return null; Own(0); return _materials[0]; }
            set { sharedMaterial = value; if (value != null) _owned.Add(value); }
        }
        void Own(int i)
        {
            var m = _materials[i];
            if (m == null || _owned.Contains(m)) return;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            _owned.Add(copy);
            _materials[i] = copy;
        }

        // ---- property blocks ----
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { _block = null; return; }
            (_block ??= new MaterialPropertyBlock()).CopyFrom(properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocksPerMaterial.Remove(materialIndex); return; }
            if (!_blocksPerMaterial.TryGetValue(materialIndex, out var b)) _blocksPerMaterial[materialIndex] = b = new MaterialPropertyBlock();
            b.CopyFrom(properties);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (_block != null) dest.CopyFrom(_block); else dest.Clear();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (_blocksPerMaterial.TryGetValue(materialIndex, out var b)) dest.CopyFrom(b); else dest.Clear();
        }
        public bool HasPropertyBlock() => (_block != null && !_block.isEmpty) || _blocksPerMaterial.Count > 0;

        internal virtual Bounds ComputeLocalBounds()
        {
            var mf = GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : default;
        }
        internal virtual Transform BoundsSpace => transform;
        internal virtual Bounds ComputeBounds() => TransformBounds(localBounds, BoundsSpace.localToWorldMatrix);

        public Bounds localBounds { get => _localBoundsOverride ?? ComputeLocalBounds(); set => _localBoundsOverride = value; }
        public Bounds bounds { get => _boundsOverride ?? ComputeBounds(); set => _boundsOverride = value; }

        internal static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0f, 0f)), ay = m.MultiplyVector(new Vector3(0f, e.y, 0f)), az = m.MultiplyVector(new Vector3(0f, 0f, e.z));
            var ext = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, ext * 2f);
        }

        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            Cloner.CopyAllFields(source, this, remap);
            var src = (Renderer)source;
            // A copy shares the source's materials until it reads `material` itself.
            _materials = src._materials.Select(m => (Material)remap(m)).ToArray();
            _block = null;
            if (src._block != null) SetPropertyBlock(src._block);
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = new Transform[0];
        readonly Dictionary<int, float> _blendWeights = new Dictionary<int, float>();

        public Mesh sharedMesh;
        public Transform rootBone;
        public bool updateWhenOffscreen;

        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }

        internal override Bounds ComputeLocalBounds() => sharedMesh != null ? sharedMesh.bounds : default;
        internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;

        /// <summary>The mesh as posed now: blend shapes applied and vertices skinned by the bones' current transforms,
        /// in this renderer's space (scaled by it only when useScale).</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || sharedMesh == null) return;
            sharedMesh.CopyInto(mesh);
            foreach (var kv in _blendWeights)
            {
                if (kv.Key < 0 || kv.Key >= sharedMesh.blendShapeCount || kv.Value == 0f) continue;
                var d = sharedMesh.BlendDeltas(kv.Key);
                mesh.TransformVertices((i, v) => i < d.Length ? v + d[i] * (kv.Value / 100f) : v);
            }
            var bind = sharedMesh.bindposes; var weights = sharedMesh.boneWeights;
            var toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            if (bind.Length > 0 && bind.Length == _bones.Length && weights.Length == mesh.vertexCount)
            {
                var skin = new Matrix4x4[_bones.Length];
                for (int b = 0; b < skin.Length; b++) skin[b] = _bones[b] != null ? toLocal * _bones[b].localToWorldMatrix * bind[b] : Matrix4x4.identity;
                mesh.TransformVertices((i, v) =>
                {
                    var w = weights[i];
                    return skin[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + skin[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1
                         + skin[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + skin[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
                });
            }
            else if (useScale)
            {
                var s = transform.lossyScale;
                mesh.TransformVertices((i, v) => Vector3.Scale(v, s));
            }
            mesh.RecalculateBounds();
        }
    }

    // Width and colour along a line or trail, kept as Unity keeps them (a curve × multiplier, a gradient).
    public partial class LineRenderer : Renderer
    {
        List<Vector3> _points = new List<Vector3>();
        internal AnimationCurve _width = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        internal Gradient _gradient = new Gradient();

        public bool useWorldSpace = true;
        public float widthMultiplier = 1f;
        public LineAlignment alignment = LineAlignment.View;
        public LineTextureMode textureMode = LineTextureMode.Stretch;
        public Vector2 textureScale = Vector2.one;
        public int numCornerVertices;
        public int numCapVertices;

        public int positionCount
        {
            get => _points.Count;
            set { value = Math.Max(0, value); while (_points.Count > value) _points.RemoveAt(_points.Count - 1); while (_points.Count < value) _points.Add(Vector3.zero); }
        }
        /// <summary>
        /// An index outside 0..positionCount-1 is silently ignored here; Unity logs an error for
        /// it.
        /// </summary>
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < _points.Count) _points[index] = position; }
        public Vector3 GetPosition(int index) => _points[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < _points.Count; i++) _points[i] = positions[i]; }

        public AnimationCurve widthCurve { get => _width; set => _width = value ?? AnimationCurve.Linear(0f, 1f, 1f, 1f); }
        public float startWidth { get => _width.Evaluate(0f) * widthMultiplier; set => _width = AnimationCurve.Linear(0f, value / NonZero(widthMultiplier), 1f, _width.Evaluate(1f)); }
        public float endWidth { get => _width.Evaluate(1f) * widthMultiplier; set => _width = AnimationCurve.Linear(0f, _width.Evaluate(0f), 1f, value / NonZero(widthMultiplier)); }
        public Gradient colorGradient { get => _gradient; set => _gradient = value ?? new Gradient(); }
        public Color startColor { get => _gradient.Evaluate(0f); set => _gradient = TwoColor(value, endColor); }
        public Color endColor { get => _gradient.Evaluate(1f); set => _gradient = TwoColor(startColor, value); }

        internal static float NonZero(float v) => Mathf.Abs(v) < 1e-6f ? 1f : v;
        internal static Gradient TwoColor(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }

        internal override Bounds ComputeBounds()
        {
            if (_points.Count == 0) return new Bounds(transform.position, Vector3.zero);
            Bounds b = default;
            for (int i = 0; i < _points.Count; i++)
            {
                var p = useWorldSpace ? _points[i] : transform.TransformPoint(_points[i]);
                if (i == 0) b = new Bounds(p, Vector3.zero); else b.Encapsulate(p);
            }
            b.Expand(Mathf.Max(startWidth, endWidth));
            return b;
        }
    }

    public partial class TrailRenderer : Renderer
    {
        static readonly List<TrailRenderer> s_live = new List<TrailRenderer>();
        static bool s_hooked;

        readonly List<(Vector3 p, float t)> _points = new List<(Vector3, float)>();
        AnimationCurve _width = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        Gradient _gradient = new Gradient();
        float _stillSince;

        public float time = 5f;
        public float minVertexDistance = 0.1f;
        public bool emitting = true;
        public bool autodestruct;
        public float widthMultiplier = 1f;

        public AnimationCurve widthCurve { get => _width; set => _width = value ?? AnimationCurve.Linear(0f, 1f, 1f, 1f); }
        public float startWidth { get => _width.Evaluate(0f) * widthMultiplier; set => _width = AnimationCurve.Linear(0f, value / LineRenderer.NonZero(widthMultiplier), 1f, _width.Evaluate(1f)); }
        public float endWidth { get => _width.Evaluate(1f) * widthMultiplier; set => _width = AnimationCurve.Linear(0f, _width.Evaluate(0f), 1f, value / LineRenderer.NonZero(widthMultiplier)); }
        public Gradient colorGradient { get => _gradient; set => _gradient = value ?? new Gradient(); }

        public void Clear() => _points.Clear();

        internal override Bounds ComputeBounds()
        {
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (var (p, _) in _points) b.Encapsulate(p);
            b.Expand(Mathf.Max(startWidth, endWidth));
            return b;
        }

        void Hook()
        {
            if (!s_live.Contains(this)) s_live.Add(this);
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.PostLateUpdate += TickAll;
            EngineLoop.ResetHooks += () => s_live.Clear();
        }

        internal override void OnEngineEnable() { base.OnEngineEnable(); _stillSince = Time.time; Hook(); }
        internal override void OnEngineDisable() { base.OnEngineDisable(); s_live.Remove(this); }

        static void TickAll()
        {
            foreach (var tr in s_live.ToArray())
            {
                if (tr == null) { s_live.Remove(tr); continue; }
                tr.Tick();
            }
        }

        // Points are laid where the transform moves past minVertexDistance and dropped after `time` seconds.
        void Tick()
        {
            float now = Time.time;
            _points.RemoveAll(x => now - x.t > time);
            var here = transform.position;
            if (emitting && enabled && gameObject.activeInHierarchy)
            {
                if (_points.Count == 0 || (here - _points[_points.Count - 1].p).magnitude >= minVertexDistance) { _points.Add((here, now)); _stillSince = now; }
            }
            if (autodestruct && _points.Count == 0 && now - _stillSince > time && gameObject != null) Object.Destroy(gameObject);
        }
    }
}
