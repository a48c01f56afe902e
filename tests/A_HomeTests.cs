using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class A_HomeTests : EngineTest
{
    [Fact]
    public void A1_SplashManager_LoadsNextSceneAfterDelay()
    {
        string built = null;
        EngineLoop.SceneBuilder = n => { built = n; return true; };
        var splash = new GameObject("Splash").AddComponent<SplashManager>();
        splash.sceneName = "Home";
        splash.nextSceneLoadDelay = 1f;
        EngineLoop.Run(0.9f);
        Assert.Null(built);
        EngineLoop.Run(0.2f);
        Assert.Equal("Home", built);
        Assert.Equal("Home", SceneManager.GetActiveScene().name);
    }
}
