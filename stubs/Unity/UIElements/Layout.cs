// Stand-in for UnityEngine.UIElements (UI Toolkit): a plain flexbox layout of the element tree — explicit
// width/height/left/top (px or %), flex-direction, flex-grow/shrink, align-items/self, justify-content, margins,
// padding, borders, absolute positioning; auto sizes from the children and a rough text measure.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial class VisualElement
    {
        internal int _measurePass = -1;
        internal Vector2 _measured;
        internal virtual void AfterLayout() { }
    }

    internal static partial class LayoutEngine
    {
        static int s_pass;
        // Bumped by anything that can move or resize elements: classes, names, the tree, inline styles, texts, values.
        internal static int Epoch;

        internal static void Run(VisualElement root, Rect rect)
        {
            s_pass++;
            root._layout = rect;
            root._laidOut = true;
            LayoutChildren(root);
        }

        static float? Px(VisualElement e, string prop, float reference)
        {
            var (kw, val) = e.ResolveValue(prop);
            if (kw != StyleKeyword.Undefined || !(val is Length l)) return null;
            if (l.unit == LengthUnit.Percent && float.IsNaN(reference)) return null;
            return l.Resolve(reference);
        }
        static float Num(VisualElement e, string prop)
        {
            var (kw, val) = e.ResolveValue(prop);
            return kw == StyleKeyword.Undefined && val is float f ? f : 0f;
        }
        static T En<T>(VisualElement e, string prop) => (T)e.ResolveValue(prop).val;
        static bool IsRow(VisualElement e)
        {
            var d = En<FlexDirection>(e, "flex-direction");
            return d == FlexDirection.Row || d == FlexDirection.RowReverse;
        }
        static bool IsReverse(VisualElement e)
        {
            var d = En<FlexDirection>(e, "flex-direction");
            return d == FlexDirection.RowReverse || d == FlexDirection.ColumnReverse;
        }
        static bool Displayed(VisualElement e) => En<DisplayStyle>(e, "display") != DisplayStyle.None;
        static bool Absolute(VisualElement e) => En<Position>(e, "position") == Position.Absolute;
        static float Pad(VisualElement e, string side, float reference) => (Px(e, "padding-" + side, reference) ?? 0f) + Num(e, "border-" + side + "-width");
        static float Margin(VisualElement e, string side, float reference) => Px(e, "margin-" + side, reference) ?? 0f;

        static float Clamp(VisualElement e, string dim, float value, float reference)
        {
            var max = Px(e, "max-" + dim, reference);
            if (max.HasValue && value > max.Value) value = max.Value;
            var min = Px(e, "min-" + dim, reference);
            if (min.HasValue && value < min.Value) value = min.Value;
            return value < 0 ? 0 : value;
        }

        // Content size (padding included) when nothing sets the size.
        static Vector2 Intrinsic(VisualElement e)
        {
            if (e._measurePass == s_pass) return e._measured;
            float padW = Pad(e, "left", float.NaN) + Pad(e, "right", float.NaN);
            float padH = Pad(e, "top", float.NaN) + Pad(e, "bottom", float.NaN);
            var text = e.MeasureContent(e.resolvedStyle.fontSize);
            bool row = IsRow(e);
            float cw = 0, ch = 0;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                if (!Displayed(c) || Absolute(c)) continue;
                var s = Preferred(c, float.NaN, float.NaN);
                float mw = Margin(c, "left", float.NaN) + Margin(c, "right", float.NaN);
                float mh = Margin(c, "top", float.NaN) + Margin(c, "bottom", float.NaN);
                if (row) { cw += s.x + mw; ch = Mathf.Max(ch, s.y + mh); }
                else { ch += s.y + mh; cw = Mathf.Max(cw, s.x + mw); }
            }
            e._measurePass = s_pass;
            e._measured = new Vector2(Mathf.Max(text.x, cw) + padW, Mathf.Max(text.y, ch) + padH);
            return e._measured;
        }

        static Vector2 Preferred(VisualElement e, float refW, float refH)
        {
            float w = Px(e, "width", refW) ?? Intrinsic(e).x;
            float h = Px(e, "height", refH) ?? Intrinsic(e).y;
            return new Vector2(Clamp(e, "width", w, refW), Clamp(e, "height", h, refH));
        }

        static void LayoutChildren(VisualElement e)
        {
            var r = e._layout;
            float pl = Pad(e, "left", r.width), pr = Pad(e, "right", r.width), pt = Pad(e, "top", r.width), pb = Pad(e, "bottom", r.width);
            float ix = pl, iy = pt, iw = Mathf.Max(0, r.width - pl - pr), ih = Mathf.Max(0, r.height - pt - pb);

            var flow = new List<VisualElement>();
            var abs = new List<VisualElement>();
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                if (!Displayed(c)) { c._laidOut = false; c._layout = new Rect(c._layout.x, c._layout.y, 0, 0); continue; }
                c._laidOut = true;
                (Absolute(c) ? abs : flow).Add(c);
            }

            if (e.hierarchy.parent is ScrollView sv && sv.contentViewport == e)
            {
                foreach (var c in flow)
                {
                    float w = Px(c, "width", iw) ?? (sv.mode == ScrollViewMode.Horizontal ? Mathf.Max(iw, Intrinsic(c).x) : iw);
                    float h = Px(c, "height", ih) ?? (sv.mode == ScrollViewMode.Horizontal ? ih : Intrinsic(c).y);
                    c._layout = new Rect(ix - sv.scrollOffset.x, iy - sv.scrollOffset.y, w, h);
                }
            }
            else LayoutFlow(e, flow, ix, iy, iw, ih);

            foreach (var c in abs)
            {
                float l = Px(c, "left", iw) ?? float.NaN, rt = Px(c, "right", iw) ?? float.NaN;
                float t = Px(c, "top", ih) ?? float.NaN, b = Px(c, "bottom", ih) ?? float.NaN;
                float boxW = r.width - Num(e, "border-left-width") - Num(e, "border-right-width");
                float boxH = r.height - Num(e, "border-top-width") - Num(e, "border-bottom-width");
                float ml = Margin(c, "left", iw), mr = Margin(c, "right", iw), mt = Margin(c, "top", iw), mb = Margin(c, "bottom", iw);
                float w = Px(c, "width", iw) ?? (!float.IsNaN(l) && !float.IsNaN(rt) ? boxW - l - rt - ml - mr : Intrinsic(c).x);
                float h = Px(c, "height", ih) ?? (!float.IsNaN(t) && !float.IsNaN(b) ? boxH - t - b - mt - mb : Intrinsic(c).y);
                w = Clamp(c, "width", w, iw); h = Clamp(c, "height", h, ih);
                float bl = Num(e, "border-left-width"), bt = Num(e, "border-top-width");
                float x = !float.IsNaN(l) ? bl + l + ml : !float.IsNaN(rt) ? bl + boxW - rt - mr - w : ix + ml;
                float y = !float.IsNaN(t) ? bt + t + mt : !float.IsNaN(b) ? bt + boxH - b - mb - h : iy + mt;
                c._layout = new Rect(x, y, w, h);
            }

            foreach (var c in flow) LayoutChildren(c);
            foreach (var c in abs) LayoutChildren(c);
            e.AfterLayout();
        }

        static void LayoutFlow(VisualElement e, List<VisualElement> flow, float ix, float iy, float iw, float ih)
        {
            int n = flow.Count;
            if (n == 0) return;
            bool row = IsRow(e), reverse = IsReverse(e);
            float innerMain = row ? iw : ih, innerCross = row ? ih : iw;
            var parentAlign = En<Align>(e, "align-items");
            var main = new float[n]; var cross = new float[n];
            var m0 = new float[n]; var m1 = new float[n]; var c0 = new float[n]; var c1 = new float[n];
            var aligns = new Align[n];
            float used = 0, grow = 0, shrinkWeight = 0;
            for (int i = 0; i < n; i++)
            {
                var c = flow[i];
                float ml = Margin(c, "left", iw), mr = Margin(c, "right", iw), mt = Margin(c, "top", iw), mb = Margin(c, "bottom", iw);
                m0[i] = row ? ml : mt; m1[i] = row ? mr : mb; c0[i] = row ? mt : ml; c1[i] = row ? mb : mr;
                string mainDim = row ? "width" : "height", crossDim = row ? "height" : "width";
                var basis = Px(c, "flex-basis", innerMain);
                main[i] = basis ?? Px(c, mainDim, innerMain) ?? (row ? Intrinsic(c).x : Intrinsic(c).y);
                main[i] = Clamp(c, mainDim, main[i], innerMain);
                var self = En<Align>(c, "align-self");
                aligns[i] = self == Align.Auto ? parentAlign : self;
                var crossPx = Px(c, crossDim, innerCross);
                cross[i] = crossPx ?? (aligns[i] == Align.Stretch ? innerCross - c0[i] - c1[i] : (row ? Intrinsic(c).y : Intrinsic(c).x));
                cross[i] = Clamp(c, crossDim, cross[i], innerCross);
                used += main[i] + m0[i] + m1[i];
                grow += Num(c, "flex-grow");
                shrinkWeight += Num(c, "flex-shrink") * main[i];
            }
            float free = innerMain - used;
            if (free > 0 && grow > 0)
            {
                for (int i = 0; i < n; i++) main[i] += free * Num(flow[i], "flex-grow") / grow;
                free = 0;
            }
            else if (free < 0 && shrinkWeight > 0)
            {
                for (int i = 0; i < n; i++) main[i] = Mathf.Max(0, main[i] + free * Num(flow[i], "flex-shrink") * main[i] / shrinkWeight);
                free = 0;
            }
            float start = 0, gap = 0;
            if (free > 0)
                switch (En<Justify>(e, "justify-content"))
                {
                    case Justify.Center: start = free / 2; break;
                    case Justify.FlexEnd: start = free; break;
                    case Justify.SpaceBetween: gap = n > 1 ? free / (n - 1) : 0; break;
                    case Justify.SpaceAround: gap = free / n; start = gap / 2; break;
                    case Justify.SpaceEvenly: gap = free / (n + 1); start = gap; break;
                }
            float cursor = start;
            for (int i = 0; i < n; i++)
            {
                var c = flow[i];
                float pos = cursor + m0[i];
                cursor = pos + main[i] + m1[i] + gap;
                if (reverse) pos = innerMain - pos - main[i];
                float cpos = aligns[i] switch
                {
                    Align.Center => (innerCross - cross[i]) / 2,
                    Align.FlexEnd => innerCross - cross[i] - c1[i],
                    _ => c0[i],
                };
                float x = row ? pos : cpos, y = row ? cpos : pos;
                float w = row ? main[i] : cross[i], h = row ? cross[i] : main[i];
                // Relative offsets move the element from its place in the flow.
                float? l = Px(c, "left", iw), t = Px(c, "top", ih);
                x += l ?? -(Px(c, "right", iw) ?? 0);
                y += t ?? -(Px(c, "bottom", ih) ?? 0);
                c._layout = new Rect(ix + x, iy + y, w, h);
            }
        }
    }
}
