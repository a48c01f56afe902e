// The scenes the game loads, built from the game's real components with their serialized fields set,
// as the Unity player would load them from the build. Each scene's builder lives in its own file.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Scenes
{
    public static bool KeepRunningWithoutInput;
    static readonly Dictionary<string, Action> s_builders = new Dictionary<string, Action>
    {
        ["Splash"] = BuildSplash,
        ["Home"] = HomeScene.Build,
        ["AvatarCustomization"] = CustomizerScene.Build,
        ["Map_2"] = MatchScene.Build,
    };

    /// <summary>Makes the engine build these scenes when the game loads them (the start and the tests).</summary>
    public static void Install()
    {
        SceneManager.BuildScenes = new[] { "Splash", "Home", "AvatarCustomization", "Map_2" };
        EngineLoop.SceneBuilder = name =>
        {
            if (!s_builders.TryGetValue(name, out var build)) return false;
            Debug.Log($"[Player] loading scene {name}");
            build();
            return true;
        };
    }

    /// <summary>The first scene: the splash, or for a dedicated game server (-server) the lobby scene "Home", where
    /// GameServerBootstrap starts the Mirror server on the network rig; a server keeps running without input.</summary>
    public static string First(string[] args)
    {
        if (Array.IndexOf(args ?? Array.Empty<string>(), "-server") < 0) return "Splash";
        KeepRunningWithoutInput = true;
        return "Home";
    }

    static void BuildSplash()
    {
        var go = new GameObject("SplashManager");
        var splash = go.AddComponent<SplashManager>();
        splash.sceneName = "Home";
        splash.nextSceneLoadDelay = 1.5f;
    }
}
