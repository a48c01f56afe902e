using UnityEngine;

/// <summary>
/// Something that takes over the runner's motion for a while (a catapult flight,
/// a trap's hold). While it is engaged, PlayerController asks it for the velocity
/// and rotation each motor update instead of computing its own.
/// </summary>
public interface IScriptedMotion
{
    void ScriptedVelocity(ref Vector3 velocity, float deltaTime);
    void ScriptedRotation(ref Quaternion rotation, float deltaTime);
}
