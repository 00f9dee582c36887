using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Which plan does the cursor point at? Knots first (a precise grab target beats a
    /// loose segment), then segments by perpendicular pixel distance — the nearest thing
    /// wins, so two overlapping lines resolve to whichever is closer the eye.
    ///
    /// Screen space rather than the game's world ray: plans are metres apart, and a ray
    /// through one would miss a river run drawn a step to the side of it.
    /// </summary>
    internal static class PlanPicker
    {
        /// <summary>
        /// The largest drawn knot radius (<see cref="KnotMarks.RadiusPixels"/>'s focused
        /// mark); a candidate can win no further away than this, so it bounds the scan.
        /// </summary>
        public const float KnotPixelTolerance = 24f;
        /// <summary>
        /// How close a run must pass. Tighter than <see cref="KnotPixelTolerance"/>: a
        /// run is thin and knots are not, and a loose knot radius is what lets you grab a
        /// knot you did not aim at exactly.
        /// </summary>
        public const float SegmentPixelTolerance = 14f;

        /// <summary>
        /// Caps the samples along one run; a run longer than 24 × 8 = 192 pixels on screen is
        /// sampled more coarsely than every 8 pixels.
        /// </summary>
        private const int MaxSamplesPerSegment = 24;
        private const float MaxRayDistance = 2000f;

        /// <summary>
        /// One body's knots read the same way whether they come from a saved document or from an
        /// open entry's live draft list.
        /// </summary>
        private readonly struct BodyKnots
        {
            private readonly PlanDocument document;
            private readonly List<Vector3> live;
            public readonly Guid PlanId;
            public readonly bool Closed;
            public BodyKnots(PlanDocument document) { this.document = document; live = null; PlanId = document.PlanId; Closed = document.IsClosed; }
            public BodyKnots(BodyEntry entry) { document = null; live = entry.Draft.Knots; PlanId = entry.PlanId; Closed = entry.Draft.Closed; }
            /// <summary>
            /// Exactly one of the two sources is set: a null document means the knots are read from
            /// the live list.
            /// </summary>
            public int Count => document == null ? live.Count : document.Knots.Count;
            public Vector3 this[int k] => document == null ? live[k] : document.Knots[k].Pos.ToVector3();
        }

        /// <summary>How far behind the water the cursor meets a knot may lie and still be grabbed.</summary>
        public const float KnotOcclusionSlack = 1f;

        /// <summary>Plan surfaces the workspace does not suppress.</summary>
        private static readonly Predicate<Guid> s_notOpen = id => !Workspace.Suppresses(id);

        /// <summary>The ray through a screen point, scaled from screen pixels to the camera's.</summary>
        public static Ray ScreenRay(Camera camera, Vector3 screenPosition)
        {
            // Screen size and camera pixel size may differ; at 1920 screen pixels wide and 960
            // camera pixels the scale is 0.5. A zero screen size leaves the point unscaled instead
            // of dividing by zero.
            float scaleX = Screen.width > 0 ? (float)camera.pixelWidth / Screen.width : 1f;
            float scaleY = Screen.height > 0 ? (float)camera.pixelHeight / Screen.height : 1f;
            return camera.ScreenPointToRay(new Vector3(screenPosition.x * scaleX, screenPosition.y * scaleY, screenPosition.z));
        }

        private static readonly List<BodyEntry> s_open = new List<BodyEntry>();

        /// <summary>
        /// What is in the world at the cursor, a plan's terrain included: the nearest of
        /// the plan surfaces and the open bodies' water.
        /// </summary>
        private static Guid? FirstWater(Camera camera, Vector3 screenPosition, Guid? skipPlanId, out Ray ray, out float distance)
        {
            ray = ScreenRay(camera, screenPosition);
            Float3 origin = new Float3(ray.origin.x, ray.origin.y, ray.origin.z);
            Float3 direction = new Float3(ray.direction.x, ray.direction.y, ray.direction.z);
            // The saved plan surfaces go first, and their hit distance becomes the limit that an
            // open body's water must beat.
            Guid? best = PlanSurfaces.Instance.RayPick.TryHit(origin, direction, MaxRayDistance, skipPlanId, s_notOpen, out Guid id, out distance, out _) ? id : (Guid?)null;
            float limit = best.HasValue ? distance : MaxRayDistance;

            // This fills the shared s_open list, and Pick later walks that same list, so Pick
            // depends on this call being made first.
            Workspace.Entries(s_open);
            foreach (BodyEntry entry in s_open)
            {
                if (skipPlanId.HasValue && entry.PlanId == skipPlanId.Value)
                {
                    continue;
                }
                // The strict comparison means that on an exact tie the surface hit found first is
                // kept.
                if (entry.RayHitsWater(origin, direction, limit, out float hit) && hit < limit)
                {
                    best = entry.PlanId;
                    limit = hit;
                }
            }
            // With no hit, the distance reads as infinity, so no depth test can ever treat a knot
            // as lying behind water.
            distance = best.HasValue ? limit : float.PositiveInfinity;
            return best;
        }

        /// <summary>What the cursor is over, so a deed can be aimed by looking rather than selecting.</summary>
        public static bool PickWater(Camera camera, Vector3 screenPosition, Guid? skipPlanId, out Guid planId)
        {
            // With no camera there is nothing to pick, and planId comes back as Guid.Empty.
            Guid? hit = camera == null ? null : FirstWater(camera, screenPosition, skipPlanId, out _, out _);
            planId = hit ?? Guid.Empty;
            return hit.HasValue;
        }

        /// <summary>What the cursor is over — a knot or a segment. The lifting tools hang _their_ targets on this.</summary>
        public static bool PickAny(Camera camera, Vector3 screenPosition, out Hit hit)
            => Pick(camera, screenPosition, KnotPixelTolerance, SegmentPixelTolerance, null, out hit);

        /// <summary>Everything but <paramref name="skipPlanId"/> — a hovered deed must not catch itself.</summary>
        public static bool PickAny(Camera camera, Vector3 screenPosition, Guid? skipPlanId, out Hit hit)
            => Pick(camera, screenPosition, KnotPixelTolerance, SegmentPixelTolerance, skipPlanId, out hit);

        /// <summary>
        /// The same test at the focused plan's live, unsaved knots — authored nowhere
        /// else, so the registry pass cannot answer for them.
        /// </summary>
        public static bool PickLiveKnot(Camera camera, Vector3 screenPosition, Guid planId, IList<Vector3> knots, int focused, out Hit hit)
        {
            hit = default;
            if (camera == null || knots == null)
            {
                return false;
            }

            // Knot radii are sized from the camera position, so a nearer knot is drawn larger and
            // can be grabbed from further off.
            Vector3 origin = camera.transform.position;

            float bestPx = float.PositiveInfinity;
            bool any = false;
            for (int i = 0; i < knots.Count; i++)
            {
                Vector3 onScreen = Utils.WorldToScreenPointScaled(camera, knots[i]);
                // A z of zero or less means the point is behind the camera, where its projection
                // flips and would give a false match.
                if (onScreen.z <= 0f)
                {
                    continue;
                }
                float px = Vector2.Distance(onScreen, screenPosition);
                // Each knot is held to its own drawn radius, so an enlarged focused grip is
                // grabbable however long the body it belongs to is (#113).
                if (px >= bestPx || px > KnotMarks.RadiusPixels(origin, knots[i], i == focused))
                {
                    continue;
                }
                bestPx = px;
                hit = new Hit { PlanId = planId, KnotIndex = i, SegmentIndex = -1, WorldPoint = knots[i] };
                any = true;
            }
            return any;
        }

        /// <summary>A knot first (a precise grab beats a loose run), else the run itself.</summary>
        public static bool PickLiveAny(Camera camera, Vector3 screenPosition, Guid planId, IList<Vector3> knots, bool closed, int focused, out Hit hit)
        {
            hit = default;
            if (camera == null || knots == null)
            {
                return false;
            }

            if (PickLiveKnot(camera, screenPosition, planId, knots, focused, out hit))
            {
                return true;
            }

            int count = knots.Count;
            // A closed body needs at least 3 knots and an open one at least 2 before it has any
            // run to test.
            int wrap = closed ? 3 : 2;
            if (count < wrap)
            {
                return false;
            }

            // Starting the best at the tolerance means that only samples closer than 14 pixels can
            // win.
            float bestPx = SegmentPixelTolerance;
            bool any = false;
            // A closed body has one more run than an open one, from the last knot back to the
            // first, which is why the index below wraps with modulo.
            int segments = closed ? count : count - 1;
            for (int i = 0; i < segments; i++)
            {
                if (SampleSegment(camera, screenPosition, knots[i], knots[(i + 1) % count], ref bestPx, planId, i, ref hit))
                {
                    any = true;
                }
            }
            return any;
        }

        private static bool Pick(Camera camera, Vector3 screenPosition, float knotTolerancePx, float segmentTolerancePx, Guid? skipPlanId, out Hit hit)
        {
            hit = default;
            if (camera == null)
            {
                return false;
            }

            var pass = new PickPass
            {
                Camera = camera,
                Screen = screenPosition,
                BestKnotPx = knotTolerancePx,
                BestSegmentPx = segmentTolerancePx,
            };
            // The water is found once per pick and serves as the occlusion depth for every body
            // tested below.
            pass.Water = FirstWater(camera, screenPosition, skipPlanId, out pass.Ray, out pass.WaterDistance);

            foreach (PlanDocument document in PlanNetwork.Registry.Documents)
            {
                if (skipPlanId.HasValue && document.PlanId.Equals(skipPlanId.Value))
                {
                    continue;
                }
                // Bodies suppressed by the workspace are not picked here; open bodies are taken
                // from s_open below instead.
                if (Workspace.Suppresses(document.PlanId))
                {
                    continue;
                }
                TestBody(ref pass, new BodyKnots(document));
            }

            // The selected body is left out of this pass; its live knots are picked by
            // PickLiveKnot and PickLiveAny.
            BodyEntry selected = Workspace.Selected;
            foreach (BodyEntry entry in s_open)
            {
                if (ReferenceEquals(entry, selected) || (skipPlanId.HasValue && entry.PlanId == skipPlanId.Value))
                {
                    continue;
                }
                TestBody(ref pass, new BodyKnots(entry));
            }

            hit = pass.Hit;
            return pass.HaveHit;
        }

        /// <summary>
        /// One body's knots, each held back by the water the cursor meets in front of it;
        /// a body with no knot hit yet offers its runs, cut off at the same depth.
        /// </summary>
        private static void TestBody(ref PickPass pass, BodyKnots body)
        {
            int count = body.Count;
            bool closed = body.Closed;
            Camera camera = pass.Camera;
            Ray ray = pass.Ray;
            // The body whose own water the cursor meets never hides its own knots.
            bool isWater = pass.Water == body.PlanId;
            for (int i = 0; i < count; i++)
            {
                Vector3 knot = body[i];
                Vector3 knotScreen = Utils.WorldToScreenPointScaled(camera, knot);
                if (knotScreen.z <= 0f)
                {
                    continue;
                }
                // A knot behind another body hovers anyway; reaching one through is not a
                // grab (blue-sky knots still qualify). A plan's own terrain is not a wall
                // anything is grabbed past (#132).
                if (pass.Water.HasValue && !isWater && Vector3.Dot(knot - ray.origin, ray.direction) > pass.WaterDistance + KnotOcclusionSlack)
                {
                    continue;
                }
                float px = Vector2.Distance(knotScreen, pass.Screen);
                if (px >= pass.BestKnotPx)
                {
                    continue;
                }
                pass.BestKnotPx = px;
                pass.Hit = new Hit { PlanId = body.PlanId, KnotIndex = i, SegmentIndex = -1, WorldPoint = knot };
                pass.HaveHit = true;
                pass.KnotHit = true;
            }

            // Once any body has yielded a knot, runs are no longer tested in this or any later
            // body. Knots win even over a run that is closer on screen.
            if (pass.KnotHit || count < (closed ? 3 : 2))
            {
                return;
            }

            // Runs are cut off at the same depth as knots, and with no water in front they are
            // never cut off.
            float wall = pass.Water.HasValue && !isWater ? pass.WaterDistance + KnotOcclusionSlack : float.PositiveInfinity;
            int segments = closed ? count : count - 1;
            for (int i = 0; i < segments; i++)
            {
                // BestSegmentPx is carried across bodies, so a later body wins only if its run
                // passes strictly closer than the best so far.
                if (SampleSegment(camera, pass.Screen, body[i], body[(i + 1) % count], ref pass.BestSegmentPx, body.PlanId, i, ref pass.Hit, ray, wall))
                {
                    pass.HaveHit = true;
                }
            }
        }

        /// <summary>
        /// What one pick carries across every body: the cursor's ray, the water it meets,
        /// and the best hit so far.
        /// </summary>
        private struct PickPass
        {
            public Camera Camera;
            public Vector3 Screen;
            public Ray Ray;
            public Guid? Water;
            public float WaterDistance;
            public float BestKnotPx;
            public float BestSegmentPx;
            /// <summary>
            /// Once KnotHit is set it stays set for the rest of the pass, and every later body
            /// skips its runs.
            /// </summary>
            public bool KnotHit;
            public bool HaveHit;
            public Hit Hit;
        }

        private static bool SampleSegment(Camera camera, Vector3 screenPosition, Vector3 a, Vector3 b, ref float bestPx, Guid planId, int segmentIndex, ref Hit hit, Ray ray = default, float maxDepth = float.PositiveInfinity)
        {
            Vector3 aScreen = Utils.WorldToScreenPointScaled(camera, a);
            Vector3 bScreen = Utils.WorldToScreenPointScaled(camera, b);

            // Both ends behind the camera: nothing of the run is on screen.
            if (aScreen.z <= 0f && bScreen.z <= 0f)
            {
                return false;
            }

            // One sample is taken per 8 screen pixels of the run, between 1 and 24. A run 50
            // pixels long gives ceil(6.25) = 7 steps, so 8 points are tested.
            int samples = Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(aScreen, bScreen) / 8f), 1, MaxSamplesPerSegment);
            bool any = false;
            // The loop uses <= so that both endpoints, t = 0 and t = 1, are included.
            for (int s = 0; s <= samples; s++)
            {
                float t = (float)s / samples;
                Vector3 world = Vector3.Lerp(a, b, t);
                Vector3 onScreen = Utils.WorldToScreenPointScaled(camera, world);

                // Behind the camera: the projected point inverts, so this sample is noise.
                if (onScreen.z <= 0f)
                {
                    continue;
                }

                // Behind the water the cursor meets: nothing of it is here to grab.
                if (maxDepth < float.PositiveInfinity && Vector3.Dot(world - ray.origin, ray.direction) > maxDepth)
                {
                    continue;
                }

                float px = Vector2.Distance(onScreen, screenPosition);
                if (px >= bestPx)
                {
                    continue;
                }
                bestPx = px;
                hit = new Hit { PlanId = planId, KnotIndex = -1, SegmentIndex = segmentIndex, WorldPoint = world };
                any = true;
            }
            return any;
        }

        public struct Hit
        {
            public Guid PlanId;
            /// <summary>
            /// Exactly one of KnotIndex and SegmentIndex is non-negative in any hit that is set;
            /// the other is -1.
            /// </summary>
            public int KnotIndex;   // >= 0 when a knot was grabbed
            public int SegmentIndex;// >= 0 when a segment was grabbed
            public Vector3 WorldPoint;
        }
    }

    internal static class PlanPickerExtensions
    {
        public static Vector3 ToVector3(this Float3 value) => new Vector3(value.X, value.Y, value.Z);
    }
}
