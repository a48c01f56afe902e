// Stand-in for Kinematic Character Controller's KinematicCharacterMotor: a capsule character moved by its
// ICharacterController each fixed step. Per step (see KinematicCharacterSystem for the order):
// BeforeCharacterUpdate -> carried by the PhysicsMover (or body) it stands on -> pushed out of overlaps ->
// ground probe (stable when the normal is within MaxStableSlopeAngle; snaps down onto stable ground) ->
// PostGroundingUpdate -> UpdateRotation -> UpdateVelocity -> swept move that slides along what it hits and
// steps up low ledges -> AfterCharacterUpdate. The transform is set to the transient pose at the end.
using System;
using UnityEngine;

namespace KinematicCharacterController
{
    [RequireComponent(typeof(CapsuleCollider))]
    public partial class KinematicCharacterMotor : MonoBehaviour
    {
        const float Skin = 0.01f;            // gap kept between the capsule and what it touches
        const float Backstep = 0.1f;         // ground probes start this far up
        const float AirProbe = 0.02f;        // probe length while not on stable ground
        const int MaxMoveIterations = 5;

        // Inspector settings (as the scene sets them).
        public CapsuleCollider Capsule;
        public float CapsuleRadius = 0.5f;
        public float CapsuleHeight = 2f;
        public float CapsuleYOffset = 1f;
        public float MaxStableSlopeAngle = 60f;
        public LayerMask StableGroundLayers = -1;
        public LayerMask CollidableLayers = -1;
        public float MaxStepHeight = 0.5f;
        public float GroundDetectionExtraDistance = 0f;
        public bool PreserveAttachedRigidbodyMomentum = true;

        public ICharacterController CharacterController;
        public CharacterGroundingReport GroundingStatus;
        public CharacterGroundingReport LastGroundingStatus;
        public Vector3 BaseVelocity;

        bool _init, _dimsApplied;
        Vector3 _pos, _written;
        Quaternion _rot = Quaternion.identity, _writtenRot = Quaternion.identity;
        bool _solveGrounding = true, _solveMovement = true;
        bool _mustUnground;
        float _mustUngroundTime;
        Vector3 _attachedVelocity;

        public Vector3 TransientPosition { get { Sync(); return _pos; } }
        public Quaternion TransientRotation { get { Sync(); return _rot; } }
        public Vector3 CharacterUp => TransientRotation * Vector3.up;
        public Vector3 CharacterForward => TransientRotation * Vector3.forward;
        public Rigidbody AttachedRigidbody { get; private set; }
        public Vector3 Velocity => BaseVelocity + _attachedVelocity;

        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            CapsuleRadius = Math.Max(0f, radius);
            CapsuleHeight = Math.Max(height, CapsuleRadius * 2f);
            CapsuleYOffset = yOffset;
            if (Capsule == null) Capsule = GetComponent<CapsuleCollider>();
            if (Capsule != null)
            {
                Capsule.radius = CapsuleRadius;
                Capsule.height = CapsuleHeight;
                Capsule.center = new Vector3(0f, CapsuleYOffset, 0f);
                Capsule.direction = 1;
            }
        }

