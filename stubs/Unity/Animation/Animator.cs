// Stand-in for UnityEngine.Animator and its companions (AnimatorStateInfo, AnimatorControllerParameter,
// RuntimeAnimatorController, Avatar, HumanBodyBones, culling/update modes): parameters, layers and the
// current/next state per layer held as state; time advances each animator update, the controller's transitions
// are taken and the root motion of what it plays goes to OnAnimatorMove or the transform. Poses nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only AlwaysAnimate exists here, where Unity also has CullUpdateTransforms and
    /// CullCompletely; this stub never culls, whatever the mode.
    /// </summary>
    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    /// <summary>
    /// Unity also has an Int type (3); this stub has no integer parameters and no SetInteger or
    /// GetInteger.
    /// </summary>
    public enum AnimatorControllerParameterType { Float = 1, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public bool defaultBool;
        public int nameHash => Animator.StringToHash(name);
    }

    public partial struct AnimatorStateInfo
    {
        internal int _fullPath, _short;
        internal float _normalized;
        public int shortNameHash => _short;
        public float normalizedTime => _normalized;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == _fullPath || h == _short; }
    }

    /// <summary>
    /// The controller asset, as <see cref="Load"/> reads it from Assets/Animation/&lt;name&gt;.json (or a test fills
    /// it): its layers (each with its states), parameters and transitions, and the root motion its clips give. A
    /// state's length is its clip's length in seconds; a one-shot's exit is where its exit-time transition goes.
    /// A transition goes on a set trigger to its state (and uses the trigger up), or on a true bool from a looping
    /// state into its group (at <c>to</c>) and on a false one back out of it. A root-motion entry moves the root
    /// while its bool holds or layer 0 plays one of its states, along each axis at the speed its curve gives for
    /// the parameter's value (the blend of the clips' root speeds).
    /// </summary>
    public partial class RuntimeAnimatorController : Object
    {
        [Serializable] public partial class State { public string name; public string tag; public float length = 1f; public bool loop = true; public float speed = 1f; public string exit; }
        [Serializable] public partial class Layer { public string name; public float defaultWeight; public string defaultState; public List<State> states = new List<State>(); }
        [Serializable] public partial class Transition { public string trigger; public string @bool; public string to; public string layer; public string[] group; public string back; }
        [Serializable] public partial class Axis { public string param; public string dir = "forward"; public float[][] curve; }
        [Serializable] public partial class RootMotion { public string when; public string[] states; public Axis[] axes; }

        public List<Layer> layers = new List<Layer>();
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public List<Transition> transitions = new List<Transition>();
        public List<RootMotion> rootMotion = new List<RootMotion>();

        static readonly Dictionary<string, RuntimeAnimatorController> s_loaded = new Dictionary<string, RuntimeAnimatorController>();

        /// <summary>The controller asset Assets/Animation/&lt;name&gt;.json, read once.</summary>
        public static RuntimeAnimatorController Load(string name)
        {
            if (s_loaded.TryGetValue(name, out var c) && c != null) return c;
            c = new RuntimeAnimatorController { name = name };
            JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(Application.dataPath, "Animation", name + ".json")), c);
            return s_loaded[name] = c;
        }
    }

    public partial struct HumanBone { public string boneName; public string humanName; }
    public partial struct HumanDescription { public HumanBone[] human; }

    public partial class Avatar : Object
    {
        public bool isHuman;
        public HumanDescription humanDescription;
    }

    /// <summary>
    /// Only Hips is listed, where Unity names every humanoid bone, so GetBoneTransform can only be
    /// asked for the hips in this stub.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips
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
        class Param { public float f; public bool b; public float vel; }
        class Playing { public int full, shortHash; public float length = 1f, speed = 1f, time; public bool loop = true; }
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
                    _params[p.nameHash] = new Param { f = p.defaultFloat, b = p.defaultBool };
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
            full = StringToHash(layerName + "." + s.name), shortHash = StringToHash(s.name),
            length = s.length > 0f ? s.length : 1f, loop = s.loop, speed = s.speed, time = time,
        };

        // ---- parameters ----
        Param Get(int id, AnimatorControllerParameterType type, bool create)
        {
            Build();
            if (_params.TryGetValue(id, out var p)) return p;
            // With no controller, this stub makes the parameter on first set and keeps its value,
            // where Unity stores nothing and warns that no controller is playing. The type
            // argument is never read, so SetBool on a float parameter writes that parameter's bool
            // slot, where Unity checks the parameter's type.
            if (_controller == null && create)
            {
                p = new Param();
                _params[id] = p;
                return p;
            }
            if (create && _warned.Add(id)) Debug.LogWarning($"Parameter '{id}' does not exist.", this);
            return null;
        }

        public void SetFloat(int id, float value) { var p = Get(id, AnimatorControllerParameterType.Float, true); if (p != null) { p.f = value; p.vel = 0f; } }
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            var p = Get(id, AnimatorControllerParameterType.Float, true);
            if (p == null) return;
            if (dampTime <= 0f || deltaTime <= 0f) { p.f = dampTime <= 0f ? value : p.f; return; }
            p.f = Mathf.SmoothDamp(p.f, value, ref p.vel, dampTime, float.PositiveInfinity, deltaTime);
        }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Get(id, AnimatorControllerParameterType.Float, false)?.f ?? 0f;

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) { var p = Get(id, AnimatorControllerParameterType.Bool, true); if (p != null) p.b = value; }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get(id, AnimatorControllerParameterType.Bool, false)?.b ?? false;

        // A trigger stays set until a transition uses it up or a script resets it.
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
            _fullPath = p.full, _short = p.shortHash, _normalized = p.length > 0f ? p.time / p.length : 0f,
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

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
            => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset, normalizedTransitionTime);
        /// <summary>
        /// The normalizedTransitionTime argument is ignored here, so the fade always starts from
        /// its beginning; Unity uses it as the point in the transition to start from.
        /// </summary>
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

            _deltaPos = Vector3.zero; _deltaRot = Quaternion.identity;
            if (_controller != null && dt > 0f)
            {
                Transitions();
                _deltaPos = RootMotion(sdt);
            }

            if (!SendToScripts("OnAnimatorMove") && applyRootMotion)
            {
                transform.position += _deltaPos;
                transform.rotation = _deltaRot * transform.rotation;
            }
        }

        // The controller's transitions, per layer not already fading: a set trigger goes to its state and is used
        // up; a finished one-shot goes on to its exit; on layer 0 a true bool leads from a looping state into its
        // group, a false one back out of it. Each takes effect at the next update, as a requested state does.
        void Transitions()
        {
            var c = _controller;
            for (int layer = 0; layer < c.layers.Count; layer++)
            {
                if (IsInTransition(layer)) continue;
                string layerName = c.layers[layer].name;
                var info = GetCurrentAnimatorStateInfo(layer);
                RuntimeAnimatorController.State current = null;
                foreach (var s in c.layers[layer].states)
                    if (info.IsName(s.name)) { current = s; break; }

                string nextState = null;
                foreach (var t in c.transitions)
                    if (t.trigger != null && (t.layer ?? c.layers[0].name) == layerName && GetBool(t.trigger))
                    { ResetTrigger(t.trigger); nextState = t.to; break; }
                if (nextState == null && current != null && current.exit != null)
                {
                    if (info.normalizedTime >= 1f) nextState = current.exit;
                }
                else if (nextState == null && layer == 0)
                {
                    bool held = false, inAnyGroup = false;
                    foreach (var t in c.transitions)
                        if (t.@bool != null && current != null && t.group != null && Array.IndexOf(t.group, current.name) >= 0)
                        { inAnyGroup = true; if (GetBool(t.@bool)) held = true; }
                    if (!held)
                    {
                        foreach (var t in c.transitions)
                            if (t.@bool != null && t.to != null && GetBool(t.@bool)) { nextState = t.to; break; }
                        if (nextState == null && inAnyGroup)
                            foreach (var t in c.transitions)
                                if (t.@bool != null && t.group != null && Array.IndexOf(t.group, current.name) >= 0) { nextState = t.back; break; }
                    }
                }
                if (nextState != null && (current == null || nextState != current.name)) CrossFadeInFixedTime(nextState, 0.1f, layer);
            }
        }

        // This step's root motion: the first entry whose bool holds or whose states include what layer 0 plays.
        Vector3 RootMotion(float dt)
        {
            var info = GetCurrentAnimatorStateInfo(0);
            foreach (var m in _controller.rootMotion)
            {
                bool match = m.when != null && GetBool(m.when);
                if (!match && m.states != null)
                    foreach (var st in m.states) if (info.IsName(st)) { match = true; break; }
                if (!match) continue;
                Vector3 local = Vector3.zero;
                foreach (var a in m.axes)
                {
                    float v = GetFloat(a.param);
                    float speed = Math.Sign(v) * Evaluate(a.curve, Math.Abs(v));
                    local += (a.dir == "right" ? Vector3.right : a.dir == "up" ? Vector3.up : Vector3.forward) * speed;
                }
                return transform.rotation * local * dt;
            }
            return Vector3.zero;
        }

        // The curve's points joined by straight lines, held flat past its ends.
        static float Evaluate(float[][] curve, float x)
        {
            if (curve == null || curve.Length == 0) return 0f;
            if (x <= curve[0][0]) return curve[0][1];
            for (int i = 1; i < curve.Length; i++)
                if (x <= curve[i][0])
                    return Mathf.Lerp(curve[i - 1][1], curve[i][1], Mathf.InverseLerp(curve[i - 1][0], curve[i][0], x));
            return curve[curve.Length - 1][1];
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
            // Unity returns the bone from the avatar's own skeleton mapping. This stub instead
            // searches the descendants of this transform by name. With no mapping entry it accepts
            // a name equal to the bone's enum name or ending in ":" or "_" plus it, and it never
            // matches the root itself.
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
