// Test helper for the scene pieces (areas E to I): builds a mechanic's object as a level holds it
// (fields set before Awake, as the scene file does), static ground, the runner (offline, or a host with a
// rival), Pip, the platform effects' pools, and reads what was heard.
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

    // Static ground: a square floor `size` across with its top at height y; or 200 m across with its top at `top`.
    public static BoxCollider Ground(float y = 0f, float size = 400f) => Ground(new Vector3(0, y, 0), new Vector3(size, 1, size));
    public static BoxCollider Ground(Vector3 top, string name = "Ground") => Ground(top, new Vector3(200, 1, 200), name);

    // A moving deck: mover + kinematic body + box collider whose top sits at the object's origin.
    public static T Deck<T>(string name, Vector3 pos, Vector3 size, Action<T> set = null) where T : Component
        => Build<T>(name, pos, c => { var b = c.GetComponent<BoxCollider>(); b.size = size; b.center = new Vector3(0, -size.y / 2, 0); set?.Invoke(c); }, typeof(BoxCollider));

    // A lift deck that rises to dest once boarded.
    public static LiftController Lift(Vector3 at, Vector3 dest, Action<LiftController> set = null) => Deck<LiftController>("Lift", at, new Vector3(4, 0.5f, 4), l =>
    {
        l.destination = new GameObject("LiftTop").transform; l.destination.position = dest;
        l.activationDelay = 0.5f; l.riseDuration = 1.5f; l.returnDelay = 0.5f; l.returnDuration = 1f;
        set?.Invoke(l);
    });

    public static bool Near(Vector3 a, Vector3 b, float eps = 0.01f) => (a - b).magnitude < eps;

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

    // The runner settled on a floor 200 m across whose top is at y = 0.
    public static PlayerController FloorRunner(Vector3 at = default)
    {
        Ground(Vector3.zero);
        var pc = Runner(at);
        EngineLoop.Run(0.3f);
        return pc;
    }

    // Host mode on a floor: this process's runner plus a rival racer on a remote connection (id 7), both from the prefab.
    public static (PlayerController host, PlayerController other, Mirror.NetworkConnectionToClient conn) HostAndRival(Vector3 otherAt)
    {
        Ground(Vector3.zero);
        PlayerPrefab.BuildCameraRig();
        var nm = new GameObject("NetworkManager").AddComponent<Mirror.NetworkManager>();
        nm.playerPrefab = PlayerPrefab.Get();
        nm.StartHost();
        EngineLoop.RunUntil(() => PlayerController.Local != null, 2f);
        var conn = new Mirror.NetworkConnectionToClient(7, "10.0.0.7");
        Mirror.NetworkServer.ConnectRemote(conn);
        conn.Receive(new Mirror.ReadyMessage());
        conn.Receive(new Mirror.AddPlayerMessage());
        var other = conn.identity.GetComponent<PlayerController>();
        other.transform.position = otherAt;
        EngineLoop.Run(0.2f);
        return (PlayerController.Local, other, conn);
    }

    /// <summary>Pip as the map holds it: the guide with its body parts, effects, light and emote quad.</summary>
    public static BuddyGuide Buddy(bool robotRig = false)
    {
        var go = new GameObject("Pip");
        go.SetActive(false);
        var guide = go.AddComponent<BuddyGuide>();
        Transform Part(string n, Transform parent) { var t = new GameObject(n).transform; t.SetParent(parent, false); return t; }
        ParticleSystem Fx(string n) { var ps = Part(n, go.transform).gameObject.AddComponent<ParticleSystem>(); var m = ps.main; m.playOnAwake = false; m.maxParticles = 200; var e = ps.emission; e.rateOverTime = 0f; return ps; }
        guide.body = Part("Body", go.transform);
        guide.wings = new[] { Part("WingL", guide.body), Part("WingR", guide.body) };
        guide.eyes = new[] { Part("EyeL", guide.body), Part("EyeR", guide.body) };
        guide.core = Part("Core", guide.body).gameObject.AddComponent<MeshRenderer>();
        guide.halo = Part("Halo", guide.body).gameObject.AddComponent<MeshRenderer>();
        guide.glow = Part("Glow", guide.body).gameObject.AddComponent<Light>();
        guide.trail = Part("Trail", guide.body).gameObject.AddComponent<TrailRenderer>();
        (guide.sparkles, guide.burst, guide.confetti, guide.floorRing, guide.ring) = (Fx("Sparkles"), Fx("Burst"), Fx("Confetti"), Fx("FloorRing"), Fx("Ring"));
        guide.emote = Part("Emote", go.transform).gameObject.AddComponent<MeshRenderer>();
        if (robotRig)
        {
            var rig = go.AddComponent<BuddyRobotRig>();
            rig.core = guide.core;
            rig.moodLights = new Renderer[] { Part("Lamp", guide.body).gameObject.AddComponent<MeshRenderer>() };
            rig.antenna = Part("Antenna", Part("Post", guide.body));
            rig.eyeRig = Part("EyeRig", guide.body);
            rig.thruster = Fx("Thruster");
            rig.jetGlow = Part("JetGlow", guide.body).gameObject.AddComponent<MeshRenderer>();
        }
        go.SetActive(true);
        return guide;
    }

    // The platform effects with their particle pools (children named "~Pool_*").
    public static PlatformVFX Fx() => new GameObject("PlatformVFX").AddComponent<PlatformVFX>();
    public static ParticleSystem Pool(PlatformVFX fx, string name) => fx.transform.Find(name).GetComponent<ParticleSystem>();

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
