// Stand-in for UnityEngine.UI graphics (Graphic, MaskableGraphic, Image, Text), GraphicRaycaster and
// CanvasScaler: graphics hold what they would draw (colour, sprite, fill, text); the raycaster hit-tests
// the raycast-target graphics of its canvas against their rects.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour
    {
        /// <summary>
        /// A Graphic finds its canvas as the nearest active Canvas up the hierarchy.
        /// GraphicRaycaster walks the graphics of its canvas and keeps those that belong to that
        /// canvas and whose rect contains the pointer. When there is a camera, a graphic must also
        /// lie in front of it.
        /// </summary>
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual Material material { get => m_Material; set => m_Material = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    foreach (var c in t.GetComponents<Canvas>())
                        if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        /// <summary>Whether this graphic takes a pointer at <paramref name="sp"/>: CanvasGroups up the
        /// hierarchy can stop raycasts.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            // Only CanvasGroup.blocksRaycasts can refuse the pointer here. In Unity,
            // ICanvasRaycastFilter components such as Mask can also refuse it.
            if (!isActiveAndEnabled) return false;
            return CanvasGroup.All(transform, g => g.blocksRaycasts);
        }
    }

    public abstract partial class MaskableGraphic : Graphic
    {
    }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] float m_FillAmount = 1f;
        [SerializeField] bool m_PreserveAspect;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Type type { get => m_Type; set => m_Type = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool preserveAspect { get => m_PreserveAspect; set => m_PreserveAspect = value; }
    }

    public partial class Text : MaskableGraphic
    {
        [SerializeField] [TextArea] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;

        Canvas Canvas => GetComponent<Canvas>();

        public override Camera eventCamera
        {
            get
            {
                var c = Canvas;
                if (c == null || c.IsScreenOverlay) return null;
                return c.rootCanvas.worldCamera != null ? c.rootCanvas.worldCamera : Camera.main;
            }
        }

        public override int sortOrderPriority
        {
            get { var c = Canvas; return c != null && c.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? c.sortingOrder : int.MinValue; }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = Canvas;
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            canvas.rootCanvas.UpdateRootRect();
            var cam = eventCamera;
            Vector2 sp = eventData.position;
            int depth = 0;
            foreach (var g in canvas.GetComponentsInChildren<Graphic>())
            {
                depth++;
                if (g.canvas != canvas || !g.raycastTarget || g.rectTransform == null) continue;
                if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(g.rectTransform, sp, cam, out var world)) continue;
                Vector2 local = g.rectTransform.InverseTransformPoint(world);
                if (!g.rectTransform.rect.Contains(local)) continue;
                float distance = 0f;
                if (cam != null)
                {
                    Vector3 fwd = cam.transform.rotation * Vector3.forward;
                    distance = Vector3.Dot(world - cam.transform.position, fwd);
                    if (distance < 0f) continue;
                    if (ignoreReversedGraphics && Vector3.Dot(fwd, g.rectTransform.rotation * Vector3.forward) <= 0f) continue;
                }
                if (!g.Raycast(sp, cam)) continue;
                // Hits are appended in hierarchy order, with depth as the visit count, and are not
                // sorted. Unity's raycaster sorts hits by graphic depth, deepest first.
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = distance,
                    index = resultAppendList.Count,
                    depth = depth,
                    sortingOrder = canvas.sortingOrder,
                });
            }
        }
    }

    // Constant pixel size: the canvas keeps its scale factor of 1.
    [RequireComponent(typeof(Canvas))]
    public partial class CanvasScaler : UIBehaviour { }
}
