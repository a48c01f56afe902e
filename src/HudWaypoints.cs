using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The in-world waypoints: a ring sitting on the checkpoint / NPC / challenge marker, carrying the
/// distance and pulsing for attention.
///
/// An arrow points at the target only when it is off screen; the mark is then pinned to the edge of the
/// playfield in the target's direction, and two marks that would collide are spread apart rather than
/// overlapping.
/// </summary>
public class HudWaypoints
{
    /// <summary>
    /// Margins in layout units, kept clear on each side of the layer; the safe-area inset is added
    /// to each one every frame.
    /// </summary>
    private const float LeftMargin = 480f;
    private const float RightMargin = 350f;
    private const float TopMargin = 260f;
    private const float BottomMargin = 284f;
    private const float ChallengeTopMargin = 320f; // used while a monthly challenge is running
    private const float WorldLift = 3.5f; // anchor the mark just above its target
    private const float ArrowOffset = 71f;
    private const float SeparationAcross = 160f;
    private const float SeparationDown = 178f;

    /// <summary>
    /// Per-mark state. ShownMetres and ShownArrow start at -1 so the first Apply always writes the
    /// label text and arrow display.
    /// </summary>
    private class Marker
    {
        public VisualElement Root;
        public VisualElement Body;
        public WaypointRing Ring;
        public VisualElement Arrow;
        public Label Distance;
        public float Alpha;
        public float Pulse;
        public int ShownMetres = -1;
        public int ShownArrow = -1;
    }

    // What Locate decided, before Separate has had its say.
    private struct Placement
    {
        public bool Visible;
        public bool OnScreen;
        public Vector2 Position;
        public Vector2 Direction;
        public int Metres;
    }

    private readonly VisualElement _layer;
    private readonly Marker _checkpoint;
    private readonly Marker _npc;
    private readonly Marker _challenge;
    private readonly BeaconNavigator _navigator;

    /// <summary>
    /// Index into _npcs of the next NPC to mark; once it reaches the list's count, no NPC mark is
    /// shown.
    /// </summary>
    private int _npcIndex;
    private readonly System.Collections.Generic.List<NpcSpeechBubble> _npcs = new();

