/*
 * Turns a set of plan documents into a per-zone shore model. Build groups the documents into
 * components, checks each component's surface lattice and caches it. It then derives the shore
 * bodies that carve, paint or only scatter, and files them into zones in a fixed fold order. Each
 * zone gets a carve/paint fold list and, separately, a scatter list, each with a hash key built
 * from every input that can change that zone's output, so ChangedZones and ChangedScatterZones can
 * compare two worlds zone by zone. CarveZone, PaintZone and WaterZone fold per-body tiles, fetched
 * through Tile and the shared ShoreCache, into 65 × 65 grids, while CarveRegion does the same for
 * any rectangle without the cache. Failures during Build are collected in Failures rather than
 * ending the build.
 */
namespace RiversAndLakes.Core {

    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The world's own lists, dictionaries and TileCount are filled only inside Build; every public
    /// query afterwards just reads them.
    /// </summary>
    public sealed class ShoreWorld {

        /// <summary>
        /// A world with no zones, no bodies and no hill; Changed uses it for a null side, so every
        /// zone of the other world is reported.
        /// </summary>
        public static ShoreWorld Empty { get; } =
            new ShoreWorld (0f, new ShoreCache (1, 1, 1), null);

        /// <summary>
        /// Shared empty array returned by the list queries for a zone with no slot.
        /// </summary>
        static readonly ShoreFoldEntry[] NoEntries = new ShoreFoldEntry[0];
        /// <summary>
        /// Offset basis and prime for the xor-then-multiply byte hash that every Mix overload
        /// applies.
        /// </summary>
        const ulong FnvOffset = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// Carve/paint fold list plus its key for each zone in `zones`; its keys are never zero, so
        /// ZoneKey's 0 means "no slot".
        /// </summary>
        readonly Dictionary<ShoreZone, ZoneSlot> slots =
            new Dictionary<ShoreZone, ZoneSlot> ();
        /// <summary>
        /// Scatter list plus key for each zone left in `scatterZones` once Build ends.
        /// </summary>
        readonly Dictionary<ShoreZone, ScatterSlot> scatterSlots =
            new Dictionary<ShoreZone, ScatterSlot> ();
        /// <summary>
        /// During Build this first holds candidate zones; it is then replaced by the zones that
        /// kept at least one scatter entry, in CompareZones order as Changed's merge needs.
        /// </summary>
        readonly List<ShoreZone> scatterZones = new List<ShoreZone> ();
        readonly List<ShoreComponent> components = new List<ShoreComponent> ();
        /// <summary>
        /// Only bodies that carve or paint, sorted by plan id; bodies kept for scattering alone are
        /// not stored here.
        /// </summary>
        readonly List<ShoreWorldBody> bodies = new List<ShoreWorldBody> ();
        /// <summary>
        /// Zones reached by at least one carving or painting body, sorted by CompareZones.
        /// </summary>
        readonly List<ShoreZone> zones = new List<ShoreZone> ();
        readonly List<PlanVolumes.ComponentFailure> failures =
            new List<PlanVolumes.ComponentFailure> ();

        /// <summary>
        /// Private, so worlds come only from Build or Empty.
        /// </summary>
        ShoreWorld (float oceanLevel, ShoreCache cache, Func<float, float, float> hill) {
            OceanLevel = oceanLevel;
            Cache = cache;
            Hill = hill;
        }

        public float OceanLevel { get; }

        public ShoreCache Cache { get; }

        public Func<float, float, float> Hill { get; }

        public IReadOnlyList<ShoreComponent> Components { get { return components; } }

        public IReadOnlyList<ShoreWorldBody> Bodies { get { return bodies; } }

        /// <summary>
        /// True when at least one zone kept a scatter list.
        /// </summary>
        public bool Scatters { get { return scatterZones.Count > 0; } }

        public IReadOnlyList<ShoreZone> Zones { get { return zones; } }

        public IReadOnlyList<PlanVolumes.ComponentFailure> Failures { get { return failures; } }

        /// <summary>
        /// Sum of fold-list lengths over all zones, so a body reaching three zones counts three
        /// times.
        /// </summary>
        public int TileCount { get; private set; }

        /// <summary>
        /// Orders by Z first, then X: zone (5, 0) sorts before (0, 1).
        /// </summary>
        public static int CompareZones (ShoreZone a, ShoreZone b) {
            int z = a.Z.CompareTo (b.Z);
            return z == 0 ? a.X.CompareTo (b.X) : z;
        }

        /// <summary>
        /// A body's reach in world units is its jitter reach plus a fixed margin; JitterReach 10
        /// gives 48 + 10 + 4 = 62.
        /// </summary>
        public static float ReachOf (ShoreBody body) {
            return 48f + body.Profile.JitterReach + 4f;
        }

