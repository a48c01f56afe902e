using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Spins a preview platform about a local axis and can pulse a renderer's
    /// emission brightness.
    /// </summary>
    public class StudioSpin : MonoBehaviour
    {
        public Vector3 axis = Vector3.up;
        public float degreesPerSecond = 8f;
        /// <summary>Optional: pulse this renderer's emission brightness.</summary>
        [Tooltip("Optional: pulse this renderer's emission brightness.")]
        public Renderer pulseRenderer;
        public Color pulseColor = new Color(1f, 0.55f, 0.15f);
        public float pulseMin = 1.5f, pulseMax = 3f, pulseSpeed = 1.2f;
        MaterialPropertyBlock mpb;

        void Update()
        {
            transform.Rotate(axis, degreesPerSecond * Time.deltaTime, Space.Self);
            if (pulseRenderer == null) return;
            if (mpb == null) mpb = new MaterialPropertyBlock();
            // Brightness swings between pulseMin and pulseMax: with 1.5 and 3 and speed 1.2, one
            // cycle takes about 5.2 s.
            float k = Mathf.Lerp(pulseMin, pulseMax, 0.5f + 0.5f * Mathf.Sin(Time.time * pulseSpeed));
            pulseRenderer.GetPropertyBlock(mpb);
            mpb.SetColor("_EmissionColor", pulseColor * k);
            // Both colours carry the pulse multiplier, so the base colour can exceed 1 at peak
            // brightness.
            mpb.SetColor("_BaseColor", pulseColor * k);
            pulseRenderer.SetPropertyBlock(mpb);
        }

    }
}
