// Stand-in for UnityEngine.Camera (and CameraType, CameraClearFlags): the projection math is real (from the
// transform, field of view or orthographic size, aspect and the pixel rect from Screen or the target texture);
// each frame, after the late-update phase, every enabled camera "renders": the pipeline's begin/end camera
// events are raised in depth order, as URP raises them. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, Reflection = 16 }
    public enum CameraClearFlags { Skybox = 1 }

    public partial class Camera : Behaviour
    {
        public enum GateFitMode { Vertical = 1, Horizontal = 2 }

        static readonly List<Camera> s_cameras = new List<Camera>();

        float _fov = 60f;
        float? _aspect;
        Matrix4x4? _projection;

        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture;
        public CameraType cameraType = CameraType.Game;
        public bool allowMSAA = true;
        public bool useOcclusionCulling = true;
        public bool usePhysicalProperties;
        public Vector2 sensorSize = new Vector2(36f, 24f);
        public Vector2 lensShift;
        public GateFitMode gateFit = GateFitMode.Horizontal;

        public float fieldOfView { get => _fov; set => _fov = Mathf.Clamp(value, 1e-5f, 179f); }
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? pixelWidth / (float)pixelHeight : 1f); set => _aspect = value; }

        // ---- the list of cameras ----
        public static Camera main
        {
            get
            {
                foreach (var c in s_cameras) if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public static Camera current { get; private set; }
        public static Camera[] allCameras => s_cameras.Where(c => c != null && c.isActiveAndEnabled).ToArray();

        internal override void OnEngineEnable() { base.OnEngineEnable(); if (!s_cameras.Contains(this)) s_cameras.Add(this); FrameRendering.Hook(); }
        internal override void OnEngineDisable() { base.OnEngineDisable(); s_cameras.Remove(this); }
        internal override void OnEngineDestroy() { base.OnEngineDestroy(); s_cameras.Remove(this); }
        internal static void ResetAll() => s_cameras.Clear();

        // ---- pixels ----
        float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get => new Rect(rect.x * TargetWidth, rect.y * TargetHeight, rect.width * TargetWidth, rect.height * TargetHeight);
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }
        public int pixelWidth => Mathf.RoundToInt(pixelRect.width);
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);

        // ---- matrices: view space looks down -Z, as the engine's worldToCameraMatrix does ----
        public Matrix4x4 worldToCameraMatrix
        {
            get => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            // Empty body: a value assigned here is dropped, and the getter always rebuilds the
            // view from the transform. In Unity, setting worldToCameraMatrix overrides the view
            // matrix until ResetWorldToCameraMatrix is called.
            set { }
        }
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection.HasValue) return _projection.Value;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                var p = Matrix4x4.Perspective(_fov, aspect, nearClipPlane, farClipPlane);
                // With physical properties on, this stub applies only lens shift and keeps the
                // plain field-of-view perspective; sensorSize and gateFit never enter the matrix.
                // Unity derives the projection from the sensor size and gate fit in that mode.
                if (usePhysicalProperties) { p.m02 = 2f * lensShift.x; p.m12 = 2f * lensShift.y; }
                return p;
            }
            set => _projection = value;
        }

        // ---- conversions ----
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(position);   // view space, -z forward
            Vector4 clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = Mathf.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Vector3 near = inv.MultiplyPoint(new Vector3(nx, ny, -1f)), far = inv.MultiplyPoint(new Vector3(nx, ny, 1f));
            Vector3 dir = far - near;
            Vector3 fwd = transform.forward;
            float along = Vector3.Dot(dir, fwd);
            Vector3 camPos = transform.position;
            if (Mathf.Abs(along) < 1e-12f) return near;
            // The point on the near-far line at distance z along the camera's forward axis.
            float t = (position.z - Vector3.Dot(near - camPos, fwd)) / along;
            return near + dir * t;
        }

        public Vector3 ScreenToViewportPoint(Vector3 position) { var r = pixelRect; return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z); }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 far = ViewportToWorldPoint(new Vector3(position.x, position.y, farClipPlane));
            return new Ray(near, far - near);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        // ---- copying and rendering ----
        public void CopyFrom(Camera other)
        {
            if (other == null) return;
            _fov = other._fov; _aspect = other._aspect; _projection = other._projection;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; depth = other.depth; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; rect = other.rect; targetTexture = other.targetTexture;
            allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling;
            usePhysicalProperties = other.usePhysicalProperties; sensorSize = other.sensorSize;
            lensShift = other.lensShift; gateFit = other.gateFit;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        internal static Camera SetCurrent(Camera c) { var prev = current; current = c; return prev; }
    }

    public static partial class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix);
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
    }

    // The end of each frame: every enabled camera renders in depth order, then the frame's draw list is closed.
    internal static class FrameRendering
    {
        static bool s_hooked;

        internal static void Hook()
        {
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.PostLateUpdate += EndOfFrame;
            EngineLoop.ResetHooks += () => { Camera.ResetAll(); Graphics.ResetAll(); RenderTexture.ResetAll(); };
        }

        static void EndOfFrame()
        {
            // Re-subscribing keeps this handler behind the other late subscribers (camera brains, followers),
            // so cameras render where this frame left them.
            EngineLoop.PostLateUpdate -= EndOfFrame;
            EngineLoop.PostLateUpdate += EndOfFrame;
            var context = new ScriptableRenderContext();
            var cams = Camera.allCameras.OrderBy(c => c.depth).ToList();
            foreach (var c in cams) RenderCamera(c, context);
            Graphics.EndFrame();
        }

        static void RenderCamera(Camera c, ScriptableRenderContext context)
        {
            if (c == null) return;
            var prev = Camera.SetCurrent(c);
            try
            {
                RenderPipelineManager.RaiseBeginCamera(context, c);
                Graphics.RecordCamera(c);
                RenderPipelineManager.RaiseEndCamera(context, c);
            }
            finally { Camera.SetCurrent(prev); }
        }
    }
}
