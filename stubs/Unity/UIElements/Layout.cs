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
        internal LayoutBox _box;
        internal virtual void AfterLayout() { }
    }

    // The layout-relevant styles of one element, read once per layout pass.
    internal sealed partial class LayoutBox
    {
        public int Pass = -1, Chain = -1, Inline = -1;
        public Length? Width, Height, MinWidth, MinHeight, MaxWidth, MaxHeight, Left, Top, Right, Bottom, Basis;
        public Length? PadL, PadR, PadT, PadB, MarL, MarR, MarT, MarB;
        public float BorL, BorR, BorT, BorB, Grow, Shrink;
        public bool Displayed, Absolute, Row, Reverse;
        public Align AlignItems, AlignSelf;
        public Justify Justify;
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

        static LayoutBox Box(VisualElement e)
        {
            var b = e._box ??= new LayoutBox();
            if (b.Pass == s_pass) return b;
            b.Pass = s_pass;
            int chain = e.ChainStamp();
            if (b.Chain == chain && b.Inline == e._inlineVersion) return b;
            b.Chain = chain;
            b.Inline = e._inlineVersion;
            Length? L(string p) { var (kw, v) = e.ResolveValue(p); return kw == StyleKeyword.Undefined && v is Length l ? l : (Length?)null; }
            float F(string p) { var (kw, v) = e.ResolveValue(p); return kw == StyleKeyword.Undefined && v is float f ? f : 0f; }
            b.Width = L("width"); b.Height = L("height");
            b.MinWidth = L("min-width"); b.MinHeight = L("min-height"); b.MaxWidth = L("max-width"); b.MaxHeight = L("max-height");
            b.Left = L("left"); b.Top = L("top"); b.Right = L("right"); b.Bottom = L("bottom"); b.Basis = L("flex-basis");
            b.PadL = L("padding-left"); b.PadR = L("padding-right"); b.PadT = L("padding-top"); b.PadB = L("padding-bottom");
            b.MarL = L("margin-left"); b.MarR = L("margin-right"); b.MarT = L("margin-top"); b.MarB = L("margin-bottom");
            b.BorL = F("border-left-width"); b.BorR = F("border-right-width"); b.BorT = F("border-top-width"); b.BorB = F("border-bottom-width");
            b.Grow = F("flex-grow"); b.Shrink = F("flex-shrink");
            b.Displayed = (DisplayStyle)e.ResolveValue("display").val != DisplayStyle.None;
            b.Absolute = (Position)e.ResolveValue("position").val == Position.Absolute;
            var dir = (FlexDirection)e.ResolveValue("flex-direction").val;
            b.Row = dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
            b.Reverse = dir == FlexDirection.RowReverse || dir == FlexDirection.ColumnReverse;
            b.AlignItems = (Align)e.ResolveValue("align-items").val;
            b.AlignSelf = (Align)e.ResolveValue("align-self").val;
            b.Justify = (Justify)e.ResolveValue("justify-content").val;
            return b;
        }

        static float? Px(Length? l, float reference)
        {
            if (!l.HasValue) return null;
            if (l.Value.unit == LengthUnit.Percent && float.IsNaN(reference)) return null;
            return l.Value.Resolve(reference);
        }
        static float Or0(Length? l, float reference) => Px(l, reference) ?? 0f;

        static float Clamp(Length? min, Length? max, float value, float reference)
        {
            var mx = Px(max, reference);
            if (mx.HasValue && value > mx.Value) value = mx.Value;
            var mn = Px(min, reference);
            if (mn.HasValue && value < mn.Value) value = mn.Value;
            return value < 0 ? 0 : value;
        }

        // Content size (padding included) when nothing sets the size.
        static Vector2 Intrinsic(VisualElement e)
        {
            if (e._measurePass == s_pass) return e._measured;
            var b = Box(e);
            float padW = Or0(b.PadL, float.NaN) + Or0(b.PadR, float.NaN) + b.BorL + b.BorR;
            float padH = Or0(b.PadT, float.NaN) + Or0(b.PadB, float.NaN) + b.BorT + b.BorB;
            var text = e.MeasureContent();
            float cw = 0, ch = 0;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                var cb = Box(c);
                if (!cb.Displayed || cb.Absolute) continue;
                var s = Preferred(c, float.NaN, float.NaN);
                float mw = Or0(cb.MarL, float.NaN) + Or0(cb.MarR, float.NaN);
                float mh = Or0(cb.MarT, float.NaN) + Or0(cb.MarB, float.NaN);
                if (b.Row) { cw += s.x + mw; ch = Mathf.Max(ch, s.y + mh); }
                else { ch += s.y + mh; cw = Mathf.Max(cw, s.x + mw); }
            }
            e._measurePass = s_pass;
            e._measured = new Vector2(Mathf.Max(text.x, cw) + padW, Mathf.Max(text.y, ch) + padH);
            return e._measured;
        }

        static Vector2 Preferred(VisualElement e, float refW, float refH)
        {
            var b = Box(e);
            float w = Px(b.Width, refW) ?? Intrinsic(e).x;
            float h = Px(b.Height, refH) ?? Intrinsic(e).y;
            return new Vector2(Clamp(b.MinWidth, b.MaxWidth, w, refW), Clamp(b.MinHeight, b.MaxHeight, h, refH));
        }

        static void LayoutChildren(VisualElement e)
        {
            var r = e._layout;
            var b = Box(e);
            float pl = Or0(b.PadL, r.width) + b.BorL, pr = Or0(b.PadR, r.width) + b.BorR;
            float pt = Or0(b.PadT, r.width) + b.BorT, pb = Or0(b.PadB, r.width) + b.BorB;
            float ix = pl, iy = pt, iw = Mathf.Max(0, r.width - pl - pr), ih = Mathf.Max(0, r.height - pt - pb);

            var flow = new List<VisualElement>();
            var abs = new List<VisualElement>();
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                var cb = Box(c);
                if (!cb.Displayed) { c._laidOut = false; c._layout = new Rect(c._layout.x, c._layout.y, 0, 0); continue; }
                c._laidOut = true;
                (cb.Absolute ? abs : flow).Add(c);
            }

            if (e.hierarchy.parent is ScrollView sv && sv.contentViewport == e)
            {
                bool horizontal = sv.mode == ScrollViewMode.Horizontal;
                foreach (var c in flow)
                {
                    var cb = Box(c);
                    float w = Px(cb.Width, iw) ?? (horizontal ? Mathf.Max(iw, Intrinsic(c).x) : iw);
                    float h = Px(cb.Height, ih) ?? (horizontal ? ih : Intrinsic(c).y);
                    c._layout = new Rect(ix - sv.scrollOffset.x, iy - sv.scrollOffset.y, w, h);
                }
            }
            else LayoutFlow(b, flow, ix, iy, iw, ih);

            float boxW = r.width - b.BorL - b.BorR, boxH = r.height - b.BorT - b.BorB;
            foreach (var c in abs)
            {
                var cb = Box(c);
                float? l = Px(cb.Left, iw), rt = Px(cb.Right, iw), t = Px(cb.Top, ih), bt = Px(cb.Bottom, ih);
                float ml = Or0(cb.MarL, iw), mr = Or0(cb.MarR, iw), mt = Or0(cb.MarT, iw), mb = Or0(cb.MarB, iw);
                float w = Px(cb.Width, iw) ?? (l.HasValue && rt.HasValue ? boxW - l.Value - rt.Value - ml - mr : Intrinsic(c).x);
                float h = Px(cb.Height, ih) ?? (t.HasValue && bt.HasValue ? boxH - t.Value - bt.Value - mt - mb : Intrinsic(c).y);
                w = Clamp(cb.MinWidth, cb.MaxWidth, w, iw);
                h = Clamp(cb.MinHeight, cb.MaxHeight, h, ih);
                float x = l.HasValue ? b.BorL + l.Value + ml : rt.HasValue ? b.BorL + boxW - rt.Value - mr - w : ix + ml;
                float y = t.HasValue ? b.BorT + t.Value + mt : bt.HasValue ? b.BorT + boxH - bt.Value - mb - h : iy + mt;
                c._layout = new Rect(x, y, w, h);
            }

            foreach (var c in flow) LayoutChildren(c);
            foreach (var c in abs) LayoutChildren(c);
            e.AfterLayout();
        }

        /// <summary>
        /// No flex-wrap style is read, so every flow child stays on a single line even when the
        /// line overflows, unlike Unity, which moves children onto new lines when flex-wrap is set.
        /// </summary>
        static void LayoutFlow(LayoutBox parent, List<VisualElement> flow, float ix, float iy, float iw, float ih)
        {
            int n = flow.Count;
            if (n == 0) return;
            bool row = parent.Row;
            float innerMain = row ? iw : ih, innerCross = row ? ih : iw;
            var main = new float[n]; var cross = new float[n];
            var m0 = new float[n]; var m1 = new float[n]; var c0 = new float[n]; var c1 = new float[n];
            var aligns = new Align[n];
            float used = 0, grow = 0, shrinkWeight = 0;
            for (int i = 0; i < n; i++)
            {
                var c = flow[i];
                var cb = Box(c);
                float ml = Or0(cb.MarL, iw), mr = Or0(cb.MarR, iw), mt = Or0(cb.MarT, iw), mb = Or0(cb.MarB, iw);
                m0[i] = row ? ml : mt; m1[i] = row ? mr : mb; c0[i] = row ? mt : ml; c1[i] = row ? mb : mr;
                main[i] = Px(cb.Basis, innerMain) ?? Px(row ? cb.Width : cb.Height, innerMain) ?? (row ? Intrinsic(c).x : Intrinsic(c).y);
                main[i] = row ? Clamp(cb.MinWidth, cb.MaxWidth, main[i], innerMain) : Clamp(cb.MinHeight, cb.MaxHeight, main[i], innerMain);
                aligns[i] = cb.AlignSelf == Align.Auto ? parent.AlignItems : cb.AlignSelf;
                var crossPx = Px(row ? cb.Height : cb.Width, innerCross);
                cross[i] = crossPx ?? (aligns[i] == Align.Stretch ? innerCross - c0[i] - c1[i] : (row ? Intrinsic(c).y : Intrinsic(c).x));
                cross[i] = row ? Clamp(cb.MinHeight, cb.MaxHeight, cross[i], innerCross) : Clamp(cb.MinWidth, cb.MaxWidth, cross[i], innerCross);
                used += main[i] + m0[i] + m1[i];
                grow += cb.Grow;
                shrinkWeight += cb.Shrink * main[i];
            }
            float free = innerMain - used;
            if (free > 0 && grow > 0)
            {
                // After growing, and after shrinking below, the sizes are not checked again
                // against min and max sizes, so a child can grow past its max-width or shrink
                // under its min-width; Unity's layout keeps flexed sizes within those limits.
                for (int i = 0; i < n; i++) main[i] += free * Box(flow[i]).Grow / grow;
                free = 0;
            }
            else if (free < 0 && shrinkWeight > 0)
            {
                for (int i = 0; i < n; i++) main[i] = Mathf.Max(0, main[i] + free * Box(flow[i]).Shrink * main[i] / shrinkWeight);
                free = 0;
            }
            float start = 0, gap = 0;
            if (free > 0)
                switch (parent.Justify)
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
                var cb = Box(c);
                float pos = cursor + m0[i];
                cursor = pos + main[i] + m1[i] + gap;
                if (parent.Reverse) pos = innerMain - pos - main[i];
                float cpos = aligns[i] switch
                {
                    Align.Center => (innerCross - cross[i]) / 2,
                    Align.FlexEnd => innerCross - cross[i] - c1[i],
                    _ => c0[i],
                };
                float x = row ? pos : cpos, y = row ? cpos : pos;
                float w = row ? main[i] : cross[i], h = row ? cross[i] : main[i];
                // Relative offsets move the element from its place in the flow.
                x += Px(cb.Left, iw) ?? -(Px(cb.Right, iw) ?? 0);
                y += Px(cb.Top, ih) ?? -(Px(cb.Bottom, ih) ?? 0);
                c._layout = new Rect(ix + x, iy + y, w, h);
            }
        }
    }
}