        /// <summary>
        /// Builds in four passes: components and their lattices, bodies per lattice plan, one
        /// carve/paint fold list per zone, then the scatter lists that merge scatter-only bodies
        /// into those fold lists. Exceptions from a single component or body are recorded in
        /// failures, and that part is left out.
        /// </summary>
        public static ShoreWorld Build (IReadOnlyList<PlanDocument> documents,
         Func<Guid, SurfaceLattice> latticeOf, float oceanLevel, ShoreCache cache = null,
         Func<float, float, float> hill = null) {
            if (documents == null) throw new ArgumentNullException ("documents");
            if (latticeOf == null) throw new ArgumentNullException ("latticeOf");
            // Without a cache argument the world gets a fresh cache, so nothing is reused from an
            // earlier build.
            var world = new ShoreWorld (oceanLevel,
                cache ?? new ShoreCache (1024, 256, 512),
                hill);
            // Null documents are skipped; for a repeated plan id the later document wins.
            var planById = new Dictionary<Guid, PlanDocument> ();
            foreach (var doc in documents) {
                if (doc != null) planById[doc.PlanId] = doc;
            }
            var groups = PlanVolumes.Components (documents);
            var contactGroup = LiquidContacts.Find (documents, oceanLevel);
            // The cache is sized to the component and plan counts before any lookups go through
            // it.
            world.Cache.Fit (groups.Count, planById.Count);
            // Maps each zone to the components touching it, paired with the index of that zone in
            // the component's zone set; the index selects the component's box in HasColumn.
            var byZone = new Dictionary<ShoreZone, List<(ShoreComponent, int)>> ();
            // Components whose lattice has contacts; their seams can reach windows that their zone
            // boxes do not, so WindowComponents tests them separately.
            var seamed = new List<ShoreComponent> ();
            foreach (var group in groups) {
                SurfaceLattice lattice = null;
                var members = new List<PlanDocument> (group.Count);
                foreach (var id in group) members.Add (planById[id]);
                var zones = ShoreCellZones.None;
                try {
                    // Takes the first non-null lattice among the group's plans; once one is found,
                    // the `??` stops further latticeOf calls.
                    foreach (var id in group) lattice = lattice ?? latticeOf (id);
                    var meaning = LiquidContacts.Of (contactGroup, members);
                    // The key stays 0 when there is no lattice; it is only read below when a
                    // lattice exists.
                    var key = lattice == null ? 0UL :
                        ComponentKey (members, oceanLevel, true, meaning);
                    // A lattice not built from these exact documents is rejected by throwing,
                    // which the catch below turns into a recorded failure.
                    if (lattice != null && !IsLatticeOf (lattice, members, oceanLevel, key,
                        meaning)) {
                        throw new InvalidOperationException ("the component's lattice was " +
                            "not built from the component's documents");
                    }
                    if (lattice != null) zones = world.Cache.Zones (key, lattice);
                } catch (Exception error) {
                    // Any failure leaves the component without a lattice or zones, but it is still
                    // added to `components`.
                    lattice = null;
                    zones = ShoreCellZones.None;
                    world.failures.Add (new PlanVolumes.ComponentFailure {
                        Plans = new List<Guid> (group), Error = error
                    });
                }
                // The key is recomputed with `derived` telling whether a lattice survived, so a
                // failed component never shares a key with a successful build of the same
                // documents.
                var component = new ShoreComponent (ComponentKey (members, oceanLevel,
                    lattice != null, LiquidContacts.Of (contactGroup, members)), lattice,
                    group, zones);
                world.components.Add (component);
                // Listed as seamed only when the lattice has at least one contact.
                if (lattice != null && lattice.Contacts.Count > 0) seamed.Add (component);
                // Registers the component under each of its zones; a component with no lattice has
                // no zones and is never indexed.
                for (int k = 0; k < zones.Zones.Length; k++) {
                    List<(ShoreComponent, int)> list;
                    if (!byZone.TryGetValue (zones.Zones[k], out list)) {
                        byZone.Add (zones.Zones[k], list = new List<(ShoreComponent, int)> ());
                    }
                    list.Add ((component, k));
                }
            }

            var bodies = new List<ShoreWorldBody> ();
            // Only components with a lattice yield bodies; lattice plan i is the body's index into
            // that lattice.
            foreach (var component in world.components) {
                var lattice = component.Lattice;
                if (lattice == null) continue;
                for (int i = 0; i < lattice.Plans.Count; i++) {
                PlanDocument current, document;
                // Prefers the caller's current document for the plan, falling back to the copy the
                // lattice holds.
                current = planById.TryGetValue (lattice.Plans[i].PlanId, out document) ?
                    document : lattice.Plans[i];
                // "Carves" here covers painting too: either flag sends the body to the fold lists.
                var carves = current.ShoreEnabled || current.PaintGround;
                var water = Liquids.Canonical (current.Liquid) == Liquid.Water;
                // A body that neither carves nor paints is kept only as water with reeds; for
                // example, water with Reeds 0 and both flags off is skipped.
                if (!carves && !(water && current.Shore.Clamped ().Reeds > 0f)) continue;
                ShoreCache.BodyPart value;
                try {
                    // The body part is cached under the component key, the lattice plan index and
                    // the clamped settings.
                    value = world.Cache.Body (component.Key, lattice, i,
                        current.Shore.Clamped ());
                } catch (Exception error) {
                    // A failing body records only its own plan and is skipped; the rest of the
                    // component still goes on.
                    world.failures.Add (new PlanVolumes.ComponentFailure {
                        Plans = new List<Guid> { current.PlanId }, Error = error
                    });
                    continue;
                }
                var entry = new ShoreWorldBody (value.Body, component, value.Reach,
                    current.ShoreEnabled, current.PaintGround, water);
                (carves ? world.bodies : bodies).Add (entry);
            }
            }
            // Plan-id order makes ListsByZone fill each zone's list deterministically before
            // CompareFold sorts it.
            world.bodies.Sort ((a, b) => a.Body.PlanId.CompareTo (b.Body.PlanId));
            // Fills `world.zones` with every zone any carving or painting body reaches.
            var listsByZone = ListsByZone (world.bodies, world.zones);
            foreach (var zone in world.zones) {
                var list = listsByZone[zone];
                // Fold order: lakes first, then plan id; CarveZone, PaintZone and WaterZone apply
                // the bodies in this order.
                list.Sort (CompareFold);
                var zoneFoldList = new ShoreFoldEntry[list.Count];
                // The zone key hashes the entry count and, per entry, its plan id, flags, shape
                // settings, seed and tile inputs, so any change to these changes the key.
                ulong zoneFoldKey = FnvOffset;
                zoneFoldKey = Mix (zoneFoldKey, list.Count);
                for (int i = 0; i < list.Count; i++) {
                    var entry = list[i];
                    var window = WindowComponents (entry.Body, zone, byZone, seamed);
                    // Each entry stores the components its window overlaps and a tile key covering
                    // the body, the zone, those components and whether a hill is set.
                    zoneFoldList[i] = new ShoreFoldEntry (entry, zone,
                        TileKey (entry, zone, window, world.Hill != null), window);
                    var settings = entry.Body.Settings;
                    zoneFoldKey = Mix (zoneFoldKey, entry.Body.PlanId);
                    zoneFoldKey = Mix (zoneFoldKey, (entry.Carves ? 1 : 0) |
                        (entry.Paints ? 2 : 0));
                    zoneFoldKey = Mix (zoneFoldKey, FloatBits (settings.Depth));
                    zoneFoldKey = Mix (zoneFoldKey, FloatBits (settings.Jitter));
                    zoneFoldKey = Mix (zoneFoldKey, FloatBits (settings.Slope));
                    zoneFoldKey = Mix (zoneFoldKey, FloatBits (settings.BankHeight));
                    zoneFoldKey = Mix (zoneFoldKey, FloatBits (settings.BankVariation));
                    zoneFoldKey = Mix (zoneFoldKey, FloatBits (settings.Bends));
                    zoneFoldKey = Mix (zoneFoldKey, FloatBits (settings.PaintWidth));
                    zoneFoldKey = Mix (zoneFoldKey, settings.Seed);
                    zoneFoldKey = Mix (zoneFoldKey, zoneFoldList[i].Tile.Inputs);
                }
                // Zero is kept free to mean "no slot" in ZoneKey.
                zoneFoldKey = zoneFoldKey == 0 ? 1 : zoneFoldKey;
                world.slots.Add (zone, new ZoneSlot (zoneFoldList, zoneFoldKey));
                // TileCount grows by one per fold entry.
                world.TileCount += zoneFoldList.Length;
            }

            // Plan-id order for scatter-only bodies, matching the carve pass above.
            bodies.Sort ((a, b) => a.Body.PlanId.CompareTo (b.Body.PlanId));
            var scatterZones = new List<ShoreZone> ();
            var scatterListsByZone = ListsByZone (bodies, scatterZones);
            // Candidates are every carve zone plus each zone reached only by scatter-only bodies.
            world.scatterZones.AddRange (world.zones);
            foreach (var zone in scatterZones) {
                if (!world.slots.ContainsKey (zone)) world.scatterZones.Add (zone);
            }
            world.scatterZones.Sort (CompareZones);
            var readyZones = new List<ShoreZone> (world.scatterZones.Count);
            foreach (var zone in world.scatterZones) {
                // A zone without carving bodies starts from the empty list; in that case
                // `carveZone` stays null.
                ShoreFoldEntry[] carveList =
                    world.slots.TryGetValue (zone, out var carveZone) ?
                        carveZone.Entries : NoEntries;
                List<ShoreWorldBody> scatterList;
                scatterList = scatterListsByZone.TryGetValue (zone, out scatterList) ?
                    scatterList : null;
                var list = carveList;
                // Two-way merge of lists that are both in CompareFold order, so the result keeps
                // that order without a re-sort.
                if (scatterList != null) {
                    scatterList.Sort (CompareFold);
                    list = new ShoreFoldEntry[carveList.Length + scatterList.Count];
                    int carveIndex = 0, scatterIndex = 0;
                    for (int i = 0; i < list.Length; i++) {
                        // On a CompareFold tie the carve entry goes first, since the scatter entry
                        // needs a strict `< 0`.
                        if (scatterIndex < scatterList.Count && (carveIndex >= carveList.Length ||
                         CompareFold (scatterList[scatterIndex], carveList[carveIndex].Body) < 0)) {
                            var body = scatterList[scatterIndex++];
                            var window = WindowComponents (body.Body, zone, byZone, seamed);
                            list[i] = new ShoreFoldEntry (body, zone, TileKey (body, zone,
                                window, world.Hill != null), window);
                        } else {
                            list[i] = carveList[carveIndex++];
                        }
                    }
                }
                // Entries whose body does not scatter are dropped; the copy is made only when at
                // least one must go.
                if (Array.Exists (list, e => !e.Body.Scatters))
                    list = Array.FindAll (list, e => e.Body.Scatters);
                // Zones with nothing to scatter get no slot and are left out of the final
                // scatterZones.
                if (list.Length == 0) continue;
                var key = FnvOffset;
                key = Mix (key, list.Length);
                foreach (var entry in list) {
                    var body = entry.Body;
                    var settings = body.Body.Settings;
                    key = Mix (key, body.Body.PlanId);
                    key = Mix (key, FloatBits (settings.Reeds));
                    key = Mix (key, FloatBits (settings.Pebbles));
                    // A body that carves or paints already has its shape in the carve zone key
                    // mixed in below, so only scatter-only bodies hash their shape and tile inputs
                    // here.
                    if (!body.Carves && !body.Paints) {
                        key = Mix (key, FloatBits (settings.Depth));
                        key = Mix (key, FloatBits (settings.Jitter));
                        key = Mix (key, FloatBits (settings.Slope));
                        key = Mix (key, FloatBits (settings.BankHeight));
                        key = Mix (key, FloatBits (settings.BankVariation));
                        key = Mix (key, FloatBits (settings.Bends));
                        key = Mix (key, settings.Seed);
                        key = Mix (key, entry.Tile.Inputs);
                    }
                }
                // Mixing in the carve zone key makes the scatter key change whenever the zone's
                // carving changes.
                key = Mix (key, carveZone == null ? 0 : carveZone.Key);
                world.scatterSlots.Add (zone, new ScatterSlot (list, key));
                readyZones.Add (zone);
            }
            // Keeps only zones that got a slot, still in CompareZones order.
            world.scatterZones.Clear ();
            world.scatterZones.AddRange (readyZones);
            return world;
        }

