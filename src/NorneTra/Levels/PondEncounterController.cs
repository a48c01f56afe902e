/*
 * Builds a small pond encounter at runtime from primitives: a spinning heart stone with a ripple
 * disc, a row of hidden stepping stones along a fixed route, and a hidden gem past the last stone.
 * The sphere collider, sized from triggerRadius, waits for an object tagged Player. The first such
 * entry plays a sound and reveals the stones and gem, and this happens only once. After that,
 * Update spins the heart and bobs and spins every revealed piece around positions it recomputes
 * from Route each frame. Every piece is parented to this object, so all positions are local to it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorneTra.Levels
{
    /// <summary>
    /// ConfigureTrigger fetches the SphereCollider without a null check, so it relies on this
    /// attribute to make sure one is present.
    /// </summary>
    [RequireComponent(typeof(SphereCollider))]
    public sealed class PondEncounterController : MonoBehaviour
    {
        [Header("Layout")]
        [SerializeField] private float triggerRadius = 2.4f;
        [SerializeField] private float platformHeight = 0.8f;
        [SerializeField] private float bobHeight = 0.28f;
        [SerializeField] private float bobSpeed = 1.45f;

        /// <summary>
        /// These are local offsets. Index i positions routePlatforms[i] in both BuildEncounter and
        /// Update, and the last point also anchors the reward gem.
        /// </summary>
        private static readonly Vector3[] Route =
        {
            new Vector3(-5.5f, 0f, -2.5f),
            new Vector3(-3.7f, 0.15f, 0.5f),
            new Vector3(-1.5f, -0.1f, 2.5f),
            new Vector3(1.2f, 0.2f, 2.4f),
            new Vector3(3.6f, 0f, 0.7f),
            new Vector3(5.4f, 0.15f, -1.7f)
        };

        /// <summary>
        /// Filled in Route order, so each list index matches the same Route index.
        /// </summary>
        private readonly List<Transform> routePlatforms = new List<Transform>();
        private Transform heart;
        private Transform reward;
        /// <summary>
        /// A latch that lets OnTriggerEnter call Awaken only on the first player entry.
        /// </summary>
        private bool awakened;
        /// <summary>
        /// Seconds accumulated by Update. It drives the bob phase of the stones and the gem.
        /// </summary>
        private float elapsed;

        /// <summary>
        /// Reset runs in the editor when the component is added or reset, so the collider is made a
        /// trigger before play.
        /// </summary>
        private void Reset() { ConfigureTrigger(); }

        private void Awake()
        {
            ConfigureTrigger();
            // The collider is set up even outside play mode, but objects are only spawned while
            // playing.
            if (!Application.isPlaying) return;
            BuildEncounter();
        }

        private void ConfigureTrigger()
        {
            SphereCollider trigger = GetComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = triggerRadius;
        }

        private void BuildEncounter()
        {
            // A non-null heart marks the encounter as already built, so a second call creates no
            // duplicates.
            if (heart != null) return;
            heart = CreateStone("Pond Heart", Vector3.zero, new Vector3(1.35f, 0.28f, 1.35f), new Color(0.18f, 0.8f, 0.85f));
            // worldPositionStays is true, so the ripple keeps its placement and then turns with
            // the heart as a child.
            CreateDisc("Awakening Ripple", Vector3.up * 0.05f, 2.1f, new Color(0.12f, 0.95f, 0.9f)).SetParent(heart, true);
            for (int i = 0; i < Route.Length; i++)
            {
                Transform platform = CreateStone($"Awakened Stone {i + 1}", Route[i] + Vector3.up * platformHeight,
                    new Vector3(1.15f, 0.38f, 1.15f), new Color(0.26f, 0.88f, 0.72f));
                // The stones stay hidden until Awaken, and Update skips them while they are
                // inactive.
                platform.gameObject.SetActive(false);
                routePlatforms.Add(platform);
            }
            // With the defaults, the last point (5.4, 0.15, -1.7) plus (1.8, 0.8 + 1.05, -0.2)
            // places the gem at (7.2, 2.0, -1.9).
            reward = CreateGem("Pond Secret", Route[Route.Length - 1] + new Vector3(1.8f, platformHeight + 1.05f, -0.2f));
            reward.gameObject.SetActive(false);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!awakened && other.CompareTag("Player"))
                Awaken();
        }

        private void Awaken()
        {
            awakened = true;
            TELVOVIO.Audio.GameplayAudio.PlayAt("beacon_rise", transform.position);
            foreach (Transform platform in routePlatforms) platform.gameObject.SetActive(true);
            reward.gameObject.SetActive(true);
        }

        private void Update()
        {
            if (!Application.isPlaying || heart == null) return;
            elapsed += Time.deltaTime;
            heart.Rotate(0f, 35f * Time.deltaTime, 0f, Space.Self);
            for (int i = 0; i < routePlatforms.Count; i++)
            {
                Transform platform = routePlatforms[i];
                // Before awakening, every stone is inactive, so none of them move.
                if (!platform.gameObject.activeSelf) continue;
                // The height swings by ±bobHeight around platformHeight, and i * 0.8 offsets each
                // stone's phase. With the defaults, stone 3 (Route[2], y -0.1) moves between 0.42
                // and 0.98.
                Vector3 position = Route[i] + Vector3.up * (platformHeight + Mathf.Sin(elapsed * bobSpeed + i * 0.8f) * bobHeight);
                // The position is rebuilt from Route each frame rather than nudged, so the bob
                // cannot drift over time.
                platform.localPosition = position;
                platform.Rotate(0f, 14f * Time.deltaTime, 0f, Space.Self);
            }
            if (reward != null && reward.gameObject.activeSelf)
            {
                reward.Rotate(0f, 70f * Time.deltaTime, 0f, Space.Self);
                // The gem bobs ±0.18 around the spawn point computed in BuildEncounter, at 2.2
                // radians per second.
                reward.localPosition = Route[Route.Length - 1] +
                    new Vector3(1.8f, platformHeight + 1.05f + Mathf.Sin(elapsed * 2.2f) * 0.18f, -0.2f);
            }
        }

        private Transform CreateStone(string objectName, Vector3 localPosition, Vector3 localScale, Color color)
        {
            GameObject stone = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            stone.name = objectName;
            stone.transform.SetParent(transform, false);
            stone.transform.localPosition = localPosition;
            stone.transform.localScale = localScale;
            ApplyColor(stone, color);
            return stone.transform;
        }

        private Transform CreateDisc(string objectName, Vector3 localPosition, float diameter, Color color)
        {
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = objectName;
            disc.transform.SetParent(transform, false);
            disc.transform.localPosition = localPosition;
            disc.transform.localScale = new Vector3(diameter, 0.035f, diameter);
            // The disc and gem lose their colliders, while the stones from CreateStone keep their
            // sphere colliders.
            Destroy(disc.GetComponent<Collider>());
            ApplyColor(disc, color);
            return disc.transform;
        }

        private Transform CreateGem(string objectName, Vector3 localPosition)
        {
            GameObject gem = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            gem.name = objectName;
            gem.transform.SetParent(transform, false);
            gem.transform.localPosition = localPosition;
            gem.transform.localScale = new Vector3(0.45f, 0.8f, 0.45f);
            Destroy(gem.GetComponent<Collider>());
            ApplyColor(gem, new Color(1f, 0.74f, 0.12f));
            return gem.transform;
        }

        private static void ApplyColor(GameObject target, Color color)
        {
            // Each call makes a new material. It prefers the URP Lit shader and falls back to
            // Standard.
            Material material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard"));
            // The color is set under both property names, because URP Lit uses _BaseColor and
            // Standard uses _Color.
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            target.GetComponent<Renderer>().material = material;
        }
    }
}
