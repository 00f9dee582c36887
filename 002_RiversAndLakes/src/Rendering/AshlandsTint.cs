using System;
using System.Collections.Generic;
using UnityEngine;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Darkens planned water in the Ashlands: each tracked renderer gets a per-renderer tint of 1
    /// when most of its plan lies in the Ashlands, else 0, through a MaterialPropertyBlock.
    /// </summary>
    internal static class AshlandsTint
    {
        /// <summary>At most about this many cells are sampled per lattice.</summary>
        const int MaxSamples = 256;

        /// <summary>
        /// 1 when most of a lattice's sampled cells lie in the Ashlands, else 0; cached per lattice.
        /// </summary>
        public static float Of(SurfaceLattice lattice)
        {
            if (lattice == null || lattice.CellCount == 0) return 0;
            // The table stores one of two sentinel objects, and the tint is read back by
            // reference.
            if (s_byLattice.TryGetValue(lattice, out var cached)) return ReferenceEquals(cached, s_tinted) ? 1f : 0f;
            // Without a generator the result is 0 and is not cached, so the lattice is measured
            // properly once the world exists.
            if (WorldGenerator.instance == null) return 0;

            // Rounds up so that at most about MaxSamples cells are read. For example, 1000 cells
            // gives a stride of (1000 + 255) / 256 = 4, sampling 250 cells; 100 cells gives a
            // stride of 1.
            var stride = Math.Max(1, (lattice.CellCount + MaxSamples - 1) / MaxSamples);
            var measured = 0;
            var inAshlands = 0;
            for (var index = 0; index < lattice.CellCount; index += stride)
            {
                measured++;
                if (InAshlands(lattice.CellI(index) + 0.5f, lattice.CellJ(index) + 0.5f)) inAshlands++;
            }
            // A strict majority is needed. A tie, such as 125 of 250, leaves the water untinted.
            var tint = inAshlands * 2 > measured ? 1f : 0f;
            s_byLattice.Set(lattice, tint > 0f ? s_tinted : s_plain);
            return tint;
        }

        static readonly WeakTable<SurfaceLattice, object> s_byLattice = new WeakTable<SurfaceLattice, object>();
        static readonly object s_tinted = new object(), s_plain = new object();

        public static bool InAshlands(float x, float z)
        {
            var generator = WorldGenerator.instance;
            return generator != null && generator.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.AshLands;
        }

        /// <summary>The plan's lattice, else the knots of the document it compiles.</summary>
        public static float OfPlan(Guid planId)
        {
            var surfaces = PlanSurfaces.Instance;
            var lattice = surfaces.LatticeOf(planId);
            if (lattice != null) return Of(lattice);
            var entry = surfaces.EntryOf(planId);
            return entry == null || entry.Document == null ? 0 : OfKnots(entry.Document);
        }

        static float OfKnots(PlanDocument document)
        {
            var inside = 0;
            foreach (var knot in document.Knots)
                if (InAshlands(knot.Pos.X, knot.Pos.Z)) inside++;
            // A document with no knots compares 0 > 0 and stays untinted.
            return inside * 2 > document.Knots.Count ? 1 : 0;
        }

        /// <summary>
        /// Track a renderer's plan: it is re-measured whenever the plan surfaces change.
        /// </summary>
        public static void Track(MeshRenderer renderer, Guid planId)
        {
            if (renderer == null) return;
            // Destroyed renderers are pruned only when the list reaches the threshold. The next
            // threshold is twice the live count but never below 256, so the pruning cost is spread
            // over many adds.
            if (s_tracked.Count >= s_pruneAt)
            {
                // Key is typed MeshRenderer, so this uses Unity's == and also matches renderers
                // that are destroyed but not yet collected.
                s_tracked.RemoveAll(tracked => tracked.Key == null);
                s_pruneAt = Math.Max(MaxSamples, 2 * s_tracked.Count);
            }
            s_tracked.Add(new KeyValuePair<MeshRenderer, Guid>(renderer, planId));
            Apply(renderer, OfPlan(planId));
        }

        /// <summary>
        /// Re-applies every tracked tint when the plan surfaces' version changes, dropping
        /// destroyed renderers.
        /// </summary>
        public static void LateTick()
        {
            var version = PlanSurfaces.Instance.Version;
            // s_version starts at int.MinValue, so the first tick re-applies everything unless the
            // version happens to equal it.
            if (version == s_version) return;
            s_version = version;
            s_tracked.RemoveAll(tracked => tracked.Key == null);
            foreach (var tracked in s_tracked) Apply(tracked.Key, OfPlan(tracked.Value));
        }

        static void Apply(MeshRenderer renderer, float tint)
        {
            s_block ??= new MaterialPropertyBlock();
            // The block is read back from the renderer first, so other properties already set on
            // it survive. One shared block serves every renderer.
            renderer.GetPropertyBlock(s_block);
            s_block.SetFloat(Property, tint);
            renderer.SetPropertyBlock(s_block);
        }

        static readonly List<KeyValuePair<MeshRenderer, Guid>> s_tracked
            = new List<KeyValuePair<MeshRenderer, Guid>>();
        static MaterialPropertyBlock s_block;
        static int s_version = int.MinValue;
        static int s_pruneAt = MaxSamples;

        public static readonly int Property = Shader.PropertyToID("_WwAshlands");
    }
}