        /// <summary>
        /// Groups bodies by each zone in their Reach, in the bodies' input order, and appends each
        /// zone to `zones` the first time it appears; only `zones` is sorted, and callers sort the
        /// lists.
        /// </summary>
        static Dictionary<ShoreZone, List<ShoreWorldBody>> ListsByZone (
         List<ShoreWorldBody> bodies, List<ShoreZone> zones) {
            var index = new Dictionary<ShoreZone, List<ShoreWorldBody>> ();
            foreach (var body in bodies) {
            foreach (var zone in body.Reach) {
                List<ShoreWorldBody> list;
                if (!index.TryGetValue (zone, out list)) {
                    index.Add (zone, list = new List<ShoreWorldBody> ());
                    zones.Add (zone);
                }
                list.Add (body);
            }
            }
            zones.Sort (CompareZones);
            return index;
        }


        /// <summary>
        /// Accepts the lattice only when its plans are exactly the admitted members, in the same
        /// order, and its own key matches the expected one.
        /// </summary>
        internal static bool IsLatticeOf (SurfaceLattice lattice, List<PlanDocument> members,
         float oceanLevel, ulong key, IReadOnlyList<LiquidContact> contacts) {
            var expected = members.FindAll (SurfaceLattice.Admits);
            if (expected.Count != lattice.Plans.Count) return false;
            for (int i = 0; i < expected.Count; i++) {
                if (expected[i].PlanId != lattice.Plans[i].PlanId) return false;
            }
            // When some members are not admitted, the precomputed key covers documents the lattice
            // never held, so both sides are rehashed over the admitted subset.
            if (expected.Count != members.Count) {
                return ComponentKey (lattice.Plans, oceanLevel, true, lattice.Contacts) ==
                    ComponentKey (expected, oceanLevel, true, contacts);
            }
            return ComponentKey (lattice.Plans, oceanLevel, true, lattice.Contacts) == key;
        }

