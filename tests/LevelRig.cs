// Test helper for the level mechanics (areas G, H): builds a mechanic's object as a level holds it
// (fields set before Awake, as the scene file does), static ground, and reads what was heard.
using System;
using System.Linq;
using UnityEngine;

public static class LevelRig
{
    // The mechanic's GameObject with its components; `set` fills its serialized fields and children
    // before the engine sends Awake/OnEnable (as loading a scene does).
    public static T Build<T>(string name, Vector3 pos, Action<T> set = null, params Type[] extra) where T : Component
    {
        T c;
        using (EngineLoop.Batch())
        {
            var go = new GameObject(name);
            go.transform.position = pos;
            foreach (var t in extra) go.AddComponent(t);
            c = go.AddComponent<T>();
            set?.Invoke(c);
        }
        return c;
    }

    public static T Set<T>(T c, string field, object value) => Serialized.Set(c, field, value);

    public static Transform Child(Component parent, string name, Vector3 localPos)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent.transform, false);
        t.localPosition = localPos;
        return t;
    }

    // Static ground: a box collider with its top face at `top`.
    public static BoxCollider Ground(Vector3 top, Vector3 size, string name = "Ground")
    {
        var go = new GameObject(name);
        go.transform.position = top - Vector3.up * size.y * 0.5f;
        var b = go.AddComponent<BoxCollider>();
        b.size = size;
        return b;
    }

    // A library sound ("coin", "trap_snap" ...) is playing on some source (AudioManager plays "sfx_<name>[_n]").
    public static bool Heard(string sfx) => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
        .Any(s => s.isPlaying && ((s.clip != null && Named(s.clip, sfx)) || s.OneShots.Any(o => Named(o.clip, sfx))));

    static bool Named(AudioClip c, string sfx) => c != null && (c.name == "sfx_" + sfx || c.name.StartsWith("sfx_" + sfx + "_") || c.name == sfx);

    // The real runner, offline (drives itself as the local player), standing at pos.
    public static PlayerController Runner(Vector3 pos) => PlayerPrefab.SpawnOffline(pos, Quaternion.identity);
}
