// Stand-in for Kinematic Character Controller's PhysicsMover: a kinematic body that asks its IMoverController
// for a goal pose every fixed step and moves there; characters standing on it
// are carried by the same displacement (see KinematicCharacterSystem).
using UnityEngine;

namespace KinematicCharacterController
{
    [RequireComponent(typeof(Rigidbody))]
    public partial class PhysicsMover : MonoBehaviour
    {
        public IMoverController MoverController;

        bool _init;
        Vector3 _pos, _written;
        Quaternion _rot, _writtenRot;
        // Pose at the start of the current step and the change made in it, for carrying riders.
        internal Vector3 StepStartPosition;
        internal Quaternion StepDeltaRotation = Quaternion.identity;
        internal bool MovedThisStep;
        bool _teleported;

        public Vector3 TransientPosition { get { Sync(); return _pos; } }
        public Quaternion TransientRotation { get { Sync(); return _rot; } }

        public void SetPosition(Vector3 position) { Sync(); _pos = position; Write(); _teleported = true; }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { Sync(); _pos = position; _rot = rotation; Write(); _teleported = true; }

        // The transient pose follows the transform whenever something else moved the transform.
        void Sync()
        {
            var t = transform;
            if (!_init || (t.position - _written).sqrMagnitude > 1e-10f || t.rotation != _writtenRot)
            {
                _pos = t.position; _rot = t.rotation; _written = _pos; _writtenRot = _rot; _init = true;
            }
        }

        void Write()
        {
            transform.SetPositionAndRotation(_pos, _rot);
            _written = transform.position; _writtenRot = transform.rotation;
        }

        // Riders are carried from the pose last written here to the new one, so a move of the transform
        // by something else (a parent rig, a script) carries them too; SetPosition/SetRotation teleport.
        internal void Simulate(float dt)
        {
            if (!_init) Sync();
            Vector3 from = _written;
            Quaternion fromRot = _writtenRot;
            Sync();
            Vector3 goal = _pos;
            Quaternion goalRot = _rot;
            if (MoverController != null && dt > 0f)
            {
                _teleported = false;
                MoverController.UpdateMovement(out goal, out goalRot, dt);
                Sync();
                if (_teleported) { from = _pos; fromRot = _rot; }
            }
            StepStartPosition = from;
            StepDeltaRotation = goalRot * Quaternion.Inverse(fromRot);
            MovedThisStep = goal != from || goalRot != fromRot;
            _pos = goal; _rot = goalRot;
            Write();
        }

        internal override void OnEngineEnable()
        {
            var rb = GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
            Sync();
            if (!KinematicCharacterSystem.Movers.Contains(this)) KinematicCharacterSystem.Movers.Add(this);
        }
        internal override void OnEngineDisable() => KinematicCharacterSystem.Movers.Remove(this);
        internal override void OnEngineDestroy() => KinematicCharacterSystem.Movers.Remove(this);
    }
}