        // Lakes before other bodies, then by plan id.
        static int CompareFold (ShoreWorldBody a, ShoreWorldBody b) {
            var left = a.Body.Kind == PlanKind.Lake ? 0 : 1;
            var right = b.Body.Kind == PlanKind.Lake ? 0 : 1;
            return left == right ?
                a.Body.PlanId.CompareTo (b.Body.PlanId) : left.CompareTo (right);
        }

        /// <summary>
        /// Same key as the four-argument form with no contacts.
        /// </summary>
        public static ulong ComponentKey (IReadOnlyList<PlanDocument> members,
            float oceanLevel, bool derived) {
            return ComponentKey (members, oceanLevel, derived, null);
        }

        /// <summary>
        /// Hashes ocean level, the derived flag and, in plan-id order, every document field listed
        /// below, so input order does not change the key; the result is never 0.
        /// </summary>
        public static ulong ComponentKey (IReadOnlyList<PlanDocument> members,
         float oceanLevel, bool derived, IReadOnlyList<LiquidContact> contacts) {
            if (members == null) throw new ArgumentNullException ("members");
            var ordered = new List<PlanDocument> (members);
            ordered.Sort ((a, b) => a.PlanId.CompareTo (b.PlanId));
            ulong h = FnvOffset;
            // Floats are hashed by bit pattern, so 0f and -0f give different keys.
            h = Mix (h, FloatBits (oceanLevel));
            h = Mix (h, derived ? 1 : 0);
            h = Mix (h, ordered.Count);
            foreach (var doc in ordered) {
                h = Mix (h, doc.PlanId);
                h = Mix (h, (int) doc.Kind);
                h = Mix (h, (int) Liquids.Canonical (doc.Liquid));
                h = Mix (h, FloatBits (doc.HalfWidth));
                // Only whether the revision is zero is hashed, not its value.
                h = Mix (h, doc.Revision == 0 ? 1 : 0);
                h = Mix (h, doc.Knots.Count);
                foreach (var knot in doc.Knots) {
                    h = Mix (h, knot.Pos);
                    // An absent width mixes -1 and flag 0, a present width its bits and flag 1, so
                    // absent and present can never collide through the value alone.
                    h = Mix (h, knot.Width.HasValue ? FloatBits (knot.Width.Value) : -1);
                    h = Mix (h, knot.Width.HasValue ? 1 : 0);
                    h = Mix (h, knot.Tension.HasValue ? FloatBits (knot.Tension.Value) : -1);
                    h = Mix (h, knot.Tension.HasValue ? 1 : 0);
                    h = Mix (h, knot.Underground ? 1 : 0);
                }
                h = Mix (h, doc.Falls.Count);
                foreach (var fall in doc.Falls) h = Mix (h, fall);
                h = Mix (h, doc.Levels.Count);
                foreach (var level in doc.Levels) h = Mix (h, FloatBits (level));
                h = Mix (h, doc.Connections.Count);
                foreach (var link in doc.Connections) {
                    h = Mix (h, link.OtherPlanId);
                    h = Mix (h, (int) link.Kind);
                    h = Mix (h, link.LocalPoint);
                    h = Mix (h, link.RemotePoint);
                }
            }
            // Appended only when present, so a component with no contacts keeps the
            // key the cache and the check above already trust.
            if (contacts != null && contacts.Count > 0) {
                h = Mix (h, contacts.Count);
                foreach (var contact in contacts) {
                    h = Mix (h, (int) contact.Hash);
                    h = Mix (h, (int) (contact.Hash >> 32));
                }
            }
            // Zero is remapped to 1, like the zone keys.
            return h == 0 ? 1 : h;
        }

