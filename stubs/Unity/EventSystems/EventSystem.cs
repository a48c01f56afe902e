// Stand-in for UnityEngine.EventSystems (UIBehaviour, BaseRaycaster, EventSystem): raycasts the UI of
// every live raycaster and turns pointer input (fed by whoever plays the input
// module: the player or a test) into enter/exit, down/up/click and drag calls on the handler components.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public abstract partial class BaseRaycaster : UIBehaviour
    {
        internal static readonly List<BaseRaycaster> s_live = new List<BaseRaycaster>();
        public abstract Camera eventCamera { get; }
        public virtual int sortOrderPriority => int.MinValue;
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);

        internal override void OnEngineEnable() { base.OnEngineEnable(); if (!s_live.Contains(this)) s_live.Add(this); }
        internal override void OnEngineDisable() { s_live.Remove(this); base.OnEngineDisable(); }
    }

    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_systems = new List<EventSystem>();
        static bool s_hooked;

        public static EventSystem current
        {
            get => s_systems.Count > 0 ? s_systems[0] : null;
            set
            {
                if (value == null) return;
                s_systems.Remove(value);
                s_systems.Insert(0, value);
            }
        }

        readonly Dictionary<int, PointerEventData> m_Pointers = new Dictionary<int, PointerEventData>();

        public int pixelDragThreshold { get; set; } = 10;

        internal override void OnEngineEnable()
        {
            base.OnEngineEnable();
            if (!s_hooked) { s_hooked = true; EngineLoop.ResetHooks += () => { s_systems.Clear(); BaseRaycaster.s_live.Clear(); }; }
            if (!s_systems.Contains(this)) s_systems.Add(this);
        }
        internal override void OnEngineDisable() { s_systems.Remove(this); base.OnEngineDisable(); }

        // Hits of every live raycaster, front-most first: higher sort order, then deeper in the
        // drawing order, then nearer.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var module in BaseRaycaster.s_live.ToArray())
            {
                if (module == null || !module.IsActive()) continue;
                module.Raycast(eventData, raycastResults);
            }
            raycastResults.Sort((a, b) =>
            {
                // Across different raycasters only sortOrderPriority is compared here. Unity's
                // comparer also weighs the event cameras' depth and renderOrderPriority, and it
                // compares sorting layers before sortingOrder.
                if (a.module != b.module)
                {
                    int c = b.module.sortOrderPriority.CompareTo(a.module.sortOrderPriority);
                    if (c != 0) return c;
                }
                if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
                if (a.depth != b.depth) return b.depth.CompareTo(a.depth);
                if (a.distance != b.distance) return a.distance.CompareTo(b.distance);
                return a.index.CompareTo(b.index);
            });
        }

        // ---- pointer input (the input module's part) ------------------------------------------------

        PointerEventData Pointer(int id)
        {
            if (!m_Pointers.TryGetValue(id, out var p)) m_Pointers[id] = p = new PointerEventData(this);
            return p;
        }

        RaycastResult FirstHit(PointerEventData p)
        {
            var hits = new List<RaycastResult>();
            RaycastAll(p, hits);
            return hits.Count > 0 ? hits[0] : default;
        }

        /// <summary>Moves pointer <paramref name="pointerId"/> to a screen position: hover changes and drags.</summary>
        public void PointerMove(Vector2 screenPosition, int pointerId = -1)
        {
            var p = Pointer(pointerId);
            p.delta = screenPosition - p.position;
            p.position = screenPosition;
            p.pointerCurrentRaycast = FirstHit(p);
            UpdateHover(p, p.pointerCurrentRaycast.gameObject);
            if (p.pointerDrag == null) return;
            if (!p.dragging && (p.position - p.pressPosition).sqrMagnitude >= pixelDragThreshold * pixelDragThreshold)
            {
                Execute<IBeginDragHandler>(p.pointerDrag, h => h.OnBeginDrag(p));
                p.dragging = true;
            }
            if (p.dragging)
            {
                if (p.pointerPress != p.pointerDrag)
                {
                    Execute<IPointerUpHandler>(p.pointerPress, h => h.OnPointerUp(p));
                    p.eligibleForClick = false;
                    p.pointerPress = null;
                    p.rawPointerPress = null;
                }
                Execute<IDragHandler>(p.pointerDrag, h => h.OnDrag(p));
            }
        }

        /// <summary>Presses pointer <paramref name="pointerId"/> at a screen position.</summary>
        public void PointerDown(Vector2 screenPosition, int pointerId = -1, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var p = Pointer(pointerId);
            p.delta = screenPosition - p.position;
            p.position = screenPosition;
            p.button = button;
            p.pressPosition = screenPosition;
            p.pointerCurrentRaycast = FirstHit(p);
            p.pointerPressRaycast = p.pointerCurrentRaycast;
            var target = p.pointerCurrentRaycast.gameObject;
            UpdateHover(p, target);
            p.eligibleForClick = true;
            p.dragging = false;
            p.rawPointerPress = target;

            var press = Execute<IPointerDownHandler>(target, h => h.OnPointerDown(p)) ?? FindHandler<IPointerClickHandler>(target);
            float now = Time.unscaledTime;
            if (press != null && press == p.pointerPress && now - p.clickTime < 0.3f) p.clickCount++;
            else p.clickCount = 1;
            p.clickTime = now;
            p.pointerPress = press;
            p.pointerDrag = FindHandler<IDragHandler>(target);
        }

        /// <summary>Releases pointer <paramref name="pointerId"/> at a screen position: up, click, end of drag.</summary>
        public void PointerUp(Vector2 screenPosition, int pointerId = -1)
        {
            var p = Pointer(pointerId);
            if (screenPosition != p.position) PointerMove(screenPosition, pointerId);
            var target = p.pointerCurrentRaycast.gameObject;
            Execute<IPointerUpHandler>(p.pointerPress, h => h.OnPointerUp(p));
            var clickHandler = FindHandler<IPointerClickHandler>(target);
            if (p.pointerPress != null && p.pointerPress == clickHandler && p.eligibleForClick)
                Execute<IPointerClickHandler>(p.pointerPress, h => h.OnPointerClick(p));
            if (p.pointerDrag != null && p.dragging)
                Execute<IEndDragHandler>(p.pointerDrag, h => h.OnEndDrag(p));
            p.eligibleForClick = false;
            p.pointerPress = null;
            p.rawPointerPress = null;
            p.pointerDrag = null;
            p.dragging = false;
        }

        void UpdateHover(PointerEventData p, GameObject target)
        {
            var now = new List<GameObject>();
            for (var t = target != null ? target.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (var old in p.hovered.ToArray())
                if (!now.Contains(old) && old != null) ExecuteOn<IPointerExitHandler>(old, h => h.OnPointerExit(p));
            foreach (var go in now)
                if (!p.hovered.Contains(go)) ExecuteOn<IPointerEnterHandler>(go, h => h.OnPointerEnter(p));
            p.hovered.Clear();
            p.hovered.AddRange(now);
            p.pointerEnter = target;
        }

        static IEnumerable<T> Handlers<T>(GameObject go) where T : class
        {
            if (go == null || !go.activeInHierarchy) yield break;
            foreach (var c in go.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) yield return h;
        }

        static GameObject FindHandler<T>(GameObject go) where T : class
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        static void ExecuteOn<T>(GameObject go, Action<T> call) where T : class
        {
            foreach (var h in Handlers<T>(go).ToArray()) call(h);
        }

        // Runs the handler on the first object up the hierarchy that has one; returns that object.
        static GameObject Execute<T>(GameObject go, Action<T> call) where T : class
        {
            var handler = FindHandler<T>(go);
            if (handler != null) ExecuteOn(handler, call);
            return handler;
        }
    }
}
