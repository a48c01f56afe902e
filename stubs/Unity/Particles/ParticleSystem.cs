// Stand-in for UnityEngine.ParticleSystem and ParticleSystemRenderer: module values held as state (module
// structs write straight back into the system, like Unity's), and a plain simulation so that emission over
// time, bursts and Emit add particles and their lifetimes remove them (particleCount, isPlaying, isEmitting).
// Positions move with velocity and gravity; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        // ---- module data (copied whole on Instantiate) ----
        [Serializable] internal class MainData
        {
            public float duration = 5f, gravityModifierMultiplier = 1f, simulationSpeed = 1f, startLifetimeMultiplier = 1f;
            public bool loop = true, prewarm, startSize3D, startRotation3D, useUnscaledTime, playOnAwake = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f,
                startRotationX = 0f, startRotationY = 0f, startRotationZ = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
        }
        [Serializable] internal class EmissionData { public bool enabled = true; public MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f; public List<Burst> bursts = new List<Burst>(); }
        [Serializable] internal class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, radiusThickness = 1f, arc = 360f, length = 5f;
            public Vector3 position, rotation, scale = Vector3.one, boxThickness;
        }
        [Serializable] internal class VelocityData
        {
            public bool enabled; public MinMaxCurve x = 0f, y = 0f, z = 0f, orbitalX = 0f, orbitalY = 0f, orbitalZ = 0f, radial = 0f, speedModifier = 1f;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
        }
        [Serializable] internal class LimitData
        {
            public bool enabled, multiplyDragByParticleSize = true;
            public MinMaxCurve limit = 1f, drag = 0f; public float dampen = 1f;
        }
        [Serializable] internal class ColorData { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] internal class SizeData { public bool enabled; public MinMaxCurve x = 1f; }
        [Serializable] internal class RotationData { public bool enabled, separateAxes; public MinMaxCurve x = 0f, y = 0f, z = 0.7853982f; }
        [Serializable] internal class NoiseData
        {
            public bool enabled, damping = true;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f; public int octaveCount = 1;
            public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High;
        }
        [Serializable] internal class SheetData
        {
            public bool enabled; public ParticleSystemAnimationMode mode; public ParticleSystemAnimationType animation;
            public int numTilesX = 1, numTilesY = 1, cycleCount = 1; public MinMaxCurve frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        }
        [Serializable] internal class CustomDataData
        {
            public bool enabled;
            public ParticleSystemCustomDataMode[] modes = new ParticleSystemCustomDataMode[2];
            public int[] counts = new int[2];
            public MinMaxCurve[] vectors = new MinMaxCurve[8];
            public MinMaxGradient[] colors = { Color.white, Color.white };
        }

        internal MainData _main = new MainData();
        internal EmissionData _emission = new EmissionData();
        internal ShapeData _shape = new ShapeData();
        internal VelocityData _velocity = new VelocityData();
        internal LimitData _limit = new LimitData();
        internal ColorData _color = new ColorData();
        internal SizeData _size = new SizeData();
        internal RotationData _rotation = new RotationData();
        internal NoiseData _noise = new NoiseData();
        internal SheetData _sheet = new SheetData();
        internal CustomDataData _custom = new CustomDataData();

        // ---- playback state ----
        static readonly LiveSet<ParticleSystem> s_live = new LiveSet<ParticleSystem>(ps => ps.Step());
        static int s_seedCounter = 12345;

        List<Particle> _particles = new List<Particle>();
        bool _playing, _emitting, _paused;
        float _time, _rateAccum, _distAccum;
        int _cycle;
        bool[] _burstFired = new bool[0];
        int[] _burstCycles = new int[0];
        Vector3 _lastPos; bool _hasLastPos, _prewarmDue;
        System.Random _rng;

        public bool useAutoRandomSeed = true;

        public bool isPlaying => _playing && !_paused;
        public bool isEmitting => _playing && _emitting && !_paused;
        public int particleCount => _particles.Count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public CustomDataModule customData => new CustomDataModule(this);

        /// <summary>
        /// With useAutoRandomSeed off, the seed is always 0, where Unity uses the randomSeed
        /// property. With it on, seeds come from a counter that starts at the same value each run,
        /// and a system keeps its generator across Play calls, whereas Unity picks a new random
        /// seed each time the system plays.
        /// </summary>
        System.Random Rng => _rng ??= new System.Random(useAutoRandomSeed ? ++s_seedCounter * 7919 : 0);
        float Rand() => (float)Rng.NextDouble();

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        // ---- control ----
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var ps in Systems(withChildren)) ps.PlaySelf(); }
        void PlaySelf()
        {
            if (!gameObject.activeInHierarchy) return;
            if (_paused) { _paused = false; return; }
            if (_playing && _emitting) return;
            if (!_playing) { _time = 0f; _cycle = 0; ResetBursts(); }
            _playing = true; _emitting = true; _hasLastPos = false;
            s_live.Add(this);
            _prewarmDue = true;   // at the system's first update, as Unity does, so settings made after Play count
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._emitting = false; ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps._particles.Clear(); ps._playing = false; }
                else if (ps._particles.Count == 0) ps._playing = false;
                if (!ps._playing) { ps._time = 0f; ps._cycle = 0; }
            }
        }

        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Systems(withChildren)) ps._particles.Clear(); }

        // ---- emission ----
        public void Emit(int count)
        {
            for (int i = 0; i < count && _particles.Count < _main.maxParticles; i++) Spawn(default, false);
            s_live.Add(this);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && _particles.Count < _main.maxParticles; i++) Spawn(emitParams, true);
            s_live.Add(this);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);
        public int GetParticles(Particle[] particles, int size, int offset)
        {
            int n = 0;
            for (int i = offset; i < _particles.Count && n < size && n < particles.Length; i++) particles[n++] = _particles[i];
            return n;
        }

        float NormTime => _main.duration > 0f ? Mathf.Clamp01(_time / _main.duration) : 0f;

        void Spawn(EmitParams ep, bool useParams)
        {
            float nt = NormTime;
            var p = new Particle();
            p.random = Rand();
            float life = useParams && ep._hasLifetime ? ep._startLifetime : _main.startLifetime.Evaluate(nt, Rand()) * _main.startLifetimeMultiplier;
            p.startLifetime = p.remainingLifetime = Mathf.Max(0.0001f, life);

            Vector3 pos = Vector3.zero, dir = Vector3.forward;
            if (!useParams || ep.shapeApplies) SampleShape(out pos, out dir);
            if (useParams && ep._hasPosition) pos += ep._position;
            Vector3 vel = useParams && ep._hasVelocity ? ep._velocity : dir * _main.startSpeed.Evaluate(nt, Rand());
            if (_main.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                if (!(useParams && ep._hasPosition && !ep.shapeApplies)) pos = transform.TransformPoint(pos);
                if (!(useParams && ep._hasVelocity)) vel = transform.TransformDirection(vel);
            }
            p.position = pos; p.velocity = vel;

            if (useParams && ep._hasSize) p.startSize = ep._startSize;
            else if (_main.startSize3D) p.startSize3D = new Vector3(_main.startSizeX.Evaluate(nt, Rand()), _main.startSizeY.Evaluate(nt, Rand()), _main.startSizeZ.Evaluate(nt, Rand()));
            else p.startSize = _main.startSizeX.Evaluate(nt, Rand());

            if (useParams && ep._hasRotation3D) p.rotation3D = ep._rotation3D;
            else if (useParams && ep._hasRotation) p.rotation = ep._rotation;
            else if (_main.startRotation3D) p.rotation3D = new Vector3(_main.startRotationX.Evaluate(nt, Rand()), _main.startRotationY.Evaluate(nt, Rand()), _main.startRotationZ.Evaluate(nt, Rand())) * Mathf.Rad2Deg;
            else p.rotation = _main.startRotationZ.Evaluate(nt, Rand()) * Mathf.Rad2Deg;

            p.startColor = useParams && ep._hasColor ? ep._startColor : (Color32)_main.startColor.Evaluate(nt, Rand());
            p.randomSeed = (uint)Rng.Next();
            _particles.Add(p);
        }

        // A point and direction from the shape module, in the system's local space.
        void SampleShape(out Vector3 pos, out Vector3 dir)
        {
            pos = Vector3.zero; dir = Vector3.forward;
            if (!_shape.enabled) return;
            var s = _shape;
            float shell = 1f - s.radiusThickness * Rand();
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = RandomUnit();
                    if (s.shapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir.z = -dir.z;
                    pos = dir * s.radius * shell;
                    break;
                case ParticleSystemShapeType.Cone:
                case ParticleSystemShapeType.ConeVolume:
                {
                    float a = Rand() * s.arc * Mathf.Deg2Rad, r = shell;
                    var disc = new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
                    float tilt = Mathf.Sin(Mathf.Clamp(s.angle, 0f, 90f) * Mathf.Deg2Rad);
                    pos = disc * s.radius;
                    dir = new Vector3(disc.x * tilt, disc.y * tilt, Mathf.Cos(Mathf.Clamp(s.angle, 0f, 90f) * Mathf.Deg2Rad) * 1f).normalized;
                    if (s.shapeType == ParticleSystemShapeType.ConeVolume) pos += dir * s.length * Rand();
                    break;
                }
                case ParticleSystemShapeType.Circle:
                case ParticleSystemShapeType.Donut:
                {
                    float a = Rand() * s.arc * Mathf.Deg2Rad;
                    var radial = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    pos = radial * s.radius * shell;
                    dir = radial;
                    break;
                }
                // BoxShell and BoxEdge sample the whole unit box just like Box, and boxThickness
                // is never read, whereas Unity emits these shapes from the box's faces and edges.
                case ParticleSystemShapeType.Box:
                case ParticleSystemShapeType.BoxShell:
                case ParticleSystemShapeType.BoxEdge:
                case ParticleSystemShapeType.Rectangle:
                    pos = new Vector3(Rand() - 0.5f, Rand() - 0.5f, s.shapeType == ParticleSystemShapeType.Rectangle ? 0f : Rand() - 0.5f);
                    dir = Vector3.forward;
                    break;
                case ParticleSystemShapeType.SingleSidedEdge:
                    pos = new Vector3((Rand() - 0.5f) * 2f * s.radius, 0f, 0f);
                    dir = Vector3.up;
                    break;
                // Other shape types, mesh shapes among them, emit from the shape's position in a
                // random direction, whereas Unity samples the shape itself.
                default:
                    dir = RandomUnit();
                    break;
            }
            var q = Quaternion.Euler(s.rotation);
            pos = q * Vector3.Scale(pos, s.scale) + s.position;
            dir = q * dir;
        }

        Vector3 RandomUnit()
        {
            float z = Rand() * 2f - 1f, a = Rand() * Mathf.PI * 2f, r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
        }

        void ResetBursts()
        {
            _burstFired = new bool[_emission.bursts.Count];
            _burstCycles = new int[_emission.bursts.Count];
        }

        // ---- simulation ----
        void Step()
        {
            if (_paused || !gameObject.activeInHierarchy) return;
            if (_prewarmDue)
            {
                _prewarmDue = false;
                if (_main.prewarm && _main.loop && _playing)
                    for (float t = 0f; t < _main.duration; t += 1f / 30f) Advance(1f / 30f);
            }
            Advance((_main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) * _main.simulationSpeed);
            if (!_playing && _particles.Count == 0) s_live.Remove(this);
        }

        void Advance(float dt)
        {
            if (dt <= 0f) return;
            if (_playing && _emitting) EmitOverTime(dt);

            // Gravity is added in whatever space the particles live in, so a rotated Local-space
            // system gets it along its own axes, whereas Unity always pulls particles along world
            // gravity.
            Vector3 g = Physics.gravity;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _particles.RemoveAt(i); continue; }
                float age = 1f - p.remainingLifetime / p.startLifetime;
                p.velocity += g * (_main.gravityModifier.Evaluate(age, p.random) * _main.gravityModifierMultiplier) * dt;
                Vector3 extra = Vector3.zero;
                if (_velocity.enabled)
                    extra = new Vector3(_velocity.x.Evaluate(age, p.random), _velocity.y.Evaluate(age, p.random), _velocity.z.Evaluate(age, p.random)) * _velocity.speedModifier.Evaluate(age, p.random);
                if (_limit.enabled)
                {
                    float cap = _limit.limit.Evaluate(age, p.random), speed = p.velocity.magnitude;
                    if (speed > cap && speed > 0f) p.velocity = p.velocity * Mathf.Lerp(1f, cap / speed, _limit.dampen);
                    float drag = _limit.drag.Evaluate(age, p.random);
                    if (drag > 0f) p.velocity *= Mathf.Max(0f, 1f - drag * dt);
                }
                p.position += (p.velocity + extra) * dt;
                if (_rotation.enabled) p.rotation += _rotation.z.Evaluate(age, p.random) * Mathf.Rad2Deg * dt;
                p.rotation += p.angularVelocity * dt;
                _particles[i] = p;
            }

            if (_playing)
            {
                _time += dt;
                if (_time >= _main.duration)
                {
                    if (_main.loop && _main.duration > 0f) { _time -= _main.duration; _cycle++; ResetBursts(); }
                    else { _time = _main.duration; _emitting = false; }
                }
                if (!_emitting && _particles.Count == 0) { _playing = false; _time = 0f; _cycle = 0; }
            }
        }

        void EmitOverTime(float dt)
        {
            if (!_emission.enabled) { _hasLastPos = false; return; }
            float nt = NormTime;
            _rateAccum += _emission.rateOverTime.Evaluate(nt, Rand()) * dt;
            Vector3 here = transform.position;
            if (_hasLastPos) _distAccum += (here - _lastPos).magnitude * _emission.rateOverDistance.Evaluate(nt, Rand());
            _lastPos = here; _hasLastPos = true;
            int n = (int)_rateAccum + (int)_distAccum;
            _rateAccum -= (int)_rateAccum; _distAccum -= (int)_distAccum;

            if (_burstFired.Length != _emission.bursts.Count) ResetBursts();
            float t = _time + dt;
            for (int b = 0; b < _emission.bursts.Count; b++)
            {
                var burst = _emission.bursts[b];
                int cycles = burst.cycleCount <= 0 ? int.MaxValue : burst.cycleCount;
                while (_burstCycles[b] < cycles && t >= burst.time + _burstCycles[b] * Mathf.Max(0.0001f, burst.repeatInterval))
                {
                    _burstCycles[b]++;
                    if (Rand() <= burst.probability) n += Mathf.RoundToInt(burst.count.Evaluate(nt, Rand()));
                }
            }
            for (int i = 0; i < n && _particles.Count < _main.maxParticles; i++) Spawn(default, false);
        }

        internal override void OnEngineEnable()
        {
            base.OnEngineEnable();
            if (_main.playOnAwake) Play(false);
        }

        internal override void OnEngineDisable()
        {
            base.OnEngineDisable();
            _particles.Clear(); _playing = false; _emitting = false; _paused = false; _time = 0f;
            s_live.Remove(this);
        }

        internal override void CopyStateFrom(Component source, Func<object, object> remap)
        {
            var src = (ParticleSystem)source;
            Cloner.CopyAllFields(source, this, remap);
            _main = Copy(src._main); _emission = Copy(src._emission); _emission.bursts = new List<Burst>(src._emission.bursts);
            _shape = Copy(src._shape); _velocity = Copy(src._velocity); _limit = Copy(src._limit); _color = Copy(src._color);
            _size = Copy(src._size); _rotation = Copy(src._rotation); _noise = Copy(src._noise);
            _sheet = Copy(src._sheet);
            _custom = Copy(src._custom);
            _custom.modes = (ParticleSystemCustomDataMode[])src._custom.modes.Clone(); _custom.counts = (int[])src._custom.counts.Clone();
            _custom.vectors = (MinMaxCurve[])src._custom.vectors.Clone(); _custom.colors = (MinMaxGradient[])src._custom.colors.Clone();
            _particles = new List<Particle>(); _playing = _emitting = _paused = false; _time = 0f; _rng = null;
            ResetBursts();
        }

        static T Copy<T>(T data) where T : class => (T)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(data, null);
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode;
        public float sortingFudge, maxParticleSize = 0.5f, velocityScale, lengthScale = 2f;
        public Mesh mesh;
        /// <summary>
        /// This does nothing here, while in Unity it sets which vertex streams the renderer sends
        /// to the shader.
        /// </summary>
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { }

        internal override Bounds ComputeBounds()
        {
            var ps = GetComponent<ParticleSystem>();
            if (ps == null || ps.particleCount == 0) return new Bounds(transform.position, Vector3.zero);
            var arr = new ParticleSystem.Particle[ps.particleCount];
            ps.GetParticles(arr);
            bool world = ps._main.simulationSpace == ParticleSystemSimulationSpace.World;
            Bounds b = default; bool first = true;
            foreach (var p in arr)
            {
                var c = world ? p.position : transform.TransformPoint(p.position);
                var e = new Bounds(c, p.startSize3D);
                if (first) { b = e; first = false; } else b.Encapsulate(e);
            }
            return b;
        }
    }
}