        /// <summary>
        /// Reinterprets the float's IEEE bits as an int: 1f gives 0x3F800000.
        /// </summary>
        internal static unsafe int FloatBits (float value) {
            return *(int*) &value;
        }

        /// <summary>
        /// Mixes four bytes, low byte first.
        /// </summary>
        static ulong Mix (ulong h, int value) { return Mix (h, unchecked ((uint) value), 4); }

        /// <summary>
        /// Low 32 bits first, then high 32 bits.
        /// </summary>
        static ulong Mix (ulong h, ulong value) {
            return Mix (Mix (h, unchecked ((uint) value), 4),
                unchecked ((uint) (value >> 32)), 4);
        }

        /// <summary>
        /// X, then Y, then Z, each by bit pattern.
        /// </summary>
        static ulong Mix (ulong h, Float3 point) {
            return Mix (Mix (Mix (h, FloatBits (point.X)), FloatBits (point.Y)),
                FloatBits (point.Z));
        }

        /// <summary>
        /// Mixes all 16 bytes of the Guid in ToByteArray order.
        /// </summary>
        static ulong Mix (ulong h, Guid id) {
            foreach (byte b in id.ToByteArray ()) h = (h ^ b) * FnvPrime;
            return h;
        }

        /// <summary>
        /// Byte i is (value &gt;&gt; 8i) &amp; 0xFF: value 0x01020304 with 4 bytes mixes 04, 03,
        /// 02, 01.
        /// </summary>
        static ulong Mix (ulong h, uint value, int bytes) {
            for (int i = 0; i < bytes; i++) h = (h ^ ((value >> (8 * i)) & 0xFF)) * FnvPrime;
            return h;
        }

        /// <summary>
        /// Collects every zone within the body's reach, plus a fixed margin, of any lattice column
        /// the body owns, or of any contact seam it enters; the zones are returned sorted by
        /// CompareZones.
        /// </summary>
        internal static ShoreZone[] ReachZones (SurfaceLattice lattice, ShoreBody body) {
            var reach = ReachOf (body);
            var found = new HashSet<ShoreZone> ();
            // Remembers the last owned column so that consecutive cells of one column are expanded
            // only once.
            int pi = int.MinValue, pj = int.MinValue;
            for (int c = 0; c < lattice.CellCount; c++) {
            int i = lattice.CellI (c), j = lattice.CellJ (c);
            if (i == pi && j == pj || !ShoreCarve.Belongs (lattice, c, body.PlanIndex)) continue;
            pi = i; pj = j;
            Add (i + 0.5f, j + 0.5f, i + 0.5f, j + 0.5f);
            }
            // Seam parts of contacts this body enters widen the zone set beyond its own cells.
            foreach (var contact in lattice.Contacts) {
                if (contact.Entering != body.PlanId) continue;
                for (int i = 0; i < contact.SeamParts; i++) {
                    contact.SeamPart (i, out var start, out var end);
                    Add (start.X, start.Y, end.X, end.Y);
                }
            }
            var result = new List<ShoreZone> (found);
            result.Sort (CompareZones);
            return result.ToArray ();
            // Zone x is included when x × 64 lies within the padded span. A cell at i = 10 with
            // reach 62 covers 10.5 ± 94, which is ceil(-83.5 / 64) = -1 to floor(104.5 / 64) = 1,
            // so zones -1 through 1.
            void Add (float minX, float minZ, float maxX, float maxZ) {
                const float Span = 64f;
                int i0 = (int) Math.Ceiling ((minX - reach - 32f) / Span);
                int i1 = (int) Math.Floor ((maxX + reach + 32f) / Span);
                int j0 = (int) Math.Ceiling ((minZ - reach - 32f) / Span);
                int j1 = (int) Math.Floor ((maxZ + reach + 32f) / Span);
                for (int z = j0; z <= j1; z++) {
                for (int x = i0; x <= i1; x++) found.Add (new ShoreZone (x, z));
                }
            }
        }

