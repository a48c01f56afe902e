// Test helper: a clean engine per test (fresh loop, objects, time and a fresh data folder for PlayerPrefs).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class EngineTest : IDisposable
{
    protected EngineTest()
    {
        EngineLoop.Reset();
        Application.dataPath = Path.GetFullPath(typeof(EngineTest).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Assets").Value);
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        EngineLoop.SceneBuilder = null;
        EngineLoop.Initialize();
    }

    public virtual void Dispose() => EngineLoop.Reset();
}
