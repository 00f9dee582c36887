/*
 * Builds a 64-bit FNV-1a fingerprint of a zone's fitted volume plan by folding boxes, surface
 * patches and fall emitters into one running hash, in list order and field order. Public helpers
 * fold a water look, a liquid, whitewater and mouth contacts into an existing hash. Every value
 * reaches the hash through MixInt, byte by byte: floats go in as their raw bit patterns, and
 * 64-bit sub-hashes as their low half, then their high half. Reordering any list or any Mix call
 * changes the result, so fingerprints only compare when built by the same call sequence.
 */
using System.Collections.Generic;

namespace RiversAndLakes.Core {
    /// <summary>
    /// FNV-1a fingerprint over a zone's fitted volume plan: every box's pose and
    /// dimensions, every patch's mesh (or <see cref="PlanVolumes.SurfacePatch.ContentHash"/>
    /// when patches were kept) and every fall emitter.
    /// </summary>
    public static class ZoneFingerprint {
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// This overload always hashes each patch's mesh through PatchHash, because it passes
        /// keptPatches as false.
        /// </summary>
        public static ulong Compute(IReadOnlyList<PlanVolumes.VolumeBox> boxes,
                                    IReadOnlyList<PlanVolumes.SurfacePatch> patches,
                                    IReadOnlyList<PlanVolumes.FallEmitter> falls = null)
            => Compute(boxes, patches, falls, false);

        /// <summary>The zone-level hash over boxes, patches and falls.</summary>
        public static ulong Compute(IReadOnlyList<PlanVolumes.VolumeBox> boxes,
                                    IReadOnlyList<PlanVolumes.SurfacePatch> patches,
                                    IReadOnlyList<PlanVolumes.FallEmitter> falls,
                                    bool keptPatches) {
            // A null list is skipped, so it hashes the same as an empty one; with all three empty,
            // the result is just the FNV offset.
            ulong hash = FnvOffset;
            if (boxes != null) {
                for (int i = 0; i < boxes.Count; i++) {
                    var b = boxes[i];
                    hash = MixFloat(hash, b.Center.X); hash = MixFloat(hash, b.Center.Y);
                    hash = MixFloat(hash, b.Center.Z); hash = MixFloat(hash, b.YawRadians);
                    hash = MixFloat(hash, b.Width); hash = MixFloat(hash, b.Length);
                    hash = MixFloat(hash, b.TopHeadroom); hash = MixFloat(hash, b.Depth);
                    hash = MixInt(hash, b.Zone.X); hash = MixInt(hash, b.Zone.Z);
                }
            }
            if (patches != null) {
                for (int p = 0; p < patches.Count; p++) {
                    // keptPatches picks the patch's own ContentHash over rehashing its vertices,
                    // normals and triangles here.
                    ulong ph = keptPatches ? patches[p].ContentHash()
                                           : PatchHash(patches[p]);
                    // The 64-bit patch hash is folded as two ints, low 32 bits first.
                    hash = MixInt(hash, (int)ph); hash = MixInt(hash, (int)(ph >> 32));
                }
            }
            if (falls != null) {
                for (int i = 0; i < falls.Count; i++) {
                    var f = falls[i];
                    hash = MixInt(hash, f.Zone.X); hash = MixInt(hash, f.Zone.Z);
                    hash = MixPoint(hash, f.Foot); hash = MixPoint(hash, f.Lip);
                    hash = MixPoint(hash, f.Direction);
                    hash = MixFloat(hash, f.HalfWidth); hash = MixFloat(hash, f.Drop);
                    hash = MixPoint(hash, f.LipLeft); hash = MixPoint(hash, f.LipRight);
                    hash = MixFloat(hash, f.ApproachSpeed); hash = MixFloat(hash, f.FootRun);
                    hash = MixFloat(hash, f.PoolLevel);
                    if (f.HasDrape) {
                        // The absorbed and merged flags are added at bits 20 and 21 of the column
                        // count. For example, 12 columns, absorbed and not merged, gives 12 +
                        // 1048576 = 1048588.
                        hash = MixInt(hash, f.DrapeColumns
                            + (f.Absorbed ? 1 << 20 : 0) + (f.Merged != null ? 1 << 21 : 0));
                        hash = MixDrape(hash, f);
                        // A merged emitter's drape, joints and lower-water checksum follow the
                        // emitter's own.
                        if (f.Merged != null) hash = MixDrape(hash, f.Merged);
                    }
                }
            }
            return hash;
        }

        static ulong MixDrape(ulong hash, PlanVolumes.FallEmitter fall) {
            var drape = fall.Drape;
            for (int i = 0; i < drape.Count; i++) hash = MixPoint(hash, drape[i]);
            foreach (int joint in fall.ChainJoints) hash = MixInt(hash, joint);
            if (fall.LowerWater != null) {
                ulong wh = fall.LowerWater.Checksum;
                hash = MixInt(hash, (int)wh); hash = MixInt(hash, (int)(wh >> 32));
            }
            return hash;
        }

