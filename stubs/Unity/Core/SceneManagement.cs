// Stand-in for UnityEngine.SceneManagement: scenes are built in code by EngineLoop.SceneBuilder (the start
// or a test) when LoadScene asks for them; the load happens at the start of the next frame, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public string name => SceneManager.NameOf(m_Handle);
        /// <summary>
        /// The path is always built from the scene name under Assets/Scenes, while Unity reports
        /// the scene asset's actual path.
        /// </summary>
        public string path => "Assets/Scenes/" + name + ".unity";
        public GameObject[] GetRootGameObjects() { int h = m_Handle; return EngineLoop.AllGameObjects().Where(g => g._sceneHandle == h && g.transform._parent == null && !g._dontDestroy).ToArray(); }
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static partial class SceneManager
    {
        /// <summary>The scenes in the build settings, in build order (the start sets them).</summary>
        public static string[] BuildScenes = Array.Empty<string>();
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        internal static readonly HashSet<int> s_loaded = new HashSet<int>();
        static int s_nextHandle = 1, s_active;
        internal static int s_loadingHandle;
        internal static bool s_firstLoadDone;
        sealed class Pending { public string name; public LoadSceneMode mode; public AsyncOperation op; }
        static readonly List<Pending> s_pending = new List<Pending>();

        public static event Action<Scene, Scene> activeSceneChanged;

        internal static string NameOf(int handle) => s_names.TryGetValue(handle, out var n) ? n : "";
        internal static Scene SceneForHandle(int handle) => new Scene(handle);
        public static Scene GetActiveScene()
        {
            if (s_active == 0) { s_active = s_nextHandle++; s_names[s_active] = "Untitled"; s_loaded.Add(s_active); }
            return new Scene(s_active);
        }
        public static Scene GetSceneByName(string name) => new Scene(s_loaded.FirstOrDefault(h => NameOf(h) == name));

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_pending.Add(new Pending { name = sceneName, mode = mode });
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            s_pending.Add(new Pending { name = sceneName, mode = mode, op = op });
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            foreach (var g in scene.GetRootGameObjects()) EngineLoop.DestroyNow(g);
            s_loaded.Remove(scene.handle);
            op.Complete();
            return op;
        }

        internal static void ProcessPending()
        {
            foreach (var p in s_pending.ToArray())
            {
                if (p.op != null && !p.op.allowSceneActivation) { p.op.progress = 0.9f; continue; }
                s_pending.Remove(p);
                Load(p);
            }
        }

        static void Load(Pending p)
        {
            var builder = EngineLoop.SceneBuilder;
            if (builder == null)
            {
                Debug.LogError($"Scene '{p.name}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            if (p.mode == LoadSceneMode.Single)
            {
                foreach (var h in s_loaded.ToArray())
                {
                    var s = new Scene(h);
                    foreach (var g in s.GetRootGameObjects()) EngineLoop.DestroyNow(g);
                    s_loaded.Remove(h);
                }
            }
            int handle = s_nextHandle++;
            s_names[handle] = p.name;
            s_loaded.Add(handle);
            var old = s_active;
            if (p.mode == LoadSceneMode.Single) s_active = handle;
            s_loadingHandle = handle;
            bool ok;
            using (EngineLoop.Batch())
            {
                try { ok = builder(p.name); }
                finally { s_loadingHandle = 0; }
            }
            // A name the builder rejects still leaves a new, empty scene loaded. In Single mode
            // that scene is also made active, and the old scenes were already destroyed above.
            // Unity instead logs the error and keeps the current scenes.
            if (!ok)
            {
                Debug.LogError($"Scene '{p.name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            }
            Time.LevelLoaded();
            var scene = new Scene(handle);
            if (p.mode == LoadSceneMode.Single && old != handle) activeSceneChanged?.Invoke(new Scene(old), scene);
            if (!s_firstLoadDone) { s_firstLoadDone = true; RuntimeInit.Run(RuntimeInitializeLoadType.AfterSceneLoad); }
            p.op?.Complete();
        }

        internal static void Reset()
        {
            s_pending.Clear(); s_loaded.Clear(); s_names.Clear(); s_active = 0; s_loadingHandle = 0;
        }
    }
}

namespace UnityEngine
{
    using System.Reflection;
    internal static class RuntimeInit
    {
        static readonly HashSet<RuntimeInitializeLoadType> s_done = new HashSet<RuntimeInitializeLoadType>();
        internal static void ResetForPlay() { s_done.Clear(); UnityEngine.SceneManagement.SceneManager.s_firstLoadDone = false; }
        internal static void Run(RuntimeInitializeLoadType when)
        {
            if (!s_done.Add(when)) return;
            // Only methods in the assembly named Assembly-CSharp are found, while Unity also runs
            // attributed methods in the project's other script assemblies.
            try { Assembly.Load("Assembly-CSharp"); } catch { }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.GetName().Name != "Assembly-CSharp") continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (a == null || a.loadType != when || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                        try { m.Invoke(null, null); } catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
            }
        }
    }
}
