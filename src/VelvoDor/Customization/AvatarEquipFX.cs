/*
 * Plays feedback when AvatarCustomManager reports a changed slot. Each slot index maps to one of
 * four body regions through SlotRegion, and changed regions are collected in a set. LateUpdate
 * then spawns one burst per region at a bone found by name, or at a fallback height above the
 * character root. Each burst also flashes a point light and briefly scales the character, and
 * running coroutines are replaced rather than stacked. Events in the first 0.6 seconds of unscaled
 * time after Awake are ignored.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VelvoDor.Customization
{
    public class AvatarEquipFX : MonoBehaviour
    {
        [SerializeField] private AvatarCustomManager manager;

        [Tooltip("The character root (the rig the slots belong to).")]
        [SerializeField] private Transform character;

        [Tooltip("Burst played at the changed part (Cartoon FX Magic Poof).")]
        [SerializeField] private GameObject burstPrefab;

        [SerializeField] private float burstScale = 1.1f;

        [Header("Floor flash")]
        [SerializeField] private Light floorLight;
        [SerializeField] private Color flashColor = new Color(0.8f, 1f, 0.3f);
        [SerializeField] private float flashIntensity = 7f;
        [SerializeField] private float flashTime = 0.75f;

        [Header("Character pop")]
        [SerializeField] private float popAmount = 0.05f;
        [SerializeField] private float popTime = 0.35f;

        // region per slot index: 0 head, 1 chest, 2 knees, 3 feet
        private static readonly int[] SlotRegion = { 0, 1, 1, 2, 2, 3 };
        /// <summary>
        /// As a set, this merges repeated events for one region within a frame. For example, slots
        /// 1 and 2 both map to region 1 and produce a single burst.
        /// </summary>
        private readonly HashSet<int> _pending = new HashSet<int>();

        private Transform _head, _chest, _lKnee, _rKnee, _lFoot, _rFoot;
        private float _armedAt;   // skip slot events until we're ready
        private Vector3 _baseScale;
        private Coroutine _pop;
        private Coroutine _flash;

        /// <summary>
        /// Reset runs when the component is added or reset in the editor, so the manager field is
        /// pre-filled there.
        /// </summary>
        private void Reset()
        {
            manager = FindAnyObjectByType<AvatarCustomManager>();
        }

        private void Awake()
        {
            if (manager == null) manager = FindAnyObjectByType<AvatarCustomManager>();

            // With no character assigned, the root of slot 0's target object is used as the
            // character.
            if (character == null && manager != null && manager.SlotCount > 0
                && manager.GetSlot(0).target != null)
                character = manager.GetSlot(0).target.transform.root;

            if (character != null)
            {
                _baseScale = character.localScale;
                // The true argument also searches inactive children. If several transforms share a
                // name, the last one found wins.
                foreach (Transform t in character.GetComponentsInChildren<Transform>(true))
                {
                    switch (t.name)
                    {
                        case "CC_Base_Head": _head = t; break;
                        case "CC_Base_Spine02": _chest = t; break;
                        case "CC_Base_L_Calf": _lKnee = t; break;
                        case "CC_Base_R_Calf": _rKnee = t; break;
                        case "CC_Base_L_Foot": _lFoot = t; break;
                        case "CC_Base_R_Foot": _rFoot = t; break;
                    }
                }

                // With no light assigned, a point light without shadows is created as a child of
                // the character, offset locally from its origin.
                if (floorLight == null)
                {
                    var go = new GameObject("EquipFloorFlash");
                    go.transform.SetParent(character, false);
                    go.transform.localPosition = new Vector3(0f, 0.35f, 0.25f);
                    floorLight = go.AddComponent<Light>();
                    floorLight.type = LightType.Point;
                    floorLight.range = 5.5f;
                    floorLight.shadows = LightShadows.None;
                }
                floorLight.color = flashColor;
                // The light starts at zero intensity, so it is only visible during a flash.
                floorLight.intensity = 0f;
            }

            _armedAt = Time.unscaledTime + 0.6f; // skip slot events from construction
        }

        private void OnEnable()
        {
            if (manager != null) manager.SlotChanged += OnSlotChanged;
        }

        private void OnDisable()
        {
            if (manager != null) manager.SlotChanged -= OnSlotChanged;
        }

        private void OnSlotChanged(int slot)
        {
            // Unscaled time keeps the delay running even when Time.timeScale is 0. Slots 6 and up
            // have no region and are ignored.
            if (Time.unscaledTime < _armedAt || slot < 0 || slot >= SlotRegion.Length) return;
            _pending.Add(SlotRegion[slot]);
        }

        // one coalesced burst per region, at its NEW part's position
        private void LateUpdate()
        {
            if (_pending.Count == 0) return;
            // The set is cleared only after the loop, because changing a HashSet while enumerating
            // it throws.
            foreach (int region in _pending)
            {
                Vector3 pos = RegionPosition(region);
                // Region 3 is the feet, which get a burst at 0.8 of the size. With burstScale 1.1,
                // that is 0.88.
                PlayAt(pos, region == 3 ? 0.8f : 1f, true);
            }
            _pending.Clear();
        }

        private Vector3 RegionPosition(int region)
        {
            Vector3 root = character != null ? character.position : transform.position;
            switch (region)
            {
                case 0: return _head ? _head.position + Vector3.up * 0.12f : root + Vector3.up * 1.6f;
                case 1: return _chest ? _chest.position : root + Vector3.up * 1.15f;
                // The knee position is the midpoint of both calf bones, and it is used only if
                // both were found. Otherwise it falls back to 0.5 units above the root.
                case 2: return (_lKnee && _rKnee) ? (_lKnee.position + _rKnee.position) * 0.5f : root + Vector3.up * 0.5f;
                default: return (_lFoot && _rFoot) ? (_lFoot.position + _rFoot.position) * 0.5f + Vector3.up * 0.05f : root + Vector3.up * 0.12f;
            }
        }

        // Public entry point for other effects.
        public void PlayAt(Vector3 position, float scale = 1f, bool pop = true)
        {
            // 1. burst
            if (burstPrefab != null)
            {
                var burst = Instantiate(burstPrefab, position, Quaternion.identity);
                burst.transform.localScale = Vector3.one * burstScale * scale;
                // Each burst instance is destroyed 3 seconds after it spawns, whatever its effect
                // length.
                Destroy(burst, 3f);
            }

            // 2. floor flash
            if (floorLight != null)
            {
                // Stopping the previous flash keeps two coroutines from writing intensity at the
                // same time.
                if (_flash != null) StopCoroutine(_flash);
                _flash = StartCoroutine(UiTween.Run(flashTime, t =>
                {
                    // At t = 0.5 this gives 7 × 1 × 0.825 = 5.775. The (1 − 0.35t) factor makes
                    // the second half fade lower than the first.
                    floorLight.intensity = flashIntensity * Mathf.Sin(t * Mathf.PI) * (1f - t * 0.35f);
                }, 0f, null));
            }

            // 3. character pop
            if (pop && character != null)
            {
                // Each pop scales from the _baseScale captured in Awake, not the current scale.
                // Restarting midway therefore cannot compound the growth.
                if (_pop != null) StopCoroutine(_pop);
                _pop = StartCoroutine(UiTween.Run(popTime, t =>
                {
                    // At t = 0.5, the scale is base × (1 + 0.05 × 1 × 0.5) = 1.025 × base. The
                    // completion callback then sets the exact base scale.
                    character.localScale = _baseScale * (1f + popAmount * Mathf.Sin(t * Mathf.PI) * (1f - t));
                },
                0f,
                () => character.localScale = _baseScale));
            }
        }
    }
}