        /// <summary>Folds a water look into a zone hash.</summary>
        public static ulong MixLook(ulong hash, WaterLook look) {
            // The preset goes in the top byte and deep RGB in the lower three. Preset 2 with deep
            // (10, 20, 30) gives 0x020A141E.
            hash = MixInt(hash, ((int)look.Preset << 24) | look.DeepR << 16 | look.DeepG << 8 | look.DeepB);
            hash = MixInt(hash, look.ShallowR << 16 | look.ShallowG << 8 | look.ShallowB);
            hash = MixFloat(hash, look.Clarity); hash = MixFloat(hash, look.Foam);
            hash = MixFloat(hash, look.Ripples); hash = MixFloat(hash, look.Mist);
            hash = MixFloat(hash, look.Murk); hash = MixFloat(hash, look.Spray);
            return hash;
        }

        /// <summary>Folds a zone's liquid into its hash; a liquid whose canonical
        /// form is zero leaves the hash unchanged.</summary>
        public static ulong MixLiquid(ulong hash, Liquid liquid) {
            // A liquid whose canonical value is 0 leaves the hash untouched; otherwise a fixed
            // constant plus the liquid's own byte value is mixed, not the canonical one.
            byte canon = (byte)Liquids.Canonical(liquid);
            return canon == 0 ? hash : MixInt(hash, 0x4C415641 + (byte)liquid);
        }

        /// <summary>Folds the whitewater of a plan's knots into a zone hash.</summary>
        public static ulong MixRapids(ulong hash, PlanDocument plan) {
            for (int k = 0; k < plan.Knots.Count; k++) {
                var w = plan.Knots[k].Whitewater;
                // Only these three whitewater kinds are folded; any other kind leaves the hash as
                // it was. The knot index sits above the low byte, so the same kind at different
                // knots differs: knot 3 with kind value 5 mixes 0x305.
                if (w == Whitewater.StandingWaves || w == Whitewater.WhiteChute || w == Whitewater.Calm)
                    hash = MixInt(hash, (k << 8) | (int)w);
            }
            return hash;
        }

        /// <summary>Folds a lattice's mouth contacts into a zone hash.</summary>
        public static ulong MixMouths(ulong hash, SurfaceLattice lattice) {
            foreach (var contact in lattice.Contacts) {
                // Contacts that are not mouths do not affect the hash.
                if (!contact.Mouth) continue;
                hash = MixInt(hash, (int)contact.Hash);
                hash = MixInt(hash, (int)(contact.Hash >> 32));
            }
            return hash;
        }

        static ulong MixPoint(ulong hash, Float3 point) {
            hash = MixFloat(hash, point.X); hash = MixFloat(hash, point.Y);
            return MixFloat(hash, point.Z);
        }

        unsafe static ulong MixFloat(ulong hash, float value) {
            // The float's bits are read as an int, so 0.0 and -0.0 hash differently. This needs
            // unsafe code enabled for the project.
            int bits = *(int*)&value;
            return MixInt(hash, bits);
        }

        internal static ulong PatchHash(PlanVolumes.SurfacePatch patch) {
            // Each patch starts from a fresh offset, so its hash does not depend on the patches
            // before it.
            ulong hash = FnvOffset;
            hash = MixInt(hash, patch.Zone.X);
            hash = MixInt(hash, patch.Zone.Z);
            var vertices = patch.Vertices;
            // Mixing each list's count before its items keeps vertices, normals and triangles from
            // running into one another in the byte stream.
            hash = MixInt(hash, vertices.Count);
            for (int i = 0; i < vertices.Count; i++) {
                hash = MixFloat(hash, vertices[i].X);
                hash = MixFloat(hash, vertices[i].Y);
                hash = MixFloat(hash, vertices[i].Z);
            }
            hash = MixInt(hash, patch.Normals.Count);
            foreach (var normal in patch.Normals) {
                hash = MixFloat(hash, normal.X);
                hash = MixFloat(hash, normal.Y);
                hash = MixFloat(hash, normal.Z);
            }
            var triangles = patch.Triangles;
            hash = MixInt(hash, triangles.Count);
            for (int i = 0; i < triangles.Count; i++) hash = MixInt(hash, triangles[i]);
            return hash;
        }

        static ulong MixInt(ulong hash, int value) {
            uint v = (uint)value;
            // Each byte is XORed in and then multiplied by the prime, least significant byte
            // first, as FNV-1a does per byte.
            hash ^= v & 0xFFu; hash *= FnvPrime;
            hash ^= (v >> 8) & 0xFFu; hash *= FnvPrime;
            hash ^= (v >> 16) & 0xFFu; hash *= FnvPrime;
            hash ^= (v >> 24) & 0xFFu; hash *= FnvPrime;
            return hash;
        }
    }
}
