/*
 * Shows one decorative buddy prefab floating beside a character. Show instantiates the prefab
 * inactive and reads its part references out of a BuddyGuide component by reflection. It then
 * strips that behaviour, the trail and all audio, parents the copy here at zero scale and calls
 * Celebrate. Update eases the instance toward a camera-relative anchor each frame, grows it with
 * an OutBack pop, and animates body, wings, eyes, halo, light and sparkles from the cached parts.
 * The _flipT timer, started by Celebrate, spins the body, squints the eyes and raises the sparkle
 * rate until it ends. Hide destroys the instance and clears the cached parts, so Update and
 * Celebrate then do nothing.
 */
using System;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// Floats the bought buddy beside the player's character — alive, but calm:
    /// gentle bob and drift, soft breathing pulse on the buddy's own glow, eyes
    /// lighting up. A brief celebratory pop plays whenever the buddy appears.
    /// One buddy at a time, so showing a new one swaps it.
    /// </summary>
    public class BuddyShowcase : MonoBehaviour
    {
        /// <summary>
        /// When unset, Anchor measures the offset from this object's own position instead.
        /// </summary>
        [Tooltip("The character the buddy floats beside.")]
        [SerializeField] Transform character;
        /// <summary>
        /// Anchor reads x along the camera's flattened left, y along world up, and z horizontally
        /// toward the camera.
        /// </summary>
        [Tooltip("Offset from the character root: x = to the character's screen-left (away from the panel), y = height.")]
        [SerializeField] Vector3 offset = new Vector3(0.8f, 1.7f, 0.2f);
        /// <summary>
        /// Final uniform scale of the whole instance, multiplied by the appear pop; breathing
        /// scales only the body.
        /// </summary>
        [SerializeField] float size = 0.55f;
        /// <summary>
        /// Bob amplitude in world units; bobSpeed is the sine's angular rate, phase-shifted by
        /// _seed.
        /// </summary>
        [SerializeField] float bobHeight = 0.09f;
        [SerializeField] float bobSpeed = 1.8f;
        [SerializeField] AvatarEquipFX fx;
        [SerializeField] Color calmColor = new Color(0.45f, 0.92f, 1f);

        /// <summary>
        /// The single live buddy; null means nothing is shown and Update returns at once.
        /// </summary>
        GameObject _inst;
        Transform _body;
        Transform[] _wings, _eyes;
        Renderer _core, _halo;
        Light _glow;
        ParticleSystem _sparkles, _burst, _confetti;
        /// <summary>
        /// Rest poses captured in Show, so each frame's wing rotation and eye scale are built from
        /// them instead of compounding.
        /// </summary>
        Quaternion[] _wingRest;
        Vector3[] _eyeRest;
        MaterialPropertyBlock _mpb;
        /// <summary>
        /// A timer value of -1 means idle. _appear runs 0..1 through the pop, and _seed gives each
        /// Show its own bob and breath phase.
        /// </summary>
        float _blinkAt, _blinkT = -1f, _flipT = -1f, _seed, _appear = 1f;

        public GameObject Current => _inst;

        public void Show(GameObject prefab)
        {
            // The previous buddy is removed even when the new prefab is null, so Show(null) clears
            // the display.
            Hide();
            if (prefab == null) return;

            // Instantiate under a disabled holder so the buddy's own Awake never
            // runs with foreign parenting, then re-parent to us once inactive.
            GameObject holder = new GameObject("__BuddyHolder");
            holder.SetActive(false);
            _inst = Instantiate(prefab, holder.transform);

            // Take the parts the BuddyGuide behaviour references, then remove
            // the behaviour itself so only the visuals remain.
            var guide = _inst.GetComponent("BuddyGuide");
            if (guide != null)
            {
                var t = guide.GetType();
                _body = GuideField<Transform>("body", guide, t);
                _wings = GuideField<Transform[]>("wings", guide, t);
                _eyes = GuideField<Transform[]>("eyes", guide, t);
                _core = GuideField<Renderer>("core", guide, t);
                _halo = GuideField<Renderer>("halo", guide, t);
                _glow = GuideField<Light>("glow", guide, t);
                _sparkles = GuideField<ParticleSystem>("sparkles", guide, t);
                _burst = GuideField<ParticleSystem>("burst", guide, t);
                _confetti = GuideField<ParticleSystem>("confetti", guide, t);
                var emote = GuideField<Renderer>("emote", guide, t);
                if (emote) emote.gameObject.SetActive(false);
                // Ground effects are for a roaming buddy on the floor, not one
                // parked beside a character.
                var floorRing = GuideField<ParticleSystem>("floorRing", guide, t);
                if (floorRing) floorRing.gameObject.SetActive(false);
                var auraRing = GuideField<ParticleSystem>("ring", guide, t);
                if (auraRing) auraRing.gameObject.SetActive(false);
                // The holder is still inactive, so removing the behaviour now means it never
                // wakes.
                DestroyImmediate(guide);
            }
            var trail = _inst.GetComponent<TrailRenderer>();
            if (trail) trail.enabled = false;
            // Passing true also collects audio sources on inactive children.
            foreach (var a in _inst.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(a);
            // Without a body part, facing and breathing act on the whole instance.
            if (_body == null) _body = _inst.transform;

            _inst.transform.SetParent(transform, false);
            // The instance has already left the holder, so destroying the holder does not take the
            // buddy with it.
            Destroy(holder);
            _inst.transform.position = Anchor();
            // Starting at zero scale lets the pop in Update grow the buddy from nothing.
            _inst.transform.localScale = Vector3.zero;

            _wingRest = new Quaternion[_wings != null ? _wings.Length : 0];
            for (int i = 0; i < _wingRest.Length; i++)
                _wingRest[i] = _wings[i] ? _wings[i].localRotation : Quaternion.identity;
            _eyeRest = new Vector3[_eyes != null ? _eyes.Length : 0];
            for (int i = 0; i < _eyeRest.Length; i++)
                _eyeRest[i] = _eyes[i] ? _eyes[i].localScale : Vector3.one;

            if (_mpb == null) _mpb = new MaterialPropertyBlock();
            _seed = UnityEngine.Random.value * 10f;
            // The first blink comes 1.5 seconds after appearing.
            _blinkAt = Time.time + 1.5f;
            _inst.SetActive(true);
            _appear = 0f;
            Celebrate();
        }

        /// <summary>Pop / burst / confetti, for when the buddy appears.</summary>
        public void Celebrate()
        {
            if (_inst == null) return;
            _flipT = 0f;   // a feedback flip rides along with the celebration
            if (_burst) _burst.Emit(14);
            if (_confetti) _confetti.Emit(18);
            if (fx) fx.PlayAt(_inst.transform.position, 0.8f, false);
        }

        public void Hide()
        {
            if (_inst) Destroy(_inst);
            _inst = null;
            _body = null; _wings = _eyes = null; _core = _halo = null; _glow = null; _sparkles = _burst = _confetti = null;
        }

        /// <summary>
        /// Finds the named field with GetField's default lookup. Returns null when the field is
        /// missing or its value is not a T.
        /// </summary>
        static T GuideField<T>(string name, object guide, Type type) where T : class
        {
            var fi = type.GetField(name);
            return fi != null ? fi.GetValue(guide) as T : null;
        }

        Vector3 Anchor()
        {
            Vector3 c = character ? character.position : transform.position;
            Camera cam = Camera.main;
            // Screen-left and depth-down taken from the camera, so the offset is
            // "to the side of the panel" whatever the character's facing.
            Vector3 left = cam ? -cam.transform.right : Vector3.left;
            // Both directions are flattened to the ground plane, so height comes only from
            // offset.y. With the default offset the buddy sits 0.8 left, 1.7 up and 0.2 toward the
            // camera.
            left.y = 0f;
            left.Normalize();
            Vector3 depth = cam ? cam.transform.position - c : Vector3.back;
            depth.y = 0f;
            depth.Normalize();
            return c + left * offset.x + Vector3.up * offset.y + depth * offset.z;
        }

        void Update()
        {
            if (_inst == null) return;
            float t = Time.time;
            Camera cam = Camera.main;
            float dt = Time.deltaTime;

            // The pop lasts 0.5 s; at 60 fps _appear gains about 0.033 per frame.
            if (_appear < 1f) _appear = Mathf.Min(1f, _appear + dt / 0.5f);
            // OutBack with s = 2.2 overshoots: at _appear 0.7 it returns about 1.11, so the buddy
            // briefly exceeds size before settling at 1.
            float pop = UiTween.OutBack(_appear, 2.2f);

            // --- float beside the character: bob + gentle sideways drift ---
            Vector3 target = Anchor()
                + Vector3.up * (Mathf.Sin(t * bobSpeed + _seed) * bobHeight)
                + (cam ? cam.transform.right : Vector3.right) * (Mathf.Sin(t * 0.9f) * 0.06f);
            // Frame-rate independent easing. At dt = 1/60 the buddy closes about 12.5% of the
            // remaining gap.
            _inst.transform.position = Vector3.Lerp(_inst.transform.position, target, 1f - Mathf.Exp(-8f * dt));
            float breath = 1f + Mathf.Sin(t * 4.2f + _seed) * 0.07f;
            _inst.transform.localScale = Vector3.one * size * pop;

            // --- body faces the camera, tilts into the drift, breathes ---
            if (cam && _body)
            {
                Vector3 fwd = cam.transform.position - _inst.transform.position;
                // Damping the vertical part keeps the body from pitching sharply up or down at the
                // camera.
                fwd.y *= 0.4f;
                Quaternion face = Quaternion.LookRotation(fwd.normalized, Vector3.up)
                                  * Quaternion.Euler(0f, 0f, Mathf.Sin(t * 0.9f) * 8f);
                if (_flipT >= 0f)
                {
                    _flipT += dt;
                    // The flip takes 0.45 s, with SmoothStep easing a full 360-degree roll. Once u
                    // reaches 1 the timer returns to idle.
                    float u = Mathf.Clamp01(_flipT / 0.45f);
                    face *= Quaternion.Euler(0f, 0f, Mathf.SmoothStep(0f, 360f, u));
                    if (u >= 1f) _flipT = -1f;
                }
                // During the flip the rotation is set directly so the spin is not smoothed away.
                _body.rotation = _flipT >= 0f ? face : Quaternion.Slerp(_body.rotation, face, 1f - Mathf.Exp(-9f * dt));
                _body.localScale = Vector3.one * breath;
            }

            // --- wings: calm flutter ---
            if (_wings != null)
                for (int i = 0; i < _wings.Length; i++)
                    if (_wings[i])
                    {
                        // Even-indexed wings flap opposite to odd ones, and wings from index 2 on
                        // lag by 0.6 rad.
                        float side = (i % 2 == 0) ? 1f : -1f;
                        float phase = (i >= 2) ? 0.6f : 0f;
                        _wings[i].localRotation = _wingRest[i]
                            * Quaternion.Euler(0f, 0f, side * Mathf.Sin(t * 26f + phase) * 30f);
                    }

            // --- eyes: lit, with the occasional blink ---
            if (_eyes != null && _eyes.Length > 0)
            {
                if (_blinkT < 0f && t >= _blinkAt) _blinkT = 0f;
                float blink = 1f;
                if (_blinkT >= 0f)
                {
                    _blinkT += dt;
                    // |cos(πu)| over 0.14 s goes 1 to 0 to 1, floored at 0.08. At u = 0.5 the eyes
                    // are 8% tall, never fully shut.
                    blink = Mathf.Max(0.08f, Mathf.Abs(Mathf.Cos(Mathf.Clamp01(_blinkT / 0.14f) * Mathf.PI)));
                    if (_blinkT > 0.14f)
                    {
                        _blinkT = -1f;
                        _blinkAt = t + UnityEngine.Random.Range(1.8f, 4.5f);
                        // A 25% chance makes the next blink follow 0.25 s later.
                        if (UnityEngine.Random.value < 0.25f) _blinkAt = t + 0.25f; // a double blink
                    }
                }
                // Eyes squint to 45% height while the celebration flip runs.
                float glad = _flipT >= 0f ? 0.45f : 1f;
                for (int i = 0; i < _eyes.Length; i++)
                    if (_eyes[i])
                        _eyes[i].localScale = new Vector3(
                            _eyeRest[i].x,
                            _eyeRest[i].y * blink * glad,
                            _eyeRest[i].z);
            }

            // --- the buddy's own glow: soft breathing ---
            if (_core)
            {
                _core.GetPropertyBlock(_mpb);
                _mpb.SetColor("_EmissionColor", Color.Lerp(new Color(0.45f, 0.85f, 0.95f), calmColor, 0.6f) * 1.2f);
                _mpb.SetColor("_BaseColor", Color.Lerp(new Color(0.85f, 0.98f, 1f), calmColor, 0.3f));
                _core.SetPropertyBlock(_mpb);
            }
            if (_halo)
            {
                if (cam) _halo.transform.rotation = Quaternion.LookRotation(
                    _halo.transform.position - cam.transform.position, cam.transform.up);
                // Halo scale breathes between 0.97 and 1.13.
                _halo.transform.localScale = Vector3.one * (1.05f + Mathf.Sin(t * 3.3f) * 0.08f);
                // GetPropertyBlock refills the shared block from this renderer, so the core's
                // values do not carry over.
                _halo.GetPropertyBlock(_mpb);
                var hc = calmColor; hc.a = 0.85f;
                _mpb.SetColor("_BaseColor", hc);
                _halo.SetPropertyBlock(_mpb);
            }
            if (_glow)
            {
                _glow.color = calmColor;
                // Light intensity breathes between 0.95 and 1.25.
                _glow.intensity = 1.1f + Mathf.Sin(t * 4f) * 0.15f;
            }

            // --- a few calm sparkles ---
            if (_sparkles)
            {
                var em = _sparkles.emission;
                // Sparkles run at 25 per second during the flip and 4 per second otherwise.
                em.rateOverTime = _flipT >= 0f ? 25f : 4f;
            }
        }
    }
}
