// Test helper: the backend stand-in started in-process on free loopback ports, and an OnlineConfig
// pointing the game at it.
using System;
using UnityEngine;

public sealed class TestBackend : IDisposable
{
    public Backend.Server Server { get; }
    public OnlineConfig Config { get; }

    TestBackend(Action<Backend.BackendSettings> configure)
    {
        Server = Backend.Server.Start(0, 0, configure);
        Config = ScriptableObject.CreateInstance<OnlineConfig>();   // the game's setting, pointed at this server
        JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(System.IO.Path.Combine(Application.dataPath, "Resources", "OnlineConfig.json")), Config);
        Config.laravelBaseUrl = Server.RestBaseUrl;
        Config.nakamaHost = "127.0.0.1";
        Config.nakamaPort = Server.NakamaPort;
        LaravelApi.Configure(Config);
    }

    public static TestBackend Start(Action<Backend.BackendSettings> configure = null) => new TestBackend(configure);

    public void Dispose() => Server.Dispose();
}
