// Test helper: a clean engine per test (fresh loop, objects, time and a fresh data folder for PlayerPrefs),
// with the waits and UI reads every area's tests use.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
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

    /// <summary>Runs the loop until the condition holds; fails the test when it does not within `seconds` of game time.
    /// A frame at most every millisecond gives the backend's own clock (its matchmaker ticks every 250 ms) real time.</summary>
    protected static void Until(Func<bool> condition, float seconds = 5f) =>
        Assert.True(EngineLoop.RunUntil(() => { System.Threading.Thread.Sleep(1); return condition(); }, seconds), "timed out");

    protected static T Wait<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        return task.GetAwaiter().GetResult();
    }

    protected static void Wait(Task task)
    {
        Until(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>The shown element called name on any live panel, front-most first; null when none is shown.</summary>
    protected static VisualElement Shown(string name) =>
        UIText.Roots.Reverse().Select(r => UIText.Find(r, name)).FirstOrDefault(e => e != null && UIText.Dump(e).Length > 0);

    protected static string Text(string name) => (Shown(name) as TextElement)?.text;
    protected static string Text(VisualElement root, string name) => root.Q<TextElement>(name)?.text;
    protected static bool Hidden(VisualElement e) => e.resolvedStyle.display == DisplayStyle.None;

    /// <summary>Map_2 from the Player's scene table (no backend) in the given mode, the intro skipped, the HUD up.</summary>
    protected static PlayerController StartMap(GameMode mode = GameMode.Solo)
    {
        PlayerPrefs.SetInt("settings.languageChosen", 1);
        Scenes.Install();
        GlobalScript.CurrentGameMode = mode;
        SceneManager.LoadScene("Map_2");
        return SkipToHud();
    }

    /// <summary>A LAN host from the Player's discovery buttons: server and client in this process, on Map_2.</summary>
    protected static void LanHost(bool autoCreatePlayer = true)
    {
        Scenes.Install();
        NetworkRig.BuildLan();
        Mirror.NetworkManager.singleton.autoCreatePlayer = autoCreatePlayer;
        EngineLoop.Step();
        Assert.True(Screens.Click("LanHost"));
        Until(() => Mirror.NetworkClient.localPlayer != null && SceneManager.GetActiveScene().name == "Map_2");
    }

    /// <summary>The match scene loading: its runner in, the intro skipped, the HUD up.</summary>
    protected static PlayerController SkipToHud()
    {
        Until(() => MatchUI.Instance?.Router != null && MatchSession.Player != null);
        Until(() => UIText.Click("SkipIntro") || MatchUI.Instance.Router.Current?.ScreenName == "Hud", 8f);
        Until(() => MatchUI.Instance.Router.Current?.ScreenName == "Hud" && !MatchUI.Instance.Router.IsSwitching);
        return MatchSession.Player;
    }
}
