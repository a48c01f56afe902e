// Area I tests: the buddy guide, its routes, beacons and checkpoints, driven through the loop with the real runner.
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

public class I_GuideTests : EngineTest
{
    readonly ITestOutputHelper _out;
    public I_GuideTests(ITestOutputHelper o) { _out = o; }

    static GameObject Ground(Vector3 center, Vector3 size)
    {
        var g = new GameObject("Ground");
        g.transform.position = center;
        g.AddComponent<BoxCollider>().size = size;
        return g;
    }

    [Fact]
    public void Probe()
    {
        Ground(new Vector3(0, -0.5f, 0), new Vector3(200, 1, 200));
        var pc = PlayerPrefab.SpawnOffline(new Vector3(0, 0.05f, 0));
        EngineLoop.Run(0.5f);
        _out.WriteLine($"local={PlayerController.Local == pc} grounded={pc.IsGrounded} pos={pc.transform.position}");
        InputDriver.Set("Move", 0, 1);
        EngineLoop.Run(1f);
        _out.WriteLine($"pos={pc.transform.position} vel={pc.CurrentVelocity}");
        InputDriver.Release("Move");
    }
}
