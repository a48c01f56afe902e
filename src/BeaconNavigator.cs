using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Drives a beacon chain. Chain order is by the integer in parentheses in each child's
/// name, highest to lowest - beacons may be added at gaps (10, 20, 40) rather than
/// renaming everything. Reaching the active beacon advances to the next one.
///
/// RETARGET ON LANDING: a landing after a fall of at least fallRetargetThreshold
/// retargets the chain to the nearest beacon.
///
/// COMPLETION: the last beacon fires onChainCompleted once - wire the level-complete
/// flow to that UnityEvent.
/// </summary>
public class BeaconNavigator : MonoBehaviour
{
    [Tooltip("Auto-filled from children if empty: sorted highest number -> lowest, un-numbered last.")]
    public NavBeacon[] chain;

    [Tooltip("A landing after falling at least this many meters retargets to the nearest beacon.")]
    public float fallRetargetThreshold = 18f;

    [Tooltip("Fired once when the final beacon is reached.")]
    public UnityEvent onChainCompleted;

    // Fired with the index of each beacon reached.
    public event System.Action<int> BeaconReached;

    public int ActiveIndex { get; private set; } = -1;
    public bool Completed { get; private set; }

    Transform _player;
    PlayerController _pc;
    bool _wasGrounded = true;
    float _airStartY;

    // No beacon can be reached before this time, right after the active one changes.
    float _busyUntil;

    void Start()
    {
        if (chain == null || chain.Length == 0) chain = CollectAndSort();
        if (chain.Length == 0) { Debug.LogWarning("BeaconNavigator: no NavBeacons found"); enabled = false; return; }
        ActiveIndex = 0;
        chain[0].Activate();
    }

    NavBeacon[] CollectAndSort()
    {
        var list = new List<NavBeacon>(GetComponentsInChildren<NavBeacon>(true));
        // Arguments are swapped for descending order; names without a number get int.MinValue and
        // sort last, e.g. (40), (20), (10), then unnumbered.
        list.Sort((a, b) => ParseKey(b.name).CompareTo(ParseKey(a.name))); // descending
        return list.ToArray();
    }

    static int ParseKey(string n)
    {
        Match m = Regex.Match(n, @"\((\d+)\)");
        // int.Parse throws for digits beyond int range, so such a name stops sorting.
        return m.Success ? int.Parse(m.Groups[1].Value) : int.MinValue;
    }

    void Update()
    {
        if (_pc == null || !_pc.IsLocalOwner)
        {
            PlayerController me = GameManager.Instance != null ? GameManager.Instance.MyPlayer : PlayerController.Local;
            if (me == null || !me.IsLocalOwner) return;
            if (me != _pc)
            {
                _pc = me;
                _player = me.transform;
                _wasGrounded = true;
            }
        }

        TrackFall();

        // TrackFall runs before the busy check, so landings still retarget during the window and
        // after completion is reopened.
        if (Time.time < _busyUntil || ActiveIndex < 0) return;

        NavBeacon b = chain[ActiveIndex];
        // A destroyed beacon is skipped without raising BeaconReached, so checkpoints never see
        // its index.
        if (b == null) { Advance(); return; }

        // Radius-only reach: passing through the beacon's radius counts.
        if (Vector3.Distance(_player.position, b.transform.position) <= b.triggerRadius)
            ReachActive();
    }

    void ReachActive()
    {
        chain[ActiveIndex].ShutdownReached();
        BeaconReached?.Invoke(ActiveIndex);
        Advance();
    }

    // Reaches the given beacon if it is the active one.
    public void Claim(NavBeacon beacon)
    {
        if (beacon == null || Completed || ActiveIndex < 0 || chain[ActiveIndex] != beacon) return;
        if (Time.time < _busyUntil) return;
        ReachActive();
    }

    void Advance()
    {
        if (ActiveIndex >= chain.Length - 1)
        {
            // Last beacon: the chain is finished - no beacon stays active.
            ActiveIndex = -1;
            Completed = true;
            onChainCompleted?.Invoke();
            return;
        }
        // The next beacon lights after a short delay; the busy window keeps it from being
        // reached before then.
        ActiveIndex++;
        NavBeacon next = chain[ActiveIndex];
        // The 0.6 s busy window outlasts the 0.35 s delayed Activate, so the beacon is lit before
        // it can be reached.
        _busyUntil = Time.time + 0.6f;
        // Invoke by name; ResumeFrom cancels this same name, so both must stay in step.
        next.Invoke("Activate", 0.35f);
    }

    /// <summary>
    /// Non-linear progression: jump straight to the beacon at index. Forward-only:
    /// skipping back would quietly un-earn the way up.
    /// </summary>
    public void SkipTo(int index)
    {
        if (chain == null || index < 0 || index >= chain.Length) return;
        if (chain[index] == null) return;
        // Rejects equal indices too, so repeating the current index does nothing.
        if (Completed || index <= ActiveIndex) return;

        // The currently active beacon is turned off before the new one lights.
        if (ActiveIndex >= 0 && chain[ActiveIndex] != null) chain[ActiveIndex].DeactivateQuick();
        ActiveIndex = index;
        chain[index].Activate();
        _busyUntil = Time.time + 0.2f;
    }

    /// <summary>
    /// Re-points the chain at index in either direction - used after a respawn carries
    /// the player back to the saved beacon. This is the one place SkipTo's forward-only
    /// guard does not apply. Also reopens a completed chain.
    ///
    /// Calling again at the SAME index while the chain is open is a no-op.
    /// </summary>
    public void ResumeFrom(int index)
    {
        if (chain == null || index < 0 || index >= chain.Length) return;
        if (chain[index] == null) return;
        // While completed ActiveIndex is -1, so any valid index reopens the chain.
        if (!Completed && index == ActiveIndex) return;

        // Cancel any pending delayed activation so only one beacon ends up lit.
        for (int i = 0; i < chain.Length; i++)
            if (chain[i] != null) chain[i].CancelInvoke("Activate");

        if (ActiveIndex >= 0 && chain[ActiveIndex] != null) chain[ActiveIndex].DeactivateQuick();
        Completed = false;
        ActiveIndex = index;
        chain[index].Activate();
        _busyUntil = Time.time + 0.2f;
    }

    // RETARGET ON LANDING: remembers the height on leaving the ground and retargets to
    // the nearest beacon when a landing ends a fall of at least fallRetargetThreshold.
    void TrackFall()
    {
        bool grounded = _pc.IsGrounded;

        if (_wasGrounded && !grounded)
        {
            _airStartY = _player.position.y;
        }
        else if (!_wasGrounded && grounded && (_airStartY - _player.position.y) >= fallRetargetThreshold)
        {
            RetargetNearest();
        }

        _wasGrounded = grounded;
    }

    void RetargetNearest()
    {
        int target = -1;
        float best = float.MaxValue;
        for (int i = 0; i < chain.Length; i++)
        {
            if (chain[i] == null) continue;
            float d = Vector3.Distance(_player.position, chain[i].transform.position);
            if (d < best) { best = d; target = i; }
        }
        // A retarget can move the active beacon backwards without telling BeaconCheckpoints; its
        // ReachedIndex stays as it was.
        if (target < 0 || target == ActiveIndex) return;

        // A previously completed chain is reopened - landing near an earlier beacon after
        // falling is "going back", not a completion.
        if (ActiveIndex >= 0 && chain[ActiveIndex] != null) chain[ActiveIndex].DeactivateQuick();
        Completed = false;
        ActiveIndex = target;
        chain[target].Activate();
        _busyUntil = Time.time + 0.4f;
    }
}
