using System.Collections.Generic;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanChunks;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Mist thrown up over a zone batch's own rapids: roaring linear rapids and rock steps, however the level sets
    /// each chunk. The emitters are the flow raster's fast texels turbulent enough to break (fast and steep is not
    /// rapids: a smooth strong current is silent), clustered per batch across the whole zone, so they are planted
    /// once when the batch builds and drawn here by this zone's one shared emitter system.
    /// </summary>
    internal static class WhitewaterSpray
    {
        /// <summary>Full spray flow distance.</summary>
        public const float NearDistance = 30f;
        /// <summary>No spray beyond this.</summary>
        public const float FarDistance = 45f;

        /// <summary>Spray over rapids and at rocks in fast water; needs the rivers' wave rasterizer too.</summary>
        internal static ConfigEntry<bool> Enabled;
        /// <summary>How much spray: multiplies every river's own Spray amount (the plan mode Inspector slider).</summary>
        internal static ConfigEntry<float> Density;

        /// <summary>One group's planted emitters: world position, current, per-emitter strength and spray amount.</summary>
        private sealed class GroupSpray
        {
            /// <summary>
            /// Parallel arrays, all the same length as the emitter list from the last Bind; index i
            /// in each refers to the same emitter.
            /// </summary>
            public Vector3[] Positions;
            public Vector3[] Currents;
            public float[] Strengths;
            public float[] Amounts;
            /// <summary>
            /// Fractional particles owed per emitter, carried across frames so that low rates still
            /// emit now and then.
            /// </summary>
            public float[] Pending;
            /// <summary>
            /// Min and Max hold the XZ bounds of every emitter; Emit uses them to reject the whole
            /// group by distance before any per-emitter work.
            /// </summary>
            public Vector2 Min;
            public Vector2 Max;
            public ParticleSystem System;
            /// <summary>
            /// Set once a system fails to spawn, after which the group is skipped for good instead
            /// of retrying every frame.
            /// </summary>
            public bool Failed;
        }

        /// <summary>
        /// Keyed by the group object, so a group destroyed without Release is seen as null in
        /// LateTick and removed there.
        /// </summary>
        private static readonly Dictionary<GameObject, GroupSpray> s_groups = new Dictionary<GameObject, GroupSpray>();
        /// <summary>
        /// Scratch list so entries can be removed after the enumeration; removing from a dictionary
        /// during foreach would throw.
        /// </summary>
        private static readonly List<GameObject> s_gone = new List<GameObject>();

        /// <summary>Binds spray config: <paramref name="config"/> is the <c>[Water]</c> file.</summary>
        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Water", "RapidsSpray", true,
                "Spray thrown up over rapids, cascades and at rocks in fast water, on rivers whose \"Spray\" slider " +
                "(plan mode inspector, default 0) is above 0 (needs [Waves] Enabled). Waterfall landings keep " +
                "their own mist and spray either way.");
            Density = config.Bind("Water", "RapidsSprayDensity", 1f,
                new ConfigDescription("How much rapids spray flies: a multiplier on every river's own \"Spray\" " +
                    "amount (0 = none).", new AcceptableValueRange<float>(0f, 2f)));
        }

        /// <summary>A batch group's emitters: the zone's turbulent fast texels within its span, or none when there are no turbulent rapids.</summary>
        public static void Bind(GameObject group, ZoneKey zone, FlowTexture raster)
        {
            if (group == null)
            {
                return;
            }

            // A group with no turbulent rapids gets no entry, but a known group keeps its entry
            // even with zero emitters, so an existing system stays parented to it.
            var emitters = WhitewaterEmitters.Select(raster, zone, 24);
            if (!s_groups.TryGetValue(group, out var spray))
            {
                if (emitters.Count == 0)
                {
                    return;
                }

                spray = new GroupSpray();
                s_groups[group] = spray;
            }

            int n = emitters.Count;
            // Arrays are reallocated on every rebind, so Pending restarts at zero and no
            // per-emitter state survives a rebuild.
            spray.Positions = new Vector3[n];
            spray.Currents = new Vector3[n];
            spray.Strengths = new float[n];
            spray.Amounts = new float[n];
            spray.Pending = new float[n];
            // The bounds start inverted so that the first emitter sets both of them; with zero
            // emitters they stay inverted, and LateTick skips the group on its empty Positions.
            spray.Min = new Vector2(float.MaxValue, float.MaxValue);
            spray.Max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < n; i++)
            {
                var e = emitters[i];
                spray.Positions[i] = new Vector3(e.Position.X, e.Position.Y, e.Position.Z);
                // Velocity is a 2D XZ current, so its Y component goes into world Z and the
                // current is kept flat.
                spray.Currents[i] = new Vector3(e.Velocity.X, 0f, e.Velocity.Y);
                spray.Strengths[i] = e.Strength;
                spray.Amounts[i] = e.Amount;
                spray.Min = Vector2.Min(spray.Min, new Vector2(e.Position.X, e.Position.Z));
                spray.Max = Vector2.Max(spray.Max, new Vector2(e.Position.X, e.Position.Z));
            }
        }

        /// <summary>Removes a batch group's spray (on group release).</summary>
        public static void Release(GameObject group)
        {
            // ReferenceEquals lets a destroyed group still be looked up and removed; Unity's
            // overloaded == would report it as null.
            if (ReferenceEquals(group, null) || !s_groups.TryGetValue(group, out var spray))
            {
                return;
            }

            s_groups.Remove(group);
            Destroy(spray);
        }

        /// <summary>Removes every zone's spray (world teardown; scene objects destroy themselves with their scenes).</summary>
        public static void ReleaseAll()
        {
            foreach (var spray in s_groups.Values)
            {
                Destroy(spray);
            }

            s_groups.Clear();
        }

        /// <summary>Emits near-camera rapids spray from the flying camera.</summary>
        public static void LateTick(bool visible)
        {
            if (s_groups.Count == 0)
            {
                return;
            }

            float density = Density != null ? Mathf.Max(0f, Density.Value) : 1f;
            // A null camera means no emission this frame, but the loop below still runs to purge
            // destroyed groups.
            var cam = visible && (Enabled == null || Enabled.Value) && density > 0f && !LocalWaves.SprayTracersLive
                ? Camera.main
                : null;
            var eye = cam != null ? cam.transform.position : Vector3.zero;
            var dt = Time.deltaTime;
            foreach (var pair in s_groups)
            {
                if (pair.Key == null)
                {
                    s_gone.Add(pair.Key);
                    continue;
                }

                if (cam == null || pair.Value.Failed || pair.Value.Positions.Length == 0)
                {
                    continue;
                }

                // Density times deltaTime makes the rate per second rather than per frame.
                Emit(pair.Key, pair.Value, eye, density * dt);
            }

            foreach (var key in s_gone)
            {
                s_groups.Remove(key);
            }

            s_gone.Clear();
        }

        /// <summary>Accumulates and emits one group's near-camera emitters.</summary>
        private static void Emit(GameObject group, GroupSpray spray, Vector3 eye, float rateScale)
        {
            // gx and gz measure the eye's distance outside the bounds on each axis, zero when the
            // eye is inside them. For example, with Min.x 100, Max.x 120 and eye.x 170, gx is 50,
            // which is past 45, so the group is skipped.
            float gx = Mathf.Max(0f, Mathf.Max(spray.Min.x - eye.x, eye.x - spray.Max.x));
            float gz = Mathf.Max(0f, Mathf.Max(spray.Min.y - eye.z, eye.z - spray.Max.y));
            if (gx * gx + gz * gz > FarDistance * FarDistance)
            {
                return;
            }

            for (int i = 0; i < spray.Positions.Length; i++)
            {
                float fade = DistanceFade(Vector3.Distance(eye, spray.Positions[i]));
                if (fade <= 0f)
                {
                    continue;
                }

                float strength = spray.Strengths[i];
                // At full strength, amount and fade, this adds 0.8 particles per second times
                // density. Only one particle emits per threshold crossing, and the whole-number
                // part is discarded.
                spray.Pending[i] += 0.8f * strength * spray.Amounts[i] * fade * rateScale;
                if (spray.Pending[i] < 1f)
                {
                    continue;
                }

                spray.Pending[i] -= (int)spray.Pending[i];
                // The system is created lazily on the first particle that is due, so groups the
                // camera never nears cost no GameObject. If creation fails, the rest of the group
                // is abandoned this frame.
                if (spray.System == null && !CreateSystem(group, spray))
                {
                    return;
                }

                SprayParticles.Emit(spray.System, spray.Positions[i], spray.Currents[i], 0f, strength, 0.5f);
            }
        }

        /// <summary>The spray's fade by distance from the camera.</summary>
        /// <remarks>1 up to 30 m, fading to nothing by 45 m.</remarks>
        internal static float DistanceFade(float distance)
        {
            // Distance 30 gives 1, 37.5 gives 0.5, and 45 or more gives 0. Below 30 the input is
            // negative and clamps, so the fade stays at 1.
            return 1f - Mathf.SmoothStep(0f, 1f, (distance - NearDistance) / 15f);
        }

        /// <summary>A spray emitter system under a parent, its material from the shared bundle; null when unavailable.</summary>
        internal static ParticleSystem CreateSpraySystem(Transform parent, string name, int maxParticles)
        {
            var material = WaterShaderBundle.AcquireSprayMaterial();
            if (material == null)
            {
                return null;
            }

            try
            {
                return SprayParticles.CreateSystem(parent, name, material, maxParticles);
            }
            catch (System.Exception e)
            {
                // A failed spawn is logged and returns null; CreateSystem then marks the group as
                // Failed.
                Plugin.Log.LogWarning("[RiversAndLakes] " + name + " failed to spawn: " + e.Message);
                return null;
            }
        }

        private static bool CreateSystem(GameObject group, GroupSpray spray)
        {
            spray.System = CreateSpraySystem(group.transform, "rapids_spray", SprayParticles.RapidsMaxParticles);
            spray.Failed = spray.System == null;
            return !spray.Failed;
        }

        private static void Destroy(GroupSpray spray)
        {
            if (spray.System != null)
            {
                Object.Destroy(spray.System.gameObject);
            }
        }
    }
}
