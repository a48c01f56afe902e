// Test helper for the level mechanics (areas G, H): builds a mechanic's object as a level holds it
// (fields set before Awake, as the scene file does), static ground, and reads what was heard.
using System;
using System.Collections.Generic;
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

    // A library sound ("coin", "trap_snap" ...) was played since the test began (AudioManager plays "sfx_<name>[_n]").
    public static bool Heard(string sfx) { Listen(); Ears(); return s_heard.Any(c => c == "sfx_" + sfx || c.StartsWith("sfx_" + sfx + "_") || c == sfx); }

    static readonly HashSet<string> s_heard = new HashSet<string>();
    static bool s_listening;
    public static void Listen()
    {
        if (s_listening) return;
        s_listening = true;
        EngineLoop.PostLateUpdate += Ears;
        EngineLoop.ResetHooks += s_heard.Clear;
    }
    static void Ears()
    {
        foreach (var s in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
        {
            if (s.isPlaying && s.clip != null) s_heard.Add(s.clip.name);
            foreach (var o in s.OneShots) if (o.clip != null) s_heard.Add(o.clip.name);
        }
    }

    // The real runner, offline (drives itself as the local player), standing at pos.
    public static PlayerController Runner(Vector3 pos, float yaw = 0f)
    {
        if (Camera.main == null) PlayerPrefab.BuildCameraRig();
        var pc = PlayerPrefab.SpawnOffline(pos, Quaternion.Euler(0f, yaw, 0f));
        EngineLoop.Step();                                   // Start: it takes its input and the camera
        return pc;
    }

    // The runner as a LAN host's own player: server + local client in this process (NetworkTime runs).
    public static PlayerController HostRunner(Vector3 pos, float yaw = 0f)
    {
        if (Camera.main == null) PlayerPrefab.BuildCameraRig();
        Mirror.NetworkServer.Listen(4);
        Mirror.NetworkClient.ConnectHost();
        var go = UnityEngine.Object.Instantiate(PlayerPrefab.Get(), pos, Quaternion.Euler(0f, yaw, 0f));
        Mirror.NetworkServer.AddPlayerForConnection(Mirror.NetworkServer.localConnection, go);
        EngineLoop.Step();
        return go.GetComponent<PlayerController>();
    }
}
