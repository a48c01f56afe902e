// Stand-in for UnityEngine.Gradient, GradientColorKey, GradientAlphaKey and GradientMode:
// colour and alpha keys evaluated by blending (or stepping) between them.
using System;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable, JsonObject(MemberSerialization.Fields)]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable, JsonObject(MemberSerialization.Fields)]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable, JsonObject(MemberSerialization.Fields)]
    public partial class Gradient : IEquatable<Gradient>
    {
        [JsonProperty] private GradientColorKey[] m_ColorKeys =
            { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [JsonProperty] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        [JsonProperty] private GradientMode m_Mode = GradientMode.Blend;

        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = Sorted(value); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = Sorted(value); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            var k = (GradientColorKey[])(keys ?? Array.Empty<GradientColorKey>()).Clone();
            Array.Sort(k, (a, b) => a.time.CompareTo(b.time));
            return k;
        }
        static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            var k = (GradientAlphaKey[])(keys ?? Array.Empty<GradientAlphaKey>()).Clone();
            Array.Sort(k, (a, b) => a.time.CompareTo(b.time));
            return k;
        }

        public Color Evaluate(float time)
        {
            Color c = EvalColor(time);
            c.a = EvalAlpha(time);
            return c;
        }

        Color EvalColor(float t)
        {
            var k = m_ColorKeys;
            if (k.Length == 0) return Color.white;
            if (t <= k[0].time) return k[0].color;
            for (int i = 1; i < k.Length; i++)
            {
                if (t > k[i].time) continue;
                if (m_Mode == GradientMode.Fixed) return k[i].color;
                float f = Mathf.InverseLerp(k[i - 1].time, k[i].time, t);
                if (m_Mode == GradientMode.PerceptualBlend)
                    return Color.LerpUnclamped(k[i - 1].color.linear, k[i].color.linear, f).gamma;
                return Color.LerpUnclamped(k[i - 1].color, k[i].color, f);
            }
            return k[k.Length - 1].color;
        }

        float EvalAlpha(float t)
        {
            var k = m_AlphaKeys;
            if (k.Length == 0) return 1f;
            if (t <= k[0].time) return k[0].alpha;
            for (int i = 1; i < k.Length; i++)
            {
                if (t > k[i].time) continue;
                if (m_Mode == GradientMode.Fixed) return k[i].alpha;
                return Mathf.Lerp(k[i - 1].alpha, k[i].alpha, Mathf.InverseLerp(k[i - 1].time, k[i].time, t));
            }
            return k[k.Length - 1].alpha;
        }

        public bool Equals(Gradient other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            if (m_Mode != other.m_Mode || m_ColorKeys.Length != other.m_ColorKeys.Length || m_AlphaKeys.Length != other.m_AlphaKeys.Length) return false;
            for (int i = 0; i < m_ColorKeys.Length; i++)
                if (m_ColorKeys[i].time != other.m_ColorKeys[i].time || !m_ColorKeys[i].color.Equals(other.m_ColorKeys[i].color)) return false;
            for (int i = 0; i < m_AlphaKeys.Length; i++)
                if (m_AlphaKeys[i].time != other.m_AlphaKeys[i].time || m_AlphaKeys[i].alpha != other.m_AlphaKeys[i].alpha) return false;
            return true;
        }
        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => m_ColorKeys.Length ^ (m_AlphaKeys.Length << 4) ^ ((int)m_Mode << 8);
    }
}