        /// <summary>
        /// Finds the components whose columns or seams fall inside the body's window for this zone,
        /// widened by two columns below and one above, and sorts them into a fixed lattice order so
        /// tile keys stay stable.
        /// </summary>
        static ShoreComponent[] WindowComponents (
         ShoreBody body, ShoreZone zone,
         Dictionary<ShoreZone, List<(ShoreComponent, int)>> index, List<ShoreComponent> seamed) {
            ShoreWindow.WindowOf (body, zone, out int x0, out int z0, out int width);
            // For example, x0 = 64 and width 65 give columns 62 through 130.
            int i0 = x0 - 2, j0 = z0 - 2, i1 = x0 + width + 1, j1 = z0 + width + 1;
            var low = ShoreZone.Of (i0, j0);
            var high = ShoreZone.Of (i1, j1);
            var result = new List<ShoreComponent> ();
            for (int zz = low.Z; zz <= high.Z; zz++) {
            for (int zx = low.X; zx <= high.X; zx++) {
                if (!index.TryGetValue (new ShoreZone (zx, zz), out var list)) continue;
                foreach (var (component, slot) in list) {
                    // A component can be listed under several zones, so duplicates are skipped;
                    // Contains is a linear scan.
                    if (result.Contains (component)) continue;
                    if (HasColumn (component, slot, i0, j0, i1, j1)) result.Add (component);
                }
            }
            }
            // Seams are tested against the unwidened window, x0 through x0 + width - 1.
            foreach (var component in seamed) {
                if (result.Contains (component)) continue;
                if (ShoreWindow.SeamReaches (component.Lattice, x0, z0, x0 + width - 1,
                    z0 + width - 1)) result.Add (component);
            }
            // The sort makes the window order, and so the tile key and the lattice list Tile
            // builds, independent of discovery order.
            result.Sort ((a, b) => ShoreWindow.CompareLattices (a.Lattice, b.Lattice));
            return result.ToArray ();
        }

        /// <summary>
        /// Intersects the component's box for this zone slot (four ints per slot) with the window.
        /// It is true at once when the box lies wholly inside the window; otherwise it scans the
        /// overlap for any column with cells.
        /// </summary>
        static bool HasColumn (ShoreComponent component, int slot,
         int i0, int j0, int i1, int j1) {
            var boxes = component.Zones.Boxes;
            int ai0 = boxes[slot * 4], aj0 = boxes[slot * 4 + 1];
            int ai1 = boxes[slot * 4 + 2], aj1 = boxes[slot * 4 + 3];
            int x0 = Math.Max (ai0, i0), x1 = Math.Min (ai1, i1);
            int z0 = Math.Max (aj0, j0), z1 = Math.Min (aj1, j1);
            if (x0 > x1 || z0 > z1) return false;
            // For example, box (10, 10)–(20, 20) inside window (0, 0)–(100, 100) intersects to
            // itself and returns true without a scan.
            if (x0 == ai0 && z0 == aj0 && x1 == ai1 && z1 == aj1) return true;
            for (int j = z0; j <= z1; j++) {
            for (int i = x0; i <= x1; i++) {
                component.Lattice.ColumnCells (i, j, out int _, out int n);
                if (n > 0) return true;
            }
            }
            return false;
        }

        /// <summary>
        /// Hashes what one body's tile in one zone depends on: plan, zone, shape settings, its own
        /// component key, the window's component keys in order, and whether a hill is set.
        /// </summary>
        static ShoreTileKey TileKey (ShoreWorldBody body, ShoreZone zone,
            ShoreComponent[] window, bool hill) { unchecked {
            var settings = body.Body.Settings;
            ulong h = FnvOffset;
            h = Mix (h, body.Body.PlanId);
            h = Mix (h, zone.X);
            h = Mix (h, zone.Z);
            h = Mix (h, FloatBits (settings.Depth));
            h = Mix (h, FloatBits (settings.Jitter));
            h = Mix (h, FloatBits (settings.Slope));
            // Bends count by value only when jitter is positive; with Jitter 0, Bends 2 and Bends
            // 3 both mix 1.
            h = Mix (h, settings.Jitter > 0f ? FloatBits (settings.Bends) :
                settings.Bends > 0f ? 1 : 0);
            h = Mix (h, body.Component.Key);
            h = Mix (h, window.Length);
            foreach (var component in window) h = Mix (h, component.Key);
            h = Mix (h, hill ? 1 : 0);
            return new ShoreTileKey (body.Body.PlanId, zone, h);
        } }

        /// <summary>
        /// 0 means no fold list for the zone, since stored keys are never 0.
        /// </summary>
        public ulong ZoneKey (ShoreZone zone) {
            return slots.TryGetValue (zone, out var e) ? e.Key : 0UL;
        }

        public ulong ScatterKey (ShoreZone zone) {
            return scatterSlots.TryGetValue (zone, out var e) ? e.Key : 0UL;
        }

