// Stand-in for UnityEngine.UI's auto layout (UnityEngine.UI.dll): LayoutGroup, Horizontal/Vertical/GridLayoutGroup,
// LayoutElement, ContentSizeFitter, LayoutRebuilder, and UnityEngine's RectOffset and TextAnchor. A rebuild
// sizes fitted rects to their preferred size and places the children of layout groups (top-left anchored) along
// the group's axis; preferred sizes come from LayoutElements, nested groups and text.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public partial class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.UI
{
    public abstract partial class LayoutGroup : UIBehaviour
    {
        public LayoutGroup() { }
        public LayoutGroup(IntPtr pointer) : base(pointer) { }
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        internal IEnumerable<RectTransform> LayoutChildren =>
            transform.children.OfType<RectTransform>().Where(c => c.gameObject.activeInHierarchy && c.GetComponent<LayoutElement>() is not { ignoreLayout: true });
        internal abstract float Preferred(int axis);
        internal abstract void Arrange();
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public HorizontalOrVerticalLayoutGroup() { }
        public HorizontalOrVerticalLayoutGroup(IntPtr pointer) : base(pointer) { }
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
        internal abstract int Axis { get; }

        private bool Controls(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        private bool Expands(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        private float ChildSize(RectTransform c, int axis) => Controls(axis) ? LayoutRebuilder.Preferred(c, axis) : c.sizeDelta[axis];
        private float Pad(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        internal override float Preferred(int axis)
        {
            var sizes = LayoutChildren.Select(c => ChildSize(c, axis)).ToList();
            if (sizes.Count == 0) return Pad(axis);
            return Pad(axis) + (axis == Axis ? sizes.Sum() + spacing * (sizes.Count - 1) : sizes.Max());
        }

        internal override void Arrange()
        {
            var children = LayoutChildren.ToList();
            if (reverseArrangement) children.Reverse();
            var size = rectTransform.rect.size;
            var along = children.Select(c => ChildSize(c, Axis)).ToList();
            var free = size[Axis] - Pad(Axis) - along.Sum() - spacing * Math.Max(0, children.Count - 1);
            if (free > 0 && Controls(Axis) && Expands(Axis) && children.Count > 0) along = along.Select(s => s + free / children.Count).ToList();
            var cross = 1 - Axis;
            float pos = Axis == 0 ? padding.left : padding.top;
            for (var i = 0; i < children.Count; i++)
            {
                var c = children[i];
                var across = Controls(cross) && Expands(cross) ? size[cross] - Pad(cross) : ChildSize(c, cross);
                var crossPos = cross == 0 ? padding.left : padding.top;
                var s = new Vector2(); s[Axis] = along[i]; s[cross] = across;
                var p = new Vector2(); p[Axis] = pos; p[cross] = crossPos;
                LayoutRebuilder.Place(c, p, s, Controls(0), Controls(1));
                pos += along[i] + spacing;
            }
        }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public HorizontalLayoutGroup() { }
        public HorizontalLayoutGroup(IntPtr pointer) : base(pointer) { }
        internal override int Axis => 0;
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public VerticalLayoutGroup() { }
        public VerticalLayoutGroup(IntPtr pointer) : base(pointer) { }
        internal override int Axis => 1;
    }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public GridLayoutGroup() { }
        public GridLayoutGroup(IntPtr pointer) : base(pointer) { }
        public Vector2 cellSize { get; set; } = new(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }

        private int Columns(int count)
        {
            if (constraint == Constraint.FixedColumnCount) return Math.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Math.Max(1, (count + constraintCount - 1) / Math.Max(1, constraintCount));
            var width = rectTransform.rect.width - padding.horizontal;
            return Math.Max(1, (int)((width + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
        }

        internal override float Preferred(int axis)
        {
            var count = LayoutChildren.Count(); var cols = Columns(count); var rows = (count + cols - 1) / cols;
            var n = axis == 0 ? Math.Min(cols, Math.Max(count, 1)) : rows;
            return (axis == 0 ? padding.horizontal : padding.vertical) + n * cellSize[axis] + Math.Max(0, n - 1) * spacing[axis];
        }

        internal override void Arrange()
        {
            var children = LayoutChildren.ToList(); var cols = Columns(children.Count);
            for (var i = 0; i < children.Count; i++)
            {
                var col = i % cols; var row = i / cols;
                LayoutRebuilder.Place(children[i], new Vector2(padding.left + col * (cellSize.x + spacing.x), padding.top + row * (cellSize.y + spacing.y)), cellSize, true, true);
            }
        }
    }

    public partial class LayoutElement : UIBehaviour
    {
        public LayoutElement() { }
        public LayoutElement(IntPtr pointer) : base(pointer) { }
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public int layoutPriority { get; set; } = 1;
    }

    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public ContentSizeFitter() { }
        public ContentSizeFitter(IntPtr pointer) : base(pointer) { }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { if (layoutRoot != null) Rebuild(layoutRoot); }
        public static void MarkLayoutForRebuild(RectTransform rect) => ForceRebuildLayoutImmediate(rect);

        private static void Rebuild(RectTransform rect)
        {
            if (!rect.gameObject.activeInHierarchy) return;
            if (rect.GetComponent<ContentSizeFitter>() is { enabled: true } fitter)
            {
                var size = rect.sizeDelta;
                if (fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained) size.x = fitter.horizontalFit == ContentSizeFitter.FitMode.MinSize ? Min(rect, 0) : Preferred(rect, 0);
                if (fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained) size.y = fitter.verticalFit == ContentSizeFitter.FitMode.MinSize ? Min(rect, 1) : Preferred(rect, 1);
                rect.sizeDelta = size;
            }
            if (rect.GetComponent<LayoutGroup>() is { enabled: true } group) group.Arrange();
            foreach (var child in rect.children.OfType<RectTransform>().ToArray()) Rebuild(child);
        }

        private static float Min(RectTransform rect, int axis) =>
            rect.GetComponent<LayoutElement>() is { enabled: true, ignoreLayout: false } e && (axis == 0 ? e.minWidth : e.minHeight) is var m && m >= 0 ? m : 0f;

        /// <summary>The preferred size along an axis: a LayoutElement's, else a layout group's, else a text's; never below its minimum.</summary>
        internal static float Preferred(RectTransform rect, int axis)
        {
            var min = Min(rect, axis);
            if (rect.GetComponent<LayoutElement>() is { enabled: true, ignoreLayout: false } e && (axis == 0 ? e.preferredWidth : e.preferredHeight) is var p && p >= 0) return Math.Max(min, p);
            if (rect.GetComponent<LayoutGroup>() is { enabled: true } group) return Math.Max(min, group.Preferred(axis));
            if (rect.GetComponent<TMPro.TMP_Text>() is { enabled: true } text) return Math.Max(min, axis == 0 ? text.preferredWidth : text.preferredHeight);
            return min;
        }

        /// <summary>Puts a child at a top-left offset with a size, as a layout group does (anchors at the parent's top left).</summary>
        internal static void Place(RectTransform child, Vector2 offset, Vector2 size, bool setWidth, bool setHeight)
        {
            child.anchorMin = child.anchorMax = new Vector2(0, 1);
            var s = child.sizeDelta;
            if (setWidth) s.x = size.x;
            if (setHeight) s.y = size.y;
            child.sizeDelta = s;
            child.anchoredPosition = new Vector2(offset.x + s.x * child.pivot.x, -offset.y - s.y * (1 - child.pivot.y));
        }
    }
}
