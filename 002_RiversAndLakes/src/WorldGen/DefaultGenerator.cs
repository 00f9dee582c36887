/*
 * Samples the world on a grid and plans rivers and lakes from the samples, then hands each planned
 * group of bodies back to the run as a wave of API specs. A run enters through Generate and waits
 * in s_waiting until the shared WorldSampler is free. While its sampling is in flight it is held
 * in s_sampling, so Tick can cancel it. When the grid arrives, OnGrid picks a shaper and settings
 * and starts a background thread. That thread plans the bodies and reports progress, the summary,
 * and completion or failure through the run's context. GeneratorFunctions wraps a game
 * WorldGenerator as plain lambdas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

using BepInEx.Configuration;
using BepInEx.Logging;

using RiversAndLakes.Api;
using RiversAndLakes.Core;
using RiversAndLakes.Terrain;

using UnityEngine;

namespace RiversAndLakes.WorldGen
{
    /// <summary>
    /// The built-in world generator, registered with the world-generator API as <c>default</c>.
    /// </summary>
    internal static class DefaultGenerator
    {
        /// <summary>
        /// Grid spacing in metres handed to the sampler; the progress text formats it with "{0:0}",
        /// giving "16 m".
        /// </summary>
        internal const float CellSize = 16f;

        /// <summary>The world being waited on for a sampler.</summary>
        private static WaterGeneratorContext s_waiting;

        /// <summary>The world whose plan is being sampled.</summary>
        private static WaterGeneratorContext s_sampling;

        /// <summary>The terrain shaper; when unset, a <see cref="FineShaper"/> is built on the shore terrain.</summary>
        internal static IWorldShaper Shaper { get; set; }

        /// <summary>
        /// Registration failure is only logged: there is no retry, and no exception reaches the
        /// caller.
        /// </summary>
        internal static void Register()
        {
            if (!RiversAndLakesApi.RegisterGenerator(new WaterGenerator
            {
                Id = WaterGeneratorRegistry.DefaultId, DisplayName = WaterGeneratorRegistry.DefaultName, Version = WaterGeneratorRegistry.DefaultVersion,
                SupportsNewLandOnly = true, Generate = Generate
            }))
            {
                Plugin.Log.LogWarning("[RiversAndLakes] worldgen: our own generator could not be registered as \"default\"");
            }
        }

        /// <summary>
        /// Only one run can wait at a time, and a later call overwrites whatever run is still in
        /// s_waiting.
        /// </summary>
        private static void Generate(WaterGeneratorContext context)
        {
            s_waiting = context;
            // If the sampler is busy, TrySample returns at once and the run stays queued until a
            // later Tick finds the sampler free.
            if (WorldSampler.Busy)
            {
                context.Progress("waiting for a world dump to finish");
            }
            TrySample();
        }

        /// <summary>Cancels an abandoned plan's sampling, and starts a waiting plan once the
        /// sampler is free.</summary>
        internal static void Tick()
        {
            // The field is read once into a local, so the cancelled check and the reset act on the
            // same run.
            WaterGeneratorContext sampling = s_sampling;
            if (sampling != null && sampling.Cancelled)
            {
                s_sampling = null;
                WorldSampler.Cancel();
            }
            if (s_waiting != null)
            {
                // A waiting run that was cancelled is dropped before it ever reaches the sampler.
                if (s_waiting.Cancelled)
                {
                    s_waiting = null;
                }
                else
                {
                    TrySample();
                }
            }
        }

        /// <summary>
        /// Does nothing unless a run is waiting and the sampler is idle.
        /// </summary>
        private static void TrySample()
        {
            WaterGeneratorContext context = s_waiting;
            if (context == null || WorldSampler.Busy)
            {
                return;
            }
            // The run is dequeued before starting, so a failed start fails that run once instead
            // of retrying it on every Tick.
            s_waiting = null;
            string error;
            try
            {
                // The callback captures this run's context, so OnGrid still gets the right run
                // after the static fields have moved on. The sample label is "run" plus the run
                // number, for example "run3". World radius and the two zone predicates come
                // straight from the context.
                error = WorldSampler.Start(CellSize,
                    0f,
                    null,
                    null,
                    grid => OnGrid(context, grid),
                    "run" + context.Run,
                    context.WorldRadius,
                    context.IsGeneratedZone,
                    context.IsNearExistingWater);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[RiversAndLakes] worldgen: the run's sampling could not start: " + e);
                context.Fail("sampling did not start: " + e.Message);
                return;
            }
            // Success is judged by whether the sampler became busy; the returned error string only
            // supplies the failure text.
            if (!WorldSampler.Busy)
            {
                context.Fail("sampling did not start: " + error);
                return;
            }
            // Set only after a confirmed start, so Tick cancels only sampling that is actually
            // running.
            s_sampling = context;
            context.Progress(string.Format(NumberFormatInfo.InvariantInfo,
                "sampling the world at {0:0} m", CellSize));
        }

        private static void OnGrid(WaterGeneratorContext context, WorldGrid grid)
        {
            // The field is cleared only if it still points at this run, leaving any newer run's
            // entry in place.
            if (s_sampling == context)
            {
                s_sampling = null;
            }
            if (context.Cancelled)
            {
                return;
            }
            // A null grid is how the sampler reports failure; its details are in the log.
            if (grid == null)
            {
                context.Fail("sampling failed (see the log)");
                return;
            }
            // Settings are read afresh for every run, and the run's NewLandOnly flag overrides
            // KeepOutOfGenerated.
            WorldGenSettings settings = WorldGenConfig.Settings();
            settings.KeepOutOfGenerated = context.NewLandOnly;
            Func<float, float, float> hill = ShoreTerrain.Hill;
            // Planning needs either an assigned Shaper or ShoreTerrain.Hill. An assigned Shaper
            // always wins, and a FineShaper on the hill function with the sampler's thread count
            // is the fallback.
            if (Shaper == null && hill == null)
            {
                context.Fail("no world generator to shape on");
                return;
            }
            IWorldShaper shaper = Shaper ?? new FineShaper(hill, WorldSampler.SamplerThreads);
            // River ground paint stays on when the config entry is not bound at all.
            bool paintRivers = WorldGenConfig.RiverPaintGround == null || WorldGenConfig.RiverPaintGround.Value;
            context.Progress("planning (basin lakes, hydrology, network, shaping)");
            // Planning runs on a background thread so it cannot keep the process alive. Its result
            // reaches the engine only through the context.
            new Thread(delegate()
            {
                Plan(context, grid, settings, shaper, paintRivers);
            }) { IsBackground = true, Name = "RiversAndLakes world plan" }.Start();
        }

        private static void Plan(WaterGeneratorContext context, WorldGrid grid, WorldGenSettings settings, IWorldShaper shaper, bool paintRivers)
        {
            try
            {
                // Existing water from earlier plans is attached to the grid before planning, so
                // the planner can route rivers into or out of it.
                grid.Existing = ExistingWater.Of(context.ExistingPlans);
                WorldGenPlanner.Result plan = WorldGenPlanner.Plan(grid, settings, shaper);
                // Cancellation is checked only after the planner returns; a cancelled run is then
                // left without Complete or Fail.
                if (context.Cancelled)
                {
                    return;
                }
                // Each planner group becomes one wave of specs, keeping both the group order and
                // the body order within it.
                List<IReadOnlyList<BodySpec>> waves = new List<IReadOnlyList<BodySpec>>(plan.Groups.Count);
                foreach (WorldGenGroup group in plan.Groups)
                {
                    List<BodySpec> specs = new List<BodySpec>(group.Bodies.Count);
                    foreach (GeneratedBody body in group.Bodies)
                    {
                        specs.Add(SpecOf(body, paintRivers));
                    }
                    waves.Add(specs);
                }
                context.Progress(string.Format(NumberFormatInfo.InvariantInfo,
                    "planned {0} river(s), {1} lake(s) ({2} basin lake(s)), {3} knot(s) in {4} group(s)",
                    plan.Rivers, plan.Lakes, plan.Network?.Stats.BasinLakes ?? 0, plan.Knots, plan.Groups.Count));
                // The existing-water line appears only when earlier water exists and a network was
                // built.
                if (!grid.Existing.Empty && plan.Network != null)
                {
                    context.Progress(string.Format(NumberFormatInfo.InvariantInfo,
                        "existing water: {0} bod(ies); {1} river(s) planned into it, {2} branch(es) off it",
                        grid.Existing.Bodies.Count,
                        plan.Network.Stats.ExistingMerges,
                        plan.Network.Stats.ExistingOutlets));
                }
                // Stage timings arrive in milliseconds and are shown in seconds to one decimal,
                // for example 2345 ms becomes "2.3 s".
                context.Progress(string.Format(NumberFormatInfo.InvariantInfo,
                    "planning took: basin lakes {0:F1} s, hydrology {1:F1} s, network {2:F1} s, shaping {3:F1} s",
                    plan.BasinMs / 1000d, plan.HydrologyMs / 1000d, plan.NetworkMs / 1000d, plan.ShapingMs / 1000d));
                context.Summary = SummaryOf(plan, settings, shaper.Name, grid.Generator)
                    + (paintRivers ? string.Empty : "; river ground paint off");
                context.Complete(waves);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[RiversAndLakes] worldgen: planning threw: " + e);
                context.Fail("planning failed: " + e.Message);
            }
        }

        /// <summary>What the run's own decisions came to, one clause for the engine's notes: the
        /// shaping in use, the settings the plan used, and the terrain the shaping stood on.</summary>
        private static string SummaryOf(WorldGenPlanner.Result plan, WorldGenSettings settings, string shaper, string terrain)
        {
            // Placeholders are filled by index rather than in order, so {8} (main-stem width)
            // follows {4} and {12} (waterfalls) comes last. Nested formats build the basin-lake,
            // forks and hill-fall clauses. Network counts fall back to 0 when there is no network.
            // Basin lakes read "off" when disabled, and min river width reads "off" when it is 0
            // or below.
            return string.Format(NumberFormatInfo.InvariantInfo,
                "shaping {0}; density {1}, excluded {2}; river systems {3} (flow ×{4}, main stems ×{8} wide), sourceless creeks {5}; basin lakes {6}; forks {9}; hill falls {10}; waterfalls {12}; min river width {11}; terrain {7}",
                shaper,
                settings.ClampedDensity,
                settings.ExcludedBiomes == WorldBiome.None
                    ? "none"
                    : settings.ExcludedBiomes.ToString(),
                settings.ClampedRiverSystems,
                settings.ClampedRiverSystemFlow,
                settings.DropSourcelessCreeks ? "dropped" : "kept",
                !settings.BasinLakes
                    ? "off"
                    : string.Format(NumberFormatInfo.InvariantInfo,
                        "{0} ({1} islands; relief ≤ {2} m, ≥ {3} m², {4} m apart, ≥ {6} m over the sea, no islands of {5})",
                        plan.Network?.Stats.BasinLakes ?? 0,
                        plan.Network?.Stats.BasinIslands ?? 0,
                        settings.ClampedBasinMaxRelief,
                        settings.ClampedBasinMinArea,
                        settings.ClampedBasinSpacing,
                        settings.IslandExcludeLocations == null || settings.IslandExcludeLocations.Length == 0
                            ? "none"
                            : string.Join("/", settings.IslandExcludeLocations),
                        settings.ClampedBasinMinHeight),
                terrain,
                settings.ClampedRiverSystemWidth,
                string.Format(NumberFormatInfo.InvariantInfo,
                    "{0} islands{1}, {2} lakes with two outlets{3}",
                    plan.Network?.Stats.IslandArms ?? 0,
                    settings.RiverIslands ? "" : " (off)",
                    plan.Network?.Stats.SecondOutlets ?? 0,
                    settings.TwoOutletLakes ? "" : " (off)"),
                string.Format(NumberFormatInfo.InvariantInfo,
                    "{0} (≤ {1} per Mistlands region)",
                    plan.Network?.Stats.HillFalls ?? 0,
                    settings.ClampedHillFalls),
                settings.ClampedMinRiverWidth > 0f
                    ? string.Format(NumberFormatInfo.InvariantInfo, "{0} m", settings.ClampedMinRiverWidth)
                    : "off",
                settings.Waterfalls);
        }

        /// <summary>A plan body as the API's spec: a lake (level, knots, and its other
        /// settings where they are set), or a river as a knot chain with half widths and
        /// gathered water.</summary>
        private static BodySpec SpecOf(GeneratedBody body, bool paintRivers)
        {
            // Lake settings are copied only when they differ from their defaults: FlowScale 1, and
            // a ShoreDepth that is NaN or equal to ShoreSettings.Default.Depth. Unset values keep
            // whatever the spec itself defaults to.
            if (body.Kind == PlanKind.Lake)
            {
                LakeSpec lake = new LakeSpec { Level = body.Level };
                if (body.FlowScale != 1f)
                {
                    lake.FlowScale = body.FlowScale;
                }
                if (!float.IsNaN(body.ShoreDepth) && body.ShoreDepth != ShoreSettings.Default.Depth)
                {
                    lake.ShoreDepth = body.ShoreDepth;
                }
                if (!string.IsNullOrEmpty(body.Name))
                {
                    lake.Name = body.Name;
                }
                foreach (Float3 knot in body.Knots)
                {
                    // Lake knots keep only X and Z, so a knot (10, 40, 25) becomes (10, 25); the
                    // height comes from the lake's Level instead.
                    lake.Knots.Add(new LakeKnotSpec(new Vector2(knot.X, knot.Z)));
                }
                // CarveShore and PaintGround are written only to turn them off, so their true
                // state is the spec's own default.
                if (!body.CarveShore)
                {
                    lake.CarveShore = false;
                }
                foreach (CarveKeepOut keepOut in body.CarveKeepOuts)
                {
                    lake.CarveKeepOuts.Add(new KeepOutSpec(new Vector2(keepOut.X, keepOut.Z), keepOut.Radius));
                }
                return lake;
            }
            RiverSpec river = new RiverSpec();
            if (body.FlowScale != 1f)
            {
                river.FlowScale = body.FlowScale;
            }
            if (!string.IsNullOrEmpty(body.Name))
            {
                river.Name = body.Name;
            }
            // River knots keep all three coordinates. Half widths and gathered water are matched
            // by index, so knots past the end of either list are left without that value. Gathered
            // water is set only when it is positive.
            for (int index = 0; index < body.Knots.Count; index++)
            {
                Float3 knot = body.Knots[index];
                RiverKnotSpec spec = new RiverKnotSpec(new Vector3(knot.X, knot.Y, knot.Z));
                if (index < body.HalfWidths.Count)
                {
                    spec.HalfWidth = body.HalfWidths[index];
                }
                if (index < body.GatheredWater.Count && body.GatheredWater[index] > 0f)
                {
                    spec.GatheredWater = body.GatheredWater[index];
                }
                river.Knots.Add(spec);
            }
            if (!body.CarveShore)
            {
                river.CarveShore = false;
            }
            if (!paintRivers)
            {
                river.PaintGround = false;
            }
            foreach (CarveKeepOut keepOut in body.CarveKeepOuts)
            {
                river.CarveKeepOuts.Add(new KeepOutSpec(new Vector2(keepOut.X, keepOut.Z), keepOut.Radius));
            }
            return river;
        }
    }

    /// <summary>
    /// The game's world generator as lambdas: the generated biome of a point, and the generated
    /// height of a biome at a point.
    /// </summary>
    internal static class GeneratorFunctions
    {
        internal static Func<float, float, uint> BiomeAt(WorldGenerator generator)
        {
            // Casts the game's biome enum to uint; the 0.02f and false arguments are passed
            // through to GetBiome unchanged.
            return (x, z) => (uint)generator.GetBiome(x, z, 0.02f, false);
        }

        internal static Func<uint, float, float, float> BiomeHeight(WorldGenerator generator)
        {
            // Casts the uint back to Heightmap.Biome and throws away the colour output, returning
            // only the height.
            return (biome, x, z) => generator.GetBiomeHeight((Heightmap.Biome)biome, x, z, out Color _, false, true);
        }
    }
}
