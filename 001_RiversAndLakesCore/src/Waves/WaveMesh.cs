using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// One surface patch's wave triangles.
    /// </summary>
    public sealed class WaveMesh
    {
        public List<Float3> Vertices { get; } = new List<Float3>();
        public List<Float3> Normals { get; } = new List<Float3>();
        public List<int> Triangles { get; } = new List<int>();             // groups of three
        public List<int> Charts { get; } = new List<int>();
    }

    /// <summary>
    /// The wave meshes of one group, one slot per surface patch.
    /// </summary>
    public sealed class WaveGroupMeshes
    {
        /// <summary>The coarse spacing used when tessellating.</summary>
        public const float CoarseSpacing = 2f;

        public WaveMesh[] Meshes { get; private set; }
        public float Spacing { get; private set; }
        /// <summary>Quads the surface mesher dropped while building the lattices.</summary>
        public int DroppedQuads { get; private set; }

        /// <summary>
        /// One wave mesh per non-empty, non-skipped patch.  When tessellated,
        /// each lattice is meshed once and a patch takes the mesher's surface
        /// of the same zone in its plan, if there is one.
        /// </summary>
        public static WaveGroupMeshes FromLattice(
            PlanChunks.ZoneKey zone,
            IReadOnlyList<PlanVolumes.SurfacePatch> patches,
            IReadOnlyList<SurfaceLattice> lattices, IReadOnlyList<int> latticePlans,
            IReadOnlyList<bool> skipPatch, bool tessellated)
        {
            if (patches == null) throw new ArgumentNullException(nameof(patches));
            float spacing = tessellated ? CoarseSpacing : 1f;
            var group = new WaveGroupMeshes
            {
                Meshes = new WaveMesh[patches.Count],
                Spacing = spacing,
            };
            // Each lattice is meshed once and reused by every patch that shares it.
            var splits = new List<KeyValuePair<SurfaceLattice, SurfaceMesher.Result>>();
            // Slots for empty or skipped patches stay null.
            for (int index = 0; index < patches.Count; index++)
            {
                var source = patches[index];
                if (source.Triangles.Count == 0) continue;
                // A short or null skip list skips nothing beyond its length.
                if (skipPatch != null && index < skipPatch.Count && skipPatch[index]) continue;
                var lattice = lattices != null && index < lattices.Count ? lattices[index] : null;
                var surface = source;
                if (tessellated && lattice != null)
                {
                    SurfaceMesher.Result result = null;
                    // Matched by reference, so equal but distinct lattices are meshed separately.
                    foreach (var kv in splits) if (ReferenceEquals(kv.Key, lattice)) result = kv.Value;
                    if (result == null)
                    {
                        result = SurfaceMesher.Build(lattice, 2, zone);
                        // Dropped quads are counted once per lattice, not once per sharing patch.
                        group.DroppedQuads += result.DroppedQuads;
                        splits.Add(new KeyValuePair<SurfaceLattice, SurfaceMesher.Result>(lattice, result));
                    }
                    int plan = latticePlans[index];
                    // An out-of-range plan, or no surface with this zone, keeps the patch's own
                    // triangles.
                    var split = plan >= 0 && plan < result.Surfaces.Length
                        ? result.Surfaces[plan].Find(p => p.Zone.Equals(source.Zone)) : null;
                    if (split != null) surface = split;
                }
                var mesh = new WaveMesh();
                mesh.Vertices.AddRange(surface.Vertices);
                mesh.Normals.AddRange(surface.Normals);
                mesh.Triangles.AddRange(surface.Triangles);
                mesh.Charts.AddRange(surface.Charts);
                group.Meshes[index] = mesh;
            }
            return group;
        }
    }
}
