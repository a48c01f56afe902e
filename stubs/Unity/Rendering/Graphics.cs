// Stand-in for UnityEngine.Graphics, RenderParams, Gizmos, Light (LightType, LightShadows), RenderSettings:
// immediate draws are recorded (Graphics.LastFrameDraws once the frame has rendered) so tests can read what
// would be drawn; Blit resamples real pixels; lights, fog and gizmos hold their values.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct RenderParams
    {
        public Material material;
        public Camera camera;
        public MaterialPropertyBlock matProps;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public Bounds worldBounds;
        public int layer;
        public RenderParams(Material mat)
        {
            material = mat; camera = null; matProps = null; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; worldBounds = default;
            layer = 0;
        }
    }

    public static partial class Graphics
    {
        /// <summary>One immediate draw: what would be drawn, where, how many instances, for which camera (null: all).</summary>
        public sealed partial class DrawCall
        {
            public string method;
            public Mesh mesh;
            public Matrix4x4[] matrices;
            public MaterialPropertyBlock properties;
            public ShadowCastingMode castShadows;
            public bool receiveShadows;
            public Camera camera;
            public int instanceCount => matrices?.Length ?? 0;
        }

        static List<DrawCall> s_frame = new List<DrawCall>();
        static List<DrawCall> s_last = new List<DrawCall>();
        static List<Camera> s_renderedNow = new List<Camera>(), s_renderedLast = new List<Camera>();

        /// <summary>Draws of the last frame that rendered.</summary>
        public static IReadOnlyList<DrawCall> LastFrameDraws => s_last;

        internal static void RecordCamera(Camera c) => s_renderedNow.Add(c);
        internal static void EndFrame()
        {
            s_last = s_frame; s_frame = new List<DrawCall>();
            s_renderedLast = s_renderedNow; s_renderedNow = new List<Camera>();
        }
        internal static void ResetAll() { s_frame.Clear(); s_last.Clear(); s_renderedNow.Clear(); s_renderedLast.Clear(); }

        static void Record(string method, Mesh mesh, int sub, Material mat, Matrix4x4[] matrices, MaterialPropertyBlock props,
            ShadowCastingMode cast, bool receive, int layer, Camera camera)
        {
            FrameRendering.Hook();
            MaterialPropertyBlock copy = null;
            if (props != null) { copy = new MaterialPropertyBlock(); copy.CopyFrom(props); }
            s_frame.Add(new DrawCall
            {
                method = method, mesh = mesh, matrices = matrices, properties = copy,
                castShadows = cast, receiveShadows = receive, camera = camera,
            });
        }

        static Matrix4x4[] Take(Matrix4x4[] m, int count) { count = count < 0 ? m.Length : Math.Min(count, m.Length); var r = new Matrix4x4[count]; Array.Copy(m, r, count); return r; }

        /// <summary>
        /// Unity throws when the material does not have enableInstancing. This stub records the
        /// call anyway and does no such check. The material, submesh index, layer and
        /// lightProbeUsage arguments are not kept in the DrawCall.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            int layer = 0, Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes)
            => Record("DrawMeshInstanced", mesh, submeshIndex, material, Take(matrices, count), properties, castShadows, receiveShadows, layer, camera);

        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4[] instanceData, int instanceCount = -1, int startInstance = 0)
            => Record("RenderMeshInstanced", mesh, submeshIndex, rparams.material, Slice(instanceData, instanceCount, startInstance), rparams.matProps, rparams.shadowCastingMode, rparams.receiveShadows, rparams.layer, rparams.camera);
        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex, List<Matrix4x4> instanceData, int instanceCount = -1, int startInstance = 0)
            => RenderMeshInstanced(in rparams, mesh, submeshIndex, instanceData.ToArray(), instanceCount, startInstance);

        static Matrix4x4[] Slice(Matrix4x4[] data, int count, int start)
        {
            int n = count < 0 ? data.Length - start : Math.Min(count, data.Length - start);
            var r = new Matrix4x4[Math.Max(0, n)];
            if (n > 0) Array.Copy(data, start, r, 0, n);
            return r;
        }

        /// <summary>Copies source into dest, resampled to dest's size (bilinear), as a full-screen copy would.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null dest returns without copying. Unity instead treats a null dest as the screen
            // backbuffer and blits there.
            if (source == null || dest == null) return;
            var px = dest.Pixels;
            int w = dest.width, h = dest.height;
            if (w <= 0 || h <= 0) return;
            if (source.width == w && source.height == h) { Array.Copy(source.Pixels, px, px.Length); return; }
            // A smaller target averages the source texels under each target pixel; a larger one samples bilinearly.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (source.width >= w && source.height >= h)
                    {
                        int x0 = x * source.width / w, x1 = Math.Max(x0 + 1, (x + 1) * source.width / w);
                        int y0 = y * source.height / h, y1 = Math.Max(y0 + 1, (y + 1) * source.height / h);
                        Color sum = Color.clear; int n = 0;
                        for (int sy = y0; sy < y1; sy++) for (int sx = x0; sx < x1; sx++) { sum += source.Texel(sx, sy); n++; }
                        px[y * w + x] = sum / Math.Max(1, n);
                    }
                    else px[y * w + x] = source.Sample((x + 0.5f) / w, (y + 0.5f) / h);
                }
        }
    }

    // Gizmos draw only in the editor; the stand-in keeps the state scripts set.
    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public enum LightType { Directional = 1, Point = 2 }
    public enum LightShadows { None = 0 }

    public partial class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    public static partial class RenderSettings
    {
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        /// <summary>The sun: the set light, else the brightest enabled directional light in the scene.</summary>
        public static Light sun
        {
            get
            {
                if (s_sun != null) return s_sun;
                Light best = null;
                foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional && l.isActiveAndEnabled && (best == null || l.intensity > best.intensity)) best = l;
                return best;
            }
            set => s_sun = value;
        }
        static Light s_sun;
    }
}

namespace UnityEngine.Rendering
{
}
