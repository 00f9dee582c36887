/*
 * Builds a panel of tool buttons with hotkey labels down the left edge, plus a hover tooltip, and
 * keeps them in step with live state. Show creates the widgets and resets every cached "shown"
 * marker to -1, so the next Tick repaints everything. Hide destroys the widgets and drops their
 * references. Tick does nothing until Show has built the panel. After that it rewrites the key
 * labels when PlanKeys.Version changes, recolors buttons when the current tool changes, and lays
 * out the tooltip only when the hovered button changes. The order of the Tools table sets the
 * button order, and each tool's enum value indexes PlanKeys.Tools.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    /// <summary>The tools down the left edge of the screen, and their notes.</summary>
    internal static class Toolbar
    {
        const float ButtonWidth = 70f;
        const float ButtonHeight = 50f;
        static RectTransform s_panel;
        static int s_shownKeys = -1;
        static RectTransform s_tip;
        static Text s_tipTitle;
        static Text s_tipText;
        /// <summary>
        /// Starts at -1 so that the first Tick after Show always sees a change and paints the
        /// button colors.
        /// </summary>
        static BuildMode.Tool s_shownTool = (BuildMode.Tool)(-1);
        /// <summary>
        /// Index of the button whose tip is showing, or -1 for none.
        /// </summary>
        static int s_shownTip = -1;
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills it bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        static readonly Vector3[] s_corners = new Vector3[4];

        struct ToolInfo
        {
            public BuildMode.Tool Tool;
            public string Name;
            public string Title;
            public string Tip;
            // The shortcut is supplied by plan mode, not here.
        }
        static readonly ToolInfo[] Tools =
        {
            new ToolInfo { Tool = BuildMode.Tool.Select, Name = "Select",
                           Title = "Select", Tip = "Select water, move knots, edit settings" },
            new ToolInfo { Tool = BuildMode.Tool.River, Name = "River", Title = "River",
                           Tip = "Click to add knots. Cliffs become waterfalls." },
            new ToolInfo { Tool = BuildMode.Tool.LakeShore, Name = "Lake", Title = "Lake shore",
                           Tip = "Draw a shore outline point by point" },
        };
        static readonly Button[] s_buttons = new Button[Tools.Length];
        // Shortcuts: the hotkey shown on each button.
        static readonly Text[] s_keys = new Text[Tools.Length];

        public static void Show()
        {
            // Matches the layout below: 50 per button, 6 between buttons and 8 of padding on each
            // end, so three tools give 3·56 + 10 = 178 = 150 + 12 + 16.
            float height = Tools.Length * 56f + 10f;
            s_panel = UiKit.Panel("RiversAndLakes_Tools", new Vector2(0f, 1f),
                                  new Vector2(16f, -84f), 86f, height);
            UiKit.VerticalGroup(s_panel.gameObject, 6f, new RectOffset(8, 8, 8, 8));
            for (int i = 0; i < Tools.Length; i++)
            {
                ToolInfo info = Tools[i];
                // The lambda captures info, a fresh copy on each pass, so each button selects its
                // own tool and not the last one in the loop.
                Button button = UiKit.Button(s_panel, info.Name, ButtonWidth, ButtonHeight,
                                             () => BuildMode.SetTool(info.Tool));
                // Key name in the top-right corner of the button itself.
                Text key = UiKit.Label(button.transform, "", 11, UiKit.Muted,
                                       alignment: TextAnchor.UpperRight);
                UiKit.Stretch(key.transform as RectTransform, 0f, 0f, 5f, 3f);
                s_buttons[i] = button;
                s_keys[i] = key;
            }

            s_tip = UiKit.Panel("RiversAndLakes_ToolTip", new Vector2(0f, 1f), Vector2.zero, 280f, 58f);
            UiKit.VerticalGroup(s_tip.gameObject, 1f, new RectOffset(12, 12, 8, 8));
            s_tipTitle = UiKit.Label(s_tip, "", 14, UiKit.Orange, true);
            s_tipText = UiKit.Label(s_tip, "", 12, UiKit.Beige);
            s_tipText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The tip stays hidden until Tick finds a hovered button.
            s_tip.gameObject.SetActive(false);

            s_shownTool = (BuildMode.Tool)(-1);
            s_shownTip = -1;
            s_shownKeys = -1;
        }

        public static void Hide()
        {
            UiKit.Destroy(ref s_panel);
            UiKit.Destroy(ref s_tip);
            Array.Clear(s_buttons, 0, s_buttons.Length);
            Array.Clear(s_keys, 0, s_keys.Length);
            s_tipTitle = null;
            s_tipText = null;
        }

        public static bool ContainsPointer(Vector2 screen) => UiKit.Contains(s_panel, screen);

        public static void Tick()
        {
            if (s_panel == null)
                return;

            // Shortcut names track live bindings.
            if (s_shownKeys != PlanKeys.Version)
            {
                s_shownKeys = PlanKeys.Version;
                // Forces the tooltip to be rebuilt, so its title picks up the new key text.
                s_shownTip = -1;
                for (int i = 0; i < Tools.Length; i++)
                    if (s_keys[i] != null) s_keys[i].text = PlanKeys.Tools[(int)Tools[i].Tool].Text;
            }
            BuildMode.Tool tool = BuildMode.CurrentTool;
            if (tool != s_shownTool)
            {
                s_shownTool = tool;
                for (int i = 0; i < Tools.Length; i++)
                    if (s_buttons[i] != null)
                        UiKit.ButtonText(s_buttons[i]).color =
                            Tools[i].Tool == tool ? UiKit.Orange : UiKit.Beige;
            }

            int hovered = -1;
            Vector2 mouse = Input.mousePosition;
            // The first button that contains the mouse wins; -1 means no button is hovered.
            for (int i = 0; i < Tools.Length; i++)
            {
                if (s_buttons[i] != null && UiKit.Contains(s_buttons[i].transform as RectTransform, mouse))
                {
                    hovered = i;
                    break;
                }
            }
            // While the hover stays on the same button, or stays off all of them, the tip is not
            // laid out again.
            if (hovered == s_shownTip)
                return;
            s_shownTip = hovered;
            s_tip.gameObject.SetActive(hovered >= 0);
            if (hovered < 0)
                return;

            s_tipTitle.text = Tools[hovered].Title + PlanKeys.Tools[(int)Tools[hovered].Tool].InParens;
            s_tipText.text = Tools[hovered].Tip;
            (s_buttons[hovered].transform as RectTransform).GetWorldCorners(s_corners);
            s_tip.pivot = new Vector2(0f, 0.5f);
            // With the pivot at left-middle, the tip sits 16 scaled units right of the button's
            // right edge (corner 2). It is vertically centred on the midpoint of the button's
            // left-edge top and bottom (corners 1 and 0).
            s_tip.position = new Vector3(s_corners[2].x + 16f * s_tip.lossyScale.x,
                                         (s_corners[1].y + s_corners[0].y) * 0.5f, 0f);
            // Moving the tip to last sibling draws it over the other children of the same parent.
            s_tip.SetAsLastSibling();
        }
    }
}