        /// <summary>
        /// bypassInterpolation is ignored in this stub, which never interpolates. In the real
        /// motor, a true value also resets the pose that interpolation starts from, so the
        /// character does not visibly glide to the new position.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) { Sync(); _pos = position; Write(); }
        public void SetRotation(Quaternion rotation, bool bypassInterpolation = true) { Sync(); _rot = rotation; Write(); }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true) { Sync(); _pos = position; _rot = rotation; Write(); }
        public void SetTransientPosition(Vector3 newPos) { Sync(); _pos = newPos; }

        public void ForceUnground(float time = 0.1f) { _mustUnground = true; _mustUngroundTime = time; }
        public void SetGroundSolvingActivation(bool stabilitySolvingActive) => _solveGrounding = stabilitySolvingActive;
        public void SetMovementCollisionsSolvingActivation(bool movementCollisionsSolvingActive) => _solveMovement = movementCollisionsSolvingActive;
        public void SetCapsuleCollisionsActivation(bool collisionsActive) { if (Capsule != null) Capsule.isTrigger = !collisionsActive; }

        public bool IsStableOnNormal(Vector3 normal) => Vector3.Angle(CharacterUp, normal) <= MaxStableSlopeAngle;

        // Colliders the character's capsule would overlap at the given pose; results holds them, the count is returned.
        public int CharacterOverlap(Vector3 position, Quaternion rotation, Collider[] overlappedColliders, LayerMask layers, QueryTriggerInteraction triggerInteraction, float inflate = 0f)
        {
            GetCapsule(position, rotation, inflate, out Vector3 a, out Vector3 b, out float r);
            var hits = Physics.Overlap(WorldShape.Capsule(a, b, r), layers, triggerInteraction, IsValid);
            int n = Math.Min(hits.Count, overlappedColliders.Length);
            for (int i = 0; i < n; i++) overlappedColliders[i] = hits[i];
            return n;
        }

        // ---- internals ----
        void EnsureInit()
        {
            if (Capsule == null) Capsule = GetComponent<CapsuleCollider>();
            if (!_dimsApplied) { _dimsApplied = true; SetCapsuleDimensions(CapsuleRadius, CapsuleHeight, CapsuleYOffset); }
            Sync();
        }

        // The transient pose follows the transform whenever something else moved the transform.
        void Sync()
        {
            // This stub adopts any pose that other code writes to the transform as the new
            // transient pose. The real motor keeps its own transient pose and overwrites direct
            // transform moves on its next update, so there it has to be moved through SetPosition
            // and its kin.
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

        void GetCapsule(Vector3 pos, Quaternion rot, float inflate, out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 up = rot * Vector3.up;
            r = Math.Max(0f, CapsuleRadius + inflate);
            float half = Math.Max(0f, CapsuleHeight * 0.5f - CapsuleRadius);
            Vector3 c = pos + up * CapsuleYOffset;
            a = c - up * half; b = c + up * half;
        }

        bool IsValid(Collider c)
        {
            if (c == Capsule || c.transform.IsChildOf(transform)) return false;
            return CharacterController == null || CharacterController.IsColliderValidForCollisions(c);
        }

        bool IsStableHit(Collider c, Vector3 normal)
            => IsStableOnNormal(normal) && ((1 << c.gameObject.layer) & StableGroundLayers.value) != 0;

        bool Sweep(Vector3 pos, Vector3 dir, float dist, out RaycastHit hit)
        {
            GetCapsule(pos, _rot, 0f, out Vector3 a, out Vector3 b, out float r);
            return Physics.Nearest(a, b, r, dir, dist, CollidableLayers, QueryTriggerInteraction.Ignore, out hit, IsValid);
        }

        internal override void OnEngineEnable()
        {
            EnsureInit();
            if (!KinematicCharacterSystem.Motors.Contains(this)) KinematicCharacterSystem.Motors.Add(this);
        }
        internal override void OnEngineDisable()
        {
            KinematicCharacterSystem.Motors.Remove(this);
        }
        internal override void OnEngineDestroy() => KinematicCharacterSystem.Motors.Remove(this);

        internal void Simulate(float dt)
        {
            EnsureInit();
            var cc = CharacterController;
            if (cc == null || dt <= 0f) return;
            cc.BeforeCharacterUpdate(dt);
            Sync();

            // Carried by what it stood on last step.
            Vector3 before = _pos;
            _attachedVelocity = Vector3.zero;
            if (AttachedRigidbody != null)
            {
                var mover = AttachedRigidbody.GetComponent<PhysicsMover>();
                if (mover != null && mover.isActiveAndEnabled)
                {
                    if (mover.MovedThisStep)
                    {
                        Quaternion d = mover.StepDeltaRotation;
                        _pos = mover.TransientPosition + d * (_pos - mover.StepStartPosition);
                        Vector3 up = CharacterUp;
                        Vector3 f = Vector3.ProjectOnPlane(d * CharacterForward, up);
                        if (f.sqrMagnitude > 1e-8f) _rot = Quaternion.LookRotation(f.normalized, up);
                    }
                }
                else if (!AttachedRigidbody.isKinematic) _pos += AttachedRigidbody.linearVelocity * dt;
                _attachedVelocity = (_pos - before) / dt;
            }

            if (_solveMovement) ResolveOverlaps(cc);

            // Grounding.
            LastGroundingStatus = GroundingStatus;
            GroundingStatus = default;
            GroundingStatus.GroundNormal = CharacterUp;
            bool unground = _mustUnground || _mustUngroundTime > 0f;
            if (_solveGrounding && !unground)
            {
                float probe = LastGroundingStatus.IsStableOnGround ? Math.Max(CapsuleRadius, MaxStepHeight) : AirProbe;
                ProbeGround(probe + GroundDetectionExtraDistance, cc);
            }
            else if (unground) GroundingStatus.SnappingPrevented = true;
            _mustUnground = false;
            _mustUngroundTime = Math.Max(0f, _mustUngroundTime - dt);

            // What it stands on carries it from the next step on; leaving it keeps the momentum.
            Rigidbody newAttached = null;
            if (GroundingStatus.IsStableOnGround && GroundingStatus.GroundCollider != null)
            {
                Rigidbody rb = GroundingStatus.GroundCollider.attachedRigidbody;
                if (rb != null && (rb.GetComponent<PhysicsMover>() != null || !rb.isKinematic)) newAttached = rb;
            }
            if (newAttached != AttachedRigidbody)
            {
                if (AttachedRigidbody != null && newAttached == null && PreserveAttachedRigidbodyMomentum) BaseVelocity += _attachedVelocity;
                AttachedRigidbody = newAttached;
            }

            cc.PostGroundingUpdate(dt);

            Quaternion rot = _rot;
            cc.UpdateRotation(ref rot, dt);
            _rot = rot;

            Vector3 vel = BaseVelocity;
            cc.UpdateVelocity(ref vel, dt);
            BaseVelocity = vel;

            Move(BaseVelocity * dt, cc, dt);
            // Here the transform takes the end pose at once on every step, while the real package
            // by default interpolates the transform between fixed steps.
            Write();
            cc.AfterCharacterUpdate(dt);
        }

        void ResolveOverlaps(ICharacterController cc)
        {
            for (int iter = 0; iter < 3; iter++)
            {
                GetCapsule(_pos, _rot, 0f, out Vector3 a, out Vector3 b, out float r);
                var over = Physics.Overlap(WorldShape.Capsule(a, b, r), CollidableLayers, QueryTriggerInteraction.Ignore, IsValid);
                bool any = false;
                foreach (var c in over)
                {
                    GetCapsule(_pos, _rot, 0f, out a, out b, out r);
                    if (!c.TryGetShape(out var s) || !s.Penetration(a, b, r, out Vector3 dir, out float depth)) continue;
                    cc.OnDiscreteCollisionDetected(c);
                    // A push mostly upward out of walkable ground lifts the character straight up.
                    if (IsStableHit(c, dir)) { float up = Vector3.Dot(dir, CharacterUp); if (up > 1e-4f) { dir = CharacterUp; depth /= up; } }
                    _pos += dir * (depth + Skin * 0.5f);
                    any = true;
                }
                if (!any) break;
            }
        }

        void ProbeGround(float distance, ICharacterController cc)
        {
            Vector3 up = CharacterUp;
            Vector3 start = _pos + up * Backstep;
            if (!Sweep(start, -up, distance + Backstep + Skin, out var hit)) return;
            Vector3 n = hit.normal;
            var report = new HitStabilityReport { IsStable = IsStableHit(hit.collider, n) };
            cc.ProcessHitStabilityReport(hit.collider, n, hit.point, _pos, _rot, ref report);
            GroundingStatus.FoundAnyGround = true;
            GroundingStatus.GroundNormal = n;
            GroundingStatus.GroundPoint = hit.point;
            GroundingStatus.GroundCollider = hit.collider;
            GroundingStatus.IsStableOnGround = report.IsStable;
            if (report.IsStable) _pos = start - up * Math.Max(0f, hit.distance - Skin);
            cc.OnGroundHit(hit.collider, n, hit.point, ref report);
        }

        void Move(Vector3 move, ICharacterController cc, float dt)
        {
            if (move.sqrMagnitude < 1e-12f) return;
            if (!_solveMovement) { _pos += move; return; }
            Vector3 up = CharacterUp;
            for (int i = 0; i < MaxMoveIterations && move.sqrMagnitude > 1e-12f; i++)
            {
                float len = move.magnitude;
                Vector3 dir = move / len;
                if (!Sweep(_pos, dir, len + Skin, out var hit)) { _pos += move; break; }
                float travel = Math.Max(0f, hit.distance - Skin);
                _pos += dir * travel;
                move = dir * (len - travel);
                Vector3 n = hit.normal;
                bool stable = IsStableHit(hit.collider, n);
                var report = new HitStabilityReport { IsStable = stable };
                bool grounded = GroundingStatus.IsStableOnGround && !_mustUnground && _mustUngroundTime <= 0f;

                // A low ledge in the way while walking is stepped up onto.
                if (!stable && grounded && MaxStepHeight > 0f && Vector3.Dot(hit.point - _pos, up) <= MaxStepHeight
                    && TryStepUp(Vector3.ProjectOnPlane(move, up), out Vector3 stepped, out Collider steppedOn))
                {
                    report.ValidStepDetected = true; report.SteppedCollider = steppedOn;
                    cc.ProcessHitStabilityReport(hit.collider, n, hit.point, _pos, _rot, ref report);
                    cc.OnMovementHit(hit.collider, n, hit.point, ref report);
                    _pos = stepped;
                    break;
                }
                cc.ProcessHitStabilityReport(hit.collider, n, hit.point, _pos, _rot, ref report);
                cc.OnMovementHit(hit.collider, n, hit.point, ref report);
                stable = report.IsStable;

                Vector3 plane;
                if (stable && grounded)
                {
                    // Walking onto another walkable slope keeps the speed, turned along the new surface.
                    move = Tangent(move, n, up) * move.magnitude;
                    BaseVelocity = Tangent(BaseVelocity, n, up) * BaseVelocity.magnitude;
                    continue;
                }
                if (!stable && grounded)
                {
                    // Walls block sideways only, so a grounded character never climbs an unstable slope.
                    plane = Vector3.ProjectOnPlane(n, up);
                    plane = plane.sqrMagnitude > 1e-8f ? plane.normalized : n;
                }
                else plane = n;
                move = Vector3.ProjectOnPlane(move, plane);
                if (Vector3.Dot(BaseVelocity, plane) < 0f) BaseVelocity = Vector3.ProjectOnPlane(BaseVelocity, plane);
            }
        }

        static Vector3 Tangent(Vector3 v, Vector3 normal, Vector3 up)
        {
            Vector3 right = Vector3.Cross(v, up);
            Vector3 t = Vector3.Cross(normal, right);
            return t.sqrMagnitude > 1e-10f ? t.normalized : Vector3.ProjectOnPlane(v, normal).normalized;
        }

        bool TryStepUp(Vector3 horizontal, out Vector3 result, out Collider steppedOn)
        {
            result = _pos; steppedOn = null;
            Vector3 up = CharacterUp;
            float h = horizontal.magnitude;
            if (h < 1e-5f) return false;
            Vector3 dir = horizontal / h;
            float fwd = Math.Max(h, CapsuleRadius * 0.25f);
            float rise = Sweep(_pos, up, MaxStepHeight + Skin, out var ceiling) ? Math.Max(0f, ceiling.distance - Skin) : MaxStepHeight;
            if (rise <= Skin) return false;
            Vector3 p = _pos + up * rise;
            if (Sweep(p, dir, fwd + Skin, out _)) return false;
            p += dir * fwd;
            if (!Sweep(p, -up, rise + Skin * 2f, out var ground) || !IsStableHit(ground.collider, ground.normal)) return false;
            p -= up * Math.Max(0f, ground.distance - Skin);
            if (Vector3.Dot(p - _pos, up) <= Skin) return false;
            result = p; steppedOn = ground.collider;
            return true;
        }
    }
}
