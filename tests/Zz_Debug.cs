using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Cinemachine;
using Xunit;
public class Zz_Debug : EngineTest
{
    [Fact]
    public void Dbg()
    {
        LevelRig.Ground(Vector3.zero, new Vector3(200, 1, 200));
        PlayerPrefab.BuildCameraRig();
        var pc = PlayerPrefab.SpawnOffline(Vector3.zero);
        EngineLoop.Run(0.3f);
        var ax = Object.FindAnyObjectByType<CinemachineInputAxisController>();
        var orbit = Object.FindAnyObjectByType<CinemachineOrbitalFollow>();
        InputDriver.Set("Look", 0, 30);
        EngineLoop.Run(0.2f);
        var look = PlayerPrefab.Actions.FindAction("Look");
        System.IO.File.WriteAllText("/tmp/ei2dbg.txt", $"ax={ax != null} en={ax?.isActiveAndEnabled} ctrls={string.Join(",", ax?.Controllers.Select(c => c.Name + ":" + c.Input.Gain + ":" + (c.Input.InputAction?.action?.enabled) + ":" + c.InputValue) ?? new string[0])} v={orbit.VerticalAxis.Value} look={look.enabled} {look.ReadValue<Vector2>()} mobile={Application.isMobilePlatform}");
    }
}
