// Stand-in for the engine: RectTransform places a rectangle inside its parent's from anchors, pivot and size.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1,
        }

        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_anchoredPosition = Vector2.zero;
        private Vector2 m_sizeDelta = new Vector2(100f, 100f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f);
        private float m_z;

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set => m_anchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set => m_anchorMax = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_anchoredPosition;
            set => m_anchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_sizeDelta;
            set => m_sizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set => m_pivot = value;
        }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 max = offsetMax;
                m_sizeDelta = max - value;
                m_anchoredPosition = value + Vector2.Scale(m_sizeDelta, m_pivot);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 min = offsetMin;
                m_sizeDelta = value - min;
                m_anchoredPosition = min + Vector2.Scale(m_sizeDelta, m_pivot);
            }
        }

        /// <summary>A root with a Canvas fills the screen (pixels, origin bottom left).</summary>
        private bool IsScreenRoot => !(parent is RectTransform) && gameObject.GetComponent<Canvas>() != null;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        /// <summary>The rectangle in local space (pivot at the origin).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                // Every root with a Canvas is sized to the screen in pixels, whatever its render
                // mode or scaler. In Unity, a world-space canvas keeps its own sizeDelta.
                if (IsScreenRoot)
                {
                    size = new Vector2(Screen.width, Screen.height);
                }
                else
                {
                    Rect pr = ParentRect;
                    size = Vector2.Scale(pr.size, m_anchorMax - m_anchorMin) + m_sizeDelta;
                }
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        internal override Vector3 LocalPositionCore
        {
            get
            {
                if (IsScreenRoot) return new Vector3(Screen.width * m_pivot.x, Screen.height * m_pivot.y, m_z);
                Rect pr = ParentRect;
                Vector2 anchor = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot);
                Vector2 reference = pr.position + Vector2.Scale(pr.size, anchor);
                Vector2 p = reference + m_anchoredPosition;
                return new Vector3(p.x, p.y, m_z);
            }
            set
            {
                Vector3 current = LocalPositionCore;
                m_anchoredPosition += new Vector2(value.x - current.x, value.y - current.y);
                m_z = value.z;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 parentSize = ParentRect.size;
            Vector2 delta = m_sizeDelta;
            delta[i] = size - parentSize[i] * (m_anchorMax[i] - m_anchorMin[i]);
            m_sizeDelta = delta;
        }

        /// <summary>Corners in world space: bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // The array is not checked here, so a null array or one with fewer than four elements
            // throws. Unity logs an error and returns instead.
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            fourCornersArray[0] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyLocalFrom(Transform source)
        {
            base.CopyLocalFrom(source);
            if (source is RectTransform rt)
            {
                m_anchorMin = rt.m_anchorMin;
                m_anchorMax = rt.m_anchorMax;
                m_anchoredPosition = rt.m_anchoredPosition;
                m_sizeDelta = rt.m_sizeDelta;
                m_pivot = rt.m_pivot;
                m_z = rt.m_z;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>True when the screen point (overlay canvas: world = screen pixels) falls inside the rectangle.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            Rect r = rect.rect;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1,
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public sealed class GUILayoutOption
    {
        internal readonly float Width;

        internal GUILayoutOption(float width)
        {
            Width = width;
        }
    }

    /// <summary>Immediate-mode layout draws nothing in the stand-in; a button is never pressed.</summary>
    public static class GUILayout
    {
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
        }

        public static bool Button(string text, params GUILayoutOption[] options) => false;

        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
    }
}
