// Stand-in for the ParticleSystem module structs (MainModule, EmissionModule, ShapeModule, ...): each is a
// handle on its system, and every property reads and writes the system's own module values.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        public partial struct MainModule
        {
            readonly ParticleSystem _ps; internal MainModule(ParticleSystem ps) { _ps = ps; }
            MainData D => _ps._main;
            public float duration { get => D.duration; set => D.duration = Mathf.Max(0.05f, value); }
            public bool loop { get => D.loop; set => D.loop = value; }
            public bool prewarm { get => D.prewarm; set => D.prewarm = value; }
            public MinMaxCurve startLifetime { get => D.startLifetime; set => D.startLifetime = value; }
            public MinMaxCurve startSpeed { get => D.startSpeed; set => D.startSpeed = value; }
            public bool startSize3D { get => D.startSize3D; set => D.startSize3D = value; }
            public MinMaxCurve startSize { get => D.startSizeX; set => D.startSizeX = value; }
            public MinMaxCurve startSizeX { get => D.startSizeX; set => D.startSizeX = value; }
            public MinMaxCurve startSizeY { get => D.startSizeY; set => D.startSizeY = value; }
            public MinMaxCurve startSizeZ { get => D.startSizeZ; set => D.startSizeZ = value; }
            public bool startRotation3D { get => D.startRotation3D; set => D.startRotation3D = value; }
            public MinMaxCurve startRotation { get => D.startRotationZ; set => D.startRotationZ = value; }
            public MinMaxCurve startRotationX { get => D.startRotationX; set => D.startRotationX = value; }
            public MinMaxCurve startRotationY { get => D.startRotationY; set => D.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => D.startRotationZ; set => D.startRotationZ = value; }
            public MinMaxGradient startColor { get => D.startColor; set => D.startColor = value; }
            public MinMaxCurve gravityModifier { get => D.gravityModifier; set => D.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => D.simulationSpace; set => D.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => D.scalingMode; set => D.scalingMode = value; }
            public bool playOnAwake { get => D.playOnAwake; set => D.playOnAwake = value; }
            public int maxParticles { get => D.maxParticles; set => D.maxParticles = Mathf.Max(0, value); }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem _ps; internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            EmissionData D => _ps._emission;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve rateOverTime { get => D.rateOverTime; set => D.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => D.rateOverDistance; set => D.rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => SetBursts(bursts, bursts.Length);
            public void SetBursts(Burst[] bursts, int size) { D.bursts.Clear(); for (int i = 0; i < size && i < bursts.Length; i++) D.bursts.Add(bursts[i]); _ps.ResetBursts(); }
        }

        public partial struct ShapeModule
        {
            readonly ParticleSystem _ps; internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            ShapeData D => _ps._shape;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public ParticleSystemShapeType shapeType { get => D.shapeType; set => D.shapeType = value; }
            public float angle { get => D.angle; set => D.angle = value; }
            public float radius { get => D.radius; set => D.radius = value; }
            public float radiusThickness { get => D.radiusThickness; set => D.radiusThickness = Mathf.Clamp01(value); }
            public float arc { get => D.arc; set => D.arc = value; }
            public Vector3 position { get => D.position; set => D.position = value; }
            public Vector3 rotation { get => D.rotation; set => D.rotation = value; }
            public Vector3 scale { get => D.scale; set => D.scale = value; }
            public Vector3 boxThickness { get => D.boxThickness; set => D.boxThickness = value; }
        }

        public partial struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem _ps; internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            VelocityData D => _ps._velocity;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            /// <summary>
            /// Advance in ParticleSystem reads only x, y and z, times speedModifier, and adds them
            /// as they are in the simulation space. orbitalX/Y/Z, radial and space are kept but
            /// never read here, whereas Unity orbits particles, pushes them outward and converts
            /// the velocity by space.
            /// </summary>
            public MinMaxCurve x { get => D.x; set => D.x = value; }
            public MinMaxCurve y { get => D.y; set => D.y = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
            public MinMaxCurve orbitalX { get => D.orbitalX; set => D.orbitalX = value; }
            public MinMaxCurve orbitalY { get => D.orbitalY; set => D.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => D.orbitalZ; set => D.orbitalZ = value; }
            public MinMaxCurve radial { get => D.radial; set => D.radial = value; }
            public ParticleSystemSimulationSpace space { get => D.space; set => D.space = value; }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem _ps; internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            LimitData D => _ps._limit;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve limit { get => D.limit; set => D.limit = value; }
            public float dampen { get => D.dampen; set => D.dampen = value; }
            public MinMaxCurve drag { get => D.drag; set => D.drag = value; }
            public bool multiplyDragByParticleSize { get => D.multiplyDragByParticleSize; set => D.multiplyDragByParticleSize = value; }
        }

        public partial struct ColorOverLifetimeModule
        {
            readonly ParticleSystem _ps; internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._color.enabled; set => _ps._color.enabled = value; }
            public MinMaxGradient color { get => _ps._color.color; set => _ps._color.color = value; }
        }

        public partial struct SizeOverLifetimeModule
        {
            readonly ParticleSystem _ps; internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            SizeData D => _ps._size;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve size { get => D.x; set => D.x = value; }
        }

        public partial struct RotationOverLifetimeModule
        {
            readonly ParticleSystem _ps; internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            RotationData D => _ps._rotation;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            /// <summary>
            /// Advance in ParticleSystem reads only z, and only into the 2D rotation. x, y and
            /// separateAxes have no effect on particles here, whereas Unity turns particles about
            /// all three axes when separateAxes is set.
            /// </summary>
            public MinMaxCurve x { get => D.x; set => D.x = value; }
            public MinMaxCurve y { get => D.y; set => D.y = value; }
            public MinMaxCurve z { get => D.z; set => D.z = value; }
            public bool separateAxes { get => D.separateAxes; set => D.separateAxes = value; }
        }

        public partial struct NoiseModule
        {
            readonly ParticleSystem _ps; internal NoiseModule(ParticleSystem ps) { _ps = ps; }
            /// <summary>
            /// Advance in ParticleSystem never reads these values, so noise leaves particle motion
            /// unchanged here, while in Unity the noise module moves particles.
            /// </summary>
            NoiseData D => _ps._noise;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public MinMaxCurve strength { get => D.strength; set => D.strength = value; }
            public float frequency { get => D.frequency; set => D.frequency = value; }
            public MinMaxCurve scrollSpeed { get => D.scrollSpeed; set => D.scrollSpeed = value; }
            public bool damping { get => D.damping; set => D.damping = value; }
            public int octaveCount { get => D.octaveCount; set => D.octaveCount = Mathf.Clamp(value, 1, 4); }
            public ParticleSystemNoiseQuality quality { get => D.quality; set => D.quality = value; }
        }

        public partial struct TextureSheetAnimationModule
        {
            readonly ParticleSystem _ps; internal TextureSheetAnimationModule(ParticleSystem ps) { _ps = ps; }
            SheetData D => _ps._sheet;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public ParticleSystemAnimationMode mode { get => D.mode; set => D.mode = value; }
            public ParticleSystemAnimationType animation { get => D.animation; set => D.animation = value; }
            public int numTilesX { get => D.numTilesX; set => D.numTilesX = Mathf.Max(1, value); }
            public int numTilesY { get => D.numTilesY; set => D.numTilesY = Mathf.Max(1, value); }
            public int cycleCount { get => D.cycleCount; set => D.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => D.frameOverTime; set => D.frameOverTime = value; }
        }

        public partial struct CustomDataModule
        {
            readonly ParticleSystem _ps; internal CustomDataModule(ParticleSystem ps) { _ps = ps; }
            CustomDataData D => _ps._custom;
            public bool enabled { get => D.enabled; set => D.enabled = value; }
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => D.modes[(int)stream] = mode;
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => D.counts[(int)stream] = Mathf.Clamp(count, 0, 4);
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => D.vectors[(int)stream * 4 + component] = curve;
        }

    }
}
