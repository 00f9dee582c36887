/*
 * Draws the plan tool's overlay: camera-facing dashed strokes and a highlight band as world
 * meshes, plus screen-space ring, dot and label marks. A frame's drawing starts with Begin, adds
 * shapes through Dashed, Ring, Dot and Pill, and finishes with End. Stroke quads go into shared
 * vertex lists that End uploads into one dynamic mesh. Marks are mapped by index onto a pool of UI
 * items that Place positions from the Canvas.willRenderCanvases event. SetHighlight builds its
 * band from its own lists, which Begin never clears. Objects are created lazily on first need, so
 * after Destroy the next call rebuilds them.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using RiversAndLakes.Core;
using RiversAndLakes.Terrain;
using UnityEngine;
using UI = UnityEngine.UI;

namespace RiversAndLakes.PlanMode
{
    // The tool's visual overlay. Dashed route strokes and the nature highlight band are world-space meshes drawn with an
    // unlit material. Marks (pulsing rings, dots and text pills) are screen-space UI under the GUI front canvas, placed
    // each time the canvases render. Its scene objects survive scene loads and are removed by Destroy.
    internal static class ToolOverlay
    {
        /// <summary>
        /// Shared palette for strokes and marks; Error also supplies the RGB of the highlight band.
        /// </summary>
        public static readonly Color32 Gold = new Color32(255, 210, 74, 255);
        public static readonly Color32 Lake = new Color32(63, 202, 180, 255);
        public static readonly Color32 River = new Color32(108, 188, 255, 255);
        public static readonly Color32 Ocean = new Color32(199, 214, 224, 255);
        public static readonly Color32 Fall = new Color32(255, 143, 58, 255);
        public static readonly Color32 Link = new Color32(243, 230, 200, 255);
        public static readonly Color32 Error = new Color32(255, 93, 77, 255);
        public static readonly Color32 Muted = new Color32(188, 167, 128, 255);

        // The marker color for a link target kind.
        public static Color32 KindColor(LinkTargets.Kind kind)
        {
            // Any kind other than Lake or River falls back to Ocean.
            switch (kind)
            {
                case LinkTargets.Kind.Lake: return Lake;
                case LinkTargets.Kind.River: return River;
                default: return Ocean;
            }
        }

        /// <summary>
        /// Added to the height of both ends in Dashed before any length or distance is measured.
        /// </summary>
        private const float StrokeLift = 0.3f;
        private const float MarkDistance = 400f; // metres from the camera at which marks vanish

        /// <summary>
        /// Parent of the two mesh objects; EnsureWorld uses its null-ness to tell whether the world
        /// objects exist.
        /// </summary>
        private static GameObject s_root;
        private static MeshFilter s_strokes;
        private static MeshFilter s_highlight;
        private static Material s_material;
        private static GameObject s_uiRoot;
        private static Font s_font;
        private static Sprite s_ring;
        private static Sprite s_disc;
        /// <summary>
        /// Number of marks laid out by the last End that did UI work. Place walks only this many
        /// items, and End skips its UI pass when this and the new mark count are both zero, so
        /// leftover items are hidden only once.
        /// </summary>
        private static int s_shown;
        /// <summary>
        /// Keeps EnsureUi from subscribing Place twice and lets Destroy unsubscribe exactly once.
        /// </summary>
        private static bool s_hooked;
        /// <summary>
        /// Camera position taken in Begin; Dashed uses it for scale and Stroke for facing, so
        /// shapes added before the first Begin measure from the origin.
        /// </summary>
        private static Vector3 s_eye;
        /// <summary>
        /// Textures behind the ring and disc sprites; Destroy frees them separately, since
        /// destroying a sprite leaves its texture alive.
        /// </summary>
        private static readonly List<Texture2D> s_textures = new List<Texture2D>();
        /// <summary>
        /// Pooled UI objects; item i shows s_marks[i]. The pool only grows, and is emptied only by
        /// EnsureUi and Destroy.
        /// </summary>
        private static readonly List<Item> s_items = new List<Item>();
        private static readonly List<Mark> s_marks = new List<Mark>();
        private static readonly List<Vector3> s_vertices = new List<Vector3>();
        private static readonly List<Color32> s_colors = new List<Color32>();
        private static readonly List<int> s_triangles = new List<int>();
        private static readonly List<Vector3> s_bandVertices = new List<Vector3>();
        private static readonly List<Color32> s_bandColors = new List<Color32>();
        private static readonly List<int> s_bandTriangles = new List<int>();
        /// <summary>
        /// Corners per highlight ring; each mark adds 2 × 16 = 32 vertices and 16 × 6 = 96 indices.
        /// </summary>
        private const int BandSegments = 16;
        private static float[] s_bandCos;
        private static float[] s_bandSin;

        /// <summary>
        /// Clears marks and stroke geometry but leaves the highlight band alone.
        /// </summary>
        public static void Begin()
        {
            s_marks.Clear();
            s_vertices.Clear();
            s_colors.Clear();
            s_triangles.Clear();
            // Falls back to Camera.main when there is no game camera; with neither, distances are
            // measured from the origin.
            var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            s_eye = cam != null ? cam.transform.position : Vector3.zero;
        }

        // A dashed route stroke from a to b, lifted slightly. Width and dash length grow with distance from the camera.
        public static void Dashed(Vector3 a, Vector3 b, Color32 color)
        {
            a.y += StrokeLift;
            b.y += StrokeLift;
            var length = Vector3.Distance(a, b);
            // A zero-length segment is dropped before it can divide by zero in t / length.
            if (length < 0.001f)
            {
                return;
            }
            // The midpoint's camera distance times 0.006, held between 0.12 and 1.5, also serves
            // as stroke width. At 100 m scale is 0.6, dash 3.6 and gap 5.76; below 20 m it stays
            // 0.12 and beyond 250 m 1.5.
            var scale = Mathf.Clamp(Vector3.Distance(s_eye, (a + b) * 0.5f) * 0.006f, 0.12f, 1.5f);
            var dash = Mathf.Max(0.6f, 6f * scale);
            var gap = dash * 1.6f; // distance from the start of one dash to the start of the next
            // Dashes step from a and the last one is clipped at b. With length 10 and the numbers
            // above, dashes cover 0–3.6 and 5.76–9.36; t = 11.52 ends the loop.
            for (var t = 0f; t < length; t += gap)
            {
                Stroke(Vector3.Lerp(a, b, t / length), Vector3.Lerp(a, b, Mathf.Min(length, t + dash) / length), scale, color);
            }
        }

        // Marks are requested each frame and rebuilt at End. Their world positions are projected each time the canvases
        // render, so no screen position is held across frames.
        public static void Ring(Vector3 at, Color32 color)
        {
            s_marks.Add(new Mark { Kind = MarkKind.Ring, World = at, Color = color });
        }

        public static void Dot(Vector3 at, Color32 color)
        {
            s_marks.Add(new Mark { Kind = MarkKind.Dot, World = at, Color = color });
        }

        // A dark plate with small text, set at an offset above a world point.
        public static void Pill(Vector3 at, float offsetY, string text, Color32 color)
        {
            // offsetY is in canvas units; Place multiplies it by the mark layer's scale, so a
            // positive value raises the plate on screen.
            s_marks.Add(new Mark { Kind = MarkKind.Pill, World = at, OffsetY = offsetY, Text = text, Color = color });
        }

        public static void End()
        {
            // World objects are created only once there is a stroke; after that Apply runs every
            // frame, which also hides the strokes when none were added.
            if (s_vertices.Count > 0)
            {
                EnsureWorld();
            }
            if (s_strokes != null)
            {
                Apply(s_strokes, s_vertices, s_colors, s_triangles);
            }
            // No marks now and none shown last time means there is nothing to lay out or hide.
            if (s_marks.Count == 0 && s_shown == 0)
            {
                return;
            }
            EnsureUi();
            // The GUI canvas is not ready yet; marks are dropped for this frame and the next End
            // tries again.
            if (s_uiRoot == null)
            {
                return;
            }
            while (s_items.Count < s_marks.Count)
            {
                s_items.Add(CreateItem());
            }
            for (var i = 0; i < s_items.Count; i++)
            {
                var item = s_items[i];
                // Surplus items are hidden here, but items in use are never shown here; Place
                // makes them visible once their projection is known.
                if (i >= s_marks.Count)
                {
                    SetVisible(item, false);
                    continue;
                }
                var mark = s_marks[i];
                item.Kind = mark.Kind;
                var pill = mark.Kind == MarkKind.Pill;
                item.Text.enabled = pill;
                if (pill)
                {
                    if (item.Text.text != mark.Text)
                    {
                        item.Text.text = mark.Text;
                    }
                    item.Text.color = mark.Color;
                    // With no sprite the Image draws a plain rectangle, tinted into the dark
                    // plate; the text width plus 18 leaves 9 units of padding on each side.
                    item.Image.sprite = null;
                    item.Image.color = new Color(0.1f, 0.07f, 0.05f, 0.82f);
                    SetSize(item, new Vector2(item.Text.preferredWidth + 18f, 24f));
                }
                else
                {
                    // Rings are 30 units across and dots 12; a ring's alpha is later overwritten
                    // by the pulse in Place.
                    item.Image.sprite = mark.Kind == MarkKind.Ring ? s_ring : s_disc;
                    item.Image.color = mark.Color;
                    SetSize(item, mark.Kind == MarkKind.Ring ? new Vector2(30f, 30f) : new Vector2(12f, 12f));
                }
            }
            s_shown = s_marks.Count;
        }

        // The nature highlight band: a ring wall around each mark, from its low to its high height. Rebuilt on each call;
        // an empty set hides it.
        public static void SetHighlight(IReadOnlyList<ShoreTerrain.NatureMark> marks)
        {
            s_bandVertices.Clear();
            s_bandColors.Clear();
            s_bandTriangles.Clear();
            if (marks == null || marks.Count == 0)
            {
                if (s_highlight != null)
                {
                    s_highlight.gameObject.SetActive(false);
                }
                return;
            }

            // The unit-circle tables are filled once, in steps of 360 / 16 = 22.5 degrees.
            if (s_bandCos == null)
            {
                s_bandCos = new float[BandSegments];
                s_bandSin = new float[BandSegments];
                for (var i = 0; i < BandSegments; i++)
                {
                    var angle = ((float)Math.PI * 2f) * i / BandSegments;
                    s_bandCos[i] = Mathf.Cos(angle);
                    s_bandSin[i] = Mathf.Sin(angle);
                }
            }
            // Alpha fades from the low edge of the band to the high edge.
            var wetColor = new Color32(Error.r, Error.g, Error.b, 220);
            var dryColor = new Color32(Error.r, Error.g, Error.b, 0);
            for (var m = 0; m < marks.Count; m++)
            {
                var mark = marks[m];
                // Base index of this mark's vertices: vertex ring + 2i sits at the low height and
                // ring + 2i + 1 at the high height.
                var ring = s_bandVertices.Count;
                for (var i = 0; i < BandSegments; i++)
                {
                    var x = mark.X + mark.Radius * s_bandCos[i];
                    var z = mark.Z + mark.Radius * s_bandSin[i];
                    s_bandVertices.Add(new Vector3(x, mark.Low, z));
                    s_bandVertices.Add(new Vector3(x, mark.High, z));
                    s_bandColors.Add(wetColor);
                    s_bandColors.Add(dryColor);
                    var o0 = ring + 2 * i;
                    // The modulo closes the wall: for i = 15 on the first mark, o0 = 30 and o1 =
                    // 0, giving triangles (30, 31, 1) and (30, 1, 0).
                    var o1 = ring + 2 * ((i + 1) % BandSegments);
                    s_bandTriangles.Add(o0); s_bandTriangles.Add(o0 + 1); s_bandTriangles.Add(o1 + 1);
                    s_bandTriangles.Add(o0); s_bandTriangles.Add(o1 + 1); s_bandTriangles.Add(o1);
                }
            }
            // Creates both mesh objects if needed, since the highlight can be set before any
            // stroke exists.
            EnsureWorld();
            Apply(s_highlight, s_bandVertices, s_bandColors, s_bandTriangles);
        }

        public static void Destroy()
        {
            // Unsubscribing first keeps Place from running against objects that are about to be
            // destroyed.
            if (s_hooked)
            {
                Canvas.willRenderCanvases -= Place;
                s_hooked = false;
            }
            // Meshes are destroyed explicitly because destroying their GameObjects does not free
            // mesh assets.
            DestroyMesh(s_strokes);
            DestroyMesh(s_highlight);
            if (s_root != null)
            {
                UnityEngine.Object.Destroy(s_root);
            }
            s_root = null;
            s_strokes = null;
            s_highlight = null;
            if (s_material != null)
            {
                UnityEngine.Object.Destroy(s_material);
            }
            s_material = null;
            if (s_uiRoot != null)
            {
                UnityEngine.Object.Destroy(s_uiRoot);
            }
            s_uiRoot = null;
            s_items.Clear();
            s_marks.Clear();
            s_shown = 0;
            if (s_ring != null)
            {
                UnityEngine.Object.Destroy(s_ring);
            }
            if (s_disc != null)
            {
                UnityEngine.Object.Destroy(s_disc);
            }
            s_ring = null;
            s_disc = null;
            foreach (var texture in s_textures)
            {
                UnityEngine.Object.Destroy(texture);
            }
            s_textures.Clear();
            // The font is only dropped, not destroyed: it is either built in or owned by
            // GUIManager.
            s_font = null;
            s_vertices.Clear();
            s_colors.Clear();
            s_triangles.Clear();
            // TrimExcess gives back list capacity that can grow large from many strokes or marks.
            s_vertices.TrimExcess();
            s_colors.TrimExcess();
            s_triangles.TrimExcess();
            s_bandVertices.Clear();
            s_bandColors.Clear();
            s_bandTriangles.Clear();
            s_bandVertices.TrimExcess();
            s_bandColors.TrimExcess();
            s_bandTriangles.TrimExcess();
        }

        private static void Stroke(Vector3 a, Vector3 b, float width, Color32 color)
        {
            // The cross product of the segment and the direction to the eye is perpendicular to
            // both, so the quad turns about its long axis to face the camera. Looking straight
            // along the segment gives a near-zero vector, and that dash is skipped.
            var across = Vector3.Cross(b - a, s_eye - (a + b) * 0.5f);
            if (across.sqrMagnitude < 1e-10f)
            {
                return;
            }
            // Half the width on each side gives a quad that is width wide; corners run a−, b−, b+,
            // a+ and form two triangles sharing the diagonal v to v+2.
            across = across.normalized * (0.5f * width);
            var v = s_vertices.Count;
            s_vertices.Add(a - across);
            s_vertices.Add(b - across);
            s_vertices.Add(b + across);
            s_vertices.Add(a + across);
            for (var i = 0; i < 4; i++)
            {
                s_colors.Add(color);
            }
            s_triangles.Add(v);
            s_triangles.Add(v + 1);
            s_triangles.Add(v + 2);
            s_triangles.Add(v);
            s_triangles.Add(v + 2);
            s_triangles.Add(v + 3);
        }

        /// <summary>
        /// Both mesh objects share one material and start inactive until Apply gives them
        /// triangles.
        /// </summary>
        private static void EnsureWorld()
        {
            if (s_root != null)
            {
                return;
            }
            s_root = new GameObject("RiversAndLakes_ToolOverlay");
            UnityEngine.Object.DontDestroyOnLoad(s_root);
            s_material = PreviewRenderer.UnlitMaterial(Color.white);
            s_material.renderQueue = 3150; // after ordinary transparent geometry
            s_highlight = CreateMeshObject("NatureHighlight");
            s_strokes = CreateMeshObject("Strokes");
        }

        private static MeshFilter CreateMeshObject(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_root.transform, false);
            var filter = go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = s_material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(false);
            return filter;
        }

        /// <summary>
        /// An empty triangle list hides the object but keeps its mesh for reuse.
        /// </summary>
        private static void Apply(MeshFilter filter, List<Vector3> vertices, List<Color32> colors, List<int> triangles)
        {
            if (triangles.Count == 0)
            {
                filter.gameObject.SetActive(false);
                return;
            }
            var mesh = filter.sharedMesh;
            if (mesh == null)
            {
                mesh = new Mesh { name = filter.name };
                mesh.MarkDynamic();
                filter.sharedMesh = mesh;
            }
            // Clearing first drops the old triangles, so a smaller vertex list never leaves
            // indices pointing past its end.
            mesh.Clear();
            // 16-bit indices reach only vertices 0–65535; larger meshes switch to 32-bit before
            // the triangles are set.
            mesh.indexFormat = vertices.Count > 65535
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            // Fresh bounds keep the renderer from being culled by the previous frame's extent.
            mesh.RecalculateBounds();
            filter.gameObject.SetActive(true);
        }

        private static void DestroyMesh(MeshFilter filter)
        {
            if (filter != null && filter.sharedMesh != null)
            {
                UnityEngine.Object.Destroy(filter.sharedMesh);
                filter.sharedMesh = null;
            }
        }

        // The mark layer is created on first use under the GUI front canvas, behind its other children, and ignores input.
        private static void EnsureUi()
        {
            // Returns early while Jotunn's GUI is not ready; End checks s_uiRoot afterwards and
            // skips the frame.
            if (s_uiRoot != null || GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
            {
                return;
            }
            s_items.Clear(); // a new canvas means new item objects
            s_uiRoot = new GameObject("RiversAndLakes_ToolMarks", typeof(RectTransform), typeof(CanvasGroup));
            var root = (RectTransform)s_uiRoot.transform;
            root.SetParent(GUIManager.CustomGUIFront.transform, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            root.SetAsFirstSibling();
            var group = s_uiRoot.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            try
            {
                // The try and the null check together cover both ways the built-in font lookup can
                // fail, falling back to GUIManager's font.
                s_font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            catch (Exception)
            {
                s_font = null;
            }
            if (s_font == null)
            {
                s_font = GUIManager.Instance.AveriaSerifBold;
            }

            // Ring alpha is full where r is within 0.07 of 0.8 (0.73–0.87) and falls to zero 0.12
            // away (0.68 and 0.92); the disc is full out to r = 0.84 and empty at 0.9. Values
            // above 1 are clamped in Sprite. Both survive UI rebuilds and are freed only by
            // Destroy.
            if (s_ring == null)
            {
                s_ring = Sprite(r => 1f - (Mathf.Abs(r - 0.8f) - 0.07f) / 0.05f);
                s_disc = Sprite(r => Mathf.Clamp01((0.9f - r) / 0.06f));
            }

            if (!s_hooked)
            {
                Canvas.willRenderCanvases += Place;
                s_hooked = true;
            }
        }

        // A soft-edged round sprite, evaluated per pixel over the unit disc.
        private static Sprite Sprite(Func<float, float> coverage)
        {
            // Pixel centres map onto −1..1, so the first column sits at dx ≈ −0.979 and corners
            // reach r > 1, where both coverages are zero.
            const int size = 48;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "RiversAndLakes_ToolMark",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var pixels = new Color32[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    var dx = ((x + 0.5f) * 2f / size) - 1f;
                    var dy = ((y + 0.5f) * 2f / size) - 1f;
                    var r = Mathf.Sqrt(dx * dx + dy * dy);
                    var alpha = coverage.Invoke(r);
                    // White pixels let Image.color set the hue while the coverage sets only alpha.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha) * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps, and the CPU copy is released once uploaded.
            texture.Apply(false, true);
            s_textures.Add(texture);
            return UnityEngine.Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static Item CreateItem()
        {
            var go = new GameObject("mark", typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(s_uiRoot.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            var image = go.AddComponent<UI.Image>();
            image.raycastTarget = false;
            // The text fills its item and may overflow, so it is never wrapped or clipped; End
            // sizes pills from its preferredWidth.
            var textObject = new GameObject("text", typeof(RectTransform));
            var textRect = (RectTransform)textObject.transform;
            textRect.SetParent(rect, false);
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            var text = textObject.AddComponent<UI.Text>();
            text.font = s_font;
            text.fontSize = 14;
            text.fontStyle = FontStyle.Bold;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            // Items start inactive, matching Item.Visible's default of false, which SetVisible
            // relies on.
            go.SetActive(false);
            return new Item { Go = go, Rect = rect, Image = image, Text = text };
        }

        private static void SetSize(Item item, Vector2 size)
        {
            if (item.Rect.sizeDelta != size)
            {
                item.Rect.sizeDelta = size;
            }
        }

        private static void SetVisible(Item item, bool visible)
        {
            // SetActive is called only when the state changes, using Visible as the record of the
            // last call.
            if (item.Visible != visible)
            {
                item.Visible = visible;
                item.Go.SetActive(visible);
            }
        }

        // Runs just before the canvases render: projects each shown mark to the screen, hides marks that are behind the
        // camera or too far away, and pulses the rings.
        private static void Place()
        {
            if (s_uiRoot == null || s_shown == 0)
            {
                return;
            }
            var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
            if (cam == null)
            {
                return;
            }
            var eye = cam.transform.position;
            // Rect.position is in screen pixels, so the layer's scale turns a canvas-unit OffsetY
            // into pixels.
            var scale = s_uiRoot.transform.lossyScale.x;
            // A 0-to-1 sawtooth: a ring grows from 0.8 to 1.4 while its alpha falls from 1 to 0.3;
            // at phase 0.5 the scale is 1.1 and the alpha 0.65.
            var phase = Time.unscaledTime * 1.6f % 1f; // 1.6 pulses per second
            for (var i = 0; i < s_shown && i < s_items.Count; i++)
            {
                var item = s_items[i];
                // A pooled object whose GameObject Unity has already destroyed compares equal to
                // null and is skipped.
                if (item.Go == null)
                {
                    continue;
                }
                // Guards against s_marks being shorter than s_shown, as between a Begin and its
                // End.
                var mark = i < s_marks.Count ? s_marks[i] : default(Mark);
                // Comparing squared lengths against 400² = 160000 avoids a square root.
                var near = (mark.World - eye).sqrMagnitude <= MarkDistance * MarkDistance;
                if (near)
                {
                    var screen = Utils.WorldToScreenPointScaled(cam, mark.World);
                    // A non-positive depth means the point lies behind the camera.
                    near = screen.z > 0f;
                    if (near)
                    {
                        item.Rect.position = new Vector3(screen.x, screen.y + mark.OffsetY * scale, 0f);
                        if (item.Kind == MarkKind.Ring)
                        {
                            item.Rect.localScale = Vector3.one * (0.8f + 0.6f * phase);
                            var color = item.Image.color;
                            color.a = 1f - 0.7f * phase;
                            item.Image.color = color;
                        }
                        else
                        {
                            item.Rect.localScale = Vector3.one;
                        }
                    }
                }
                SetVisible(item, near);
            }
        }

        private enum MarkKind
        {
            Ring,
            Dot,
            Pill
        }

        /// <summary>
        /// One pooled UI mark; Kind is copied from its mark in End so Place knows whether to pulse
        /// it.
        /// </summary>
        private sealed class Item
        {
            public GameObject Go;
            public RectTransform Rect;
            public UI.Image Image;
            public UI.Text Text;
            public MarkKind Kind;
            public bool Visible;
        }

        /// <summary>
        /// One mark request, kept only until the next Begin clears the list.
        /// </summary>
        private struct Mark
        {
            public MarkKind Kind;
            public Vector3 World;
            public float OffsetY;
            public string Text;
            public Color32 Color;
        }
    }
}
