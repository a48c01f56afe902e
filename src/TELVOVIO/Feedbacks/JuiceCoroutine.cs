/*
 * Coroutine helpers that wait for a number of frames, scaled seconds or unscaled seconds, each by
 * yielding null once per frame.
 */
using System.Collections;
using UnityEngine;

namespace TELVOVIO.Feedbacks
{
    public static class JuiceCoroutine
    {
        public static IEnumerator WaitForFrames(int frameCount)
        {
            // A count of zero or less finishes immediately without yielding.
            while (frameCount > 0)
            {
                frameCount--;
                yield return null;
            }
        }
		
        public static IEnumerator WaitFor(float seconds)
        {
            // Scaled time stops at timeScale 0, so this wait stalls while paused; WaitForUnscaled
            // keeps counting.
            for (float timer = 0; timer < seconds; timer += Time.deltaTime)
            {
                yield return null;
            }
        }
		
        public static IEnumerator WaitForUnscaled(float seconds)
        {
            for (float timer = 0; timer < seconds; timer += Time.unscaledDeltaTime)
            {
                yield return null;
            }
        }
    }
}
