using System;
using System.Collections;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// UI micro-animation helpers: easing curves and a 0..1 driver over
    /// unscaled time.
    /// </summary>
    public static class UiTween
    {
        public static float OutCubic(float t) { t = 1f - t; return 1f - t * t * t; }

        /// <summary>
        /// With the default s, the curve peaks around 1.1 near t = 0.6 and still ends at exactly 1
        /// when t = 1.
        /// </summary>
        public static float OutBack(float t, float s = 1.70158f)
        { t -= 1f; return t * t * ((s + 1f) * t + s) + 1f; }

        public static float InOutSine(float t) => -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;

        /// <summary>Run <paramref name="step"/> over t in [0,1] for <paramref name="duration"/>
        /// unscaled seconds, after an optional delay, then fire <paramref name="done"/>.</summary>
        public static IEnumerator Run(float duration, Action<float> step, float delay = 0f, Action done = null)
        {
            if (delay > 0f)
            {
                float d = 0f;
                // Unscaled time keeps tweens running while timeScale is 0, for example in a paused
                // menu.
                while (d < delay) { d += Time.unscaledDeltaTime; yield return null; }
            }
            float t = 0f;
            // With a duration of zero or less, the loop is skipped and only the final step(1)
            // runs, so the step always reaches 1.
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                step(Mathf.Clamp01(t / duration));
                yield return null;
            }
            step(1f);
            done?.Invoke();
        }
    }
}
