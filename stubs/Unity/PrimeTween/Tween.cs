// Stand-in for PrimeTween (Tween, Ease, CycleMode): tweens interpolate their target's value each frame
// (EngineLoop.PreLateUpdate, scaled or unscaled time) with the chosen ease, cycles, cycle mode and delays;
// a tween whose target is destroyed stops.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PrimeTween
{
    public enum Ease
    {
        Default = 0, Linear = 1,
        InSine, OutSine, InOutSine,
        InQuad, OutQuad, InOutQuad,
        InCubic, OutCubic, InOutCubic,
        InQuart, OutQuart, InOutQuart,
        InQuint, OutQuint, InOutQuint,
        InExpo, OutExpo, InOutExpo,
        InCirc, OutCirc, InOutCirc,
        InElastic, OutElastic, InOutElastic,
        InBack, OutBack, InOutBack,
        InBounce, OutBounce, InOutBounce,
    }

    public enum CycleMode { Restart, Yoyo, Incremental, Rewind }

    public partial struct Tween
    {
        readonly TweenRunner m_Runner;
        readonly int m_Id;

        internal Tween(TweenRunner runner) { m_Runner = runner; m_Id = runner.id; }

        public bool isAlive => m_Runner != null && m_Runner.id == m_Id && m_Runner.alive;

        // The callback gets target, and is skipped if target has been destroyed meanwhile.
        public Tween OnComplete<T>(T target, Action<T> onComplete, bool warnIfTargetDestroyed = true) where T : class
        {
            // warnIfTargetDestroyed is ignored in this stub: a callback whose target was destroyed
            // is skipped silently, while PrimeTween logs a warning in that case when the flag is
            // true.
            if (isAlive && onComplete != null)
                m_Runner.onComplete.Add(() =>
                {
                    if (target is UnityEngine.Object o && o == null) return;
                    onComplete(target);
                });
            return this;
        }

        public static Tween Alpha(CanvasGroup target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1,
            CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false)
            => Start(target, () => target.alpha, v => target.alpha = v, null, endValue, Mathf.LerpUnclamped,
                duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        public static Tween UIAnchoredPositionY(RectTransform target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1,
            CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false)
            => Start(target, () => target.anchoredPosition.y,
                v => { var p = target.anchoredPosition; p.y = v; target.anchoredPosition = p; },
                null, endValue, Mathf.LerpUnclamped, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        public static Tween UIAnchoredPosition(RectTransform target, Vector2 startValue, Vector2 endValue, float duration, Ease ease = Ease.Default,
            int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false)
            => Start(target, () => target.anchoredPosition, v => target.anchoredPosition = v, startValue, endValue, Vector2.LerpUnclamped,
                duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        // Uniform local scale from startValue to endValue.
        public static Tween Scale(Transform target, float startValue, float endValue, float duration, Ease ease = Ease.Default,
            int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false)
            => Start(target, () => target.localScale.x, v => target.localScale = new Vector3(v, v, v), startValue, endValue, Mathf.LerpUnclamped,
                duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        static Tween Start<T>(UnityEngine.Object target, Func<T> get, Action<T> set, T? startValue, T endValue, Func<T, T, float, T> lerp,
            float duration, Ease ease, int cycles, CycleMode cycleMode, float startDelay, float endDelay, bool useUnscaledTime) where T : struct
        {
            if (target == null) throw new ArgumentNullException(nameof(target), "Tween's target is null");
            // Ease.Default always becomes OutQuad here, while PrimeTween reads it from
            // PrimeTweenConfig.defaultEase, which starts as OutQuad but can be changed.
            var r = new TweenRunner<T>
            {
                target = target, get = get, set = set, hasStart = startValue.HasValue, start = startValue ?? default, end = endValue, lerp = lerp,
                duration = Mathf.Max(0f, duration), ease = ease == Ease.Default ? Ease.OutQuad : ease, cycles = cycles == 0 ? 1 : cycles,
                cycleMode = cycleMode, startDelay = Mathf.Max(0f, startDelay), endDelay = Mathf.Max(0f, endDelay), unscaled = useUnscaledTime,
            };
            TweenRunner.Add(r);
            return new Tween(r);
        }
    }

    internal abstract class TweenRunner
    {
        static readonly List<TweenRunner> s_Running = new List<TweenRunner>();
        static int s_NextId = 1;

        public int id = s_NextId++;
        public bool alive = true;
        public UnityEngine.Object target;
        public float duration, startDelay, endDelay, elapsed;
        public int cycles;
        public Ease ease;
        public CycleMode cycleMode;
        public bool unscaled, started;
        public bool fresh = true;
        public readonly List<Action> onComplete = new List<Action>();

#pragma warning disable CA2255 // hooks the shared loop as soon as the engine assembly loads
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void HookLoop()
        {
            EngineLoop.PreLateUpdate += UpdateAll;
            EngineLoop.ResetHooks += () => { foreach (var r in s_Running) r.alive = false; s_Running.Clear(); };
        }

        public static void Add(TweenRunner r) => s_Running.Add(r);

        static void UpdateAll()
        {
            foreach (var r in s_Running.ToArray())
            {
                if (!r.alive) continue;
                if (r.target == null) { r.Kill(); continue; }
                // A new tween shows its start at its first update and moves from the next.
                if (!r.fresh) r.elapsed += r.unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                r.fresh = false;
                r.Advance();
            }
            s_Running.RemoveAll(r => !r.alive);
        }

        public void Kill() => alive = false;

        void Advance()
        {
            if (elapsed < startDelay) return;
            if (!started) { started = true; CaptureStart(); }
            float active = elapsed - startDelay;
            if (cycles > 0 && active >= cycles * duration)
            {
                Apply(cycles - 1, 1f);
                if (active >= cycles * duration + endDelay) Finish();
                return;
            }
            if (duration <= 0f) { Apply(0, 1f); return; }
            int cycle = Mathf.FloorToInt(active / duration);
            Apply(cycle, active / duration - cycle);
        }

        // Sets the value at a point (0..1) of a cycle.
        void Apply(int cycle, float local)
        {
            bool backward = cycle % 2 == 1;
            float p;
            switch (cycleMode)
            {
                case CycleMode.Yoyo: p = backward ? 1f - Easing.Evaluate(ease, local) : Easing.Evaluate(ease, local); break;
                case CycleMode.Rewind: p = backward ? Easing.Evaluate(ease, 1f - local) : Easing.Evaluate(ease, local); break;
                default: p = Easing.Evaluate(ease, local); break;
            }
            SetProgress(p, cycleMode == CycleMode.Incremental ? cycle : 0);
        }

        public void Finish()
        {
            if (!alive) return;
            if (target != null)
            {
                if (!started) { started = true; CaptureStart(); }
                int last = cycles > 0 ? cycles - 1 : 0;
                Apply(last, 1f);
            }
            alive = false;
            foreach (var a in onComplete)
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        protected abstract void CaptureStart();
        protected abstract void SetProgress(float p, int increments);
    }

    internal sealed class TweenRunner<T> : TweenRunner where T : struct
    {
        public Func<T> get;
        public Action<T> set;
        public Func<T, T, float, T> lerp;
        public bool hasStart;
        public T start, end;

        protected override void CaptureStart()
        {
            if (!hasStart) start = get();
        }

        protected override void SetProgress(float p, int increments)
        {
            if (increments == 0) { set(lerp(start, end, p)); return; }
            // Incremental: each cycle starts where the last one ended.
            T from = lerp(start, end, increments), to = lerp(start, end, increments + 1);
            set(lerp(from, to, p));
        }
    }

    internal static class Easing
    {
        const float C1 = 1.70158f, C2 = C1 * 1.525f, C3 = C1 + 1f;
        const float C4 = 2f * Mathf.PI / 3f, C5 = 2f * Mathf.PI / 4.5f;

        static float Pow(float x, float p) => Mathf.Pow(x, p);

        static float OutBounce(float t)
        {
            const float n1 = 7.5625f, d1 = 2.75f;
            if (t < 1f / d1) return n1 * t * t;
            if (t < 2f / d1) { t -= 1.5f / d1; return n1 * t * t + 0.75f; }
            if (t < 2.5f / d1) { t -= 2.25f / d1; return n1 * t * t + 0.9375f; }
            t -= 2.625f / d1;
            return n1 * t * t + 0.984375f;
        }

        static float InOutPow(float t, float n) => t < 0.5f ? Pow(2f, n - 1f) * Pow(t, n) : 1f - Pow(-2f * t + 2f, n) / 2f;

        internal static float Evaluate(Ease ease, float t)
        {
            t = Mathf.Clamp01(t);
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - Mathf.Cos(t * Mathf.PI / 2f);
                case Ease.OutSine: return Mathf.Sin(t * Mathf.PI / 2f);
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.InOutQuad: return InOutPow(t, 2f);
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - Pow(1f - t, 3f);
                case Ease.InOutCubic: return InOutPow(t, 3f);
                case Ease.InQuart: return Pow(t, 4f);
                case Ease.OutQuart: return 1f - Pow(1f - t, 4f);
                case Ease.InOutQuart: return InOutPow(t, 4f);
                case Ease.InQuint: return Pow(t, 5f);
                case Ease.OutQuint: return 1f - Pow(1f - t, 5f);
                case Ease.InOutQuint: return InOutPow(t, 5f);
                case Ease.InExpo: return t <= 0f ? 0f : Pow(2f, 10f * t - 10f);
                case Ease.OutExpo: return t >= 1f ? 1f : 1f - Pow(2f, -10f * t);
                case Ease.InOutExpo:
                    if (t <= 0f || t >= 1f) return t;
                    return t < 0.5f ? Pow(2f, 20f * t - 10f) / 2f : (2f - Pow(2f, -20f * t + 10f)) / 2f;
                case Ease.InCirc: return 1f - Mathf.Sqrt(1f - t * t);
                case Ease.OutCirc: return Mathf.Sqrt(1f - (t - 1f) * (t - 1f));
                case Ease.InOutCirc:
                    return t < 0.5f ? (1f - Mathf.Sqrt(1f - 4f * t * t)) / 2f : (Mathf.Sqrt(1f - Pow(-2f * t + 2f, 2f)) + 1f) / 2f;
                case Ease.InElastic:
                    if (t <= 0f || t >= 1f) return t;
                    return -Pow(2f, 10f * t - 10f) * Mathf.Sin((t * 10f - 10.75f) * C4);
                case Ease.OutElastic:
                    if (t <= 0f || t >= 1f) return t;
                    return Pow(2f, -10f * t) * Mathf.Sin((t * 10f - 0.75f) * C4) + 1f;
                case Ease.InOutElastic:
                    if (t <= 0f || t >= 1f) return t;
                    return t < 0.5f
                        ? -(Pow(2f, 20f * t - 10f) * Mathf.Sin((20f * t - 11.125f) * C5)) / 2f
                        : Pow(2f, -20f * t + 10f) * Mathf.Sin((20f * t - 11.125f) * C5) / 2f + 1f;
                case Ease.InBack: return C3 * t * t * t - C1 * t * t;
                case Ease.OutBack: return 1f + C3 * Pow(t - 1f, 3f) + C1 * Pow(t - 1f, 2f);
                case Ease.InOutBack:
                    return t < 0.5f
                        ? Pow(2f * t, 2f) * ((C2 + 1f) * 2f * t - C2) / 2f
                        : (Pow(2f * t - 2f, 2f) * ((C2 + 1f) * (t * 2f - 2f) + C2) + 2f) / 2f;
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce: return t < 0.5f ? (1f - OutBounce(1f - 2f * t)) / 2f : (1f + OutBounce(2f * t - 1f)) / 2f;
                default: return 1f - (1f - t) * (1f - t);
            }
        }
    }
}
