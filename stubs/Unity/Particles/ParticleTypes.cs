// Stand-in for the ParticleSystem value types and enums (MinMaxCurve, MinMaxGradient, Burst, EmitParams,
// Particle, ParticleSystem* enums): plain values with their real evaluation.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3, Depth = 4 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemVertexStream
    {
        Position, Normal, Tangent, Color, UV, UV2, UV3, UV4, AnimBlend, AnimFrame, Center, VertexID, SizeX, SizeXY, SizeXYZ,
        Rotation, Rotation3D, RotationSpeed, Rotation3DSpeed, Velocity, Speed, AgePercent, InvStartLifetime,
        StableRandomX, StableRandomXY, StableRandomXYZ, StableRandomXYZW, VaryingRandomX, VaryingRandomXY, VaryingRandomXYZ, VaryingRandomXYZW,
        Custom1X, Custom1XY, Custom1XYZ, Custom1XYZW, Custom2X, Custom2XY, Custom2XYZ, Custom2XYZW,
    }

    public partial class ParticleSystem
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public AnimationCurve curveMin, curveMax;
            public float curveMultiplier;

            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMin = curveMax = null; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMin = curveMax = null; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMin = null; curveMax = curve; curveMultiplier = multiplier; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { mode = ParticleSystemCurveMode.TwoCurves; constantMin = constantMax = 0f; curveMin = min; curveMax = max; curveMultiplier = multiplier; }

            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }

            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax != null ? curveMax.Evaluate(time) : 0f) * curveMultiplier;
                    default:
                        float a = curveMin != null ? curveMin.Evaluate(time) : 0f, b = curveMax != null ? curveMax.Evaluate(time) : 0f;
                        return Mathf.Lerp(a, b, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradientMin = gradientMax = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradientMin = gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = Color.white; gradientMin = null; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) { mode = ParticleSystemGradientMode.TwoGradients; colorMin = colorMax = Color.white; gradientMin = min; gradientMax = max; }

            public Color color { get => colorMax; set { colorMax = value; colorMin = value; } }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                    case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(lerpFactor) : Color.white;
                    default:
                        Color a = gradientMin != null ? gradientMin.Evaluate(time) : Color.white, b = gradientMax != null ? gradientMax.Evaluate(time) : Color.white;
                        return Color.Lerp(a, b, lerpFactor);
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public partial struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public int cycleCount;
            public float repeatInterval;
            public float probability;

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, short minCount, short maxCount, int cycleCount, float repeatInterval)
                : this(time, new MinMaxCurve(minCount, maxCount), cycleCount, repeatInterval) { }
            public Burst(float time, MinMaxCurve count, int cycleCount = 1, float repeatInterval = 0.01f)
            { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f; }

        }

        /// <summary>Overrides for one Emit call; only the members that are set replace the system's start values.</summary>
        public partial struct EmitParams
        {
            internal Vector3 _position, _velocity, _rotation3D, _startSize3D;
            internal float _startLifetime, _startSize, _rotation;
            internal Color32 _startColor;
            internal bool _hasPosition, _hasVelocity, _hasLifetime, _hasSize, _hasSize3D, _hasRotation, _hasRotation3D, _hasColor;
            bool _noShape;

            public Vector3 position { get => _position; set { _position = value; _hasPosition = true; } }
            public bool applyShapeToPosition { get => !_noShape; set => _noShape = !value; }
            public Vector3 velocity { get => _velocity; set { _velocity = value; _hasVelocity = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; _hasLifetime = true; } }
            public float startSize { get => _startSize; set { _startSize = value; _hasSize = true; _hasSize3D = false; } }
            public Vector3 startSize3D { get => _startSize3D; set { _startSize3D = value; _hasSize3D = true; } }
            public float rotation { get => _rotation; set { _rotation = value; _hasRotation = true; } }
            public Vector3 rotation3D { get => _rotation3D; set { _rotation3D = value; _hasRotation3D = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; _hasColor = true; } }
            internal bool shapeApplies => !_noShape;
        }

        public partial struct Particle
        {
            public Vector3 position, velocity, rotation3D, startSize3D;
            public float remainingLifetime, startLifetime, rotation, angularVelocity;
            public Color32 startColor;
            public uint randomSeed;
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            internal float random;
            internal Vector4 custom1;
        }
    }
}
