// Stand-in for UnityEngine.Animator and its companions (AnimatorStateInfo, AnimatorControllerParameter,
// RuntimeAnimatorController, Avatar, HumanBodyBones, culling/update modes): parameters, layers and the
// current/next state per layer held as state; time advances each animator update; root motion comes from
// RootMotionSource (zero when unset) and goes to OnAnimatorMove or the transform. Poses nothing.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, Fixed = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public partial struct AnimatorStateInfo
    {
        internal int _fullPath, _short, _tag;
        internal float _normalized, _length, _speed, _speedMul;
        internal bool _loop;
        public int fullPathHash => _fullPath;
        public int shortNameHash => _short;
        public int nameHash => _fullPath;
        public int tagHash => _tag;
        public float normalizedTime => _normalized;
        public float length => _length;
        public float speed => _speed;
        public float speedMultiplier => _speedMul;
        public bool loop => _loop;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == _fullPath || h == _short; }
        public bool IsTag(string tag) => Animator.StringToHash(tag) == _tag;
    }

    /// <summary>
    /// The controller asset. The stand-in reads its layers (each with its states) and parameters from these
    /// fields, which a scene builder, a test or JSON fills; a state's length is its clip's length in seconds.
    /// </summary>
    public partial class RuntimeAnimatorController : Object
    {
        [Serializable] public partial class State { public string name; public string tag; public float length = 1f; public bool loop = true; public float speed = 1f; }
        [Serializable] public partial class Layer { public string name; public float defaultWeight; public string defaultState; public List<State> states = new List<State>(); }

        public List<Layer> layers = new List<Layer>();
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public partial class AnimationClip : Object
    {
        public float length;
    }

    public partial struct HumanBone { public string boneName; public string humanName; }
    public partial struct HumanDescription { public HumanBone[] human; }

    public partial class Avatar : Object
    {
        public bool isHuman;
        public bool isValid = true;
        public HumanDescription humanDescription;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }

    public partial class Animator : Behaviour
    {
        // ---- hashing: CRC-32 of the UTF-8 name, as the engine hashes state and parameter names ----
        static readonly uint[] s_crc = BuildCrc();
        static uint[] BuildCrc()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[i] = c; }
            return t;
        }
        public static int StringToHash(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name)) crc = s_crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        // ---- state ----
        class Param { public string name; public AnimatorControllerParameterType type; public float f; public int i; public bool b; public float vel; }
        class Playing { public int full, shortHash, tag; public float length = 1f, speed = 1f, time; public bool loop = true; }
        class LayerState
        {
            public string name; public float weight;
            public Playing current = new Playing(), next;
            public float fadeTime, fadeElapsed;
            public (int hash, float duration, bool fixedTime, float offset, bool normalizedOffset)? pending;
        }

        static readonly List<Animator> s_live = new List<Animator>();
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        static bool s_hooked;

        RuntimeAnimatorController _controller;
        Avatar _avatar;
        readonly Dictionary<int, Param> _params = new Dictionary<int, Param>();
        readonly List<LayerState> _layers = new List<LayerState>();
        readonly HashSet<int> _warned = new HashSet<int>();
        bool _built;
        Vector3 _deltaPos;
        Quaternion _deltaRot = Quaternion.identity;

        public float speed = 1f;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public AnimatorUpdateMode updateMode = AnimatorUpdateMode.Normal;
        public bool keepAnimatorStateOnDisable;

        /// <summary>
        /// Where root motion comes from (the engine would read it from the playing clips). Called once per
        /// animator update with the step; returns this step's delta position and rotation. Unset: no motion.
        /// </summary>
        public Func<Animator, float, (Vector3 deltaPosition, Quaternion deltaRotation)> RootMotionSource;

        public RuntimeAnimatorController runtimeAnimatorController { get => _controller; set { _controller = value; _built = false; } }
        public Avatar avatar { get => _avatar; set => _avatar = value; }
        public bool isHuman => _avatar != null && _avatar.isHuman;
        public Vector3 deltaPosition => _deltaPos;
        public Quaternion deltaRotation => _deltaRot;

        public int layerCount { get { Build(); return _layers.Count; } }

        public AnimatorControllerParameter[] parameters
        {
            get
            {
                Build();
                var list = new List<AnimatorControllerParameter>();
                if (_controller != null) foreach (var p in _controller.parameters) list.Add(p);
                return list.ToArray();
            }
        }

        void Build()
        {
            if (_built) return;
            _built = true;
            _params.Clear(); _layers.Clear(); _warned.Clear();
            if (_controller != null)
            {
                foreach (var p in _controller.parameters)
                    _params[p.nameHash] = new Param { name = p.name, type = p.type, f = p.defaultFloat, i = p.defaultInt, b = p.defaultBool };
                for (int li = 0; li < _controller.layers.Count; li++)
                {
                    var l = _controller.layers[li];
                    var ls = new LayerState { name = l.name ?? (li == 0 ? "Base Layer" : "Layer " + li), weight = li == 0 ? 1f : l.defaultWeight };
                    var def = FindState(l, l.defaultState) ?? (l.states.Count > 0 ? l.states[0] : null);
                    if (def != null) ls.current = Make(ls.name, def, 0f);
                    _layers.Add(ls);
                }
            }
            if (_layers.Count == 0) _layers.Add(new LayerState { name = "Base Layer", weight = 1f });
        }

        static RuntimeAnimatorController.State FindState(RuntimeAnimatorController.Layer l, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var s in l.states) if (s.name == name) return s;
            return null;
        }

        static RuntimeAnimatorController.State FindState(RuntimeAnimatorController.Layer l, string layerName, int hash)
        {
            foreach (var s in l.states)
                if (StringToHash(s.name) == hash || StringToHash(layerName + "." + s.name) == hash) return s;
            return null;
        }

        static Playing Make(string layerName, RuntimeAnimatorController.State s, float time) => new Playing
        {
            full = StringToHash(layerName + "." + s.name), shortHash = StringToHash(s.name), tag = StringToHash(s.tag ?? ""),
            length = s.length > 0f ? s.length : 1f, loop = s.loop, speed = s.speed, time = time,
        };

        // ---- parameters ----
        Param Get(int id, AnimatorControllerParameterType type, bool create)
        {
            Build();
            if (_params.TryGetValue(id, out var p)) return p;
            if (_controller == null && create)
            {
                p = new Param { type = type };
                _params[id] = p;
                return p;
            }
            if (create && _warned.Add(id)) Debug.LogWarning($"Parameter '{id}' does not exist.", this);
            return null;
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) { var p = Get(id, AnimatorControllerParameterType.Float, true); if (p != null) { p.f = value; p.vel = 0f; } }
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            var p = Get(id, AnimatorControllerParameterType.Float, true);
            if (p == null) return;
            if (dampTime <= 0f || deltaTime <= 0f) { p.f = dampTime <= 0f ? value : p.f; return; }
            p.f = Mathf.SmoothDamp(p.f, value, ref p.vel, dampTime, float.PositiveInfinity, deltaTime);
        }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Get(id, AnimatorControllerParameterType.Float, false)?.f ?? 0f;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) { var p = Get(id, AnimatorControllerParameterType.Int, true); if (p != null) p.i = value; }
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => Get(id, AnimatorControllerParameterType.Int, false)?.i ?? 0;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) { var p = Get(id, AnimatorControllerParameterType.Bool, true); if (p != null) p.b = value; }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get(id, AnimatorControllerParameterType.Bool, false)?.b ?? false;

        // A trigger stays set until a script resets it (the stand-in has no transitions to consume it).
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) { var p = Get(id, AnimatorControllerParameterType.Trigger, true); if (p != null) p.b = true; }
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) { var p = Get(id, AnimatorControllerParameterType.Trigger, false); if (p != null) p.b = false; }

        // ---- layers ----
        public int GetLayerIndex(string layerName) { Build(); return _layers.FindIndex(l => l.name == layerName); }
        public float GetLayerWeight(int layerIndex) { Build(); return layerIndex >= 0 && layerIndex < _layers.Count ? _layers[layerIndex].weight : 0f; }
        public void SetLayerWeight(int layerIndex, float weight)
        {
            Build();
            if (layerIndex > 0 && layerIndex < _layers.Count) _layers[layerIndex].weight = Mathf.Clamp01(weight);
        }

        // ---- states ----
        public bool HasState(int layerIndex, int stateID)
        {
            Build();
            if (_controller == null || layerIndex < 0 || layerIndex >= _controller.layers.Count) return false;
            return FindState(_controller.layers[layerIndex], _layers[layerIndex].name, stateID) != null;
        }

        static AnimatorStateInfo Info(Playing p) => new AnimatorStateInfo
        {
            _fullPath = p.full, _short = p.shortHash, _tag = p.tag, _length = p.length, _speed = p.speed, _speedMul = 1f,
            _loop = p.loop, _normalized = p.length > 0f ? p.time / p.length : 0f,
        };

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Build();
            return layerIndex >= 0 && layerIndex < _layers.Count ? Info(_layers[layerIndex].current) : default;
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            Build();
            return layerIndex >= 0 && layerIndex < _layers.Count && _layers[layerIndex].next != null ? Info(_layers[layerIndex].next) : default;
        }

        public bool IsInTransition(int layerIndex)
        {
            Build();
            return layerIndex >= 0 && layerIndex < _layers.Count && _layers[layerIndex].next != null;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
            => Request(stateNameHash, layer, 0f, false, normalizedTime, true);

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
            => CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset, normalizedTransitionTime);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
            => Request(stateHashName, layer, normalizedTransitionDuration, false, normalizedTimeOffset, true);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset, normalizedTransitionTime);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => Request(stateHashName, layer, fixedTransitionDuration, true, fixedTimeOffset, false);

        // The request takes effect at the animator's next update, as the engine applies it.
        void Request(int hash, int layer, float duration, bool fixedTime, float offset, bool normalizedOffset)
        {
            Build();
            if (layer < 0)
            {
                layer = 0;
                if (_controller != null)
                    for (int i = 0; i < _controller.layers.Count; i++)
                        if (FindState(_controller.layers[i], _layers[i].name, hash) != null) { layer = i; break; }
            }
            if (layer >= _layers.Count) return;
            if (_controller != null && !HasState(layer, hash))
            {
                Debug.LogWarning($"Animator.GotoState: State could not be found ({hash})", this);
                return;
            }
            _layers[layer].pending = (hash, duration, fixedTime, offset, normalizedOffset);
            Hook();
        }

        Playing Resolve(int layer, int hash)
        {
            if (_controller != null && layer < _controller.layers.Count)
            {
                var s = FindState(_controller.layers[layer], _layers[layer].name, hash);
                if (s != null) return Make(_layers[layer].name, s, 0f);
            }
            return new Playing { full = hash, shortHash = hash };
        }

        // ---- update ----
        public void Update(float deltaTime) => Step(deltaTime);

        public void Rebind()
        {
            _built = false;
            Build();
            _deltaPos = Vector3.zero; _deltaRot = Quaternion.identity;
        }

        void Step(float dt)
        {
            Build();
            float sdt = dt * speed;
            foreach (var l in _layers)
            {
                if (l.pending is { } req)
                {
                    l.pending = null;
                    var target = Resolve(_layers.IndexOf(l), req.hash);
                    if (!float.IsNegativeInfinity(req.offset)) target.time = req.normalizedOffset ? req.offset * target.length : req.offset;
                    float fade = req.fixedTime ? req.duration : req.duration * l.current.length;
                    if (fade <= 0f) { l.current = target; l.next = null; }
                    else { l.next = target; l.fadeTime = fade; l.fadeElapsed = 0f; }
                }
                l.current.time += sdt * l.current.speed;
                if (l.next != null)
                {
                    l.next.time += sdt * l.next.speed;
                    l.fadeElapsed += sdt;
                    if (l.fadeElapsed >= l.fadeTime) { l.current = l.next; l.next = null; }
                }
            }

            if (RootMotionSource != null && dt > 0f)
            {
                var (p, r) = RootMotionSource(this, sdt);
                _deltaPos = p; _deltaRot = r;
            }
            else { _deltaPos = Vector3.zero; _deltaRot = Quaternion.identity; }

            if (!SendToScripts("OnAnimatorMove") && applyRootMotion)
            {
                transform.position += _deltaPos;
                transform.rotation = _deltaRot * transform.rotation;
            }
        }

        // Calls a message on this GameObject's enabled MonoBehaviours that define it; true when any did.
        bool SendToScripts(string message)
        {
            bool any = false;
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                if (mb == null || !mb.isActiveAndEnabled) continue;
                var key = (mb.GetType(), message);
                if (!s_messages.TryGetValue(key, out var m))
                    s_messages[key] = m = mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m == null) continue;
                any = true;
                m.Invoke(mb, null);
            }
            return any;
        }

        void Hook()
        {
            if (!s_live.Contains(this)) s_live.Add(this);
            if (s_hooked) return;
            s_hooked = true;
            EngineLoop.PreLateUpdate += () => TickAll(false);
            EngineLoop.FixedStepPhysics += () => TickAll(true);
            EngineLoop.ResetHooks += () => s_live.Clear();
        }

        static void TickAll(bool physics)
        {
            foreach (var a in s_live.ToArray())
            {
                if (a == null) { s_live.Remove(a); continue; }
                if (!a.isActiveAndEnabled) continue;
                bool physicsMode = a.updateMode == AnimatorUpdateMode.AnimatePhysics;
                if (physicsMode != physics) continue;
                a.Step(physics ? Time.fixedDeltaTime : a.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
            }
        }

        internal override void OnEngineEnable() { base.OnEngineEnable(); Hook(); }

        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            Cloner.CopyAllFields(source, this, remap);
            _built = false;   // a copy starts from its controller's defaults
        }

        internal override void OnEngineDisable()
        {
            base.OnEngineDisable();
            s_live.Remove(this);
            if (!keepAnimatorStateOnDisable) _built = false;
        }

        // ---- bones and IK (IK is held as values) ----
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null;
            string want = humanBoneId.ToString(), boneName = null;
            if (_avatar.humanDescription.human != null)
                foreach (var hb in _avatar.humanDescription.human)
                    if (hb.humanName == want) { boneName = hb.boneName; break; }
            return FindBone(transform, boneName, want);
        }

        static Transform FindBone(Transform t, string exact, string suffix)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i);
                if (exact != null ? c.name == exact : c.name == suffix || c.name.EndsWith(":" + suffix) || c.name.EndsWith("_" + suffix)) return c;
                var found = FindBone(c, exact, suffix);
                if (found != null) return found;
            }
            return null;
        }
    }
}
