// Stand-in for the engine: layout groups, layout elements and size fitters that place RectTransforms.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class LayoutElement : UIBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            MinSize = 1,
            PreferredSize = 2,
        }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }

        /// <summary>Preferred size of this group's content along an axis (0 = x, 1 = y).</summary>
        internal abstract float Preferred(int axis, List<RectTransform> children);

        internal abstract void Arrange(RectTransform self, List<RectTransform> children);

        /// <summary>Places a child with its top-left anchor at (x from left, y from top) with the given size.</summary>
        internal static void Place(RectTransform child, float left, float top, float width, float height)
        {
            child.anchorMin = new Vector2(0f, 1f);
            child.anchorMax = new Vector2(0f, 1f);
            child.sizeDelta = new Vector2(width, height);
            child.anchoredPosition = new Vector2(left + width * child.pivot.x, -top - height * (1f - child.pivot.y));
        }

        internal float AlignOffset(int axis, float free)
        {
            int a = (int)childAlignment;
            float t = axis == 0 ? (a % 3) * 0.5f : (a / 3) * 0.5f;
            return Math.Max(0f, free) * t;
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        internal abstract int MainAxis { get; }

        internal override float Preferred(int axis, List<RectTransform> children)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            float total = 0f;
            foreach (RectTransform c in children)
            {
                float s = control ? LayoutRebuilder.PreferredSize(c, axis) : c.rect.size[axis];
                total = axis == MainAxis ? total + s : Math.Max(total, s);
            }
            if (axis == MainAxis && children.Count > 1) total += spacing * (children.Count - 1);
            return pad + total;
        }

        internal override void Arrange(RectTransform self, List<RectTransform> children)
        {
            Rect r = self.rect;
            Vector2 inner = new Vector2(r.width - padding.horizontal, r.height - padding.vertical);
            int main = MainAxis;
            int cross = 1 - main;
            bool controlMain = main == 0 ? childControlWidth : childControlHeight;
            bool controlCross = cross == 0 ? childControlWidth : childControlHeight;
            bool expandMain = main == 0 ? childForceExpandWidth : childForceExpandHeight;
            bool expandCross = cross == 0 ? childForceExpandWidth : childForceExpandHeight;
            float[] sizes = new float[children.Count];
            float used = 0f;
            for (int i = 0; i < children.Count; i++)
            {
                sizes[i] = controlMain ? LayoutRebuilder.PreferredSize(children[i], main) : children[i].rect.size[main];
                used += sizes[i];
            }
            if (children.Count > 1) used += spacing * (children.Count - 1);
            float free = inner[main] - used;
            // Leftover main-axis space is split evenly here, and only when force-expand and size
            // control are both on. LayoutElement flexible sizes are never read, unlike Unity,
            // which shares the extra space by flexibleWidth and flexibleHeight.
            if (expandMain && controlMain && free > 0f && children.Count > 0)
            {
                for (int i = 0; i < sizes.Length; i++) sizes[i] += free / children.Count;
                free = 0f;
            }
            float pos = AlignOffset(main, main == 0 ? free : free);
            for (int i = 0; i < children.Count; i++)
            {
                RectTransform c = children[i];
                float crossSize = controlCross
                    ? (expandCross ? inner[cross] : Math.Min(inner[cross], LayoutRebuilder.PreferredSize(c, cross)))
                    : c.rect.size[cross];
                float crossPos = AlignOffset(cross, inner[cross] - crossSize);
                if (main == 0) Place(c, padding.left + pos, padding.top + crossPos, sizes[i], crossSize);
                else Place(c, padding.left + crossPos, padding.top + pos, crossSize, sizes[i]);
                pos += sizes[i] + spacing;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 0;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 1;
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2,
        }

        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;

        private int Columns(RectTransform self, int count)
        {
            if (count == 0) return 1;
            switch (constraint)
            {
                case Constraint.FixedColumnCount:
                    return Math.Max(1, constraintCount);
                case Constraint.FixedRowCount:
                    return Math.Max(1, (count + constraintCount - 1) / Math.Max(1, constraintCount));
                default:
                    float width = self != null ? self.rect.width - padding.horizontal : cellSize.x;
                    return Math.Max(1, (int)((width + spacing.x) / Math.Max(1f, cellSize.x + spacing.x)));
            }
        }

        internal override float Preferred(int axis, List<RectTransform> children)
        {
            int cols = Columns(transform as RectTransform, children.Count);
            int rows = (children.Count + cols - 1) / cols;
            int n = axis == 0 ? Math.Min(cols, Math.Max(children.Count, 1)) : rows;
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            return pad + n * cellSize[axis] + Math.Max(0, n - 1) * spacing[axis];
        }

        internal override void Arrange(RectTransform self, List<RectTransform> children)
        {
            int cols = Columns(self, children.Count);
            // Cells are always laid out from the top-left, row by row, and childAlignment is
            // ignored. In Unity, GridLayoutGroup shifts the block of cells by childAlignment and
            // also honours startCorner and startAxis.
            for (int i = 0; i < children.Count; i++)
            {
                int col = i % cols;
                int row = i / cols;
                Place(children[i], padding.left + col * (cellSize.x + spacing.x), padding.top + row * (cellSize.y + spacing.y),
                    cellSize.x, cellSize.y);
            }
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>Lays out the hierarchy under layoutRoot now: size fitters, then layout groups, children first.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            // Two passes, so sizes that a parent gives its children reach their own children too.
            Rebuild(layoutRoot);
            Rebuild(layoutRoot);
        }

        private static void Rebuild(RectTransform rt)
        {
            for (int i = 0; i < rt.childCount; i++)
            {
                if (rt.GetChild(i) is RectTransform child && child.gameObject.activeSelf) Rebuild(child);
            }
            ContentSizeFitter fitter = rt.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled)
            {
                if (fitter.horizontalFit != ContentSizeFitter.FitMode.Unconstrained)
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Fit(rt, 0, fitter.horizontalFit));
                if (fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Fit(rt, 1, fitter.verticalFit));
            }
            LayoutGroup group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) group.Arrange(rt, LaidOutChildren(rt));
        }

        private static float Fit(RectTransform rt, int axis, ContentSizeFitter.FitMode mode)
        {
            // For MinSize this stub reads only a LayoutElement's minWidth or minHeight, and gives
            // 0 without one. Unity also takes minimum sizes from layout groups and text.
            if (mode == ContentSizeFitter.FitMode.MinSize)
            {
                LayoutElement e = rt.GetComponent<LayoutElement>();
                float min = e != null ? (axis == 0 ? e.minWidth : e.minHeight) : -1f;
                return Math.Max(0f, min);
            }
            return PreferredSize(rt, axis);
        }

        internal static List<RectTransform> LaidOutChildren(RectTransform rt)
        {
            List<RectTransform> list = new List<RectTransform>();
            for (int i = 0; i < rt.childCount; i++)
            {
                if (rt.GetChild(i) is RectTransform c && c.gameObject.activeSelf) list.Add(c);
            }
            return list;
        }

        /// <summary>Preferred size along an axis: layout element, then layout group, then text, else the current size.</summary>
        internal static float PreferredSize(RectTransform rt, int axis)
        {
            LayoutElement e = rt.GetComponent<LayoutElement>();
            float min = e != null ? (axis == 0 ? e.minWidth : e.minHeight) : -1f;
            float pref = e != null && e.enabled ? (axis == 0 ? e.preferredWidth : e.preferredHeight) : -1f;
            if (pref < 0f)
            {
                // An element with no layout element, group or text keeps its current rect size
                // here. In Unity, an element with no layout component reports a preferred size of
                // 0.
                LayoutGroup group = rt.GetComponent<LayoutGroup>();
                Text text = rt.GetComponent<Text>();
                TMPro.TMP_Text tmp = rt.GetComponent<TMPro.TMP_Text>();
                if (group != null && group.enabled) pref = group.Preferred(axis, LaidOutChildren(rt));
                else if (text != null) pref = axis == 0 ? text.preferredWidth : text.preferredHeight;
                else if (tmp != null) pref = axis == 0 ? tmp.PreferredWidth : tmp.PreferredHeight;
                else pref = rt.rect.size[axis];
            }
            return Math.Max(pref, min);
        }

        /// <summary>Lays out every canvas (the frame loop calls this once a frame).</summary>
        internal static void RebuildAllCanvases()
        {
            foreach (GameObject go in GameObject.AllLive())
            {
                if (go.activeInHierarchy && go.transform is RectTransform rt && !(rt.parent is RectTransform) && go.GetComponent<Canvas>() != null)
                {
                    ForceRebuildLayoutImmediate(rt);
                }
            }
        }
    }
}
