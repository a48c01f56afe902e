// Stand-in for Kinematic Character Controller's KinematicCharacterSystem: runs the simulation once per fixed
// step, hooked on EngineLoop.FixedStepBegin (before the FixedUpdate messages, as KCC's system runs early):
// first every PhysicsMover asks its IMoverController for its goal pose and moves there, then every motor
// runs its character update (carried by the mover it stands on, grounding, rotation, velocity, move).
// Physics (rigidbodies, trigger/collision messages) follows later in the same step on FixedStepPhysics.
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController
{
    internal static class KinematicCharacterSystem
    {
        internal static readonly List<PhysicsMover> Movers = new List<PhysicsMover>();
        internal static readonly List<KinematicCharacterMotor> Motors = new List<KinematicCharacterMotor>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Install()
        {
            EngineLoop.FixedStepBegin += Simulate;
            EngineLoop.ResetHooks += () => { Movers.Clear(); Motors.Clear(); };
        }

        internal static void Simulate()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var m in Movers.ToArray())
                if (m != null && m.isActiveAndEnabled) m.Simulate(dt);
            foreach (var c in Motors.ToArray())
                if (c != null && c.isActiveAndEnabled) c.Simulate(dt);
        }
    }
}
