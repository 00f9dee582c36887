/*
 * Derives water for river and lake plan documents: surface patches, waterfall emitters and
 * axis-aligned trigger boxes. Plans are grouped into connected components through their own
 * connection ledgers, through other plans' ledgers naming them, or, for unrevised plans with no
 * ledger link, through knot geometry, and each component derives whole over one shared surface
 * lattice. Within a component each plan's own pass runs first. The field mesh then replaces its
 * surfaces, rivers get falls rebuilt on the field's breaks and chained, flow is routed, missing
 * normals are filled, and boxes are fitted per 8-unit block column. DerivationCache repeats this
 * across passes, reusing unchanged components and refitting boxes only where changed ones share
 * columns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using static RiversAndLakes.Core.PlanChunks;

namespace RiversAndLakes.Core
{
    public static class PlanVolumes
    {
        /// <summary>
        /// Height above a layer's highest water that a fitted box reaches, unless the midpoint to
        /// the next layer up in the same column is lower; see FieldBoxes.
        /// </summary>
        public const float TriggerTopHeadroom = 1.0f;
        /// <summary>
        /// Depth a box reaches below its lowest water by default. FieldBoxes cuts it short at the
        /// midpoint to a lower layer in the same column.
        /// </summary>
        public const float TriggerDepth = 6.0f;
        public const float MinEmitterDrop = 1.5f;
        /// <summary>
        /// Horizontal distance within which IsEndpoint counts a point as lying at a river's first
        /// or last knot.
        /// </summary>
        const float JunctionEndpointTolerance = 3.0f;
        /// <summary>
        /// Search radius GeometricLinks hands to ConnectionFinder when matching a knot against
        /// another plan's chain.
        /// </summary>
        const float DefaultConnectRadius = 2.0f;
        /// <summary>
        /// Edge length of the square block columns in X and Z used by both box fitting and the
        /// cache's block index. A coordinate maps to column floor(x / 8), so x = -0.5 lands in
        /// column -1 and x = 17 in column 2.
        /// </summary>
        public const float TriggerBlock = 8.0f;

        /// <summary>
        /// Vertical gap up to which a span still joins the current layer of a column. With the
        /// layer's top at 10.2, a span starting at 10.7 joins it, and one starting at 10.8 opens a
        /// new layer.
        /// </summary>
        const float LayerJoin = 0.5f;

        /// <summary>
        /// Immutable trigger box. The boxes FieldBoxes builds have zero yaw, Width along X and
        /// Length along Z, and Center.Y at the lowest water they cover, so TopHeadroom and Depth
        /// are measured up and down from that height.
        /// </summary>
        public readonly struct VolumeBox
        {
            public Float3 Center { get; }
            public float YawRadians { get; }
            public float Width { get; }
            public float Length { get; }
            public float TopHeadroom { get; }
            public ZoneKey Zone { get; }
            public float Depth { get; }

            public VolumeBox(Float3 center, float yawRadians, float width, float length, ZoneKey zone,
                float topHeadroom, float depth = TriggerDepth)
            {
                Center = center;
                YawRadians = yawRadians;
                Width = width;
                Length = length;
                Zone = zone;
                TopHeadroom = topHeadroom;
                Depth = depth;
            }
        }

        /// <summary>
        /// One mesh piece of water for a zone. Triangles holds index triples into Vertices. Normals
        /// counts as complete only with one entry per vertex, which EnsureNormals arranges. Where
        /// Charts has one entry per vertex, LowerWater reads negative values as uncharted vertices.
        /// </summary>
        public sealed class SurfacePatch
        {
            public ZoneKey Zone { get; }
            public List<Float3> Vertices { get; } = new List<Float3>();
            public List<Float3> Normals { get; } = new List<Float3>();
            public List<int> Triangles { get; } = new List<int>();
            public List<int> Charts { get; } = new List<int>();

            /// <summary>
            /// Cached result of ContentHash, meaningful only once hashed is set.
            /// </summary>
            ulong contentHash;
            bool hashed;

            public SurfacePatch(ZoneKey zone)
            {
                Zone = zone;
            }

            /// <summary>
            /// Computes the hash on the first call and returns the stored value afterwards, so the
            /// lists must be filled before that call; later edits are not reflected. The value is
            /// stored before the flag is published with a volatile write, so a thread that reads
            /// the flag as set also reads the value. Two threads racing on the first call may both
            /// compute it.
            /// </summary>
            public ulong ContentHash()
            {
                if (Volatile.Read(ref hashed))
                {
                    return contentHash;
                }

                var hash = ZoneFingerprint.PatchHash(this);
                contentHash = hash;
                Volatile.Write(ref hashed, true);
                return hash;
            }
        }

        /// <summary>
        /// One waterfall of a river: the lip where water leaves the channel, the foot where it
        /// lands, the brink's two ends, and optionally a drape grid describing the falling sheet
        /// row by row. FieldLip and MergeChains in this class set the chaining and merging
        /// properties after construction.
        /// </summary>
        public sealed class FallEmitter
        {
            public ZoneKey Zone { get; }
            public Float3 Foot { get; }
            public Float3 Lip { get; }
            public Float3 Direction { get; }
            public float HalfWidth { get; }
            public float Drop { get; }
            public Float3 LipLeft { get; }
            public Float3 LipRight { get; }
            public float ApproachSpeed { get; }
            public float FootRun { get; }
            public float PoolLevel { get; }

            // stations within which one break's lip and another's foot count as chained
            public const float ChainStations = 1f;

            // Lower water is taken only from surface at least this far below the lip.
            public const float LowerWaterClearance = 0.375f;

            /// <summary>
            /// Row-major grid with DrapeColumns points per row, columns running from the lip's left
            /// end to its right end. Null when the constructor rejected the layout.
            /// </summary>
            readonly Float3[] drape;
            /// <summary>
            /// Drape row indices at which a merged drape passes from one chained leg to the next.
            /// </summary>
            readonly int[] chainJoints;
            /// <summary>
            /// Lookup of canonical drape positions, built on the first IsDrapeVertex call.
            /// </summary>
            HashSet<Float3> drapeVertices;
            /// <summary>
            /// The unresampled drapes of every leg of a merged chain, added to the lookup that
            /// IsDrapeVertex builds.
            /// </summary>
            internal Float3[] chainStrips;

            /// <summary>
            /// Derives the brink from the lip: its ends sit HalfWidth to each side across the
            /// direction, approach speed is 0.4, and the pool level is the foot's height. FootRun
            /// is the horizontal run from lip to foot along the direction, clamped at zero. For lip
            /// (0,5,0), foot (3,0,4) and direction (1,0,0), FootRun is 3.
            /// </summary>
            public FallEmitter(ZoneKey zone, Float3 foot, Float3 lip, Float3 direction, float halfWidth, float drop)
                : this(zone, foot, lip, direction, halfWidth, drop,
                    lip - RightOf(direction) * halfWidth, lip + RightOf(direction) * halfWidth,
                    0.4f, Math.Max(0f, (foot.X - lip.X) * direction.X + (foot.Z - lip.Z) * direction.Z), foot.Y)
            {
            }

            public FallEmitter(ZoneKey zone, Float3 foot, Float3 lip, Float3 direction, float halfWidth, float drop,
                Float3 lipLeft, Float3 lipRight, float approachSpeed, float footRun, float poolLevel)
                : this(zone, foot, lip, direction, halfWidth, drop, lipLeft, lipRight, approachSpeed,
                    footRun, poolLevel, null, 0, null)
            {
            }

            /// <summary>
            /// Keeps the drape only when it forms a full grid: at least two columns, at least two
            /// rows, and a length that is a multiple of the column count. Twelve points in four
            /// columns give three rows. Ten points in four columns are rejected, leaving no drape,
            /// zero rows and columns, and no chain joints, since joints index drape rows.
            /// </summary>
            public FallEmitter(ZoneKey zone, Float3 foot, Float3 lip, Float3 direction, float halfWidth, float drop,
                Float3 lipLeft, Float3 lipRight, float approachSpeed, float footRun, float poolLevel,
                Float3[] drape, int drapeColumns, FallWater lowerWater, int[] chainJoints = null)
            {
                Zone = zone;
                Foot = foot;
                Lip = lip;
                Direction = direction;
                HalfWidth = halfWidth;
                Drop = drop;
                LipLeft = lipLeft;
                LipRight = lipRight;
                ApproachSpeed = approachSpeed;
                FootRun = footRun;
                PoolLevel = poolLevel;
                var arranged = drape != null && drapeColumns >= 2 && drape.Length >= 2 * drapeColumns
                    && drape.Length % drapeColumns == 0;
                this.drape = arranged ? drape : null;
                DrapeColumns = arranged ? drapeColumns : 0;
                DrapeRows = arranged ? drape.Length / drapeColumns : 0;
                LowerWater = lowerWater;
                this.chainJoints = arranged && chainJoints != null && chainJoints.Length != 0 ? chainJoints : null;
            }

            /// <summary>
            /// Empty rather than null when no drape was kept.
            /// </summary>
            public IReadOnlyList<Float3> Drape => drape ?? Array.Empty<Float3>();
            public int DrapeColumns { get; }
            public int DrapeRows { get; }
            public IReadOnlyList<int> ChainJoints => chainJoints ?? Array.Empty<int>();
            public bool HasDrape => drape != null;
            /// <summary>
            /// Set by FieldLip. FeedsFall means another break of the same plan has its lip within
            /// ChainStations of this fall's foot. FedByFall means another break's foot lies within
            /// that distance of this fall's lip.
            /// </summary>
            public bool FeedsFall { get; internal set; }
            public bool FedByFall { get; internal set; }
            /// <summary>
            /// The combined emitter that MergeChains hangs on the first fall of a chain.
            /// </summary>
            public FallEmitter Merged { get; internal set; }
            /// <summary>
            /// Set on each lower leg that MergeChains folded into a head's merged drape.
            /// </summary>
            public bool Absorbed { get; internal set; }

            /// <summary>
            /// Lip points as SurfaceMesher.LipChain returns them for the fall's break; MergeChains
            /// carries the head's chain onto the merged emitter.
            /// </summary>
            public Float3[] LipChain { get; internal set; } = Array.Empty<Float3>();

            // Exact solved surface below the fall, including immersed fall mesh.
            public FallWater LowerWater { get; }

            // vertices belonging to the drape's own surface, the merged legs' strips included
            public bool IsDrapeVertex(Float3 vertex)
            {
                if (drape == null)
                {
                    return false;
                }

                // The set is built on the first call and kept, so chainStrips must be in place
                // before then; later changes to it are not seen. Positions must match exactly
                // after Canonical, with no tolerance.
                var set = drapeVertices;
                if (set == null)
                {
                    set = new HashSet<Float3>();
                    foreach (var v in drape)
                    {
                        set.Add(Canonical(v));
                    }
                    foreach (var v in chainStrips ?? Array.Empty<Float3>())
                    {
                        set.Add(Canonical(v));
                    }
                    drapeVertices = set;
                }

                return set.Contains(Canonical(vertex));
            }

            /// <summary>
            /// Replaces negative zero by positive zero on each axis, so a coordinate written as -0
            /// and one written as 0 become a single hash-set key.
            /// </summary>
            static Float3 Canonical(Float3 v) => new Float3(
                v.X == 0f ? 0f : v.X, v.Y == 0f ? 0f : v.Y, v.Z == 0f ? 0f : v.Z);

            // whether a point sits on the drape within `reach` - the approach test the
            // bulge wants instead of a zone distance that runs into the cliff above
            public bool IsOnDrape(Float3 point, float reach)
            {
                // Vertical band first: from reach below the pool level up to reach above the lip.
                if (point.Y > Lip.Y + reach || point.Y < PoolLevel - reach)
                {
                    return false;
                }
                // Horizontal test: the XZ distance from the lip-to-foot segment, against the wider
                // of half the brink and HalfWidth, widened by reach. For lip (0,10,0), foot
                // (4,2,0), halfLip 2 and reach 0.5, the point (2,5,2) projects at t = 0.5 onto
                // (2,0). It lies 2 away, and 4 ≤ 6.25, so it counts.
                var halfLip = Math.Max(0.5f * Float3.Distance(LipLeft, LipRight), HalfWidth) + reach;
                var dx = Foot.X - Lip.X;
                var dz = Foot.Z - Lip.Z;
                var sq = dx * dx + dz * dz;
                var t = 0f;
                // When lip and foot share one XZ point the segment has no length, t stays 0, and
                // the test becomes a distance from the lip.
                if (sq > 1e-08f)
                {
                    t = ((point.X - Lip.X) * dx + (point.Z - Lip.Z) * dz) / sq;
                    t = t < 0f ? 0f : (t > 1f ? 1f : t);
                }

                var px = point.X - (Lip.X + dx * t);
                var pz = point.Z - (Lip.Z + dz * t);
                return px * px + pz * pz <= halfLip * halfLip;
            }

            /// <summary>
            /// Horizontal right-hand perpendicular of a direction: heading (0,0,1) gives (1,0,0).
            /// </summary>
            static Float3 RightOf(Float3 direction) => new Float3(direction.Z, 0f, -direction.X);
        }

        /// <summary>
        /// What DeriveRiver hands on for a river, so ApplySurfaceField can cut its falls once the
        /// shared field exists.
        /// </summary>
        sealed class RiverPass
        {
            public PlanDocument Document;
            public RiverProfile Profile;
            public bool[] SnappedReaches;
        }

        /// <summary>
        /// Per-sample data of a river's own shape: positions, half widths, the knot segment of each
        /// sample and the sampled water levels, all index-aligned.
        /// </summary>
        sealed class RiverProfile
        {
            public List<Float3> Samples;
            public List<float> Widths;
            public int[] Segments;
            public float[] Levels;
        }

        /// <summary>
        /// A link between two plans, with LocalPoint on this plan and RemotePoint on the other.
        /// </summary>
        sealed class JunctionLink
        {
            public Guid OtherId;
            public Float3 LocalPoint;
            public Float3 RemotePoint;
        }

        /// <summary>
        /// A component that failed to derive: the ids of its plans and the exception thrown.
        /// </summary>
        public sealed class ComponentFailure
        {
            public List<Guid> Plans;
            public Exception Error;
        }

        /// <summary>
        /// Keeps one entry per derived component between passes. Entries are keyed by content and
        /// checked member by member. Each entry also records the block columns its surfaces cover,
        /// so box refits after a pass only touch entries whose columns changed. Everything is
        /// dropped when the ocean level's bits or the settings object change.
        /// </summary>
        public sealed class DerivationCache
        {
            /// <summary>
            /// Entries of the last pass by content key. Each key holds a list, because different
            /// content can share a key.
            /// </summary>
            Dictionary<ulong, List<Entry>> byKey = new Dictionary<ulong, List<Entry>>();
            /// <summary>
            /// Live entries by the block column keys they cover, used to find neighbours whose
            /// boxes must refit together.
            /// </summary>
            readonly Dictionary<long, List<Entry>> blocks = new Dictionary<long, List<Entry>>();
            /// <summary>
            /// Bit pattern of the ocean level the held entries were derived at, compared exactly
            /// rather than with a tolerance.
            /// </summary>
            uint oceanBits;
            bool hasOcean;
            SurfaceFieldSettings tunables;

            /// <summary>
            /// Counts from the most recent pass. Regrouped is the number of groups with more than
            /// one entry whose boxes were refitted jointly.
            /// </summary>
            public int Reused { get; private set; }
            public int Derived { get; private set; }
            public int Regrouped { get; private set; }
            public int Count { get; private set; }

            /// <summary>
            /// Solo is the component's own derivation, with boxes fitted inside the component.
            /// Published is what callers receive: either Solo, or copies whose boxes were fitted
            /// together with neighbouring entries. Contacts holds the component's contact hashes in
            /// order, Blocks the sorted column keys, and Error a captured failure.
            /// </summary>
            private sealed class Entry
            {
                public ulong Key;
                public List<PlanDocument> Members;
                public ulong[] Contacts;
                public Dictionary<Guid, Derivation> Solo;
                public Exception Error;
                public long[] Blocks;
                public Dictionary<Guid, Derivation> Published;
            }

            /// <summary>
            /// Forgets every entry and the ocean level and settings they were derived at; the pass
            /// counters keep their last values.
            /// </summary>
            public void Clear()
            {
                byKey = new Dictionary<ulong, List<Entry>>();
                blocks.Clear();
                hasOcean = false;
                tunables = null;
                Count = 0;
            }

            /// <summary>
            /// The same pass as DeriveSome with no filter, so every component is returned.
            /// </summary>
            public Dictionary<Guid, Derivation> DeriveAll(IReadOnlyList<PlanDocument> documents,
                float oceanLevel, List<ComponentFailure> failures,
                IReadOnlyList<LiquidContact> contacts = null, SurfaceFieldSettings settings = null)
                => DeriveSome(documents, oceanLevel, null, failures, contacts, settings);

            public int Skipped { get; private set; }

            /// <summary>
            /// When wanted is given, it filters components by content key. Skipped components are
            /// not returned and, like every entry not applied this pass, leave the cache and free
            /// their block columns. With a null failures list a new component's exception is
            /// rethrown with its original stack. Otherwise the error is recorded and the entry
            /// cached, so identical content reports the same failure again without deriving anew.
            /// </summary>
            public Dictionary<Guid, Derivation> DeriveSome(IReadOnlyList<PlanDocument> documents,
                float oceanLevel, Func<ulong, bool> wanted, List<ComponentFailure> failures,
                IReadOnlyList<LiquidContact> contacts = null, SurfaceFieldSettings settings = null)
            {
                if (documents == null)
                {
                    throw new ArgumentNullException(nameof(documents));
                }

                // When no contacts are given, they are found among all the documents. They feed
                // both the content keys and the field.
                contacts = contacts ?? LiquidContacts.Find(documents, oceanLevel);
                var bits = PlanWire.FloatBits(oceanLevel);

                // Settings are compared by reference, so a new settings object with equal values
                // still clears the cache.
                if (!hasOcean || bits != oceanBits || !ReferenceEquals(settings, tunables))
                {
                    Clear();
                    hasOcean = true;
                    oceanBits = bits;
                    tunables = settings;
                }

                // Each plan is mapped to its component so contacts can be split by the plan they
                // enter. A contact whose entering plan is absent is dropped.
                var components = ConnectedComponents(documents);
                var component = new Dictionary<Guid, int>();
                for (var i = 0; i < components.Count; i++)
                {
                    foreach (var document in components[i])
                    {
                        component[document.PlanId] = i;
                    }
                }

                var byComponent = new List<LiquidContact>[components.Count];
                foreach (var contact in contacts)
                {
                    if (component.TryGetValue(contact.Entering, out var com))
                    {
                        (byComponent[com] ?? (byComponent[com] = new List<LiquidContact>())).Add(contact);
                    }
                }

                var applied = new List<Entry>(components.Count);
                var fresh = new List<Entry>();
                var nextByKey = new Dictionary<ulong, List<Entry>>();
                var reused = 0;
                var skipped = 0;

                for (var index = 0; index < components.Count; index++)
                {
                    var members = components[index];
                    var mine = byComponent[index] ?? (IReadOnlyList<LiquidContact>)Array.Empty<LiquidContact>();
                    // The key covers the members and only this component's contacts, so a change
                    // to another component leaves it unchanged.
                    var key = DerivationScope.ContentKey(members, mine);

                    if (wanted != null && !wanted(key))
                    {
                        skipped++;
                        continue;
                    }

                    // An entry with equal content is reused as it stands, including the Published
                    // boxes it got last pass. Otherwise the component is derived now. If Derive
                    // rethrows, byKey and blocks stay as the last pass left them, apart from any
                    // clear done above.
                    var entry = Lookup(key, members, mine);
                    if (entry == null)
                    {
                        entry = Derive(key, members, mine, oceanLevel, settings, contacts, failures == null);
                        fresh.Add(entry);
                    }
                    else
                    {
                        reused++;
                    }

                    applied.Add(entry);

                    // Buckets are rebuilt from this pass's entries only.
                    if (!nextByKey.TryGetValue(key, out var bucket))
                    {
                        nextByKey.Add(key, bucket = new List<Entry>(1));
                    }

                    bucket.Add(entry);
                }

                // Entries held before but not applied now are collected, so Rebox can clear their
                // columns and refit the neighbours left behind.
                var applying = new HashSet<Entry>(applied);
                var removed = new List<Entry>();
                foreach (var bucket in byKey.Values)
                {
                    foreach (var entry in bucket)
                    {
                        if (!applying.Contains(entry))
                        {
                            removed.Add(entry);
                        }
                    }
                }

                // The new map replaces the old one, so a component dropped this pass cannot be
                // looked up on the next.
                byKey = nextByKey;
                Count = applied.Count;
                Reused = reused;
                Derived = fresh.Count;
                Skipped = skipped;
                // Rebox sets Published, so it has to run before the results below are read.
                Regrouped = Rebox(removed, fresh);

                // Results come from Published. A failed entry adds a ComponentFailure when a list
                // was given and is left out silently otherwise; with a null list this can only be
                // a failure cached from an earlier pass.
                var result = new Dictionary<Guid, Derivation>();
                foreach (var entry in applied)
                {
                    if (entry.Error != null)
                    {
                        failures?.Add(new ComponentFailure
                        {
                            Plans = entry.Members.ConvertAll(d => d.PlanId),
                            Error = entry.Error
                        });
                        continue;
                    }

                    foreach (var pair in entry.Published)
                    {
                        result.Add(pair.Key, pair.Value);
                    }
                }

                return result;
            }

            // whether a group with this content key is held from the last pass
            public bool Holds(ulong key) => byKey.ContainsKey(key);

            // the lattice behind a held group, for levelling neighbours' new lakes to it
            public SurfaceLattice LatticeOf(List<PlanDocument> members, IReadOnlyList<LiquidContact> contacts)
            {
                // Looks the group up by content exactly as a pass would. ApplySurfaceField gives
                // every member of a component one lattice, so the first non-null lattice stands
                // for all. Returns null when the group is not held, failed, or has no lattice.
                var entry = Lookup(DerivationScope.ContentKey(members, contacts), members, contacts);
                if (entry?.Solo == null)
                {
                    return null;
                }

                foreach (var derivation in entry.Solo.Values)
                {
                    if (derivation.Lattice != null)
                    {
                        return derivation.Lattice;
                    }
                }

                return null;
            }

            /// <summary>
            /// Members are compared in order, which relies on ConnectedComponents sorting each
            /// group by PlanId; contacts are compared by hash in order. A differing count skips an
            /// entry at once.
            /// </summary>
            Entry Lookup(ulong key, List<PlanDocument> members, IReadOnlyList<LiquidContact> contacts)
            {
                if (!byKey.TryGetValue(key, out var bucket))
                {
                    return null;
                }

                foreach (var entry in bucket)
                {
                    if (entry.Members.Count != members.Count || entry.Contacts.Length != contacts.Count)
                    {
                        continue;
                    }

                    var same = true;
                    for (var i = 0; i < members.Count && same; i++)
                    {
                        same = entry.Members[i].SameContent(members[i]);
                    }

                    for (var i = 0; i < contacts.Count && same; i++)
                    {
                        same = entry.Contacts[i] == contacts[i].Hash;
                    }

                    if (same)
                    {
                        return entry;
                    }
                }

                return null;
            }

            /// <summary>
            /// DeriveComponent receives all contacts, while the entry records only its own, which
            /// the key and Lookup compare. A failed entry gets no blocks, so it never joins box
            /// regrouping.
            /// </summary>
            static Entry Derive(ulong key, List<PlanDocument> members, IReadOnlyList<LiquidContact> mine,
                float oceanLevel, SurfaceFieldSettings settings, IReadOnlyList<LiquidContact> contacts, bool rethrow)
            {
                var entry = new Entry { Key = key, Members = members, Contacts = new ulong[mine.Count] };
                for (var i = 0; i < mine.Count; i++)
                {
                    entry.Contacts[i] = mine[i].Hash;
                }

                try
                {
                    entry.Solo = DeriveComponent(members, oceanLevel, settings, true, contacts);
                }
                catch (Exception error)
                {
                    if (rethrow)
                    {
                        ExceptionDispatchInfo.Capture(error).Throw();
                    }

                    entry.Error = error;
                    entry.Blocks = Array.Empty<long>();
                    return entry;
                }

                entry.Published = entry.Solo;
                entry.Blocks = BlocksOf(members, entry.Solo);
                return entry;
            }

            /// <summary>
            /// Column keys covered by each triangle's XZ bounding box, from surfaces and ocean
            /// ghosts alike, deduplicated and sorted. A triangle spanning x 6 to 17 and z 1 to 3
            /// covers columns x 0, 1 and 2 at z 0.
            /// </summary>
            static long[] BlocksOf(List<PlanDocument> members, Dictionary<Guid, Derivation> derived)
            {
                var set = new HashSet<long>();
                foreach (var document in members)
                {
                    if (!derived.TryGetValue(document.PlanId, out var derivation))
                    {
                        continue;
                    }

                    foreach (var patches in new[] { derivation.Surfaces, derivation.OceanGhostSurfaces })
                    {
                        foreach (var patch in patches)
                        {
                            for (var i = 0; i + 2 < patch.Triangles.Count; i += 3)
                            {
                                var a = patch.Vertices[patch.Triangles[i]];
                                var b = patch.Vertices[patch.Triangles[i + 1]];
                                var c = patch.Vertices[patch.Triangles[i + 2]];

                                var x0 = (int)Math.Floor((double)(Math.Min(a.X, Math.Min(b.X, c.X)) / TriggerBlock));
                                var x1 = (int)Math.Floor((double)(Math.Max(a.X, Math.Max(b.X, c.X)) / TriggerBlock));
                                var z0 = (int)Math.Floor((double)(Math.Min(a.Z, Math.Min(b.Z, c.Z)) / TriggerBlock));
                                var z1 = (int)Math.Floor((double)(Math.Max(a.Z, Math.Max(b.Z, c.Z)) / TriggerBlock));
                                for (var z = z0; z <= z1; z++)
                                {
                                    for (var x = x0; x <= x1; x++)
                                    {
                                        // z fills the high 32 bits and x, reinterpreted as
                                        // unsigned, the low 32, so each column pair gets its own
                                        // key: x = -1 and z = 2 give 0x2FFFFFFFF.
                                        set.Add(((long)z << 32) ^ (uint)x);
                                    }
                                }
                            }
                        }
                    }
                }

                var array = new long[set.Count];
                set.CopyTo(array);
                Array.Sort(array);
                return array;
            }

            /// <summary>
            /// Keeps the block index in step with the applied entries and refits boxes where
            /// entries share columns. Removed and added entries mark their columns as touched.
            /// Every live entry in a touched column is dirty, and each dirty entry not yet grouped
            /// seeds a flood over shared columns. Returns the number of groups with more than one
            /// entry.
            /// </summary>
            int Rebox(List<Entry> removed, List<Entry> added)
            {
                var touched = new List<long>();
                foreach (var entry in removed)
                {
                    foreach (var block in entry.Blocks)
                    {
                        if (blocks.TryGetValue(block, out var bucket))
                        {
                            bucket.Remove(entry);
                            if (bucket.Count == 0)
                            {
                                blocks.Remove(block);
                            }

                            touched.Add(block);
                        }
                    }
                }

                foreach (var entry in added)
                {
                    // An added entry that covers no column is never found dirty, so it publishes
                    // its own result here.
                    if (entry.Error == null && entry.Blocks.Length == 0)
                    {
                        entry.Published = entry.Solo;
                    }

                    foreach (var block in entry.Blocks)
                    {
                        if (!blocks.TryGetValue(block, out var bucket))
                        {
                            blocks.Add(block, bucket = new List<Entry>(1));
                        }

                        bucket.Add(entry);
                        touched.Add(block);
                    }
                }

                var dirty = new List<Entry>();
                var marked = new HashSet<Entry>();
                // Each entry is gathered at most once, even when it stands in several touched
                // columns.
                foreach (var block in touched)
                {
                    if (!blocks.TryGetValue(block, out var bucket))
                    {
                        continue;
                    }

                    foreach (var entry in bucket)
                    {
                        if (marked.Add(entry))
                        {
                            dirty.Add(entry);
                        }
                    }
                }

                var groups = 0;
                var placed = new HashSet<Entry>();
                // Breadth-first walk over columns. A column held by one entry only adds nobody; a
                // shared column pulls in every entry in it, dirty or not. An entry already placed
                // in an earlier group is skipped as a seed.
                foreach (var seed in dirty)
                {
                    if (!placed.Add(seed))
                    {
                        continue;
                    }

                    var members = new List<Entry> { seed };
                    for (var i = 0; i < members.Count; i++)
                    {
                        foreach (var block in members[i].Blocks)
                        {
                            var bucket = blocks[block];
                            if (bucket.Count < 2)
                            {
                                continue;
                            }

                            foreach (var other in bucket)
                            {
                                if (placed.Add(other))
                                {
                                    members.Add(other);
                                }
                            }
                        }
                    }

                    // Alone in all its columns, the entry keeps the boxes fitted inside its
                    // component.
                    if (members.Count == 1)
                    {
                        seed.Published = seed.Solo;
                        continue;
                    }

                    groups++;
                    // Copies give each derivation fresh Boxes lists, so the joint refit replaces
                    // the published boxes while Solo keeps the component-only boxes for later
                    // passes. Sorting by PlanId makes the order of plans, and so of boxes,
                    // independent of which entry seeded the group.
                    var refit = new List<Derivation>();
                    var replacement = new Dictionary<Guid, Derivation>[members.Count];
                    for (var i = 0; i < members.Count; i++)
                    {
                        replacement[i] = new Dictionary<Guid, Derivation>();
                        foreach (var pair in members[i].Solo)
                        {
                            var copy = pair.Value.CopyForBoxes();
                            replacement[i].Add(pair.Key, copy);
                            refit.Add(copy);
                        }
                    }

                    refit.Sort((left, right) => left.PlanId.CompareTo(right.PlanId));
                    FieldBoxes(refit);
                    for (var i = 0; i < members.Count; i++)
                    {
                        members[i].Published = replacement[i];
                    }
                }

                return groups;
            }
        }

        /// <summary>
        /// Derives a document alone, with no registry.
        /// </summary>
        public static Derivation Derive(PlanDocument document, float oceanLevel) =>
            Derive(document, oceanLevel, null);

        // With a registry, the document derives together with the plans connected to it.
        public static Derivation Derive(PlanDocument document, float oceanLevel, IReadOnlyList<PlanDocument> registry)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // Without a registry the document derives alone, with contacts found among itself.
            // With one, nulls and any registry entry sharing the document's PlanId are left out.
            // The document's component is derived whole, with contacts found over all of them, and
            // only its own derivation is returned.
            if (registry == null)
            {
                var alone = new List<PlanDocument> { document };
                return DeriveComponent(alone, oceanLevel, null, true,
                    LiquidContacts.Find(alone, oceanLevel))[document.PlanId];
            }

            var others = new List<PlanDocument> { document };
            foreach (var candidate in registry)
            {
                if (candidate != null && candidate.PlanId != document.PlanId)
                {
                    others.Add(candidate);
                }
            }

            var component = ConnectedComponents(others).Find(group => group.Exists(member => member.PlanId == document.PlanId));
            return DeriveComponent(component, oceanLevel, null, true,
                LiquidContacts.Find(others, oceanLevel))[document.PlanId];
        }

        /// <summary>
        /// Derives everything with default settings, letting any component's exception propagate.
        /// </summary>
        public static Dictionary<Guid, Derivation> DeriveAll(
            IReadOnlyList<PlanDocument> documents, float oceanLevel) =>
            DeriveAll(documents, oceanLevel, null, null);

        public static Dictionary<Guid, Derivation> DeriveAll(
            IReadOnlyList<PlanDocument> documents, float oceanLevel, SurfaceFieldSettings settings,
            List<ComponentFailure> failures) =>
            DeriveAll(documents, oceanLevel, settings, failures, null);

        /// <summary>
        /// Components derive without boxes; boxes are fitted once at the end over every result.
        /// With a null failures list a component's exception propagates. Otherwise it is recorded
        /// and that component's plans are left out of the result.
        /// </summary>
        public static Dictionary<Guid, Derivation> DeriveAll(
            IReadOnlyList<PlanDocument> documents, float oceanLevel, SurfaceFieldSettings settings,
            List<ComponentFailure> failures, IReadOnlyList<LiquidContact> contacts)
        {
            if (documents == null)
            {
                throw new ArgumentNullException(nameof(documents));
            }

            var result = new Dictionary<Guid, Derivation>();
            contacts = contacts ?? LiquidContacts.Find(documents, oceanLevel);
            foreach (var component in ConnectedComponents(documents))
            {
                Dictionary<Guid, Derivation> group;
                if (failures == null)
                {
                    group = DeriveComponent(component, oceanLevel, settings, false, contacts);
                }
                else
                {
                    try
                    {
                        group = DeriveComponent(component, oceanLevel, settings, false, contacts);
                    }
                    catch (Exception error)
                    {
                        failures.Add(new ComponentFailure
                        {
                            Plans = component.ConvertAll(d => d.PlanId),
                            Error = error
                        });
                        continue;
                    }
                }

                foreach (var pair in group)
                {
                    result.Add(pair.Key, pair.Value);
                }
            }

            // Boxes fit once per block over every plan standing in it - fitting per
            // plan left a single triangle of a neighbour's seam field unclaimed.
            var stable = new List<Guid>(result.Keys);
            // Sorting ids fixes the plan order handed to FieldBoxes, so the box order does not
            // depend on dictionary enumeration.
            stable.Sort();
            FieldBoxes(stable.ConvertAll(id => result[id]));
            return result;
        }

        // Fields read standing from adjoining plans, so each component derives whole.
        public static List<List<Guid>> Components(IReadOnlyList<PlanDocument> documents)
        {
            if (documents == null)
            {
                throw new ArgumentNullException(nameof(documents));
            }

            var result = new List<List<Guid>>();
            foreach (var component in ConnectedComponents(documents))
            {
                result.Add(component.ConvertAll(document => document.PlanId));
            }

            return result;
        }

        /// <summary>
        /// Union-find over the non-null documents, joined by the same rules LinksOf applies. A
        /// repeated PlanId throws from indexOf.Add. Union always hangs the larger root under the
        /// smaller, so each root is the lowest index in its set.
        /// </summary>
        static List<List<PlanDocument>> ConnectedComponents(IReadOnlyList<PlanDocument> documents)
        {
            var indexOf = new Dictionary<Guid, int>();
            var ordered = new List<PlanDocument>();
            foreach (var document in documents)
            {
                if (document != null)
                {
                    indexOf.Add(document.PlanId, ordered.Count);
                    ordered.Add(document);
                }
            }

            // hosts per river, so the ledgers are not walked again for every plan
            var hosts = new Dictionary<Guid, List<int>>();
            // hosts maps a plan id to the indices of documents whose ledger names it, each index
            // once. i only rises, so checking the last element is enough to skip repeats from one
            // document.
            for (var i = 0; i < ordered.Count; i++)
            {
                foreach (var connection in ordered[i].Connections)
                {
                    if (!hosts.TryGetValue(connection.OtherPlanId, out var list))
                    {
                        hosts.Add(connection.OtherPlanId, list = new List<int>());
                    }

                    if (list.Count == 0 || list[list.Count - 1] != i)
                    {
                        list.Add(i);
                    }
                }
            }

            var parent = new int[ordered.Count];
            // Path halving: each step points a node at its grandparent, shortening later lookups.
            int Root(int node)
            {
                while (parent[node] != node)
                {
                    parent[node] = parent[parent[node]];
                    node = parent[node];
                }

                return node;
            }

            void Union(int a, int b)
            {
                a = Root(a);
                b = Root(b);
                if (a != b)
                {
                    parent[Math.Max(a, b)] = Math.Min(a, b);
                }
            }

            for (var i = 0; i < parent.Length; i++)
            {
                parent[i] = i;
            }

            // A ledger link to a plan outside the set counts towards linked but unions nothing. A
            // link to a present plan counts and unions only when Liquids.CanLink allows it.
            for (var i = 0; i < ordered.Count; i++)
            {
                var document = ordered[i];
                var linked = 0;
                foreach (var connection in document.Connections)
                {
                    var connected = indexOf.TryGetValue(connection.OtherPlanId, out var other);

                    // an unresolved link still counts as linked
                    if (!connected || Liquids.CanLink(document, ordered[other]))
                    {
                        linked++;
                        if (connected)
                        {
                            Union(i, other);
                        }
                    }
                }

                // Links held in other plans' ledgers towards this one join the same way, so a link
                // recorded on either side is enough.
                if (hosts.TryGetValue(document.PlanId, out var mine))
                {
                    foreach (var host in mine)
                    {
                        if (host != i && Liquids.CanLink(document, ordered[host]))
                        {
                            linked++;
                            Union(i, host);
                        }
                    }
                }

                // an unrevised plan without any ledger link joins what its knots touch
                if (linked == 0 && document.Revision == 0)
                {
                    foreach (var link in GeometricLinks(document, ordered))
                    {
                        if (indexOf.TryGetValue(link.OtherId, out var other))
                        {
                            Union(i, other);
                        }
                    }
                }
            }

            // Groups are first gathered in the order their roots appear.
            var groups = new Dictionary<int, List<PlanDocument>>();
            var ordering = new List<List<PlanDocument>>();
            for (var i = 0; i < ordered.Count; i++)
            {
                var root = Root(i);
                if (!groups.TryGetValue(root, out var group))
                {
                    groups.Add(root, group = new List<PlanDocument>());
                    ordering.Add(group);
                }

                group.Add(ordered[i]);
            }

            // stable order: the cache keys on it and regroups changed blocks by it
            foreach (var group in ordering)
            {
                group.Sort((left, right) => left.PlanId.CompareTo(right.PlanId));
            }

            // After each group is sorted, groups are ordered by their smallest PlanId.
            ordering.Sort((left, right) => left[0].PlanId.CompareTo(right[0].PlanId));
            return ordering;
        }

        /// <summary>
        /// Order matters here. Each plan's own pass comes first, then the shared field replaces
        /// surfaces, falls and river levels, then missing normals are filled. Boxes come last
        /// because they read the final triangles. The component list is passed down only when it
        /// holds more than one plan.
        /// </summary>
        static Dictionary<Guid, Derivation> DeriveComponent(
            List<PlanDocument> component, float oceanLevel, SurfaceFieldSettings settings,
            bool boxes, IReadOnlyList<LiquidContact> contacts)
        {
            var result = new Dictionary<Guid, Derivation>();
            var derivations = new List<Derivation>();
            var rivers = new Dictionary<Guid, RiverPass>();
            foreach (var document in component)
            {
                var derivation = DeriveSingle(document, oceanLevel, component.Count > 1 ? component : null, out var pass);
                derivations.Add(derivation);
                result.Add(document.PlanId, derivation);
                if (pass != null)
                {
                    rivers.Add(document.PlanId, pass);
                }
            }

            ApplySurfaceField(component, result, rivers, oceanLevel, settings, contacts);

            foreach (var derivation in derivations)
            {
                FinishSurfaces(derivation);
            }

            if (boxes)
            {
                FieldBoxes(derivations);
            }

            return result;
        }

        static Derivation DeriveSingle(PlanDocument document, float oceanLevel,
            IReadOnlyList<PlanDocument> component, out RiverPass river)
        {
            river = null;
            // Lakes need three knots and rivers two. A lake derives empty here, and
            // ApplySurfaceField fills it.
            if (document.Knots.Count < (document.Kind == PlanKind.Lake ? 3 : 2))
            {
                throw new ArgumentException(
                    document.Kind == PlanKind.Lake ? "lake plans need at least three knots" : "river plans need at least two knots",
                    nameof(document));
            }

            return document.Kind == PlanKind.Lake
                ? new Derivation(document.PlanId)
                : DeriveRiver(document, oceanLevel, component, out river);
        }

        // Levels and snapped flags of a river's own shape, every reach flowing. With its
        // neighbours the surface field replaces both and the river reads this static field.
        static RiverProfile ComputeRiverProfile(PlanDocument document, float oceanLevel)
        {
            var closed = document.IsClosed;
            var shape = RiverShape.FromDocument(document);
            var knots = RiverShape.KnotPositions(document.Knots);
            var samples = shape.Samples;
            var halfWidths = shape.HalfWidths;

            // Each sample gets the index of the knot segment it lies on and its fraction along it,
            // which SampleLevels reads to place its level.
            var onSegment = LevelProfile.SampleSegmentsAlong(knots, closed, samples, out var fractions);
            var levels = LevelProfile.SampleLevels(document, samples, onSegment, fractions, oceanLevel);
            return new RiverProfile { Samples = samples, Widths = halfWidths, Segments = onSegment, Levels = levels };
        }

        // A patch without a normal per vertex is a seam frame or a shoreline wall - give it
        // up-facing normals so one component shades as one lake.
        public static void EnsureNormals(List<SurfacePatch> surfaces, List<SurfacePatch> ghosts)
        {
            // Nothing is done when every patch of both lists already has one normal per vertex.
            var missing = false;
            foreach (var patches in new[] { surfaces, ghosts })
            {
                if (patches == null)
                {
                    continue;
                }

                foreach (var patch in patches)
                {
                    missing |= patch.Normals.Count != patch.Vertices.Count;
                }
            }

            if (!missing)
            {
                return;
            }

            // Face normals are summed unnormalized, so larger triangles weigh more, and the sum
            // runs across every patch of both lists, so a position shared by two patches gets one
            // normal. Each face is turned to point up: a=(0,0,0), b=(0,0,1), c=(1,0,0) give
            // (0,1,0), while the reverse winding gives (0,-1,0) and is flipped.
            var sum = new Dictionary<Float3, Float3>();
            foreach (var patches in new[] { surfaces, ghosts })
            {
                if (patches == null)
                {
                    continue;
                }

                foreach (var patch in patches)
                {
                    for (var i = 0; i + 2 < patch.Triangles.Count; i += 3)
                    {
                        var a = patch.Vertices[patch.Triangles[i]];
                        var b = patch.Vertices[patch.Triangles[i + 1]];
                        var c = patch.Vertices[patch.Triangles[i + 2]];
                        var face = Float3.Cross(b - a, c - a);
                        if (face.Y < 0f)
                        {
                            face = -face;
                        }

                        foreach (var v in new[] { a, b, c })
                        {
                            var key = Canonical(v);
                            sum.TryGetValue(key, out var total);
                            sum[key] = total + face;
                        }
                    }
                }
            }

            foreach (var patches in new[] { surfaces, ghosts })
            {
                if (patches == null)
                {
                    continue;
                }

                foreach (var patch in patches)
                {
                    // Patches that already had complete normals are left untouched; the others are
                    // rebuilt in full.
                    if (patch.Normals.Count == patch.Vertices.Count)
                    {
                        continue;
                    }

                    patch.Normals.Clear();
                    foreach (var v in patch.Vertices)
                    {
                        // A vertex whose sum is absent or normalizes to zero falls back to
                        // straight up.
                        var n = sum.TryGetValue(Canonical(v), out var total) ? total.Normalized() : Float3.Zero;
                        patch.Normals.Add(n.Equals(Float3.Zero) ? Float3.UnitY : n);
                    }
                }
            }
        }

        static void FinishSurfaces(Derivation derivation)
        {
            EnsureNormals(derivation.Surfaces, derivation.OceanGhostSurfaces);
        }

        /// <summary>
        /// Folds negative zero to positive zero, so positions that compare equal share one
        /// dictionary key.
        /// </summary>
        static Float3 Canonical(Float3 v) => new Float3(
            v.X == 0f ? 0f : v.X, v.Y == 0f ? 0f : v.Y, v.Z == 0f ? 0f : v.Z);

        /// <summary>
        /// Stores the river's own profile levels as provisional RiverLevels and packs the profile
        /// and snapped reaches for the field pass, which later overwrites the levels.
        /// </summary>
        static Derivation DeriveRiver(PlanDocument document, float oceanLevel, IReadOnlyList<PlanDocument> registry, out RiverPass pass)
        {
            if (document.Knots.Count < 2)
            {
                throw new ArgumentException("river plans need at least two knots", nameof(document));
            }

            var profile = ComputeRiverProfile(document, oceanLevel);
            var result = new Derivation(document.PlanId);
            result.RiverLevels = profile.Levels;

            pass = new RiverPass
            {
                Document = document,
                Profile = profile,
                SnappedReaches = LevelProfile.SnappedReaches(document, oceanLevel)
            };
            return result;
        }

        // After the surface field is installed: the lip is wherever the water leaves the
        // channel alone, hugging its banks across the curve, not the centreline's corner.
        static List<int> EmitFallEmitters(Derivation derivation, RiverPass pass, SurfaceContribution river)
        {
            // A river with fewer than two samples gets no falls and an empty segment list.
            var document = pass.Document;
            var profile = pass.Profile;
            var reaches = pass.SnappedReaches;
            var count = profile.Samples.Count;
            var onSegment = new List<int>();
            if (count < 2)
            {
                return onSegment;
            }

            var closed = document.IsClosed;

            // the river's own flow, for each fall's direction and approach speed
            var routed = FlowField.Compute(profile.Samples, profile.Widths, profile.Levels, closed,
                null, null, null, Liquid.Water, null);

            // one drop per fall span of the surface field, snapped mouths left out
            var drops = BreakDrops(document, river, profile, reaches, onSegment);

            // BreakDrops fills the drops and the returned segment list together, so index i of
            // each matches index i of derivation.Falls.
            for (var i = 0; i < drops.Count; i++)
            {
                var drop = drops[i];
                var bottom = profile.Samples[drop.BottomSample];
                var top = profile.Samples[drop.TopSample];
                var foot = new Float3(bottom.X, profile.Levels[drop.BottomSample], bottom.Z);
                var lip = new Float3(top.X, profile.Levels[drop.TopSample], top.Z);
                // The direction falls back from the flow at the foot to the flow at the lip, then
                // to the horizontal line from lip to foot, and to +X when lip and foot share a
                // position.
                var direction = routed.Directions[drop.BottomSample];
                if (direction.Equals(Float3.Zero))
                {
                    direction = routed.Directions[drop.TopSample];
                }

                if (direction.Equals(Float3.Zero))
                {
                    var dx = foot.X - lip.X;
                    var dz = foot.Z - lip.Z;
                    var length = (float)Math.Sqrt(dx * dx + dz * dz);
                    direction = length > 0.0001f ? new Float3(dx / length, 0f, dz / length) : Float3.UnitX;
                }

                // the brink's ends, ordered left then right against the flow's own right side
                var sideways = new Float3(direction.Z, 0f, -direction.X);
                var halfWidth = profile.Widths[drop.BottomSample];
                // The cross-section is taken at the span's lip station for a downhill drop and at
                // its foot station for an uphill one, at the top sample's level. The swap then
                // orders the ends so that right minus left points along sideways.
                CrossSection(river, LipStation(river, onSegment[i], drop.Downstream > 0),
                    profile.Levels[drop.TopSample], out var left, out var right);
                if ((right.X - left.X) * sideways.X + (right.Z - left.Z) * sideways.Z < 0f)
                {
                    var swap = left;
                    left = right;
                    right = swap;
                }

                // FootRun is the horizontal run from lip to foot along the sheet's normal, clamped
                // at zero.
                var sheet = SheetDirection(left, right, direction);
                var drop2D = (foot.X - lip.X) * sheet.X + (foot.Z - lip.Z) * sheet.Z;
                var footRun = Math.Max(0f, drop2D);

                derivation.FallDrops.Add(drop);
                derivation.Falls.Add(new FallEmitter(ZoneKeys.ZoneAt(foot), foot, lip, direction, halfWidth,
                    drop.Height, left, right, ApproachSpeed(routed, drop, count, closed), footRun, foot.Y));
            }

            return onSegment;
        }

        // Falls come from the river's contribution to the surface field, downhill or uphill.
        static List<FlowField.Drop> BreakDrops(PlanDocument document, SurfaceContribution river,
            RiverProfile profile, bool[] snappedReaches, List<int> segments)
        {
            var result = new List<FlowField.Drop>();
            var count = profile.Samples.Count;
            var knots = document.Knots.Count;
            var closed = document.IsClosed;

            foreach (var span in river.Falls)
            {
                // upper becomes the last sample whose station lies at or before the span's lip,
                // and lower the first later sample at or past its foot. With stations 0, 2, 4, 6
                // and 8, a lip at 3 and a foot at 5 give upper 1 and lower 3.
                var upper = 0;
                while (upper + 1 < count && river.SampleStation(upper + 1) <= span.Lip)
                {
                    upper++;
                }

                var lower = upper + 1;
                while (lower < count && river.SampleStation(lower) < span.Foot)
                {
                    lower++;
                }

                // Past the last sample, a closed river wraps lower to sample 0, while an open one
                // ends on the last two samples.
                if (lower >= count)
                {
                    if (closed)
                    {
                        lower = 0;
                    }
                    else
                    {
                        lower = count - 1;
                        upper = Math.Min(upper, count - 2);
                    }
                }

                // For an uphill span, the snap check reads the next segment, wrapping at the knot
                // count. The drop then runs from the sample at the foot end down to the one at the
                // lip end, with Downstream set to -1.
                var lipHigherEnd = span.LipLevel >= span.FootLevel;
                var segment = lipHigherEnd ? span.Segment : (span.Segment + 1) % knots;
                // The reach index is clamped into the array, so an out-of-range reach reads the
                // nearest end.
                var snapped = snappedReaches != null && snappedReaches.Length > 0
                    && snappedReaches[Math.Max(0, Math.Min(document.ReachOfKnot(segment), snappedReaches.Length - 1))];

                // a mouth that finished on the ocean has no spillway to draw
                if (snapped)
                {
                    continue;
                }

                segments.Add(span.Segment);
                var higher = lipHigherEnd ? upper : lower;
                var lower2 = lipHigherEnd ? lower : upper;
                result.Add(new FlowField.Drop(higher, lower2, Math.Max(0f, profile.Levels[higher] - profile.Levels[lower2]),
                    lipHigherEnd ? 1 : -1));
            }

            return result;
        }

        // the brink spans the channel's actual width at its station, read off the
        // contribution, so the slab under the cascade meets the mesh
        static void CrossSection(SurfaceContribution river, float u, float level,
            out Float3 left, out Float3 right)
        {
            // The centre comes back as a 2D point whose Y holds world Z, as the two lines at the
            // end show.
            var centre = river.CentreAt(u);

            // at a fall's own lip or foot the fall face sets the sideways direction
            float nx;
            float nz;
            SurfaceContribution.FallSpan fall = null;
            foreach (var span in river.Falls)
            {
                // The match is exact float equality on stations.
                if (span.Lip == u || span.Foot == u)
                {
                    fall = span;
                    break;
                }
            }

            if (fall != null)
            {
                river.FaceRightAt(fall, u, out nx, out nz);
            }
            else
            {
                SurfaceMesher.Right(river, u, out nx, out nz);
            }

            // The ends lie half the channel width either side of the centre. A centre of (10,5),
            // right (1,0) and half width 2 give left (8, level, 5) and right (12, level, 5).
            var half = river.HalfWidthAt(u);
            left = new Float3(centre.X - nx * half, level, centre.Y - nz * half);
            right = new Float3(centre.X + nx * half, level, centre.Y + nz * half);
        }

        static float LipStation(SurfaceContribution river, int segment, bool downhill)
        {
            // Returns the station of the first span on the segment: its lip for a downhill drop,
            // its foot otherwise. Returns 0 when no span has that segment.
            foreach (var span in river.Falls)
            {
                if (span.Segment == segment)
                {
                    return downhill ? span.Lip : span.Foot;
                }
            }

            return 0f;
        }

        // the horizontal normal of the lip, turned to the flow's side; the flow itself
        // where the lip has no width
        static Float3 SheetDirection(Float3 lipLeft, Float3 lipRight, Float3 direction)
        {
            // The brink's horizontal normal is turned to agree with the flow. Left (0,0,0) and
            // right (2,0,0) give the normal (0,0,1), and a flow of (0,0,-1) turns it to (0,0,-1).
            var across = new Float3(lipRight.X - lipLeft.X, 0f, lipRight.Z - lipLeft.Z).Normalized();
            if (across.Equals(Float3.Zero))
            {
                return direction;
            }

            var normal = new Float3(-across.Z, 0f, across.X);
            return normal.X * direction.X + normal.Z * direction.Z < 0f ? -normal : normal;
        }

        // Falls whose lip sits at another fall's foot are chained into one merged emitter
        // whose drape runs from the first lip to the last foot.
        static void MergeChains(SurfaceLattice lattice, SurfaceMesher.Result mesh, int plan,
            List<FallEmitter> falls, List<int> segments)
        {
            var n = falls.Count;
            if (n < 2)
            {
                return;
            }

            // Stations come from the lattice break with the same plan and segment. A fall without
            // one keeps NaN, and every comparison with NaN fails, so it never joins.
            var location = new float[n];
            var foot = new float[n];
            for (var i = 0; i < n; i++)
            {
                location[i] = float.NaN;
                foot[i] = float.NaN;
                foreach (var fall in lattice.Breaks)
                {
                    if (fall.Plan == plan && fall.Segment == segments[i])
                    {
                        location[i] = fall.LipStation;
                        foot[i] = fall.FootStation;
                        break;
                    }
                }
            }

            // Each fall joins the other fall whose lip lies nearest its foot, within one station.
            // Ties go to the later index, and both falls must have a drape.
            var joins = new int[n];
            var hasJoin = new bool[n];
            for (var i = 0; i < n; i++)
            {
                joins[i] = -1;
                var best = 1f;
                for (var j = 0; j < n; j++)
                {
                    var gap = Math.Abs(location[j] - foot[i]);
                    if (j != i && falls[i].HasDrape && falls[j].HasDrape && gap <= best)
                    {
                        best = gap;
                        joins[i] = j;
                    }
                }
            }

            // hasJoin marks falls that are some fall's join target, so chains start only at falls
            // that join onward without being joined to. In a ring where every fall is a target, no
            // chain starts and nothing merges.
            for (var i = 0; i < n; i++)
            {
                if (joins[i] >= 0)
                {
                    hasJoin[joins[i]] = true;
                }
            }

            for (var start = 0; start < n; start++)
            {
                if (hasJoin[start] || joins[start] < 0)
                {
                    continue;
                }

                // Joins are followed until one ends, revisits a section already taken, or the
                // chain holds every fall.
                var sections = new List<int> { start };
                while (joins[sections[sections.Count - 1]] >= 0
                    && !sections.Contains(joins[sections[sections.Count - 1]]) && sections.Count < n)
                {
                    sections.Add(joins[sections[sections.Count - 1]]);
                }

                var head = falls[start];
                var tail = falls[sections[sections.Count - 1]];
                var columns = head.DrapeColumns;
                var outer = new List<Float3>(head.Drape);
                var trueRibbon = new List<Float3>(head.Drape);
                // seams records the drape row where each following leg begins: a head of four rows
                // in five columns puts the first seam at row 4.
                var seams = new int[sections.Count - 1];
                for (var k = 1; k < sections.Count; k++)
                {
                    var below = falls[sections[k]];
                    seams[k - 1] = outer.Count / columns;
                    trueRibbon.AddRange(below.Drape);
                    var above0 = outer[outer.Count - columns];
                    var above1 = outer[outer.Count - 1];
                    var below0 = below.Drape[0];
                    var below1 = below.Drape[below.DrapeColumns - 1];
                    // A leg whose first row runs opposite to the last row above is read mirrored,
                    // keeping the left and right edges continuous.
                    var flipped = (above1.X - above0.X) * (below1.X - below0.X)
                        + (above1.Z - above0.Z) * (below1.Z - below0.Z) < 0f;
                    for (var row = 0; row < below.DrapeRows; row++)
                    {
                        for (var column = 0; column < columns; column++)
                        {
                            // Each leg is resampled to the head's column count by linear
                            // interpolation. With five head columns over three leg columns, column
                            // 2 maps to 1.0 and takes leg column 1, column 3 maps to 1.5 and
                            // blends columns 1 and 2, and column 4 maps to 2.0 and takes column 2.
                            var mapped = (float)(flipped ? columns - 1 - column : column) / (columns - 1) * (below.DrapeColumns - 1);
                            var low = Math.Min(below.DrapeColumns - 2, (int)Math.Floor(mapped));
                            var between = mapped - low;
                            var a = below.Drape[row * below.DrapeColumns + low];
                            var b = below.Drape[row * below.DrapeColumns + low + 1];
                            outer.Add(between <= 0f ? a : (between >= 1f ? b : Float3.Lerp(a, b, between)));
                        }
                    }

                    // one surface, one bake; the lower leg lives on inside the merged drape
                    below.Absorbed = true;
                }

                var lipSheet = SheetDirection(head.LipLeft, head.LipRight, head.Direction);
                var drop2D = (tail.Foot.X - head.Lip.X) * lipSheet.X + (tail.Foot.Z - head.Lip.Z) * lipSheet.Z;
                var footRun = Math.Max(0f, drop2D);

                // ends joins the head's lip, brink and approach to the tail's foot, zone and pool
                // level, with the drop running from the head's lip height to the tail's pool.
                // merged adds the stitched drape so LowerWater can frame it. rendered also carries
                // the lower water beneath the tail's lip, the seams as chain joints, the raw leg
                // drapes and the head's lip chain.
                var ends = new FallEmitter(tail.Zone, tail.Foot, head.Lip, head.Direction, head.HalfWidth,
                    head.Lip.Y - tail.PoolLevel, head.LipLeft, head.LipRight, head.ApproachSpeed, footRun, tail.PoolLevel);
                var merged = new FallEmitter(ends.Zone, ends.Foot, ends.Lip, ends.Direction, ends.HalfWidth,
                    ends.Drop, ends.LipLeft, ends.LipRight, ends.ApproachSpeed, ends.FootRun, ends.PoolLevel,
                    outer.ToArray(), columns, null);
                var rendered = new FallEmitter(ends.Zone, ends.Foot, ends.Lip, ends.Direction, ends.HalfWidth,
                    ends.Drop, ends.LipLeft, ends.LipRight, ends.ApproachSpeed, ends.FootRun, ends.PoolLevel,
                    outer.ToArray(), columns, LowerWater(mesh, merged, tail.Lip.Y), seams)
                {
                    chainStrips = trueRibbon.ToArray(),
                    LipChain = head.LipChain
                };
                // The head keeps its own fields; the merged emitter is reached through Merged,
                // while the lower legs are marked Absorbed.
                head.Merged = rendered;
            }
        }

        // the drape grid of a fall, its columns running from the left lip to the right
        static Float3[] OrientedDrape(SurfaceLattice lattice, SurfaceLattice.FallFrame fall,
            Float3 left, Float3 right, out int columns)
        {
            // Returns the field's drape grid, mirrored column by column when that brings the first
            // row's ends nearer the given left and right, judged by summed XZ distance.
            var grid = SurfaceMesher.DrapeGrid(lattice, fall, out var rows, out columns);
            var g0 = grid[0];
            var g1 = grid[columns - 1];
            var straight = DistanceXZ(g0, left) + DistanceXZ(g1, right);
            var swapped = DistanceXZ(g0, right) + DistanceXZ(g1, left);
            if (straight <= swapped)
            {
                return grid;
            }

            var mirror = new Float3[grid.Length];
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    mirror[row * columns + column] = grid[row * columns + (columns - 1 - column)];
                }
            }

            return mirror;
        }

        // The below-lip height field is otherwise absent there; nearest-foreign probes then
        // ship depths far under the pool and submerge fish through the fall's own surface.
        static FallWater LowerWater(SurfaceMesher.Result mesh, FallEmitter fall, float lipLevel)
        {
            // Frame gives the fall's footprint at unit step. A triangle counts when its XZ bounds
            // overlap [origin, origin + size - 1] and all three corners lie at least
            // LowerWaterClearance below the lip, so a lip at 10 admits water no higher than 9.625.
            FallGround.Frame(fall, 1f, out var originX, out var originZ, out var width, out var height);
            var maxX = originX + width - 1f;
            var maxZ = originZ + height - 1f;
            var below = lipLevel - FallEmitter.LowerWaterClearance;
            var triangles = new List<Float3>();
            for (var pass = 0; pass < 2; pass++)
            {
                // Both passes cover every plan's patches in the mesh, not only those of the fall's
                // own plan.
                var patches = pass == 0 ? mesh.Surfaces : mesh.Ghosts;
                if (patches == null)
                {
                    continue;
                }

                foreach (var list in patches)
                {
                    foreach (var patch in list)
                    {
                        // The wall test applies only to patches with a chart per vertex. It drops
                        // triangles whose three corners are all negative and whose height spread
                        // is at least 0.05.
                        var uniform = patch.Charts.Count == patch.Vertices.Count;
                        for (var i = 0; i + 2 < patch.Triangles.Count; i += 3)
                        {
                            var p = patch.Triangles[i];
                            var q = patch.Triangles[i + 1];
                            var r = patch.Triangles[i + 2];
                            var a = patch.Vertices[p];
                            var b = patch.Vertices[q];
                            var c = patch.Vertices[r];

                            // uncharted steep faces are walls, not water
                            var maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                            if (uniform && patch.Charts[p] < 0 && patch.Charts[q] < 0 && patch.Charts[r] < 0
                                && maxY - Math.Min(a.Y, Math.Min(b.Y, c.Y)) >= 0.05f)
                            {
                                continue;
                            }

                            if (maxY > below
                                || Math.Max(a.X, Math.Max(b.X, c.X)) < originX
                                || Math.Min(a.X, Math.Min(b.X, c.X)) > maxX
                                || Math.Max(a.Z, Math.Max(b.Z, c.Z)) < originZ
                                || Math.Min(a.Z, Math.Min(b.Z, c.Z)) > maxZ)
                            {
                                continue;
                            }

                            triangles.Add(a);
                            triangles.Add(b);
                            triangles.Add(c);
                        }
                    }
                }
            }

            return new FallWater(triangles);
        }

        // the field's height at a point on a reach, or the point's own height where the field has none
        static float FieldHeight(SurfaceLattice lattice, int plan, int reach, Float3 p)
        {
            // Samples the given plan and reach at the point, using the point's own height as the
            // expected level.
            return SurfaceMesher.TrySample(lattice, p.X, p.Z, plan, reach, p.Y,
                out var field, out var direction) ? field : p.Y;
        }

        /// <summary>
        /// Everything derived for one plan. Surfaces and ghosts come from the shared mesh and Boxes
        /// from FieldBoxes. Falls, FallDrops and FallSegments belong to rivers only and stay
        /// index-aligned as EmitFallEmitters and ApplySurfaceField leave them.
        /// </summary>
        public sealed class Derivation
        {
            public Guid PlanId { get; }
            public float[] RiverLevels { get; internal set; }
            public SurfaceLattice Lattice { get; internal set; }
            /// <summary>
            /// Index of this plan in its lattice, -1 until ApplySurfaceField assigns one.
            /// </summary>
            public int LatticePlan { get; internal set; } = -1;
            public FlowRouting.Result Routing { get; internal set; }

            // signed segment mouths, for the water manager's visual flow map
            public sbyte[] RoutedOrientation => Routing?.RiverOf(LatticePlan)?.Orientation;

            public List<VolumeBox> Boxes { get; } = new List<VolumeBox>();
            public List<SurfacePatch> Surfaces { get; } = new List<SurfacePatch>();
            public List<SurfacePatch> OceanGhostSurfaces { get; } = new List<SurfacePatch>();
            public List<FallEmitter> Falls { get; } = new List<FallEmitter>();
            public List<FlowField.Drop> FallDrops { get; } = new List<FlowField.Drop>();
            public List<int> FallSegments { get; } = new List<int>();

            public Derivation(Guid planId)
            {
                PlanId = planId;
            }

            /// <summary>
            /// Each list is new, so refitting the copy's Boxes leaves this derivation's boxes
            /// alone, while the elements, patches and falls, are shared.
            /// </summary>
            internal Derivation CopyForBoxes()
            {
                var c = new Derivation(PlanId)
                {
                    RiverLevels = RiverLevels,
                    Lattice = Lattice,
                    LatticePlan = LatticePlan,
                    Routing = Routing
                };
                c.Boxes.AddRange(Boxes);
                c.Surfaces.AddRange(Surfaces);
                c.OceanGhostSurfaces.AddRange(OceanGhostSurfaces);
                c.Falls.AddRange(Falls);
                c.FallDrops.AddRange(FallDrops);
                c.FallSegments.AddRange(FallSegments);
                return c;
            }
        }

        // --------------------------- cross-plan box fitting ---------------------------
        // The field's triangles are assigned to block columns per document, so a pool joined
        // to a neighbour leaves the neighbour's nearest triangles in columns whose sealed box
        // fits only the host - a foreground probed beside them reads the far seabed. Each
        // block column's boxes gather every plan standing in it and refit together.

        struct Span
        {
            /// <summary>
            /// A triangle's share of one block column: its XZ bounds clipped to the column, its
            /// full Y range, and Plan, the index of its plan in the list passed to FieldBoxes.
            /// </summary>
            public int Plan;
            public float MinY;
            public float MaxY;
            public float MinX;
            public float MinZ;
            public float MaxX;
            public float MaxZ;
        }

        /// <summary>
        /// Fits boxes for a list of derivations together, so every plan with water in a block
        /// column gets its part of that column, in layers by height. Only plans with a lattice have
        /// their Boxes replaced; the others keep the boxes they had.
        /// </summary>
        internal static void FieldBoxes(IReadOnlyList<Derivation> plans)
        {
            var columns = new Dictionary<long, List<Span>>();
            var order = new List<long>();
            for (var index = 0; index < plans.Count; index++)
            {
                var plan = plans[index];
                foreach (var patches in new[] { plan.Surfaces, plan.OceanGhostSurfaces })
                {
                    foreach (var patch in patches)
                    {
                        for (var i = 0; i + 2 < patch.Triangles.Count; i += 3)
                        {
                            var a = patch.Vertices[patch.Triangles[i]];
                            var b = patch.Vertices[patch.Triangles[i + 1]];
                            var c = patch.Vertices[patch.Triangles[i + 2]];
                            var minX = Math.Min(a.X, Math.Min(b.X, c.X));
                            var maxX = Math.Max(a.X, Math.Max(b.X, c.X));
                            var minZ = Math.Min(a.Z, Math.Min(b.Z, c.Z));
                            var maxZ = Math.Max(a.Z, Math.Max(b.Z, c.Z));
                            var minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                            var maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                            var x0 = (int)Math.Floor((double)(minX / TriggerBlock));
                            var x1 = (int)Math.Floor((double)(maxX / TriggerBlock));
                            var z0 = (int)Math.Floor((double)(minZ / TriggerBlock));
                            var z1 = (int)Math.Floor((double)(maxZ / TriggerBlock));
                            for (var bz = z0; bz <= z1; bz++)
                            {
                                for (var bx = x0; bx <= x1; bx++)
                                {
                                    var key = ((long)bz << 32) ^ (uint)bx;
                                    if (!columns.TryGetValue(key, out var list))
                                    {
                                        list = new List<Span>();
                                        columns.Add(key, list);
                                        order.Add(key);
                                    }

                                    // The XZ bounds are clipped to the column: a triangle spanning
                                    // x 6 to 17 in column 1 keeps 8 to 16. The Y range stays the
                                    // whole triangle's.
                                    list.Add(new Span
                                    {
                                        Plan = index,
                                        MinY = minY,
                                        MaxY = maxY,
                                        MinX = Math.Max(minX, bx * TriggerBlock),
                                        MaxX = Math.Min(maxX, (bx + 1) * TriggerBlock),
                                        MinZ = Math.Max(minZ, bz * TriggerBlock),
                                        MaxZ = Math.Min(maxZ, (bz + 1) * TriggerBlock)
                                    });
                                }
                            }
                        }
                    }
                }
            }

            var result = new List<VolumeBox>[plans.Count];
            for (var i = 0; i < result.Length; i++)
            {
                result[i] = new List<VolumeBox>();
            }

            // Columns are processed in sorted key order, so the boxes come out in the same order
            // however the triangles were met.
            order.Sort();
            var levels = new List<float>();
            var tops = new List<float>();
            var indent = new List<int>();
            foreach (var key in order)
            {
                var spans = columns[key];

                // water at separate heights in one column bands into separate layers, so
                // one plan's box does not stretch from the lower water up to the higher
                spans.Sort((l, r) => l.MinY != r.MinY ? l.MinY.CompareTo(r.MinY) : l.Plan.CompareTo(r.Plan));
                levels.Clear();
                tops.Clear();
                var depth = new int[spans.Count];
                // Spans are taken by rising MinY and join the current layer when they start within
                // LayerJoin of its top. Take A at 10.0–10.2, B at 10.6–10.9 and C at 14.0–14.1. A
                // opens layer 0, B joins it since 10.6 ≤ 10.7 and raises its top to 10.9, and C
                // opens layer 1.
                for (var i = 0; i < spans.Count; i++)
                {
                    var last = tops.Count - 1;
                    if (last >= 0 && spans[i].MinY <= tops[last] + LayerJoin)
                    {
                        tops[last] = Math.Max(tops[last], spans[i].MaxY);
                    }
                    else
                    {
                        levels.Add(spans[i].MinY);
                        tops.Add(spans[i].MaxY);
                    }

                    depth[i] = tops.Count - 1;
                }

                for (var layer = 0; layer < tops.Count; layer++)
                {
                    // Neighbouring layers split at the midpoint of the gap. In the example, layer
                    // 0's ceiling and layer 1's floor are both 0.5 × (10.9 + 14.0) = 12.45, while
                    // the lowest layer has no floor and the highest no ceiling.
                    var fallCeiling = layer + 1 < levels.Count
                        ? 0.5f * (tops[layer] + levels[layer + 1]) : float.PositiveInfinity;
                    var stepFloor = layer > 0 ? 0.5f * (tops[layer - 1] + levels[layer]) : float.NegativeInfinity;

                    // a plan's slice inside this column, at this level, box by box
                    indent.Clear();
                    for (var i = 0; i < spans.Count; i++)
                    {
                        if (depth[i] == layer && !indent.Contains(spans[i].Plan))
                        {
                            indent.Add(spans[i].Plan);
                        }
                    }

                    indent.Sort();
                    foreach (var plan in indent)
                    {
                        var present = false;
                        float minX = float.PositiveInfinity, minZ = float.PositiveInfinity, minY = float.PositiveInfinity;
                        float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity, maxY = float.NegativeInfinity;
                        for (var i = 0; i < spans.Count; i++)
                        {
                            if (depth[i] != layer || spans[i].Plan != plan)
                            {
                                continue;
                            }

                            present = true;
                            minX = Math.Min(minX, spans[i].MinX);
                            maxX = Math.Max(maxX, spans[i].MaxX);
                            minZ = Math.Min(minZ, spans[i].MinZ);
                            maxZ = Math.Max(maxZ, spans[i].MaxZ);
                            minY = Math.Min(minY, spans[i].MinY);
                            maxY = Math.Max(maxY, spans[i].MaxY);
                        }

                        if (!present)
                        {
                            continue;
                        }

                        // Continuing the example, a plan in layer 0 with Y from 10 to 10.9 gets
                        // TopHeadroom min(11.9, 12.45) - 10 = 1.9 and Depth 6. A plan in layer 1
                        // with Y from 14 to 14.1 gets TopHeadroom 1.1 and Depth 14 - max(8, 12.45)
                        // = 1.55. Width and Length are never less than 0.01.
                        var topHeadroom = Math.Min(maxY + TriggerTopHeadroom, fallCeiling);
                        var depth6 = Math.Max(minY - TriggerDepth, stepFloor);
                        var centerX = 0.5f * (minX + maxX);
                        var centerZ = 0.5f * (minZ + maxZ);
                        result[plan].Add(new VolumeBox(new Float3(centerX, minY, centerZ), 0f,
                            Math.Max(maxX - minX, 0.01f), Math.Max(maxZ - minZ, 0.01f),
                            ZoneKeys.ZoneAt(centerX, centerZ), topHeadroom - minY, minY - depth6));
                    }
                }
            }

            // The whole box list is replaced, not merged.
            for (var i = 0; i < plans.Count; i++)
            {
                if (plans[i].Lattice != null)
                {
                    plans[i].Boxes.Clear();
                    plans[i].Boxes.AddRange(result[i]);
                }
            }
        }

        /// <summary>
        /// Reduces each link to the other plan's id and the point on this plan.
        /// </summary>
        internal static List<KeyValuePair<Guid, Float3>> LinkPoints(PlanDocument document, IReadOnlyList<PlanDocument> component)
        {
            var result = new List<KeyValuePair<Guid, Float3>>();
            foreach (var link in LinksOf(document, component))
            {
                result.Add(new KeyValuePair<Guid, Float3>(link.OtherId, link.LocalPoint));
            }

            return result;
        }

        // the plan's links: its own ledger, the ledgers naming it, and geometry when it has none
        static List<JunctionLink> LinksOf(PlanDocument document, IReadOnlyList<PlanDocument> registry)
        {
            // Follows the same rules ConnectedComponents uses to join plans, so the links found
            // here match the component's grouping.
            var links = new List<JunctionLink>();
            void AddLink(Guid otherId, Float3 local, Float3 remote)
            {
                links.Add(new JunctionLink
                {
                    OtherId = otherId,
                    LocalPoint = local,
                    RemotePoint = remote
                });
            }

            foreach (var connection in document.Connections)
            {
                // A link whose other plan is not in the registry is kept.
                var other = FindDocument(registry, connection.OtherPlanId);
                if (other == null || Liquids.CanLink(document, other))
                {
                    AddLink(connection.OtherPlanId, connection.LocalPoint, connection.RemotePoint);
                }
            }

            // links other plans' ledgers hold to this one, read from this plan's side
            foreach (var host in registry)
            {
                if (host != null && !host.PlanId.Equals(document.PlanId) && Liquids.CanLink(document, host))
                {
                    foreach (var connection in host.Connections)
                    {
                        if (connection.OtherPlanId.Equals(document.PlanId))
                        {
                            // The host's ledger stores the points from its own side, so local and
                            // remote are swapped to read from this plan.
                            AddLink(host.PlanId, connection.RemotePoint, connection.LocalPoint);
                        }
                    }
                }
            }

            // an unrevised plan without ledger links falls back to geometry
            if (links.Count == 0 && document.Revision == 0)
            {
                // registry must be non-null here, since the loop above walks it.
                links.AddRange(GeometricLinks(document, registry));
            }

            return links;
        }

        // Links found by geometry alone: every knot of the plan within the connect radius
        // of another plan's chain.
        static List<JunctionLink> GeometricLinks(PlanDocument document, IReadOnlyList<PlanDocument> registry)
        {
            var result = new List<JunctionLink>();
            // Lakes never link by geometry, and a plan without knots has nothing to test.
            if (document.Kind == PlanKind.Lake || document.Knots.Count == 0)
            {
                return result;
            }

            foreach (var other in registry)
            {
                // The other plan needs enough knots for its shape: three when closed, two
                // otherwise.
                if (other == null || other.PlanId.Equals(document.PlanId)
                    || other.Knots.Count < (other.IsClosed ? 3 : 2) || !Liquids.CanLink(document, other))
                {
                    continue;
                }

                var chain = new List<Float3>(other.Knots.Count);
                foreach (var knot in other.Knots)
                {
                    chain.Add(knot.Pos);
                }

                ConnectionFinder.Chain[] target;
                ConnectionFinder.Chain host;
                // A river is matched along its knot chain with its water attached. A lake is
                // matched along the rim chain LakePolygon builds, and is skipped when none comes
                // back.
                if (other.Kind != PlanKind.Lake)
                {
                    host = new ConnectionFinder.Chain(chain, other.IsClosed)
                    {
                        Water = ConnectionFinder.RiverWater.Of(other, null)
                    };
                }
                else
                {
                    host = LakePolygon.RimChain(chain);
                    if (host == null)
                    {
                        continue;
                    }
                }
                target = new[] { host };

                var last = document.Knots.Count;
                for (var index = 0; index < last; index++)
                {
                    var knot = document.Knots[index];
                    // A river's first and last knots search with the flag ConnectionFinder takes
                    // as other2dOnly set. Each knot within the radius adds its own link, so one
                    // pair of plans can yield several.
                    var other2dOnly = document.Kind == PlanKind.River && (index == 0 || index == last - 1);
                    var hit = ConnectionFinder.FindNearest(knot.Pos, target, DefaultConnectRadius, null, other2dOnly);
                    if (hit.HasValue)
                    {
                        result.Add(new JunctionLink
                        {
                            OtherId = other.PlanId,
                            LocalPoint = knot.Pos,
                            RemotePoint = hit.Value.Point
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only open rivers with knots have endpoints. The test is horizontal: point (2,0,2)
        /// against a first knot at the origin is 2.83 away, within the tolerance of 3.
        /// </summary>
        internal static bool IsEndpoint(PlanDocument document, Float3 point)
        {
            if (document.IsClosed || document.Kind == PlanKind.Lake || document.Knots.Count == 0)
            {
                return false;
            }

            var first = document.Knots[0].Pos;
            var last = document.Knots[document.Knots.Count - 1].Pos;
            return DistanceXZ(point, first) <= JunctionEndpointTolerance || DistanceXZ(point, last) <= JunctionEndpointTolerance;
        }

        static float DistanceXZ(Float3 a, Float3 b)
        {
            var dx = a.X - b.X;
            var dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }

        static PlanDocument FindDocument(IReadOnlyList<PlanDocument> registry, Guid id)
        {
            // Linear search returning the first match, or null when there is none.
            for (var i = 0; i < registry.Count; i++)
            {
                if (registry[i] != null && registry[i].PlanId.Equals(id))
                {
                    return registry[i];
                }
            }

            return null;
        }

        // --- the surface field: one lattice of height across the component ---

        static void ApplySurfaceField(
            IReadOnlyList<PlanDocument> component,
            Dictionary<Guid, Derivation> derivations,
            Dictionary<Guid, RiverPass> rivers,
            float oceanLevel,
            SurfaceFieldSettings settings,
            IReadOnlyList<LiquidContact> contacts)
        {
            // One lattice and mesh serve the whole component. Each plan's derivation then holds
            // that lattice, its own index into it, and its own slice of patches.
            var lattice = SurfaceLattice.Build(component, oceanLevel, settings, contacts);

            var mesh = SurfaceMesher.Build(lattice);
            // The mesh's dropped-quad record is stored on the lattice, so anything holding the
            // lattice can read it.
            lattice.DroppedQuads = mesh.DroppedQuads;
            var shapes = new RiverShape[lattice.Plans.Count];

            // written straight onto the derivations the patches were handed to, so both the
            // detached lake patches and the lake-mesh bake see the final surface
            for (var i = 0; i < lattice.Plans.Count; i++)
            {
                var document = lattice.Plans[i];
                if (!derivations.TryGetValue(document.PlanId, out var derivation))
                {
                    continue;
                }

                // Surfaces and ghosts are replaced here, not appended to.
                derivation.Lattice = lattice;
                derivation.LatticePlan = i;
                derivation.Surfaces.Clear();
                derivation.Surfaces.AddRange(mesh.Surfaces[i]);
                derivation.OceanGhostSurfaces.Clear();
                derivation.OceanGhostSurfaces.AddRange(mesh.Ghosts[i]);
                if (document.Kind != PlanKind.Lake)
                {
                    if (rivers.TryGetValue(document.PlanId, out var pass))
                    {
                        try
                        {
                            // Falls are cut from the river's field contribution, then rebuilt one
                            // by one on the field's break for the segment at the same index, then
                            // chained. FallSegments is filled only once all three steps have
                            // succeeded.
                            var segments = EmitFallEmitters(derivation, pass, lattice.Contributions[i]);
                            for (var k = 0; k < derivation.Falls.Count; k++)
                            {
                                derivation.Falls[k] = FieldLip(lattice, mesh, i, derivation.Falls[k], segments[k]);
                            }

                            MergeChains(lattice, mesh, i, derivation.Falls, segments);

                            derivation.FallSegments.AddRange(segments);
                        }
                        catch (Exception)
                        {
                            // falls that could not be cut are dropped whole; nothing
                            // half-lipped survives to be drawn or laid as pressure
                            derivation.Falls.Clear();
                            derivation.FallDrops.Clear();
                            derivation.FallSegments.Clear();
                        }
                    }

                    // Levels are re-read from the field at the shape's samples, and the shape is
                    // kept for routing.
                    var shape = RiverShape.FromDocument(document);
                    derivation.RiverLevels = FieldLevels(lattice, i, shape.Samples);
                    shapes[i] = shape;
                }
            }

            // all the surfaces and lips are final: route the flow over them
            FlowRouting.Result routing;
            try
            {
                // Routing runs only after every plan's surfaces, falls and levels are final.
                routing = Route(lattice, derivations, shapes, oceanLevel);
            }
            catch (Exception)
            {
                // a water that cannot be routed keeps no map rather than an inconsistent one
                routing = null;
            }

            // Every plan of the component receives the same routing result, or null.
            for (var i = 0; i < lattice.Plans.Count; i++)
            {
                if (derivations.TryGetValue(lattice.Plans[i].PlanId, out var derivation))
                {
                    derivation.Routing = routing;
                }
            }
        }

        // The flow map, one pass per component, over the lattice the heights came from.
        static FlowRouting.Result Route(SurfaceLattice lattice,
            Dictionary<Guid, Derivation> derivations, RiverShape[] shapes, float oceanLevel)
        {
            // Only rivers take part; lakes enter routing only through the lattice.
            var rivers = new List<FlowRouting.RiverInput>();
            for (var i = 0; i < lattice.Plans.Count; i++)
            {
                var document = lattice.Plans[i];
                if (document.Kind == PlanKind.Lake)
                {
                    continue;
                }

                derivations.TryGetValue(document.PlanId, out var derivation);
                var shape = shapes[i] ?? RiverShape.FromDocument(document);
                // Fall drops and levels come from the derivation when there is one; otherwise
                // levels are read from the field at the shape's samples.
                var levels = derivation?.RiverLevels ?? FieldLevels(lattice, i, shape.Samples);

                var knots = new List<Float3>(document.Knots.Count);
                foreach (var knot in document.Knots)
                {
                    knots.Add(knot.Pos);
                }

                var onSegment = LevelProfile.SampleSegmentsAlong(knots, document.IsClosed,
                    shape.Samples, out _);
                rivers.Add(new FlowRouting.RiverInput
                {
                    Plan = i,
                    Samples = shape.Samples,
                    HalfWidths = shape.HalfWidths,
                    Levels = levels,
                    Enabled = LevelProfile.FlowEnabled(document, onSegment, oceanLevel),
                    Falls = derivation != null ? derivation.FallDrops : null,
                    SampleSegments = onSegment
                });
            }

            return FlowRouting.Build(lattice, rivers);
        }

        // Each reach's levels are read from the final field geometry, never re-interpolated
        // by a second method.
        static float[] FieldLevels(SurfaceLattice lattice, int plan, List<Float3> samples)
        {
            var contribution = lattice.Contributions[plan];
            var levels = new float[samples.Count];
            for (var i = 0; i < samples.Count; i++)
            {
                // the sample's station and the level the field was contributed at there
                var u = contribution.SampleStation(i);
                var expected = contribution.LevelAt(u);
                // A station outside every reach gives a negative reach, which also takes the
                // fallback below.
                var reach = contribution.Locate(u, out _);

                // where the field cannot be sampled, the contributed level less the contact sink
                levels[i] = reach >= 0 && SurfaceMesher.TrySample(lattice, samples[i].X, samples[i].Z,
                    plan, reach, expected, out var field, out _)
                    ? field
                    : expected - contribution.ContactSinkAt(u);
            }

            return levels;
        }

        // The slowest current over the few samples upstream of the lip; 0.4 when none is read.
        static float ApproachSpeed(FlowField.Result routed, FlowField.Drop drop, int count, bool closed)
        {
            var current = float.PositiveInfinity;
            var station = drop.TopSample;
            // Steps upstream, against Downstream, for at most three samples from the top sample.
            // With Downstream 1 and top sample 5 it reads samples 4, 3 and 2. It stops early at an
            // open river's end or when a closed river wraps back to the drop's own samples.
            for (var step = 0; step <= 2; step++)
            {
                var next = StepAlong(station, -drop.Downstream, count, closed);
                if (next < 0 || next == drop.TopSample || next == drop.BottomSample)
                {
                    break;
                }

                current = Math.Min(current, routed.Speeds[next]);
                station = next;
            }

            return float.IsPositiveInfinity(current) ? 0.4f : current;
        }

        static int StepAlong(int index, int delta, int count, bool closed)
        {
            // A closed river wraps both ways: index 0 with delta -1 over 10 samples gives ((-1 %
            // 10) + 10) % 10 = 9. An open river returns -1 past either end.
            var next = index + delta;
            if (closed)
            {
                return ((next % count) + count) % count;
            }

            return next >= 0 && next < count ? next : -1;
        }

        // --- cascades as real surface ---
        //
        // A fall is rebuilt on the field's own break: its lip is the channel's cross-section
        // at the break, its drape the field's grid, and its foot the lower reach's field
        // height at the drop's own position.
        static FallEmitter FieldLip(SurfaceLattice lattice, SurfaceMesher.Result mesh, int plan,
            FallEmitter fall, int segment)
        {
            // A break with the fall's plan and segment is required. Without one, frame stays null,
            // the next line throws, and ApplySurfaceField clears that river's falls.
            SurfaceLattice.FallFrame frame = null;
            foreach (var candidate in lattice.Breaks)
            {
                if (candidate.Plan == plan && candidate.Segment == segment)
                {
                    frame = candidate;
                    break;
                }
            }

            // The lip is re-cut across the channel at the break's own lip station and height.
            CrossSection(lattice.Contributions[plan], frame.LipStation,
                frame.Lip.Y, out var left, out var right);

            // which left/right is the pool's run, not the knot vector's: with a reversed
            // orientation the two disagree
            var straight = DistanceXZ(left, fall.LipLeft) + DistanceXZ(right, fall.LipRight);
            var swapped = DistanceXZ(left, fall.LipRight) + DistanceXZ(right, fall.LipLeft);
            var lipLeft = straight <= swapped ? left : right;
            var lipRight = straight <= swapped ? right : left;

            var drape = OrientedDrape(lattice, frame, lipLeft, lipRight, out var columns);
            // Each lip end takes its height from the drape's first row, the left end from column 0
            // and the right end from the last column.
            lipLeft = new Float3(lipLeft.X, drape[0].Y, lipLeft.Z);
            lipRight = new Float3(lipRight.X, drape[columns - 1].Y, lipRight.Z);

            var drapeLip = Float3.Lerp(lipLeft, lipRight, 0.5f);
            // The foot height is sampled on the break's lower reach at the old foot's XZ, starting
            // from the old pool level and falling back to it.
            var footY = FieldHeight(lattice, plan, frame.LowerReach,
                new Float3(fall.Foot.X, fall.PoolLevel, fall.Foot.Z));
            var drapeFoot = new Float3(fall.Foot.X, footY, fall.Foot.Z);
            var sheet = SheetDirection(lipLeft, lipRight, fall.Direction);
            var footRun = Math.Max(0f, (drapeFoot.X - drapeLip.X) * sheet.X + (drapeFoot.Z - drapeLip.Z) * sheet.Z);

            // LowerWater needs the new frame, so a temporary emitter carries the rebuilt geometry
            // before the final emitter is built with the water it finds.
            var water = LowerWater(mesh, new FallEmitter(fall.Zone, drapeFoot, drapeLip, fall.Direction,
                fall.HalfWidth, drapeLip.Y - footY, lipLeft, lipRight, fall.ApproachSpeed, footRun, footY,
                drape, columns, null),
                drapeLip.Y);
            var rendered = new FallEmitter(fall.Zone, drapeFoot, drapeLip, fall.Direction, fall.HalfWidth,
                drapeLip.Y - footY, lipLeft, lipRight, fall.ApproachSpeed, footRun, footY, drape, columns, water);

            // BackToBack marks whether the fall feeds, or is fed by, another break of the same
            // plan.
            BackToBack(lattice, frame, out var f1, out var f2);

            rendered.FeedsFall = f1;
            rendered.FedByFall = f2;
            rendered.LipChain = SurfaceMesher.LipChain(lattice, frame.Break);
            return rendered;
        }

        static void BackToBack(SurfaceLattice lattice, SurfaceLattice.FallFrame fall,
            out bool feeds, out bool fed)
        {
            // Only breaks of the same plan are compared, within ChainStations. A break whose lip
            // station is 40.5 counts as fed by this fall when this fall's foot station lies
            // between 39.5 and 41.5.
            feeds = false;
            fed = false;
            foreach (var other in lattice.Breaks)
            {
                if (ReferenceEquals(other, fall) || other.Plan != fall.Plan)
                {
                    continue;
                }

                feeds |= Math.Abs(other.LipStation - fall.FootStation) <= FallEmitter.ChainStations;
                fed |= Math.Abs(other.FootStation - fall.LipStation) <= FallEmitter.ChainStations;
            }
        }
    }
}
