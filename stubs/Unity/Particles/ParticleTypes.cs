// Stand-in for the ParticleSystem value types and enums (MinMaxCurve, MinMaxGradient, Burst, EmitParams,
// Particle, ParticleSystem* enums): plain values with their real evaluation.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Velocity = 4 }
    public enum ParticleSystemSortMode { Distance = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, RandomColor = 4 }
    public enum ParticleSystemNoiseQuality { Low = 0, High = 2 }
    public enum ParticleSystemAnimationMode { Grid = 0 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }
    public enum ParticleSystemCustomData { Custom1 = 0 }
    public enum ParticleSystemCustomDataMode { Vector = 1 }
    public enum ParticleSystemVertexStream
    {
        Position, Normal, Color = 3, UV, UV2, Custom1XYZW = 34,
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

            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }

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

            public Color color { get => colorMax; set { colorMax = value; colorMin = value; } }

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
            public Burst(float time, MinMaxCurve count, int cycleCount = 1, float repeatInterval = 0.01f)
            { this.time = time; this.count = count; this.cycleCount = cycleCount; this.repeatInterval = repeatInterval; probability = 1f; }

        }

        /// <summary>Overrides for one Emit call; only the members that are set replace the system's start values.</summary>
        public partial struct EmitParams
        {
            internal Vector3 _position, _velocity, _rotation3D;
            internal float _startLifetime, _startSize, _rotation;
            internal Color32 _startColor;
            internal bool _hasPosition, _hasVelocity, _hasLifetime, _hasSize, _hasRotation, _hasRotation3D, _hasColor;
            bool _noShape;

            public Vector3 position { get => _position; set { _position = value; _hasPosition = true; } }
            /// <summary>
            /// A fresh EmitParams reports applyShapeToPosition as true here, because _noShape
            /// starts false; in Unity the flag starts false.
            /// </summary>
            public bool applyShapeToPosition { get => !_noShape; set => _noShape = !value; }
            public Vector3 velocity { get => _velocity; set { _velocity = value; _hasVelocity = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; _hasLifetime = true; } }
            public float startSize { get => _startSize; set { _startSize = value; _hasSize = true; } }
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
        }
    }
}
