using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    // The player-side storage key of an authored zone's look (Design/ARCHITECTURE.md §FlowZoneTextures
    // key, Design/FLOWING_WATER.md §Level of detail): all volumes one player has over one (zone, liquid).
    //
    // Deliberately independent of the emitted geometry: recording or erasing a volume whose bounds do not
    // touch its zone leaves the fingerprint, and therefore the storage key, untouched, so the payload
    // survives and the up-to-date fast path reconciles instead of regenerating. Every input that changes
    // what the raster says or what the renderer draws is folded in, because reusing a payload elsewhere
    // depends on the hash.
    //
    // Hashes the float bit patterns rather than rounded values: two plans that paint the same look, and
    // only those, must agree on the key. Framework-free; no Unity or platform calls.
    public static class ZoneFingerprint
    {
        /// <summary>
        /// These are the 64-bit FNV-1a offset basis and prime.
        /// </summary>
        const ulong FnvOffset = 14695981039346656037;
        const ulong FnvPrime = 1099511628211;

        public static ulong Compute(IReadOnlyList<PlanVolumes.VolumeBox> boxes, IReadOnlyList<PlanVolumes.SurfacePatch> patches,
            IReadOnlyList<PlanVolumes.FallEmitter> falls = null)
        {
            ulong hash = FnvOffset;
            if (boxes != null)
            {
                for (int i = 0; i < boxes.Count; i++)
                {
                    PlanVolumes.VolumeBox box = boxes[i];
                    hash = MixFloat(hash, box.Center.X);
                    hash = MixFloat(hash, box.Center.Y);
                    hash = MixFloat(hash, box.Center.Z);
                    hash = MixFloat(hash, box.YawRadians);
                    hash = MixFloat(hash, box.Width);
                    hash = MixFloat(hash, box.Length);
                    hash = MixFloat(hash, box.TopHeadroom);
                    hash = MixFloat(hash, box.Depth);
                    // Each box's zone is folded in, so identical boxes in two zones do not
                    // collide.
                    hash = MixInt(hash, box.Zone.X);
                    hash = MixInt(hash, box.Zone.Z);
                }
            }
            if (patches != null)
            {
                for (int i = 0; i < patches.Count; i++)
                {
                    PlanVolumes.SurfacePatch patch = patches[i];
                    hash = MixInt(hash, patch.Zone.X);
                    hash = MixInt(hash, patch.Zone.Z);
                    List<Float3> vertices = patch.Vertices;
                    List<int> triangles = patch.Triangles;
                    for (int v = 0; v < vertices.Count; v++)
                    {
                        hash = MixFloat(hash, vertices[v].X);
                        hash = MixFloat(hash, vertices[v].Y);
                        hash = MixFloat(hash, vertices[v].Z);
                    }
                    // Normals are hashed as their own sequence, with no count. Only the vertex,
                    // normal and triangle values themselves separate two patches.
                    foreach (Float3 normal in patch.Normals)
                    {
                        hash = MixFloat(hash, normal.X);
                        hash = MixFloat(hash, normal.Y);
                        hash = MixFloat(hash, normal.Z);
                    }
                    for (int t = 0; t < triangles.Count; t++)
                    {
                        hash = MixInt(hash, triangles[t]);
                    }
                }
            }
            if (falls != null)
            {
                // Falls are stored in deterministic span/knot order, so iterating them in that order gives
                // the same resulting look as a global walk of the plan's falls.
                for (int i = 0; i < falls.Count; i++)
                {
                    PlanVolumes.FallEmitter fall = falls[i];
                    hash = MixInt(hash, fall.Zone.X);
                    hash = MixInt(hash, fall.Zone.Z);
                    hash = MixPoint(hash, fall.Foot);
                    hash = MixPoint(hash, fall.Lip);
                    hash = MixPoint(hash, fall.Direction);
                    hash = MixFloat(hash, fall.HalfWidth);
                    hash = MixFloat(hash, fall.Drop);
                    hash = MixPoint(hash, fall.LipLeft);
                    hash = MixPoint(hash, fall.LipRight);
                    hash = MixFloat(hash, fall.ApproachSpeed);
                    hash = MixFloat(hash, fall.FootRun);
                    hash = MixFloat(hash, fall.PoolLevel);
                    hash = MixFloat(hash, fall.PoolLength);
                    hash = MixFloat(hash, fall.PoolHalfWidth);
                    hash = MixFloat(hash, fall.PoolOffset);
                }
            }
            return hash;
        }

        // Every LookModel input the renderer resolves from an authored zone, exactly.
        public static ulong MixLook(ulong hash, WaterLook look)
        {
            // Preset and the three deep colour bytes are packed into one int. This assumes each
            // channel fits in 8 bits and the preset in 8.
            hash = MixInt(hash, ((int)look.Preset << 24) | (look.DeepR << 16) | (look.DeepG << 8) | look.DeepB);
            hash = MixInt(hash, (look.ShallowR << 16) | (look.ShallowG << 8) | look.ShallowB);
            hash = MixFloat(hash, look.Clarity);
            hash = MixFloat(hash, look.Foam);
            hash = MixFloat(hash, look.Ripples);
            hash = MixFloat(hash, look.Mist);
            hash = MixFloat(hash, look.Murk);
            return MixFloat(hash, look.Spray);
        }

        // The canonical liquid of a volume: water leaves the hash as it is, any other liquid folds in.
        public static ulong MixLiquid(ulong hash, Liquid liquid)
        {
            // Anything that canonicalises to water leaves the hash as it is, so water keys stay
            // the same. Other liquids add a fixed tag plus their enum value.
            return Liquids.Canonical(liquid) == Liquid.Water ? hash : MixInt(hash, 0x4C415641 + (int)liquid);
        }

        // Explicit non-automatic rapids — exactly the knots the generator reads (PlanWaveForcing), so
        // reverting a knot to Automatic changes the key and rebakes the padding instead of drawing pads no
        // surface forcing maintains. The knot index folds in because the wave render order is the authored
        // span order, where a swap of two knot kinds does repaint.
        public static ulong MixRapids(ulong hash, PlanDocument plan)
        {
            for (int i = 0; i < plan.Knots.Count; i++)
            {
                Whitewater mode = plan.Knots[i].Whitewater;
                if (mode == Whitewater.StandingWaves || mode == Whitewater.WhiteChute || mode == Whitewater.Calm)
                {
                    // Modes are packed into the low 8 bits under the knot index, so both the
                    // position and the kind change the key.
                    hash = MixInt(hash, (i << 8) | (int)mode);
                }
            }
            return hash;
        }

        // Which lattice cells form a mouth contact decides which voice emitters fold into the zone.
        public static ulong MixMouths(ulong hash, SurfaceLattice lattice)
        {
            // Contacts are hashed in lattice order. Only the mouth contacts count.
            foreach (LiquidContact contact in lattice.Contacts)
            {
                if (!contact.Mouth){ continue; }
                // The 64-bit contact hash goes in as two 32-bit halves.
                hash = MixInt(hash, (int)contact.Hash);
                hash = MixInt(hash, (int)(contact.Hash >> 32));
            }
            return hash;
        }

        private static ulong MixPoint(ulong hash, Float3 point)
        {
            hash = MixFloat(hash, point.X);
            hash = MixFloat(hash, point.Y);
            return MixFloat(hash, point.Z);
        }

        static unsafe ulong MixFloat(ulong hash, float value)
        {
            // The raw IEEE bits are reinterpreted, so −0 and +0, and different NaN payloads, hash
            // differently.
            int bits = *(int*)&value;
            return MixInt(hash, bits);
        }

        static ulong MixInt(ulong hash, int value)
        {
            unchecked
            {
                uint u = (uint)value;
                // Bytes are folded in low byte first, as FNV-1a works one octet at a time.
                hash = (hash ^ (u & 0xFF)) * FnvPrime;
                hash = (hash ^ ((u >> 8) & 0xFF)) * FnvPrime;
                hash = (hash ^ ((u >> 16) & 0xFF)) * FnvPrime;
                hash = (hash ^ ((u >> 24) & 0xFF)) * FnvPrime;
            }
            return hash;
        }
    }
}