    public HudWaypoints(VisualElement layer)
    {
        _layer = layer;
        _checkpoint = Build("hud-waypoint--checkpoint");
        _npc = Build("hud-waypoint--npc");
        _challenge = Build("hud-waypoint--challenge");

        _navigator = Object.FindAnyObjectByType<BeaconNavigator>();
        foreach (NpcSpeechBubble bubble in Object.FindObjectsByType<NpcSpeechBubble>(FindObjectsInactive.Exclude))
            _npcs.Add(bubble);
        // NPCs are visited in order of height, lowest first.
        _npcs.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));
        // Static event: Dispose must run to unsubscribe, or this instance stays reachable and
        // keeps handling dialogue.
        NpcSpeechBubble.OnDialogueShown += HandleDialogueShown;
    }

    public void Dispose()
    {
        NpcSpeechBubble.OnDialogueShown -= HandleDialogueShown;
        if (_checkpoint.Root.panel != null) _checkpoint.Root.RemoveFromHierarchy();
        if (_npc.Root.panel != null) _npc.Root.RemoveFromHierarchy();
        if (_challenge.Root.panel != null) _challenge.Root.RemoveFromHierarchy();
    }

    /// <summary>Recompute every frame: the marks move as the player walks around.</summary>
    public void Tick()
    {
        Camera camera = Camera.main;
        Vector2 size = _layer.layout.size;
        UITKSafeArea.Edges safe = UITKSafeArea.Measure(_layer);
        // While a monthly challenge runs, the marks keep a larger distance from the top.
        float left = LeftMargin + safe.Left;
        float right = RightMargin + safe.Right;
        float top = (MonthlyChallengeRun.State == ChallengeRunState.Inactive ? TopMargin : ChallengeTopMargin) + safe.Top;
        float bottom = BottomMargin + safe.Bottom;
        // Skip the frame while layout is unresolved or too small to fit the margins.
        if (camera == null || float.IsNaN(size.x) || size.x < left + right + 1f || size.y < top + bottom + 1f) return;

        Vector3? checkpoint = null;
        // With no chain, an empty chain or a completed navigator, the checkpoint mark fades out.
        if (_navigator != null && _navigator.chain != null && _navigator.chain.Length > 0 && !_navigator.Completed)
        {
            // A negative ActiveIndex falls back to the first point, and an index past the end
            // falls back to the last.
            var poi = _navigator.chain[
                Mathf.Clamp(_navigator.ActiveIndex < 0 ? 0 : _navigator.ActiveIndex, 0, _navigator.chain.Length - 1)];
            if (poi != null) checkpoint = poi.transform.position;
        }

        Vector3? npc = _npcIndex < _npcs.Count && _npcs[_npcIndex] != null ? _npcs[_npcIndex].transform.position : (Vector3?)null;

        // The playfield: the layer minus the margins. Off-screen marks are pinned to its edge.
        Rect inside = new(left, top, size.x - left - right, size.y - top - bottom);
        Placement a = Locate(checkpoint, camera, size, inside);
        Placement b = Locate(npc, camera, size, inside);
        Placement c = Locate(MonthlyChallengeRun.MarkerTarget, camera, size, inside);

        // Pull colliding pairs apart, each pair once.
        Separate(ref a, ref b, inside);
        // Each pair is spread once per frame in this order, so a later pair can push a mark back
        // toward one it was already spread from.
        Separate(ref a, ref c, inside);
        Separate(ref b, ref c, inside);

        Apply(_checkpoint, a);
        Apply(_npc, b);
        Apply(_challenge, c);
    }

    /// <summary>Move the NPC marker past any bubble whose dialogue has been shown.</summary>
    private void HandleDialogueShown(NpcSpeechBubble bubble)
    {
        int index = _npcs.IndexOf(bubble);
        // Only moves forward. Dialogue from an earlier NPC, or from one not in the list (index
        // -1), leaves the target unchanged.
        if (index >= 0 && index >= _npcIndex) _npcIndex = index + 1;
    }

    // Where a mark should sit, before separation: at its target when that is inside the playfield, or
    // pinned to the playfield's edge in the target's direction otherwise.
    private static Placement Locate(Vector3? target, Camera camera, Vector2 size, Rect inside)
    {
        Placement result = new() { Visible = target != null };
        if (target == null) return result;

        // The distance readout below is measured to the target itself, not to this lifted point.
        Vector3 world = (Vector3)target + Vector3.up * WorldLift;
        Vector3 viewport = camera.WorldToViewportPoint(world);
        bool behind = viewport.z < 0f;
        Vector2 position = new(viewport.x * size.x, (1f - viewport.y) * size.y);
        // Behind the camera the projection is mirrored, so flipping it around the screen centre
        // makes the edge arrow point the right way.
        if (behind) position = size - position;

        result.OnScreen = !behind && inside.Contains(position);

        if (!result.OnScreen)
        {
            Vector2 center = inside.center;
            Vector2 delta = position - center;
            // A target projected onto the centre has no direction, so it is sent up (screen y
            // grows downward).
            if (delta.sqrMagnitude < 1f) delta = new Vector2(0f, -1f);
            delta.Normalize();

            // Scale the unit direction until it first reaches a side of the rectangle. For a
            // 1000x600 playfield and delta (0.6, 0.8): x = 500/0.6 ≈ 833, y = 300/0.8 = 375, so it
            // stops on the top or bottom edge 375 out.
            float x = delta.x != 0f ? Mathf.Abs(inside.width * 0.5f / delta.x) : float.MaxValue;
            float y = delta.y != 0f ? Mathf.Abs(inside.height * 0.5f / delta.y) : float.MaxValue;
            position = center + delta * Mathf.Min(x, y);
            result.Direction = delta;
        }

        result.Position = position;
        result.Metres = Mathf.RoundToInt(Vector3.Distance(camera.transform.position, target.Value));
        return result;
    }

    // Two marks that sit too close together would overlap. Push the pair apart: vertically when the first
    // is pinned to the left or right edge, horizontally otherwise, kept inside the playfield when it has room.
    private static void Separate(ref Placement first, ref Placement second, Rect inside)
    {
        if (!first.Visible || !second.Visible) return;

        Vector2 gap = second.Position - first.Position;
        // Marks only collide when they are close on both axes.
        if (Mathf.Abs(gap.x) >= SeparationAcross || Mathf.Abs(gap.y) >= SeparationDown) return;

        // Only a mark pinned within half a unit of the left or right edge spreads vertically,
        // since sliding sideways would push it off that edge.
        if (!first.OnScreen ? Mathf.Abs(first.Position.x - inside.xMin) < 0.5f || Mathf.Abs(first.Position.x - inside.xMax) < 0.5f : false)
            Spread(ref first.Position.y, ref second.Position.y, SeparationDown, inside.yMin, inside.yMax);
        else
            Spread(ref first.Position.x, ref second.Position.x, SeparationAcross, inside.xMin, inside.xMax);
    }

    private static void Spread(ref float first, ref float second, float apart, float min, float max)
    {
        // Keeps the pair's order: whichever was lower stays lower, and equal values put second
        // after first.
        float sign = second >= first ? 1f : -1f;
        float half = apart * 0.5f;
        float middle = (first + second) * 0.5f;
        // When the span is no wider than the gap, the midpoint is left unclamped and the pair can
        // spill past the edges. For example, min 0, max 1000, apart 160: the midpoint is clamped
        // to 80..920.
        if (max - min > apart) middle = Mathf.Clamp(middle, min + half, max - half);
        first = middle - sign * half;
        second = middle + sign * half;
    }

    private static void Apply(Marker marker, Placement placement)
    {
        // Fades over a quarter second. The mark keeps its last position while hidden, so it fades
        // out in place.
        marker.Alpha = Mathf.MoveTowards(marker.Alpha, placement.Visible ? 1f : 0f, Time.deltaTime * 4f);
        marker.Root.style.opacity = marker.Alpha;
        if (!placement.Visible) return;

        // Off screen, the arrow turns toward the target and sits out along that direction.
        if (!placement.OnScreen)
        {
            Vector2 direction = placement.Direction;
            float degrees = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
            marker.Arrow.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(degrees)));
            marker.Arrow.style.translate = new StyleTranslate(
                new Translate(new Length(direction.x * ArrowOffset), new Length(direction.y * ArrowOffset)));
        }

        // Display is written only when the on/off-screen state changes, not every frame.
        int arrow = placement.OnScreen ? 0 : 1;
        if (marker.ShownArrow != arrow)
        {
            marker.ShownArrow = arrow;
            marker.Arrow.style.display = placement.OnScreen ? DisplayStyle.None : DisplayStyle.Flex;
        }

        // The whole mark moves to its placement.
        marker.Root.style.translate = new StyleTranslate(new Translate(
            new Length(placement.Position.x), new Length(placement.Position.y)));

        // The label is rebuilt only when the rounded metres change. For example, 1234 m shows as
        // "1.2" through the km string.
        if (marker.ShownMetres != placement.Metres)
        {
            marker.ShownMetres = placement.Metres;
            marker.Distance.text = placement.Metres >= 1000
                ? L10n.Get("hud.waypoint.km", (placement.Metres / 1000f).ToString("0.0"))
                : L10n.Get("hud.waypoint.m", placement.Metres);
        }

        // A gentle pulse of the body, stronger while the target is off screen.
        marker.Pulse += Time.deltaTime * 2.4f;
        // Scale swings ±4% on screen and ±9% off screen, at about 0.38 cycles per second.
        float scale = 1f + Mathf.Sin(marker.Pulse) * (placement.OnScreen ? 0.04f : 0.09f);
        marker.Body.style.scale = new StyleScale(new Scale(new Vector2(scale, scale)));

        // And the ring itself spins.
        marker.Ring.Spin(Time.deltaTime);
    }

    private Marker Build(string variant)
    {
        Marker marker = new()
        {
            Root = new VisualElement(),
            Body = new VisualElement(),
            Ring = new WaypointRing(),
            Arrow = new VisualElement(),
            Distance = new Label(),
        };
        VisualElement disc = new();
        VisualElement icon = new();

        marker.Root.AddToClassList("hud-waypoint");
        marker.Root.AddToClassList(variant);
        marker.Arrow.AddToClassList("hud-waypoint__arrow");
        marker.Body.AddToClassList("hud-waypoint__body");
        disc.AddToClassList("hud-waypoint__disc");
        marker.Ring.AddToClassList("hud-waypoint__ring");
        icon.AddToClassList("hud-waypoint__icon");
        marker.Distance.AddToClassList("hud-waypoint__distance");

        marker.Body.Add(disc);
        marker.Body.Add(marker.Ring);
        marker.Body.Add(icon);
        marker.Root.Add(marker.Arrow);
        marker.Root.Add(marker.Body);
        marker.Root.Add(marker.Distance);

        // A waypoint is a read, not a control: no element of it takes clicks, ever.
        foreach (VisualElement element in new VisualElement[] { marker.Root, marker.Arrow, marker.Body, disc, marker.Ring, icon, marker.Distance })
        {
            element.pickingMode = PickingMode.Ignore;
            element.focusable = false;
        }

        // Starts invisible so the first frames fade in instead of flashing at the layer origin.
        marker.Root.style.opacity = 0f;
        _layer.Add(marker.Root);
        return marker;
    }
}
