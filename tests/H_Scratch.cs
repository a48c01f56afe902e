using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using static LevelRig;
public class H_Scratch : EngineTest
{
    [Fact]
    public void Dbg()
    {
        Ground(Vector3.zero, new Vector3(20, 1, 20));
        Build<GameManager>("GameManager", Vector3.zero); var ui = MatchScene.BuildMatchUI();
        var pc = Runner(new Vector3(0, 0.05f, 0));
        EngineLoop.Run(0.5f);
        HudScreen.OfferAction(this, "LAUNCH", () => {});
        HudScreen.ShowChallenge(this, "COIN RUSH AHEAD!", -1f, 0, 0, 0f, "NOTE");
        EngineLoop.Run(0.2f);
        Assert.Fail(MatchUI.Instance?.Router?.Current?.ScreenName + "\n" + UIText.Dump());
    }
}
