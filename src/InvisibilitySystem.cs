/*
 * Runs the invisibility countdown and remembers exactly which renderers it switched off, so only
 * those are switched back on. Update restores them when the timer crosses zero, and OnDisable
 * restores them early and clears the timer.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Timed invisibility window. Lives on the player.
///
/// <see cref="Activate"/> hides every enabled renderer under <see cref="meshRoot"/> once, a countdown
/// runs in <see cref="Update"/>, and on expiry (or when disabled) the hidden renderers are restored.
/// </summary>
public class InvisibilitySystem : MonoBehaviour
{
    /// <summary>
    /// Awake always overwrites this, OnEnable fills it only when it is null, and BindLocalInstance
    /// forces it. Nothing in this class ever clears it.
    /// </summary>
    public static InvisibilitySystem Instance;

    [Tooltip("Root whose renderers get hidden. Leave empty to use this object (the whole player).")]
    public Transform meshRoot;

    float _remaining;
    bool _hidden;
    readonly List<Renderer> _hiddenRenderers = new List<Renderer>();

    public bool IsActive => _remaining > 0f;
    public float Remaining => Mathf.Max(0f, _remaining);

    void Awake()
    {
        Instance = this;
        if (meshRoot == null)
        {
            meshRoot = transform;
        }
    }

    void OnEnable()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    public void BindLocalInstance()
    {
        Instance = this;
    }

    /// <summary>Activate the invisibility window. Hides every renderer once at pickup.</summary>
    public void Activate(float duration)
    {
        // Taking the max means a new pickup never shortens the window: 7 s left plus a 10 s pickup
        // leaves 10 s, not 17 s.
        _remaining = Mathf.Max(_remaining, duration);
        // Renderers are hidden only once per window, so a repeat call only extends the timer.
        if (!_hidden)
        {
            _hiddenRenderers.Clear();
            Renderer[] rs = (meshRoot != null ? meshRoot : transform).GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                // Renderers that were already disabled are skipped, so they stay off after the
                // restore.
                if (r == null || !r.enabled)
                {
                    continue;
                }
                r.enabled = false;
                _hiddenRenderers.Add(r);
            }
            _hidden = true;
        }
    }

    void Update()
    {
        if (_remaining <= 0f)
        {
            return;
        }
        _remaining -= Time.deltaTime;
        // This runs only on the frame the timer crosses zero, because the early return above skips
        // every later frame.
        if (_remaining <= 0f)
        {
            for (int i = 0; i < _hiddenRenderers.Count; i++)
            {
                if (_hiddenRenderers[i] != null)
                {
                    _hiddenRenderers[i].enabled = true;
                }
            }
            _hiddenRenderers.Clear();
            _hidden = false;
        }
    }

    void OnDisable()
    {
        if (_hidden)
        {
            for (int i = 0; i < _hiddenRenderers.Count; i++)
            {
                if (_hiddenRenderers[i] != null)
                {
                    _hiddenRenderers[i].enabled = true;
                }
            }
            _hiddenRenderers.Clear();
            _hidden = false;
        }
        // With the timer at zero, Update does nothing after a re-enable until Activate is called
        // again.
        _remaining = 0f;
    }
}
