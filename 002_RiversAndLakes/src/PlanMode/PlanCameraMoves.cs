using System;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>The camera moves Valheim cannot do, decided in plan mode's own input pass: before the stock free-fly
    /// update (the orbit) and after it (the glide over terrain and lakes). Everything else about free fly is the
    /// game's: WASD, Q/E's height, shift's speed, and the pitch.</summary>
    internal static class PlanCameraMoves
    {
        /// <summary>Rate per second easing the remembered ground toward what is underneath — gentle, so the glide
        /// travels over hills rather than following every little step.</summary>
        const float GroundEase = 8f;
        /// <summary>How close the camera may rest above the live ground while the glide is on.</summary>
        const float Clip = 1f;

        /// <summary>Mouse scale for the orbit turn.</summary>
        const float OrbitRate = 1.5f;
        /// <summary>Orbit pitch floor while the view looks downward (a top-down planning view).</summary>
        const float MinOrbitPitch = 10f;
        /// <summary>Orbit pitch ceiling.</summary>
        const float MaxOrbitPitch = 89f;
        /// <summary>Beyond this, there is no pivot to turn around (looking at the sky, or at empty space).</summary>
        const float MaxPivotDistance = 400f;
        /// <summary>Distance at which a level (or skyward) orbit grasps — far enough that the turn still means it.</summary>
        const float FallbackDistance = 40f;
        /// <summary>How far the focus ray reaches before there is nothing to orbit.</summary>
        const float PickReach = 2000f;

        /// <summary>
        /// Glide state: clearance is the height kept above the eased ground, carried from frame to
        /// frame while E or Q stays held.
        /// </summary>
        static bool s_gliding;
        static float s_clearance;    // the height being held above the ground, in metres
        static float s_ground;       // the eased ground height, lagging the current ground
        static float s_glideY;       // the camera's height when the glide last ran

        /// <summary>
        /// Orbit state, set in BeginOrbit when the orbit button is first held and cleared when it
        /// is released.
        /// </summary>
        static bool s_orbiting;
        static Vector3 s_pivot;
        static float s_orbitDistance;
        static float s_orbitMinPitch;

        /// <summary>
        /// Set by BeforeFly and used by AfterFly; AfterFly with no BeforeFly in the same frame
        /// drops the glide and the orbit.
        /// </summary>
        static bool s_flying;
        static Vector3 s_before;

        /// <summary>The last BeforeFly gave the frame to the orbit — the mouse belongs to it. False when the game's
        /// turning stands.</summary>
        internal static bool HoldsMouse { get; private set; }

        internal static void Reset()
        {
            s_gliding = false;
            s_orbiting = false;
            s_flying = false;
            HoldsMouse = false;
        }

        /// <summary>+1 or -1 for the glide, from the Glide forward/back keys; nothing while typing or while
        /// the UI holds the mouse.</summary>
        internal static int GlideInput()
        {
            if (PlanUi.Typing || PlanModeMouse.UiBlocksLook()) return 0;
            var vertical = 0;
            if (PlanKeys.GlideForward.Held()) vertical += 1;
            if (PlanKeys.GlideBack.Held()) vertical -= 1;
            return vertical;
        }

        /// <summary>Before the stock FixedUpdate flies: the orbit turns the view about its pivot, and the position is
        /// remembered for the pivot to ride along.</summary>
        internal static void BeforeFly(GameCamera camera, bool orbitHeld)
        {
            var tr = camera.transform;
            HoldsMouse = false;
            if (!orbitHeld)
            {
                s_orbiting = false;
            }
            else
            {
                if (!s_orbiting) BeginOrbit(camera);

                // Turning the view about the pivot: yaw and a clamped pitch, and the camera set back to hold its
                // distance from the pivot.
                var delta = ZInput.GetMouseDelta() * OrbitRate;
                HoldsMouse = true;
                camera.m_freeFlyYaw += delta.x;
                // Mouse up lowers pitch. The floor is the smaller of 10 degrees and the pitch at
                // start, so a shallow view is never snapped downward.
                camera.m_freeFlyPitch = Mathf.Clamp(camera.m_freeFlyPitch - delta.y, s_orbitMinPitch, MaxOrbitPitch);
                // The position comes from the new view, so the pivot stays at the centre of the
                // screen at the same distance.
                tr.position = s_pivot - (View(camera) * Vector3.forward) * s_orbitDistance;
            }

            // Records where the game's flight starts from, so AfterFly can move the pivot by
            // whatever the flight did.
            s_before = tr.position;
            s_flying = true;
        }

        /// <summary>After the stock FixedUpdate has flown, in the same frame: with the glide on, the camera moves along
        /// its heading and holds its clearance over what is underneath; the orbit's pivot follows the camera's movement.</summary>
        /// <param name="glide">Glide key input, +1, -1, or 0 for none.</param>
        internal static void AfterFly(GameCamera camera, int glide, float speed, float dt)
        {
            HoldsMouse = false;                                   // the game's turning stands for the next frame

            if (!s_flying)
            {
                s_gliding = false;
                s_orbiting = false;
                return;
            }
            s_flying = false;

            var tr = camera.transform;
            var pos = tr.position;
            // The heading is yaw only, so the glide is level; for example glide 1, speed 10 and dt
            // 0.02 give a 0.2 m step.
            var step = Quaternion.Euler(0f, camera.m_freeFlyYaw, 0f) * Vector3.forward * (glide * speed * dt);
            if (glide == 0)
            {
                s_gliding = false;
            }
            else if (pos.y < TerrainTop(pos))
            {
                // No glide under the terrain itself: the camera just moves there.
                s_gliding = false;
                pos += step;
            }
            else
            {
                float ground;
                if (!s_gliding)
                {
                    // Taking hold: the clearance is measured from what is underneath now.
                    s_gliding = true;
                    s_ground = GroundAt(pos);
                    // Clearance is taken as it stands now; the glide never lifts the camera to
                    // some preset height.
                    s_clearance = pos.y - s_ground;
                }
                else
                {
                    // Any height the game's own flight added since the last glide joins the clearance.
                    s_clearance += pos.y - s_glideY;
                }
                pos += step;

                ground = GroundAt(pos);
                // Ease the remembered ground toward the live one.
                s_ground = Mathf.Lerp(s_ground, ground, 1f - Mathf.Exp(-dt * GroundEase));
                // Rest at the clearance above the eased ground, but never closer than Clip above the live ground.
                pos.y = Mathf.Max(s_ground + s_clearance,
                    ground + Mathf.Min(s_clearance, Clip));
                s_glideY = pos.y;
            }

            // The pivot moves by the whole frame's travel (flight plus glide), so orbiting while
            // flying keeps the same relative framing.
            if (s_orbiting) s_pivot += pos - s_before;
            tr.position = pos;
        }

        /// <summary>Arranges the orbit: the pivot is where the centre of the view meets the ground, a planned body or
        /// the sea; with nothing met within MaxPivotDistance, a point FallbackDistance ahead.</summary>
        static void BeginOrbit(GameCamera camera)
        {
            var pos = camera.transform.position;
            var view = View(camera);
            var forward = view * Vector3.forward;

            float distance;
            Vector3 pivot;
            if (FocusPoint(new Ray(pos, forward), out pivot))
                distance = Vector3.Distance(pos, pivot);
            else
                distance = float.PositiveInfinity;

            // An unreached ray (infinity) and a far hit both fall back to a point 40 m ahead.
            if (distance > MaxPivotDistance)                       // "infinity" included: there is nothing to orbit
            {
                distance = FallbackDistance;
                pivot = pos + forward * distance;
            }

            s_pivot = pivot;
            // At least 0.1 m, so a pivot right on the camera still leaves a defined view
            // direction.
            s_orbitDistance = Mathf.Max(distance, 0.1f);
            s_orbitMinPitch = Mathf.Min(MinOrbitPitch, camera.m_freeFlyPitch);   // a view looking downward keeps its range
            s_orbiting = true;
        }

        /// <summary>The view the camera holds, in the frame the keys fly along.</summary>
        static Quaternion View(GameCamera camera)
            => Quaternion.Euler(0f, camera.m_freeFlyYaw, 0f) * Quaternion.Euler(camera.m_freeFlyPitch, 0f, 0f);

        /// <summary>The nearest point where the ray meets the ground, a planned body or the sea, within PickReach.
        /// False when nothing is met.</summary>
        static bool FocusPoint(Ray ray, out Vector3 point)
        {
            var reach = PickReach;
            var hit = TerrainSampler.RaycastGround(ray.origin, ray.direction, reach, out point);
            // Each hit shortens the reach, so later tests only take a nearer point; the nearest of
            // ground, body and sea wins.
            if (hit) reach = Vector3.Distance(ray.origin, point);

            Core.Float3 abstractHit;
            Guid body;
            float u;
            if (Gameplay.PlanSurfaces.Instance.Lattices.Count > 0
                && Gameplay.PlanSurfaces.Instance.RayPick.TryHit(new Core.Float3(ray.origin.x, ray.origin.y, ray.origin.z),
                    new Core.Float3(ray.direction.x, ray.direction.y, ray.direction.z), reach, null,
                    out body, out u, out abstractHit))
            {
                point = new Vector3(abstractHit.X, abstractHit.Y, abstractHit.Z);
                hit = true;
                reach = Vector3.Distance(ray.origin, point);
            }

            var ocean = SeaLevel();
            // The sea only counts from above and for a ray pointing down; the small margin keeps
            // the division away from near-zero.
            if (ray.origin.y > ocean && ray.direction.y < -0.0001f)
            {
                var seaT = (ray.origin.y - ocean) / -ray.direction.y;
                if (seaT < reach)
                {
                    point = ray.origin + ray.direction * seaT;
                    hit = true;
                }
            }
            return hit;
        }

        /// <summary>
        /// 30 is used when there is no ZoneSystem, for example outside a loaded world.
        /// </summary>
        static float SeaLevel() => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>The stock ground height at a point: the streamed heightmap in range, else the world's noise
        /// beyond the last streamed tile, else negative infinity.</summary>
        static float TerrainTop(Vector3 at)
        {
            if (Heightmap.GetHeight(at, out var height)) return height;
            // Negative infinity makes the under-terrain test never fire and lets SeaLevel win in
            // GroundAt.
            if (WorldGenerator.instance == null) return float.NegativeInfinity;
            return WorldGenerator.instance.GetHeight(at.x, at.z);
        }

        /// <summary>What the camera can slide over: the highest of the terrain, the sea and a local lake surface at
        /// this position.</summary>
        static float GroundAt(Vector3 at)
        {
            var ground = Mathf.Max(TerrainTop(at), SeaLevel());
            if (RiversAndLakes.Gameplay.LocalLiquid.TryGetLocalSurface(at, out var lake, out _))
                ground = Mathf.Max(ground, lake);
            return ground;
        }
    }
}
