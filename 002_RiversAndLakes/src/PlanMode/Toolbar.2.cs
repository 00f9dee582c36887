/*
 * Builds and runs the plan-mode tool palette: one button per Tools entry that calls
 * BuildMode.SetTool, plus a tooltip panel placed beside the hovered button. Show creates both
 * panels and must run before Tick does anything. Hide destroys them and drops the cached button
 * and label references. Tick recolours buttons only when the current tool changes, and rebuilds
 * the tooltip only when the hovered button changes, tracked by s_shownTool and s_shownTip.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    internal static class Toolbar
    {
        private struct ToolInfo
        {
            public BuildMode.Tool Tool;
            public string Key;
            public string Name;
            public string Title;
            public string Tip;
        }

        /// <summary>
        /// Array order sets the button order, the hover index Tick uses, and the size of s_buttons.
        /// </summary>
        private static readonly ToolInfo[] Tools =
        {
            new ToolInfo { Tool = BuildMode.Tool.Select, Key = "1", Name = "Select", Title = "Select", Tip = "Select water, move knots, edit settings" },
            new ToolInfo { Tool = BuildMode.Tool.River, Key = "2", Name = "River", Title = "River", Tip = "Click to add knots. Cliffs become waterfalls." },
            new ToolInfo { Tool = BuildMode.Tool.LakeShore, Key = "3", Name = "Lake", Title = "Lake shore", Tip = "Draw a shore outline point by point" }
        };

        private const float ButtonWidth = 70f;
        private const float ButtonHeight = 50f;

        /// <summary>
        /// Parallel to Tools by index; all entries are null after Hide.
        /// </summary>
        private static readonly Button[] s_buttons = new Button[Tools.Length];
        private static RectTransform s_panel;
        private static RectTransform s_tip;
        private static Text s_tipTitle;
        private static Text s_tipText;
        /// <summary>
        /// Set back to -1 by Show so the next Tick recolours whenever the current tool is not that
        /// value.
        /// </summary>
        private static BuildMode.Tool s_shownTool = (BuildMode.Tool)(-1);
        /// <summary>
        /// -1 also means no button hovered, so the tip stays hidden until the hover index differs.
        /// </summary>
        private static int s_shownTip = -1;
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        public static void Show()
        {
            // 56 per button is the 50 height plus the 6 spacing, plus 10 more: three tools give
            // 178.
            float height = Tools.Length * 56f + 10f;
            // Width adds the 8 left and 8 right padding to the button width: 86.
            s_panel = UiKit.Panel("RiversAndLakes_Tools", new Vector2(0f, 1f),
                new Vector2(16f, -84f), ButtonWidth + 16f, height);
            UiKit.VerticalGroup(s_panel.gameObject, 6f, new RectOffset(8, 8, 8, 8));
            for (int i = 0; i < Tools.Length; i++)
            {
                ToolInfo info = Tools[i];
                // info is declared inside the loop body, so each lambda captures its own tool, not
                // the last one.
                Button button = UiKit.Button(s_panel, info.Name, ButtonWidth, ButtonHeight,
                    () => BuildMode.SetTool(info.Tool), 15);
                // Small muted hotkey digit in the button's upper-right corner.
                Text hotkey = UiKit.Label(button.transform, info.Key, 11, UiKit.Muted, false, TextAnchor.UpperRight, true);
                UiKit.Stretch((RectTransform)hotkey.transform, 0f, 0f, 5f, 3f);
                s_buttons[i] = button;
            }

            s_tip = UiKit.Panel("RiversAndLakes_ToolTip", new Vector2(0f, 1f), Vector2.zero, 280f, 58f);
            UiKit.VerticalGroup(s_tip.gameObject, 1f, new RectOffset(12, 12, 8, 8));
            s_tipTitle = UiKit.Label(s_tip, "", 14, UiKit.Orange, true, TextAnchor.MiddleLeft, true);
            s_tipText = UiKit.Label(s_tip, "", 12, UiKit.Beige, false, TextAnchor.MiddleLeft, true);
            // The tip starts hidden and appears only while a button is hovered.
            s_tip.gameObject.SetActive(false);
            s_shownTool = (BuildMode.Tool)(-1);
            s_shownTip = -1;
        }

        public static void Hide()
        {
            UiKit.Destroy(ref s_panel);
            UiKit.Destroy(ref s_tip);
            Array.Clear(s_buttons, 0, s_buttons.Length);
            s_tipTitle = null;
            s_tipText = null;
        }

        public static bool ContainsPointer(Vector2 screen)
        {
            return UiKit.Contains(s_panel, screen);
        }

        public static void Tick()
        {
            if (s_panel == null)
            {
                return;
            }
            BuildMode.Tool tool = BuildMode.CurrentTool;
            if (tool != s_shownTool)
            {
                s_shownTool = tool;
                for (int i = 0; i < Tools.Length; i++)
                {
                    if (s_buttons[i] != null)
                    {
                        UiKit.ButtonText(s_buttons[i]).color = Tools[i].Tool == tool ? UiKit.Orange : UiKit.Beige;
                    }
                }
            }

            int hover = -1;
            Vector2 mouse = Input.mousePosition;
            for (int i = 0; i < Tools.Length; i++)
            {
                // The first button containing the pointer wins.
                if (s_buttons[i] != null && UiKit.Contains((RectTransform)s_buttons[i].transform, mouse))
                {
                    hover = i;
                    break;
                }
            }
            // An unchanged hover returns early, so text and position are set only when the pointer
            // enters a new button or leaves.
            if (hover == s_shownTip)
            {
                return;
            }
            s_shownTip = hover;
            s_tip.gameObject.SetActive(hover >= 0);
            if (hover < 0)
            {
                return;
            }
            ToolInfo info = Tools[hover];
            s_tipTitle.text = info.Title + "  (" + info.Key + ")";
            s_tipText.text = info.Tip;
            ((RectTransform)s_buttons[hover].transform).GetWorldCorners(s_corners);
            // Left-middle pivot: x sits 16 scaled units right of the button's right edge (corner
            // 2), y at the midpoint of corners 0 and 1, the button's vertical centre.
            s_tip.pivot = new Vector2(0f, 0.5f);
            s_tip.position = new Vector3(s_corners[2].x + 16f * s_tip.lossyScale.x,
                (s_corners[1].y + s_corners[0].y) * 0.5f, 0f);
            // Last sibling draws the tip over the other children of its parent.
            s_tip.SetAsLastSibling();
        }
    }
}