        /// <summary>
        /// Returns the stored array itself; missing zones give the shared empty array.
        /// </summary>
        public IReadOnlyList<ShoreFoldEntry> FoldList (ShoreZone zone) {
            return slots.TryGetValue (zone, out var e) ? e.Entries : NoEntries;
        }

        public IReadOnlyList<ShoreFoldEntry> ScatterList (ShoreZone zone) {
            return scatterSlots.TryGetValue (zone, out var e) ? e.Entries : NoEntries;
        }

        /// <summary>
        /// Builds the body's tile from its window's lattices, in window order. Blocks of window
        /// lattices are cached per component key, and any other lattice is sampled uncached; the
        /// world's Hill is used.
        /// </summary>
        public ShoreCarveField Tile (ShoreFoldEntry entry) {
            if (entry == null) throw new ArgumentNullException ("entry");
            var window = entry.Window;
            var lattices = new List<SurfaceLattice> (window.Count);
            foreach (var component in window) lattices.Add (component.Lattice);
            return ShoreWindow.TileOf (entry.Body.Body, entry.Zone, lattices,
                (lattice, zone) => {
                    // Matches the lattice with `==` to find the component whose key caches it.
                    foreach (var component in window) {
                        if (component.Lattice == lattice)
                            return Cache.Block (component.Key, lattice, zone);
                    }
                    return ShoreLayerBlock.Sample (lattice, zone);
                }, Hill);
        }

        /// <summary>
        /// Tile for a zone with nothing in it: every cell foreign, water NaN, signed distance 0,
        /// and each shore point on the cell itself.
        /// </summary>
        public static ShoreCarveField EmptyTile (ShoreZone zone) {
            const int Edge = 65, Count = Edge * Edge;
            var tile = new ShoreCarveField {
                X0 = zone.MinX, Z0 = zone.MinZ, Width = Edge, Height = Edge,
                Own = new bool[Count], Foreign = new bool[Count],
                FallFace = new bool[Count], Signed = new float[Count],
                ShoreX = new float[Count], ShoreZ = new float[Count],
                Water = new float[Count], Empty = true
            };
            for (int k = 0; k < Count; k++) {
                tile.Foreign[k] = true;
                tile.Water[k] = float.NaN;
                // Cell k sits at column k % 65 and row k / 65, so k = 66 gives (MinX + 1, MinZ +
                // 1).
                tile.ShoreX[k] = zone.MinX + k % Edge;
                tile.ShoreZ[k] = zone.MinZ + k / Edge;
            }
            return tile;
        }

        /// <summary>
        /// Returns the height change the zone's carving bodies make to `raw`, or null when the tile
        /// source returns null. Non-carving bodies are skipped, and an empty fold list gives all
        /// zeros.
        /// </summary>
        public float[] CarveZone (ShoreZone zone, float[] raw,
            Func<ShoreFoldEntry, ShoreCarveField> tiles = null,
            Func<float, float, float> hill = null) {
            if (raw == null || raw.Length != 4225)
                throw new ArgumentException ("a zone has 65 × 65 base heights", "raw");
            var list = FoldList (zone);
            var delta = new float[4225];
            if (list.Count == 0) return delta;
            var tile = new ShoreCarveField[list.Count];
            var owned = new List<Guid> (list.Count);
            // All tiles are fetched before any carving, so a null tile aborts before work is done.
            for (int k = 0; k < list.Count; k++) {
                var entry = list[k];
                if (!entry.Body.Carves) continue;
                var t = tiles != null ? tiles (entry) : Tile (entry);
                if (t == null) return null;
                tile[k] = t;
                // Only carving bodies with non-empty tiles count as owners in `belongs`.
                if (!t.Empty) owned.Add (entry.Body.Body.PlanId);
            }
            Func<Guid, bool> belongs = owned.Contains;
            // Carving works on a copy, so `raw` is left unchanged and stays the base for the
            // delta.
            var ground = (float[]) raw.Clone ();
            for (int k = 0; k < list.Count; k++) {
                // Bodies carve in fold order, each against the ground left by the previous ones;
                // the `hill` argument, not the world's Hill, goes to ShoreCarve.
                if (tile[k] != null)
                    Fold (ground, ShoreCarve.Build (tile[k], ground,
                        list[k].Body.Body.Settings, OceanLevel, hill, belongs).Delta);
            }
            // The delta is the total change: final ground minus raw.
            for (int i = 0; i < delta.Length; i++) delta[i] = ground[i] - raw[i];
            return delta;
        }

        // A zone's paint, folded in body order. `tiles` returning null for a body fails
        // the fold whole. The array is null when no body in the zone paints.
        public bool PaintZone (ShoreZone zone, Func<ShoreFoldEntry, ShoreCarveField> tiles,
            out float[] paint) {
            paint = null;
            var list = FoldList (zone);
            for (int k = 0; k < list.Count; k++) {
                var entry = list[k];
                if (!entry.Body.Paints) continue;
                var t = tiles != null ? tiles (entry) : Tile (entry);
                if (t == null) { paint = null; return false; }
                // Allocated at the first painting body, so it stays null when none paints while
                // the method still returns true.
                paint = paint ?? new float[4225];
                // The fold is told whether the body also carves.
                ShorePaint.Fold (paint, t, entry.Body.Body.Settings, entry.Body.Carves);
            }
            return true;
        }

