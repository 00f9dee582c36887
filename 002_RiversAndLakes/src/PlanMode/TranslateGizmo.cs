using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    internal static class TranslateGizmo
    {
        public enum DragMode
        {
            None,
            Plane,
            Vertical,
            AxisX,
            AxisZ
        }

        // Beyond this reach along the active axis the point is pinned rather than trusted.
        public const float MaxDragReach = 64f;
        // Screen pixels per world metre below which vertical motion is unusable.
        private const float MinVerticalPixelsPerMetre = 8f;

        private static Vector3 s_dragStart;
        private static Vector2 s_dragStartMouse;
        private static Vector3 s_grabOffset;
        private static float s_grabAlong;
        private static Vector3 s_axisPlaneNormal;
        private static Vector2 s_verticalAxis;
        private static GameObject s_root;
        private static Transform s_planeHandle;
        public static DragMode Mode { get; private set; } = DragMode.None;
        public static float CurrentScale { get; private set; } = 1f;
        private static DragMode s_hover = DragMode.None;
        private static readonly Material[] s_materials = new Material[5];

        // -------- lifecycle ---------------------------------------------------------

        public static void Show(Vector3 position)
        {
            EnsureBuilt();
            s_root.transform.position = position;
            s_root.SetActive(true);
            ApplyTint();
        }

        public static void Hide()
        {
            // Hiding drops any drag and hover. The next Show starts with no handle highlighted.
            Mode = DragMode.None;
            s_hover = DragMode.None;
            if (s_root != null)
            {
                s_root.SetActive(false);
            }
        }

        /// <summary>
        /// Hover highlight that persists while the mouse is still, which live hit-testing alone
        /// cannot: a static mouse produces no move event. Ignored during a drag, which owns the tint.
        /// </summary>
        public static void SetHover(DragMode hover)
        {
            // Repeating the same hover state returns early, so nothing is re-tinted each frame.
            if (s_hover == hover)
            {
                return;
            }
            s_hover = hover;
            ApplyTint();
        }

        public static void EndDrag()
        {
            // Ending a drag that is not running leaves the tint untouched.
            if (Mode == DragMode.None)
            {
                return;
            }
            Mode = DragMode.None;
            ApplyTint();
        }

        // -------- hit testing -------------------------------------------------------

        /// <summary>What the cursor ray grabs: a line for each axis, the lifted square for the plane.</summary>
        public static DragMode HitTest(Camera camera, Vector3 position, Vector2 mousePosition)
        {
            // A hidden or unbuilt gizmo grabs nothing.
            if (camera == null || s_root == null || !s_root.activeSelf)
            {
                return DragMode.None;
            }
            return ClassifyGrab(PlanPicker.ScreenRay(camera, mousePosition), position);
        }

        /// <summary>
        /// Screen-constant size: the arrows grow with the camera's distance to the point, so they
        /// read as the same handle whatever the zoom level, and the pointer target with them.
        /// </summary>
        public static void UpdateScale(Camera camera, Vector3 position)
        {
            // The scale is the camera distance over 10, held between 0.6 and 25. At 30 m the
            // handles are three times their base size. Without a camera, 10 m is assumed, which
            // gives a scale of 1.
            CurrentScale = Mathf.Clamp((camera != null ? Vector3.Distance(camera.transform.position, position) : 10f) / 10f, 0.6f, 25f);
            if (camera != null && Mode == DragMode.None)
            {
                Vector3 cam = camera.transform.position;
                // The signs only update while no drag is active. The plane square keeps its
                // quadrant during a drag instead of flipping as the point crosses the camera's x
                // or z.
                s_signX = cam.x >= position.x ? 1f : -1f;
                s_signZ = cam.z >= position.z ? 1f : -1f;
            }
            if (s_root != null)
            {
                s_root.transform.localScale = Vector3.one * CurrentScale;
                // A negative scale mirrors the square into the quadrant facing the camera.
                // ClassifyGrab applies the same signs, so the drawn square and the grab area
                // agree.
                s_planeHandle.localScale = new Vector3(s_signX, 1f, s_signZ);
            }
        }

        // -------- dragging ----------------------------------------------------------

        /// <summary>
        /// Advances the held drag: grabs a handle on the press, then each frame sets the point to
        /// where the cursor now lies on that handle's plane, keeping the grab offset so the point
        /// does not jump. The vertical arrow reads the cursor's screen travel rather than a
        /// world-space ray, so the camera pitch adds nothing. Returns true
        /// when the point moved, including the frame its drag begins.
        /// </summary>
        public static bool Tick(Camera camera, Vector3 position, Vector2 mousePosition, bool lmbDown, bool lmbHeld, out Vector3 newPosition)
        {
            newPosition = position;
            // Nothing moves until Show has built and activated the gizmo.
            if (s_root == null || !s_root.activeSelf)
            {
                return false;
            }
            // A release ends any drag even if EndDrag is never called, and the tint falls back to
            // hover.
            if (!lmbHeld)
            {
                if (Mode != DragMode.None)
                {
                    Mode = DragMode.None;
                    ApplyTint();
                }
                return false;
            }
            Ray ray = PlanPicker.ScreenRay(camera, mousePosition);
            if (lmbDown)
            {
                // Mode is only chosen on the press frame. While the button stays held, later
                // frames keep that mode even if the cursor leaves the handle.
                Mode = ClassifyGrab(ray, position);
                ApplyTint();
                if (Mode == DragMode.None)
                {
                    return false;
                }
                // The start position and mouse position anchor every later frame of this drag;
                // only the press writes them.
                s_dragStart = position;
                s_dragStartMouse = mousePosition;
                s_grabOffset = Vector3.zero;
                s_grabAlong = 0f;
                if (Mode == DragMode.Vertical)
                {
                    // The screen axis is measured once at the press, so camera motion during the
                    // drag does not change the rate.
                    s_verticalAxis = VerticalScreenAxis(camera, position);
                }
                else if (Mode == DragMode.Plane)
                {
                    Plane grabPlane = new Plane(Vector3.up, position);
                    if (grabPlane.Raycast(ray, out float grabAt))
                    {
                        // Only the horizontal offset matters, because the plane drag keeps the
                        // start height.
                        s_grabOffset = ray.GetPoint(grabAt) - position;
                        s_grabOffset.y = 0f;
                    }
                }
                else
                {
                    // The cursor is towed along the line, not dropped onto it, so the arrow keeps
                    // the spot it was grabbed at instead of sliding to the cursor's own projection.
                    Vector3 grabAxis = AxisOf(Mode);
                    // The normal is the view direction minus its part along the axis. The plane
                    // therefore holds the axis and faces the camera as squarely as it can, so the
                    // ray meets it at a usable angle.
                    s_axisPlaneNormal = AxisPlaneNormal(grabAxis, ray.direction);
                    Plane grabPlane = new Plane(s_axisPlaneNormal, position);
                    if (grabPlane.Raycast(ray, out float grabAt))
                    {
                        // Records how far along the axis the cursor grabbed, so later frames
                        // subtract it and the point does not jump to the cursor.
                        s_grabAlong = Vector3.Dot(ray.GetPoint(grabAt) - position, grabAxis);
                    }
                }
            }
            if (Mode == DragMode.None)
            {
                return false;
            }

            Vector3 target;
            if (Mode == DragMode.Vertical)
            {
                // Projects the cursor's screen travel onto the screen direction of one world metre
                // and divides by that direction's squared length, which gives metres. For example,
                // an axis of (0, 40) pixels and 80 pixels of upward travel gives 80·40 / 1600 = 2
                // m.
                float altitude = Vector2.Dot(mousePosition - s_dragStartMouse, s_verticalAxis) / s_verticalAxis.sqrMagnitude;
                altitude = Mathf.Clamp(altitude, -MaxDragReach, MaxDragReach);
                target = new Vector3(position.x, s_dragStart.y + altitude, position.z);
            }
            else
            {
                if (Mode == DragMode.Plane)
                {
                    // The ground plane is fixed at the drag start height. If the ray stops hitting
                    // it (for example, the cursor is above the horizon), the frame does nothing
                    // and the point keeps its last position.
                    Plane ground = new Plane(Vector3.up, s_dragStart);
                    if (!ground.Raycast(ray, out float at))
                    {
                        return false;
                    }
                    target = ray.GetPoint(at) - s_grabOffset;
                    target.x = Mathf.Clamp(target.x, s_dragStart.x - MaxDragReach, s_dragStart.x + MaxDragReach);
                    target.z = Mathf.Clamp(target.z, s_dragStart.z - MaxDragReach, s_dragStart.z + MaxDragReach);
                }
                else
                {
                    Plane axisPlane = new Plane(s_axisPlaneNormal, s_dragStart);
                    if (!axisPlane.Raycast(ray, out float at))
                    {
                        return false;
                    }
                    Vector3 axis = AxisOf(Mode);
                    // The distance is measured from the drag start, not the current position. Each
                    // frame's result therefore does not depend on earlier frames.
                    float along = Vector3.Dot(ray.GetPoint(at) - s_dragStart, axis) - s_grabAlong;
                    target = s_dragStart + axis * Mathf.Clamp(along, -MaxDragReach, MaxDragReach);
                }
                // Plane and axis drags never change height; only the vertical arrow does.
                target.y = s_dragStart.y;
            }
            // Moves smaller than a millimetre, squared against 1e-6, count as no move, so a still
            // cursor reports nothing.
            bool moved = (target - position).sqrMagnitude > 1e-6f;
            if (moved)
            {
                // Applying it here too makes the gizmo settle in the same frame as the point.
                newPosition = target;
                // Moves the gizmo with the point so the next hit test and scale use the new spot.
                s_root.transform.position = target;
            }
            return moved;
        }

        private static Vector3 AxisOf(DragMode mode)
        {
            switch (mode)
            {
                case DragMode.AxisZ:
                    return Vector3.forward;
                case DragMode.AxisX:
                    return Vector3.right;
                default:
                    return Vector3.up;
            }
        }

        /// <summary>The plane that contains the axis and stays as edge-on as the view allows.</summary>
        private static Vector3 AxisPlaneNormal(Vector3 axis, Vector3 view)
        {
            Vector3 normal = view - axis * Vector3.Dot(view, axis);
            // When the view runs along the axis, no such normal exists. A horizontal perpendicular
            // of the axis is used instead.
            return normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.Cross(axis, Vector3.up).normalized;
        }

        // -------- hit testing -------------------------------------------------------

        // The nearest handle under the ray, in scaled units: an arrow within its shaft or head
        // radius, else the square or the ground close around the point.
        private static DragMode ClassifyGrab(Ray ray, Vector3 position)
        {
            float unit = CurrentScale;
            DragMode best = DragMode.None;
            float bestWeight = float.PositiveInfinity;
            foreach (DragMode mode in new[] { DragMode.Vertical, DragMode.AxisX, DragMode.AxisZ })
            {
                Vector3 axis = AxisOf(mode);
                Vector3 start = position + axis * (AxisStart * unit);
                Vector3 end = position + axis * (AxisLength * unit);
                // Distances are divided by the handle radius and then by the scale. A weight of 1
                // or less means inside the handle, and the lowest weight wins among the arrows.
                float shaft = RayToSegmentDistance(ray, start, end) / ShaftHandleRadius;
                // The head test uses a sphere at the middle of the cone, 1.95 units out along the
                // axis.
                Vector3 head = position + axis * ((AxisLength - HeadLength * 0.5f) * unit);
                float headDistance = RayPointDistance(ray, head) / HeadHandleRadius;
                float weight = Mathf.Min(shaft, headDistance) / unit;
                if (weight <= 1f && weight < bestWeight)
                {
                    best = mode;
                    bestWeight = weight;
                }
            }
            // The arrows take priority over the plane square and the ground around it, even when
            // those are nearer to the ray.
            if (best != DragMode.None)
            {
                return best;
            }
            Plane ground = new Plane(Vector3.up, position);
            if (!ground.Raycast(ray, out float at))
            {
                return DragMode.None;
            }
            Vector3 offset = (ray.GetPoint(at) - position) / unit;
            // Un-mirrors the ground offset with the same signs the plane handle is drawn with.
            float lateralX = offset.x * s_signX;
            float lateralZ = offset.z * s_signZ;
            if (lateralX >= PlaneMin && lateralX <= PlaneMax && lateralZ >= PlaneMin && lateralZ <= PlaneMax)
            {
                return DragMode.Plane;
            }
            // Any ground hit within 3 scaled units of the point still grabs the plane, so a press
            // near the point but off the arrows moves it across the ground.
            return offset.magnitude <= GrabPlaneReach ? DragMode.Plane : DragMode.None;
        }

        /// <summary>
        /// The cursor direction that lifts the gizmo, from projecting the handle's base and a
        /// point one metre above it. Falls back to straight up for the centre view, where the
        /// difference of two collinear projections is not a direction.
        /// </summary>
        private static Vector2 VerticalScreenAxis(Camera camera, Vector3 position)
        {
            Vector2 axis = Vector2.zero;
            if (camera != null)
            {
                Vector3 screenRoot = Utils.WorldToScreenPointScaled(camera, position);
                Vector3 screenTop = Utils.WorldToScreenPointScaled(camera, position + Vector3.up);
                // A negative z means that point is behind the camera, so its screen position is no
                // direction. The axis then stays zero and the fallback below is used.
                if (screenRoot.z > 0f && screenTop.z > 0f)
                {
                    axis = new Vector2(screenTop.x - screenRoot.x, screenTop.y - screenRoot.y);
                }
            }
            // At the centre view the projections are collinear and the difference is a cancellation
            // residue rather than a direction, so anything that small is the same answer as no answer.
            if (axis.magnitude >= MinVerticalPixelsPerMetre)
            {
                return axis;
            }
            // A short but real direction keeps its heading and is lengthened to the minimum. A
            // near-zero one becomes straight up, so the later division by sqrMagnitude is never by
            // zero.
            return (axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector2.up) * MinVerticalPixelsPerMetre;
        }

        /// <summary>Shortest distance between a ray and a segment, to pick a shaft by its radius.</summary>
        private static float RayToSegmentDistance(Ray ray, Vector3 a, Vector3 b)
        {
            Vector3 direction = ray.direction;
            Vector3 segment = b - a;
            Vector3 offset = ray.origin - a;
            float rd = Vector3.Dot(direction, direction);
            float de = Vector3.Dot(direction, segment);
            float ee = Vector3.Dot(segment, segment);
            float rv = Vector3.Dot(direction, offset);
            float ev = Vector3.Dot(segment, offset);
            float denominator = rd * ee - de * de;
            float rp, tt;
            // The ray and the segment are parallel, or the segment has no length. The ray is
            // pinned at its origin and the segment point is projected from there.
            if (denominator < 1e-9f)
            {
                rp = 0f;
                tt = ee > 1e-9f ? ev / ee : 0f;
            }
            else
            {
                rp = (de * ev - ee * rv) / denominator;
                tt = (rd * ev - de * rv) / denominator;
            }
            // A ray and a segment clamp the same way at each end: brought inside the segment, then
            // the ray re-solved against that end.
            if (rp < 0f)
            {
                rp = 0f;
                tt = ee > 1e-9f ? ev / ee : 0f;
            }
            if (tt < 0f)
            {
                tt = 0f;
                // After the segment is pinned to an end, the ray is re-solved for the nearest
                // point to that end. rp is then clamped again, because a ray cannot run backwards.
                rp = rd > 1e-9f ? -rv / rd : 0f;
            }
            else if (tt > 1f)
            {
                tt = 1f;
                rp = rd > 1e-9f ? (de - rv) / rd : 0f;
            }
            if (rp < 0f)
            {
                rp = 0f;
            }
            Vector3 onRay = ray.origin + direction * rp;
            Vector3 onSegment = a + segment * tt;
            return (onRay - onSegment).magnitude;
        }

        /// <summary>The ray's distance to a sphere centre, ignoring anything behind the camera.</summary>
        private static float RayPointDistance(Ray ray, Vector3 point)
        {
            Vector3 toPoint = point - ray.origin;
            // A sphere behind the camera gets an infinite distance, so it can never be picked.
            return Vector3.Dot(toPoint, ray.direction) < 0f ? float.PositiveInfinity : Vector3.Cross(ray.direction, toPoint).magnitude;
        }

        // -------- meshes and materials ----------------------------------------------

        // Each handle lives wholly inside its own radius; the nearest candidate within one of
        // those radii is the one grabbed.
        private const float ShaftHandleRadius = 0.35f;
        private const float HeadHandleRadius = 0.5f;
        // Ground radius around the point, in scaled units, that still grabs the plane.
        public const float GrabPlaneReach = 3f;

        private static readonly Color AxisXColor = new Color(0.93f, 0.27f, 0.29f);
        private static readonly Color AxisYColor = new Color(0.47f, 0.82f, 0.27f);
        private static readonly Color AxisZColor = new Color(0.27f, 0.53f, 0.96f);
        private static readonly Color HotColor = new Color(1f, 0.84f, 0.25f);

        // The shafts start clear of the centre.
        private const float AxisStart = 0.4f;
        private const float AxisLength = 2.2f;
        private const float HeadLength = 0.5f;
        private const float HeadRadius = 0.14f;
        private const float ShaftRadius = 0.035f;
        private const float PlaneMin = 0.5f;
        private const float PlaneMax = 1.1f;
        private const float PlaneFrame = 0.05f;
        private const int Sides = 16;
        private const float PlaneFillAlpha = 0.3f;
        private const float FadedAlpha = 0.2f;
        // Mirrors the plane handle onto the camera's side of each axis.
        private static float s_signX = 1f;
        private static float s_signZ = 1f;

        private static void EnsureBuilt()
        {
            if (s_root != null)
            {
                return;
            }

            s_root = new GameObject("RiversAndLakes_TranslateGizmo");
            // The gizmo is kept across scene loads and built only once. Show reuses it afterwards.
            UnityEngine.Object.DontDestroyOnLoad(s_root);

            // Late transparent queues drawn over the world: the plane fill, its frame, then the arrows.
            s_materials[0] = HandleMaterial(3990, false);
            s_materials[1] = HandleMaterial(3991, false);
            s_materials[2] = HandleMaterial(3992, true);
            s_materials[3] = HandleMaterial(3992, true);
            s_materials[4] = HandleMaterial(3992, true);

            GameObject plane = new GameObject("PlaneHandle");
            plane.transform.SetParent(s_root.transform, false);
            s_planeHandle = plane.transform;
            Part(s_planeHandle, "Fill", PlaneFill(), s_materials[0], Quaternion.identity);
            Part(s_planeHandle, "Frame", PlaneFrameMesh(), s_materials[1], Quaternion.identity);
            Mesh arrow = Arrow();
            // All three arrows share one mesh, built along +Y. X and Z are that mesh rotated onto
            // their axes.
            Part(s_root.transform, "YArrow", arrow, s_materials[2], Quaternion.identity);
            Part(s_root.transform, "XArrow", arrow, s_materials[3], Quaternion.Euler(0f, 0f, -90f));
            Part(s_root.transform, "ZArrow", arrow, s_materials[4], Quaternion.Euler(90f, 0f, 0f));
        }

        private static void Part(Transform parent, string name, Mesh mesh, Material material, Quaternion rotation)
        {
            GameObject part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localRotation = rotation;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private static Material HandleMaterial(int queue, bool cull)
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            Material material;
            if (shader != null)
            {
                material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_Cull", cull ? (int)UnityEngine.Rendering.CullMode.Back : (int)UnityEngine.Rendering.CullMode.Off);
                // Depth is neither written nor tested, so the handles never hide each other or get
                // hidden by the world; the queue order decides overlap.
                material.SetInt("_ZWrite", 0);
                material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            else
            {
                // The fallback shaders skip the blend, cull and depth settings above, but the
                // queue is still set.
                material = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Diffuse"));
            }
            material.renderQueue = queue;
            return material;
        }

        private static void ApplyTint()
        {
            if (s_root == null)
            {
                return;
            }
            // The shown arrow is the grabbed one while dragging, the hovered one while still.
            DragMode shown = Mode != DragMode.None ? Mode : s_hover;
            for (int i = 1; i < s_materials.Length; i++)
            {
                // Each material slot past the fill matches a DragMode by its number: 1 Plane (the
                // frame), 2 Vertical, 3 AxisX, 4 AxisZ. Reordering the enum or the materials in
                // EnsureBuilt would tint the wrong handle.
                DragMode mode = (DragMode)i;
                Color color = mode == shown ? HotColor :
                              mode == DragMode.AxisZ ? AxisZColor : mode == DragMode.AxisX ? AxisXColor : AxisYColor;
                if (Mode != DragMode.None && mode != Mode)
                {
                    color.a = FadedAlpha;
                }
                s_materials[i].color = color;
            }
            // The fill takes the frame's colour at a fraction of its alpha, so it lights and fades
            // with the frame. This must run after the loop has set the frame colour.
            Color fill = s_materials[1].color;
            fill.a *= PlaneFillAlpha;
            s_materials[0].color = fill;
        }

        // -------- meshes ------------------------------------------------------------

        // Shading is baked into vertex colours from a fixed light direction, since the material is unlit.
        private static Mesh Arrow()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();
            float headBase = AxisLength - HeadLength;

            for (int i = 0; i <= Sides; i++)
            {
                // The first and last ring vertices share an angle (Radial wraps at Sides), which
                // closes the shaft without an index wrap.
                Vector3 normal = Radial(i);
                float shade = Shade(normal);
                vertices.Add(normal * ShaftRadius + Vector3.up * AxisStart);
                vertices.Add(normal * ShaftRadius + Vector3.up * headBase);
                colors.Add(Grey(shade));
                colors.Add(Grey(shade));
            }
            for (int i = 0; i < Sides; i++)
            {
                int a = i * 2;
                // The vertices alternate bottom and top, so each side quad is two pairs further
                // on.
                Quad(triangles, a, a + 1, a + 3, a + 2);
            }

            // Both caps face down, closing the shaft's base and the underside of the cone.
            Disc(vertices, colors, triangles, AxisStart, ShaftRadius, true);
            Disc(vertices, colors, triangles, headBase, HeadRadius, true);

            // A cone that tapers to the tip, one shaded triangle per side, brighter toward the tip.
            Vector3 tip = Vector3.up * AxisLength;
            const float bulge = 0.28f;
            for (int i = 0; i < Sides; i++)
            {
                Vector3 a = Radial(i);
                Vector3 b = Radial(i + 1);
                Vector3 normal = (a + b);
                // The upward bulge tilts each face normal toward the tip, matching the cone's
                // slope rather than a flat cylinder.
                normal = normal.normalized + Vector3.up * bulge;
                float shade = Shade(normal.normalized);

                int index = vertices.Count;
                vertices.Add(a * HeadRadius + Vector3.up * headBase);
                vertices.Add(tip);
                vertices.Add(b * HeadRadius + Vector3.up * headBase);
                colors.Add(Grey(shade * 0.92f));
                colors.Add(Grey(Mathf.Min(1f, shade * 1.08f)));
                colors.Add(Grey(shade * 0.92f));
                triangles.Add(index);
                triangles.Add(index + 1);
                triangles.Add(index + 2);
            }

            return Build("GizmoArrow", vertices, colors, triangles);
        }

        private static void Disc(List<Vector3> vertices, List<Color> colors, List<int> triangles, float y, float radius, bool down)
        {
            int centre = vertices.Count;
            vertices.Add(Vector3.up * y);
            colors.Add(Grey(down ? 0.6f : 1f));
            for (int i = 0; i <= Sides; i++)
            {
                vertices.Add(Radial(i) * radius + Vector3.up * y);
                colors.Add(Grey(down ? 0.6f : 1f));
            }
            for (int i = 0; i < Sides; i++)
            {
                triangles.Add(centre);
                // The down flag reverses the winding, so the cap faces -Y and back-face culling
                // keeps it.
                triangles.Add(centre + 1 + (down ? i : i + 1));
                triangles.Add(centre + 1 + (down ? i + 1 : i));
            }
        }

        // Same square as the one ClassifyGrab tests, so a press anywhere on it grabs the plane.
        private static Mesh PlaneFill()
        {
            List<Vector3> vertices = new List<Vector3>
            {
                new Vector3(PlaneMin, 0f, PlaneMin),
                new Vector3(PlaneMin, 0f, PlaneMax),
                new Vector3(PlaneMax, 0f, PlaneMax),
                new Vector3(PlaneMax, 0f, PlaneMin)
            };
            List<Color> colors = new List<Color> { Color.white, Color.white, Color.white, Color.white };
            List<int> triangles = new List<int>();
            Quad(triangles, 0, 1, 2, 3);
            return Build("GizmoPlaneFill", vertices, colors, triangles);
        }

        private static Mesh PlaneFrameMesh()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Color> colors = new List<Color>();
            List<int> triangles = new List<int>();
            float min = PlaneMin;
            float max = PlaneMax;
            float edge = PlaneFrame;
            // The four bars are two full-width strips at the z edges and two shorter ones between
            // them, so the corners do not overlap and double the alpha.
            Bar(vertices, triangles, min, min, max, min + edge);
            Bar(vertices, triangles, min, max - edge, max, max);
            Bar(vertices, triangles, min, min + edge, min + edge, max - edge);
            Bar(vertices, triangles, max - edge, min + edge, max, max - edge);
            for (int i = 0; i < vertices.Count; i++)
            {
                colors.Add(Color.white);
            }
            return Build("GizmoPlaneFrame", vertices, colors, triangles);
        }

        private static void Bar(List<Vector3> vertices, List<int> triangles, float x0, float z0, float x1, float z1)
        {
            int index = vertices.Count;
            vertices.Add(new Vector3(x0, 0f, z0));
            vertices.Add(new Vector3(x0, 0f, z1));
            vertices.Add(new Vector3(x1, 0f, z1));
            vertices.Add(new Vector3(x1, 0f, z0));
            Quad(triangles, index, index + 1, index + 2, index + 3);
        }

        private static void Quad(List<int> triangles, int a, int b, int c, int d)
        {
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
            triangles.Add(a);
            triangles.Add(c);
            triangles.Add(d);
        }

        private static Vector3 Radial(int i)
        {
            // i wraps modulo Sides, so index Sides returns the same point as 0.
            float angle = (i % Sides) * (Mathf.PI * 2f / Sides);
            return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        }

        /// <summary>Diffuse factor under a fixed light direction: 0.55 floor, 1.0 lit head-on.</summary>
        private static float Shade(Vector3 normal)
        {
            Vector3 light = new Vector3(0.45f, 0.6f, -0.66f).normalized;
            // The dot product is clamped at zero, so faces turned away from the light keep the
            // 0.55 floor instead of going dark.
            return 0.55f + 0.45f * Mathf.Clamp01(Vector3.Dot(normal, light));
        }

        private static Color Grey(float value)
        {
            return new Color(value, value, value, 1f);
        }

        private static Mesh Build(string name, List<Vector3> vertices, List<Color> colors, List<int> triangles)
        {
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
