// Stand-in for Unity's player loop: object registry, lifecycle messages by name (Awake, OnEnable, Start,
// FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), [DefaultExecutionOrder], coroutines, Invoke,
// deferred Destroy, scene loading through SceneBuilder, and a SynchronizationContext pumped each frame so
// `await` continues on the main thread. Shared by the start (Player/) and the tests.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // ---- subsystem hooks ----------------------------------------------------------------------
        public static event Action EarlyUpdate;
        public static event Action FixedStepBegin;
        public static event Action FixedStepPhysics;
        public static event Action PreLateUpdate;
        public static event Action PostLateUpdate;
        public static event Action ResetHooks;
        /// <summary>Builds the named scene's objects; returns false when the scene is unknown.</summary>
        public static Func<string, bool> SceneBuilder;
        public static Action<GameObject, PrimitiveType> PrimitiveFactory;

        static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Object> s_assets = new List<Object>();
        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        static bool s_liveDirty;
        static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> s_destroyQueue = new List<(Object, float)>();
        static int s_batch;
        static readonly HashSet<GameObject> s_batchDirty = new HashSet<GameObject>();
        static readonly LoopContext s_context = new LoopContext();
        static bool s_initialized;
        internal static Thread MainThread;

        public static IEnumerable<GameObject> AllGameObjects() => s_objects.Where(g => !g._destroyed && !g._isPrefab).ToArray();
        internal static int RootIndex(Transform t) => s_objects.Where(g => g.transform._parent == null).Select(g => g.transform).ToList().IndexOf(t);

        internal static void Register(GameObject go)
        {
            s_objects.Add(go);
            go._sceneHandle = SceneManager.s_loadingHandle != 0 ? SceneManager.s_loadingHandle : SceneManager.GetActiveScene().handle;
            if (s_prefabDepth > 0) go._isPrefab = true;
        }

        // ---- prefabs: objects that hold state but get no messages (assets) ---------------------------
        static int s_prefabDepth;
        /// <summary>Creates a prefab asset root: it and everything built under it until disposed gets no lifecycle.</summary>
        public static IDisposable BuildPrefab(out GameObject root, string name)
        {
            s_prefabDepth++;
            root = new GameObject(name);
            return new Scope(() => s_prefabDepth--);
        }
        public static bool IsPrefab(GameObject go) => go._isPrefab;

        // ---- batching (scene loading, Instantiate): Awake/OnEnable after the whole batch is built -----
        public static IDisposable Batch()
        {
            s_batch++;
            return new Scope(() =>
            {
                if (--s_batch > 0) return;
                var dirty = s_batchDirty.ToArray();
                s_batchDirty.Clear();
                foreach (var go in dirty.OrderBy(g => g._instanceId)) Refresh(go);
            });
        }
        sealed class Scope : IDisposable { readonly Action _a; bool _done; public Scope(Action a) { _a = a; } public void Dispose() { if (_done) return; _done = true; _a(); } }

        internal static void ComponentAdded(Component c)
        {
            if (c._gameObject._isPrefab) return;
            Refresh(c._gameObject);
        }

        /// <summary>Re-evaluates the live state of every component under go and sends Awake/OnEnable/OnDisable.</summary>
        internal static void Refresh(GameObject go)
        {
            if (go._isPrefab || go._destroyed) return;
            if (s_batch > 0) { s_batchDirty.Add(go); return; }
            foreach (var g in go.SelfAndDescendants(true).ToArray()) RefreshOne(g);
        }

        static void RefreshOne(GameObject g)
        {
            bool active = g.activeInHierarchy;
            foreach (var c in g._components.ToArray())
            {
                if (c._destroyed || g._destroyed) continue;
                if (c is MonoBehaviour mb)
                {
                    if (active && !mb._awoken)
                    {
                        mb._awoken = true;
                        SendMessageTo(mb, "Awake", null);
                        if (c._destroyed || !g.activeInHierarchy) continue;
                    }
                    bool want = active && mb.enabled && mb._awoken;
                    if (want && !mb._onEnableCalled)
                    {
                        mb._onEnableCalled = true;
                        s_live.Add(mb); s_liveDirty = true;
                        if (!mb._started && !s_pendingStart.Contains(mb)) s_pendingStart.Add(mb);
                        SetLive(c, true);
                        SendMessageTo(mb, "OnEnable", null);
                    }
                    else if (!want && mb._onEnableCalled)
                    {
                        mb._onEnableCalled = false;
                        s_live.Remove(mb);
                        SetLive(c, false);
                        SendMessageTo(mb, "OnDisable", null);
                    }
                    if (!active) StopCoroutines(mb);
                }
                else
                {
                    bool want = active && (!(c is Behaviour b) || b.enabled);
                    if (want != c._live) SetLive(c, want);
                }
            }
        }

        static void SetLive(Component c, bool live)
        {
            if (c._live == live) return;
            c._live = live;
            try { if (live) c.OnEngineEnable(); else c.OnEngineDisable(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- messages -----------------------------------------------------------------------------
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMethod(Type t, string name)
        {
            if (s_methods.TryGetValue((t, name), out var m)) return m;
            for (var x = t; x != null && x != typeof(MonoBehaviour) && x != typeof(object); x = x.BaseType)
            {
                m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .Where(mi => mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition)
                     .OrderBy(mi => mi.GetParameters().Length).FirstOrDefault();
                if (m != null) break;
            }
            s_methods[(t, name)] = m;
            return m;
        }

        internal static bool SendMessageTo(Object target, string message, object arg)
        {
            var m = FindMethod(target.GetType(), message);
            if (m == null) return false;
            var ps = m.GetParameters();
            try
            {
                object r = m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return true;
        }
        internal static void SendAssetMessage(Object asset, string message) => SendMessageTo(asset, message, null);

        internal static bool SendToBehaviours(GameObject go, string message, object arg, bool enabledOnly)
        {
            bool any = false;
            foreach (var c in go._components.ToArray())
                if (c is MonoBehaviour mb && !mb._destroyed && (!enabledOnly || mb.enabled))
                    any |= SendMessageTo(mb, message, arg);
            return any;
        }
        /// <summary>Sends a physics message (OnTriggerEnter, OnCollisionExit, …) to the MonoBehaviours of go, as the engine does.</summary>
        public static void SendPhysicsMessage(GameObject go, string message, object arg)
        {
            if (go == null || go._destroyed || !go.activeInHierarchy) return;
            SendToBehaviours(go, message, arg, false);
        }

        static void CallAll(string message)
        {
            if (s_liveDirty) { s_live.Sort(CompareOrder); s_liveDirty = false; }
            foreach (var mb in s_live.ToArray())
            {
                if (mb._destroyed || !mb._onEnableCalled || !mb._started) continue;
                SendMessageTo(mb, message, null);
            }
        }
        static readonly Dictionary<Type, int> s_orders = new Dictionary<Type, int>();
        static int OrderOf(Type t)
        {
            if (!s_orders.TryGetValue(t, out var o))
                s_orders[t] = o = (t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
            return o;
        }
        static int CompareOrder(MonoBehaviour a, MonoBehaviour b)
        {
            int c = OrderOf(a.GetType()).CompareTo(OrderOf(b.GetType()));
            // In this stub, scripts with the same DefaultExecutionOrder run in the order their
            // components were created. Unity guarantees no order between such scripts.
            return c != 0 ? c : a._order.CompareTo(b._order);
        }

        static void RunStarts()
        {
            while (s_pendingStart.Count > 0)
            {
                var batch = s_pendingStart.ToList();
                s_pendingStart.Clear();
                batch.Sort(CompareOrder);
                foreach (var mb in batch)
                {
                    if (mb._destroyed || mb._started) continue;
                    if (!mb._onEnableCalled) { continue; }
                    mb._started = true;
                    SendMessageTo(mb, "Start", null);
                }
            }
        }

        // ---- coroutines -----------------------------------------------------------------------------
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            owner._coroutines.Add(c);
            s_coroutines.Add(c);
            c.Advance();
            return c;
        }
        internal static void Forget(Coroutine c) { s_coroutines.Remove(c); c._owner?._coroutines.Remove(c); }
        static void StopCoroutines(MonoBehaviour mb) { foreach (var c in mb._coroutines.ToArray()) c.Stop(); }
        static void ResumeCoroutines(Coroutine.Phase phase)
        {
            foreach (var c in s_coroutines.ToArray())
                if (!c._done && c.ReadyIn(phase)) c.Advance();
        }

        // ---- Invoke ---------------------------------------------------------------------------------
        sealed class Invocation { public MonoBehaviour owner; public string method; public float at; public float repeat; }
        static readonly List<Invocation> s_invokes = new List<Invocation>();
        internal static void AddInvoke(MonoBehaviour mb, string method, float delay, float repeat)
            => s_invokes.Add(new Invocation { owner = mb, method = method, at = Time.time + Mathf.Max(0, delay), repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour mb, string method) => s_invokes.RemoveAll(i => i.owner == (object)mb && (method == null || i.method == method));
        static void RunInvokes()
        {
            foreach (var i in s_invokes.ToArray())
            {
                if (i.owner._destroyed) { s_invokes.Remove(i); continue; }
                if (Time.time < i.at || !i.owner.isActiveAndEnabled && i.repeat < 0 && !i.owner.gameObject.activeInHierarchy) continue;
                if (i.repeat > 0) i.at += i.repeat; else s_invokes.Remove(i);
                var m = FindMethod(i.owner.GetType(), i.method);
                if (m == null) { Debug.LogError($"Trying to Invoke method: {i.owner.GetType().Name}.{i.method} couldn't be called."); continue; }
                SendMessageTo(i.owner, i.method, null);
            }
        }

        // ---- destroy --------------------------------------------------------------------------------
        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj._destroyQueued && delay <= 0) return;
            if (delay <= 0) obj._destroyQueued = true;
            s_destroyQueue.Add((obj, Time.time + delay));
        }
        static void RunDestroys(bool all)
        {
            var due = s_destroyQueue.Where(d => all || d.at <= Time.time).ToList();
            foreach (var d in due) s_destroyQueue.Remove(d);
            foreach (var d in due) DestroyNow(d.obj);
        }
        internal static void DestroyNow(Object obj)
        {
            if (obj == null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                    bool wasActive = go.activeInHierarchy;
                    foreach (var c in go._components.ToArray().Reverse()) DestroyComponent(c, wasActive);
                    go._destroyed = true;
                    go.transform._parent?._children.Remove(go.transform);
                    s_objects.Remove(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c, c.gameObject.activeInHierarchy);
                    c.gameObject._components.Remove(c);
                    break;
                default:
                    obj._destroyed = true;
                    s_assets.Remove(obj);
                    SendMessageTo(obj, "OnDisable", null);
                    SendMessageTo(obj, "OnDestroy", null);
                    break;
            }
        }
        static void DestroyComponent(Component c, bool wasActive)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb._onEnableCalled) { mb._onEnableCalled = false; s_live.Remove(mb); SendMessageTo(mb, "OnDisable", null); }
                StopCoroutines(mb);
                s_invokes.RemoveAll(i => i.owner == (object)mb);
                if (mb._awoken) SendMessageTo(mb, "OnDestroy", null);
            }
            SetLive(c, false);
            try { c.OnEngineDestroy(); } catch (Exception e) { Debug.LogException(e); }
            c._destroyed = true;
            s_pendingStart.Remove(c as MonoBehaviour);
        }

        // ---- main-thread queue and SynchronizationContext --------------------------------------------
        sealed class LoopContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<(SendOrPostCallback, object)> Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            public override void Post(SendOrPostCallback d, object state) => Queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread) d(state);
                else { using var done = new ManualResetEventSlim(); Queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state)); done.Wait(); }
            }
            public override SynchronizationContext CreateCopy() => this;
            public void Pump()
            {
                int n = Queue.Count;
                while (n-- > 0 && Queue.TryDequeue(out var w))
                {
                    try { w.Item1(w.Item2); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
        public static void Post(Action action) => s_context.Post(_ => action(), null);

        /// <summary>Makes the calling thread the main thread and installs the loop's SynchronizationContext.</summary>
        public static void Initialize()
        {
            MainThread = Thread.CurrentThread;
            SynchronizationContext.SetSynchronizationContext(s_context);
            if (s_initialized) return;
            s_initialized = true;
            RuntimeInit.Run(RuntimeInitializeLoadType.SubsystemRegistration);
            RuntimeInit.Run(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RuntimeInit.Run(RuntimeInitializeLoadType.BeforeSplashScreen);
            RuntimeInit.Run(RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        // ---- the frame ---------------------------------------------------------------------------------
        public static void Step(float dt = 1f / 60f)
        {
            if (MainThread != Thread.CurrentThread || SynchronizationContext.Current != s_context) { MainThread = Thread.CurrentThread; SynchronizationContext.SetSynchronizationContext(s_context); }
            if (!s_initialized) Initialize();
            SceneManager.ProcessPending();
            Time.BeginFrame(dt);
            RunStarts();
            // fixed steps
            int steps = 0;
            // This stub runs at most 20 fixed steps in one frame, then drops the rest of the
            // backlog by moving the fixed clock up to the frame time. Unity has no such step
            // count; it limits catch-up with Time.maximumDeltaTime instead.
            while (Time.timeScale > 0 && Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-6f && steps++ < 20)
            {
                Time.BeginFixed();
                FixedStepBegin?.Invoke();
                CallAll("FixedUpdate");
                FixedStepPhysics?.Invoke();
                ResumeCoroutines(Coroutine.Phase.Fixed);
                Time.EndFixed();
            }
            if (steps >= 20) Time.s_fixedTime = Time.s_time;
            s_context.Pump();
            EarlyUpdate?.Invoke();
            RunStarts();
            CallAll("Update");
            RunInvokes();
            ResumeCoroutines(Coroutine.Phase.Update);
            s_context.Pump();
            PreLateUpdate?.Invoke();
            CallAll("LateUpdate");
            PostLateUpdate?.Invoke();
            ResumeCoroutines(Coroutine.Phase.EndOfFrame);
            RunDestroys(false);
            Time.EndFrame();
        }
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            int frames = Mathf.Max(1, Mathf.CeilToInt(seconds / dt - 1e-4f));
            for (int i = 0; i < frames; i++) Step(dt);
        }
        /// <summary>Steps frames until cond is true; false if timeoutSeconds of unscaled time pass first.</summary>
        public static bool RunUntil(Func<bool> cond, float timeoutSeconds = 10f, float dt = 1f / 60f)
        {
            var start = Time.unscaledTime;
            var wall = System.Diagnostics.Stopwatch.StartNew();
            while (!cond())
            {
                if (Time.unscaledTime - start > timeoutSeconds && wall.Elapsed.TotalSeconds > Math.Min(timeoutSeconds, 5)) return false;
                Step(dt);
                if (s_context.Queue.IsEmpty) Thread.Sleep(0);
            }
            return true;
        }

        /// <summary>Destroys every object and clears all engine state (tests call it between cases).</summary>
        public static void Reset()
        {
            // Work handed to the main thread (a finished request's continuation, and what it hands on) is never
            // dropped: lost, it would leave a static's pending task unfinished for good in the process. What is
            // there runs now; what arrives later runs in the next frames.
            for (int i = 0; i < 8 && !s_context.Queue.IsEmpty; i++) s_context.Pump();
            foreach (var go in s_objects.ToArray()) if (!go._destroyed && go.transform._parent == null) DestroyNow(go);
            s_objects.Clear(); s_assets.Clear(); s_live.Clear(); s_pendingStart.Clear(); s_destroyQueue.Clear();
            s_coroutines.Clear(); s_invokes.Clear(); s_batchDirty.Clear(); s_batch = 0; s_prefabDepth = 0;
            Time.Reset();
            SceneManager.Reset();
            PlayerPrefs.ResetInMemory();
            Resources.Reset();
            ResetHooks?.Invoke();
            // The next frame is a new play session: the [RuntimeInitializeOnLoadMethod] hooks run again, as
            // Unity runs them on entering play mode without a domain reload (the scripts' statics stay).
            s_initialized = false;
            RuntimeInit.ResetForPlay();
        }
    }

    /// <summary>Components that tick once a frame before LateUpdate while they are in the set, as the engine's audio,
    /// video and particle systems run; a destroyed one drops out, and the set empties when the engine resets.</summary>
    internal sealed class LiveSet<T> where T : Object
    {
        readonly List<T> _live = new List<T>();
        readonly Action<T> _tick;
        bool _hooked;

        public LiveSet(Action<T> tick) => _tick = tick;

        public void Add(T item)
        {
            if (!_live.Contains(item)) _live.Add(item);
            if (_hooked) return;
            _hooked = true;
            EngineLoop.PreLateUpdate += TickAll;
            EngineLoop.ResetHooks += _live.Clear;
        }

        public void Remove(T item) => _live.Remove(item);

        void TickAll()
        {
            foreach (var item in _live.ToArray())
            {
                if (item == null) { _live.Remove(item); continue; }
                _tick(item);
            }
        }
    }
}