        // A zone's water layer as the per-cell minimum of each body's water height, using
        // only the cells that body's tile owns. null when the zone holds no body.
        public bool WaterZone (ShoreZone zone, Func<ShoreFoldEntry, ShoreCarveField> tiles,
            out float[] water) {
            water = null;
            var list = FoldList (zone);
            for (int k = 0; k < list.Count; k++) {
                var t = tiles != null ? tiles (list[k]) : Tile (list[k]);
                if (t == null) { water = null; return false; }
                // NaN marks cells with no water yet.
                if (water == null) {
                    water = new float[4225];
                    for (int cell = 0; cell < water.Length; cell++) water[cell] = float.NaN;
                }
                for (int cell = 0; cell < water.Length; cell++) {
                    var value = t.Water[cell];
                    // Keeps the lower height. For a first value of 5, NaN < 5 is false, so 5 is
                    // stored; a later 3 replaces it, and a later 7 does not.
                    if (!t.Own[cell] || float.IsNaN (value) || water[cell] < value) continue;
                    water[cell] = value;
                }
            }
            return true;
        }

        /// <summary>
        /// Like CarveZone, but for any rectangle of `ground`. Fields come straight from ShoreWindow
        /// over every component lattice, and all carving bodies run in fold order without the
        /// cache.
        /// </summary>
        public float[] CarveRegion (int x0, int z0, int width, int height, float[] ground,
            Func<float, float, float> hill = null) {
            if (ground == null || ground.Length != width * height)
                throw new ArgumentException ("ground grid size mismatch", "ground");
            var lattices = new List<SurfaceLattice> ();
            foreach (var component in components) {
                if (component.Lattice != null) lattices.Add (component.Lattice);
            }
            // The Carves flag alone picks bodies here, so painting bodies that do not carve are
            // left out.
            var set = bodies.FindAll (body => body.Carves);
            set.Sort (CompareFold);
            var names = set.ConvertAll (body => body.Body.PlanId);
            // Unlike CarveZone, every carving body counts as an owner, whatever its field holds.
            Func<Guid, bool> belongs = names.Contains;
            var result = (float[]) ground.Clone ();
            foreach (var entry in set) {
                // The world's Hill shapes the field, while the `hill` argument goes to ShoreCarve.
                var field = ShoreWindow.Field (entry.Body, lattices, x0, z0,
                    width, height, true, Hill);
                Fold (result, ShoreCarve.Build (field, result,
                    entry.Body.Settings, OceanLevel, hill, belongs).Delta);
            }
            var delta = new float[result.Length];
            for (int i = 0; i < delta.Length; i++) delta[i] = result[i] - ground[i];
            return delta;
        }

        /// <summary>
        /// Adds delta into g in place; delta must be at least as long as g.
        /// </summary>
        static void Fold (float[] g, float[] delta) {
            for (int i = 0; i < g.Length; i++) g[i] += delta[i];
        }

        public static List<ShoreZone> ChangedZones (ShoreWorld before, ShoreWorld after) {
            return Changed (before, after, false);
        }

        public static List<ShoreZone> ChangedScatterZones (ShoreWorld before, ShoreWorld after) {
            return Changed (before, after, true);
        }

        // Merges both zone lists, each in `CompareZones` order: a zone on one side only,
        // or whose key differs between the two, is reported.
        static List<ShoreZone> Changed (ShoreWorld before, ShoreWorld after, bool scatter) {
            // A null world reads as one without zones, so every zone of the other side is
            // reported.
            before = before ?? Empty;
            after = after ?? Empty;
            var left = scatter ? before.scatterZones : before.zones;
            var right = scatter ? after.scatterZones : after.zones;
            var result = new List<ShoreZone> ();
            int i = 0, j = 0;
            // For left (0, 0), (1, 0) and right (1, 0), (2, 0): (0, 0) and (2, 0) are reported,
            // and (1, 0) only when its keys differ.
            while (i < left.Count || j < right.Count) {
                int order = i >= left.Count ? 1 : j >= right.Count ? -1 :
                    CompareZones (left[i], right[j]);
                if (order < 0) { result.Add (left[i]); i = i + 1; continue; }
                if (order > 0) { result.Add (right[j]); j = j + 1; continue; }
                var zone = right[j];
                if (scatter ? before.ScatterKey (zone) != after.ScatterKey (zone) :
                    before.ZoneKey (zone) != after.ZoneKey (zone)) result.Add (zone);
                i = i + 1; j = j + 1;
            }
            return result;
        }

        /// <summary>
        /// One zone's carve/paint fold list and its hash key, stored as given; Build has already
        /// remapped zero.
        /// </summary>
        sealed class ZoneSlot {

            public ZoneSlot (ShoreFoldEntry[] entries, ulong key) {
                Entries = entries;
                Key = key;
            }

            public ShoreFoldEntry[] Entries { get; }

            public ulong Key { get; }
        }

        /// <summary>
        /// One zone's scatter list and its hash key.
        /// </summary>
        sealed class ScatterSlot {

            public ScatterSlot (ShoreFoldEntry[] entries, ulong key) {
                Entries = entries;
                // Zero is remapped to 1, so ScatterKey's 0 still means "no slot".
                Key = key == 0 ? 1 : key;
            }

            public ShoreFoldEntry[] Entries { get; }

            public ulong Key { get; }
        }
    }
}
