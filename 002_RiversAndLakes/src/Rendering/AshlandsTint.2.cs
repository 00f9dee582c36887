using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    // The ashlands tint of plan water. A plan is tinted when more than half of what it carves is ashlands;
    // the tint is pushed to the plan's plane renderer through a material property block.
    internal static class AshlandsTint
    {
        public static readonly int Property = Shader.PropertyToID("_WwAshlands");

        // Beyond this many carved cells the lattice is sampled with a stride.
        private const int MaxSamples = 2048;

        // The verdict is computed once per lattice.
        private static readonly ConditionalWeakTable<SurfaceLattice, StrongBox<float>> s_byLattice =
            new ConditionalWeakTable<SurfaceLattice, StrongBox<float>>();

        private static readonly List<KeyValuePair<MeshRenderer, Guid>> s_tracked =
            new List<KeyValuePair<MeshRenderer, Guid>>();

        private static MaterialPropertyBlock s_block;
        private static int s_version = int.MinValue;

        // The prune threshold doubles, so pruning destroyed renderers is amortised against growth.
        private static int s_pruneAt = 256;

        public static float OfPlan(Guid planId)
        {
            PlanSurfaces surfaces = PlanSurfaces.Instance;
            SurfaceLattice lattice = surfaces.LatticeOf(planId);
            if (lattice != null)
            {
                return Of(lattice);
            }

            // Without a lattice, the plan is judged from its authored knots.
            PlanSurfaces.Entry entry = surfaces.EntryOf(planId);
            return entry == null || entry.Document == null ? 0f : OfKnots(entry.Document);
        }

        public static float Of(SurfaceLattice lattice)
        {
            if (lattice == null || lattice.CellCount == 0)
            {
                return 0f;
            }

            if (s_byLattice.TryGetValue(lattice, out StrongBox<float> known))
            {
                return known.Value;
            }

            // Ceiling division: 5000 cells gives a stride of 3, sampling about 1667 cells; up to
            // 2048 cells every cell is sampled.
            int stride = Math.Max(1, (lattice.CellCount + MaxSamples - 1) / MaxSamples);
            int sampled = 0;
            int ashlands = 0;
            for (int cell = 0; cell < lattice.CellCount; cell += stride)
            {
                sampled++;

                // The biome at the cell itself.
                if (WorldGenerator.IsAshlands(lattice.CellI(cell) + 0.5f, lattice.CellJ(cell) + 0.5f))
                {
                    ashlands++;
                }
            }

            // A strict majority is needed: exactly half ashlands gives no tint.
            float tint = ashlands * 2 > sampled ? 1f : 0f;
            // The tint is cached only per lattice instance, so a changed lattice must be a new
            // object to be judged again.
            s_byLattice.Add(lattice, new StrongBox<float>(tint));
            return tint;
        }

        // The same more-than-half test, over the plan's authored points.
        private static float OfKnots(PlanDocument document)
        {
            int ashlands = 0;
            foreach (PlanKnot knot in document.Knots)
            {
                if (WorldGenerator.IsAshlands(knot.Pos.X, knot.Pos.Z))
                {
                    ashlands++;
                }
            }

            // With no knots the test yields 0, as 0 > 0 is false.
            return ashlands * 2 > document.Knots.Count ? 1f : 0f;
        }

        // Puts the plane renderer in step with its plan, now and after every carve change.
        public static void Track(MeshRenderer renderer, Guid planId)
        {
            if (renderer == null)
            {
                return;
            }

            if (s_tracked.Count >= s_pruneAt)
            {
                // Destroyed Unity renderers compare equal to null, so this drops them.
                s_tracked.RemoveAll(tracked => tracked.Key == null);
                // After pruning, the next prune waits until the list doubles, and never before 256
                // entries.
                s_pruneAt = Math.Max(256, 2 * s_tracked.Count);
            }

            s_tracked.Add(new KeyValuePair<MeshRenderer, Guid>(renderer, planId));
            Apply(renderer, OfPlan(planId));
        }

        // Re-applies the tint to every tracked renderer whenever the plan surfaces change.
        public static void LateTick()
        {
            int version = PlanSurfaces.Instance.Version;
            // Starting at int.MinValue makes the first tick re-apply unless the version happens to
            // equal it.
            if (version == s_version)
            {
                return;
            }

            s_version = version;
            s_tracked.RemoveAll(tracked => tracked.Key == null);
            foreach (KeyValuePair<MeshRenderer, Guid> tracked in s_tracked)
            {
                Apply(tracked.Key, OfPlan(tracked.Value));
            }
        }

        private static void Apply(MeshRenderer renderer, float tint)
        {
            if (s_block == null)
            {
                s_block = new MaterialPropertyBlock();
            }

            // The renderer's existing block is read first so other properties set on it are kept.
            renderer.GetPropertyBlock(s_block);
            s_block.SetFloat(Property, tint);
            renderer.SetPropertyBlock(s_block);
        }
    }
}
