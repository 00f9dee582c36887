/*
 * Builds, from plan documents and their lattices, an index of the shore bodies that carve, paint
 * or scatter on each 64 m zone, with hash keys that let callers tell which zones changed between
 * two builds. Build groups documents into components and defers those touching pending plans into
 * a grid of pending boxes. For the rest it resolves a lattice and zone cells, then files every
 * qualifying plan as a body under each zone it reaches. Fold slots are built before scatter slots
 * because each scatter key mixes in its zone's fold key. CarveZone, PaintZone and WaterZone fetch
 * and combine tiles for a zone's fold entries, IsSettled consults the pending grid, and
 * ChangedZones diffs two worlds' keys.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// The immutable publication of the derived shore layers for the whole
    /// scene: built once per version by `Build`, everything else reads it.
    /// Worlds never mutate after `Build` returns.
    public sealed class ShoreWorld
    {
        /// <summary>
        /// Widest Margin of any fold or scatter-only body, set once in Build; IsSettledArea widens
        /// its pending query by it.
        /// </summary>
        private int bodyMargin;
        /// <summary>
        /// The 64-bit FNV-1a offset basis and prime; every key in this class starts from the basis
        /// and folds bytes through the prime in Mix.
        /// </summary>
        private const ulong FnvOffset = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;
        /// <summary>
        /// Per-zone fold entries with their zone key, one slot for each zone in zones; a slot can
        /// be the very instance the previous world held when its zone was carried over.
        /// </summary>
        private readonly Dictionary<ShoreZone, ZoneSlot> slots =
            new Dictionary<ShoreZone, ZoneSlot>();
        /// <summary>
        /// Per-zone scatter entries and scatter key, filled only after all fold slots exist because
        /// each scatter key mixes in the zone's fold key.
        /// </summary>
        private readonly Dictionary<ShoreZone, ScatterSlot> scatterSlots =
            new Dictionary<ShoreZone, ScatterSlot>();
        /// <summary>
        /// Zones in CompareZones order; during Build it first gathers candidate zones, then is
        /// rebuilt to hold only zones that kept at least one scattering entry.
        /// </summary>
        private readonly List<ShoreZone> scatterZones = new List<ShoreZone>();
        /// <summary>
        /// Also holds deferred components and components whose derivation failed or found no
        /// lattice, all with a null Lattice, so readers check Lattice before use.
        /// </summary>
        private readonly List<ShoreComponent> components = new List<ShoreComponent>();

        /// Every component the world was built from, in build order.
        public IReadOnlyList<ShoreComponent> Components
        {
            get { return components; }
        }
        /// <summary>
        /// Only bodies that carve or paint; scatter-only bodies live solely inside scatter slots.
        /// </summary>
        private readonly List<ShoreWorldBody> bodies = new List<ShoreWorldBody>();

        /// Every body that applies (carves or paints), planId-sorted.
        public IReadOnlyList<ShoreWorldBody> Bodies
        {
            get { return bodies; }
        }
        /// <summary>
        /// Shared empty result for zones outside either index, so lookups of unknown zones allocate
        /// nothing.
        /// </summary>
        private static readonly ShoreFoldEntry[] NoEntries = new ShoreFoldEntry[0];
        /// Whether the version has any zone the scatter pass could read.
        public bool Scatters
        {
            get { return scatterZones.Count > 0; }
        }
        /// <summary>
        /// Filled by ListsByZone from the reach of the carving and painting bodies, so a zone
        /// appears only when at least one such body reaches it.
        /// </summary>
        private readonly List<ShoreZone> zones = new List<ShoreZone>();

        /// Every zone with a fold list, in zone order.
        public IReadOnlyList<ShoreZone> Zones
        {
            get { return zones; }
        }
        private readonly List<PlanVolumes.ComponentFailure> failures =
            new List<PlanVolumes.ComponentFailure>();

        /// The components and bodies whose derivation failed during `Build`.
        public IReadOnlyList<PlanVolumes.ComponentFailure> Failures
        {
            get { return failures; }
        }
        /// <summary>
        /// Spatial index over pendingBoxes; each box is inserted with its list position as its id,
        /// keeping grid and list in step. pendingBoxes.Count doubles as the nothing-pending fast
        /// check in the IsSettled methods.
        /// </summary>
        private readonly ReachGrid pending = new ReachGrid();
        private readonly List<ReachBox> pendingBoxes = new List<ReachBox>();

        /// <summary>
        /// World with no components, zones or pending boxes; Changed uses it in place of a null
        /// world, so every zone of the other world then reports as changed.
        /// </summary>
        public static ShoreWorld Empty { get; } =
            new ShoreWorld(0f, new ShoreCache(1, 1, 1), null);

        /// <summary>
        /// Private, so worlds come only from Build or Empty; Build fills the collections before
        /// returning the world.
        /// </summary>
        private ShoreWorld(float oceanLevel, ShoreCache cache, Func<float, float, float> hill)
        {
            OceanLevel = oceanLevel;
            Cache = cache;
            Hill = hill;
        }

        /// The ocean level the world was built at: the ocean-contact half of
        /// every component key.
        public float OceanLevel { get; }

        /// The surface cache the world was built over — the cache whose
        /// tables the tiles splice.
        public ShoreCache Cache { get; }

        /// The scene's ground function the world was built with.
        public Func<float, float, float> Hill { get; }

        /// Number of fold entries across all zones.
        public int TileCount { get; private set; }

        /// Number of zones whose slot was carried over from the previous world.
        public int KeptZones { get; private set; }

        /// Number of components deferred because one of their plans was pending.
        public int PendingComponents { get; private set; }

        /// Zone publication order: z, then x.
        public static int CompareZones(ShoreZone a, ShoreZone b)
        {
            // Example: zone (5, 0) sorts before (0, 1) because Z is compared first; equal Z falls
            // back to X.
            int c = a.Z.CompareTo(b.Z);
            return c != 0 ? c : a.X.CompareTo(b.X);
        }

        /// The derived reach of one body: the geometry's reach (48 m) plus
        /// its jitter reach plus the settlement band's 4 m.
        public static float ReachOf(ShoreBody body)
        {
            // Example: a profile with JitterReach 6 gives 48 + 6 + 4 = 58 m. ReachZones widens
            // each footprint by this plus half a zone.
            return 48f + body.Profile.JitterReach + 4f;
        }

        /// Build the world from the current documents and their lattices.
        /// Components with a pending plan are deferred and recorded as
        /// pending areas; zones that did not change since `previous` reuse
        /// its slots.
        public static ShoreWorld Build(
            IReadOnlyList<PlanDocument> documents,
            Func<Guid, SurfaceLattice> latticeOf,
            float oceanLevel,
            ShoreCache cache = null,
            Func<float, float, float> hill = null,
            IReadOnlyList<LiquidContact> contacts = null,
            ShoreWorld previous = null,
            ICollection<Guid> pending = null)
        {
            if (documents == null) throw new ArgumentNullException("documents");
            if (latticeOf == null) throw new ArgumentNullException("latticeOf");
            // Without a supplied cache a fresh one is made, which also rules out carrying zones
            // over below, since that needs the previous world's cache instance.
            ShoreWorld world = new ShoreWorld(
                oceanLevel, cache ?? new ShoreCache(1024, 256, 512), hill);
            // Lookup by planId for gathering members and for replacing a lattice's stored
            // documents later; null documents are skipped and a repeated planId keeps the last
            // document.
            Dictionary<Guid, PlanDocument> byId = new Dictionary<Guid, PlanDocument>();
            foreach (PlanDocument document in documents)
                if (document != null) byId[document.PlanId] = document;

            // Each inner list holds the planIds of one component. Contacts found here when none
            // are passed in are narrowed per component with LiquidContacts.Of.
            List<List<Guid>> components = PlanVolumes.Components(documents);
            contacts = contacts ?? LiquidContacts.Find(documents, oceanLevel);
            // Sizes the cache to the component and plan counts before any cache lookup below.
            world.Cache.Fit(components.Count, byId.Count);
            // The zone index, gathered while each component's tiles build —
            // one pass over the lattices, not a second one after.
            Dictionary<ShoreZone, List<(ShoreComponent, int)>> windowIndex = new Dictionary<ShoreZone, List<(ShoreComponent, int)>>();
            // Components with lattice contacts; WindowComponents checks them separately because
            // seams are not part of the zone cells.
            List<Seamed> seamed = new List<Seamed>();
            foreach (List<Guid> ids in components)
            {
                SurfaceLattice lattice = null;
                List<PlanDocument> members = new List<PlanDocument>(ids.Count);
                foreach (Guid id in ids) members.Add(byId[id]);
                ShoreCellZones zoneCells = ShoreCellZones.None;
                // A component is deferred whole when any of its plans is pending: it keeps no
                // lattice and no zone cells, gets both key flavours, and each member's box, grown
                // by 8 m, joins the pending grid so the IsSettled methods can refuse areas near
                // it.
                if (pending != null && pending.Count > 0 && ids.Exists(pending.Contains))
                {
                    List<LiquidContact> componentContacts = LiquidContacts.Of(contacts, members);
                    ShoreComponent deferred = new ShoreComponent(
                        ComponentKey(members, oceanLevel, false, componentContacts),
                        null,
                        ids,
                        ShoreCellZones.None,
                        ComponentKey(members, oceanLevel, true, componentContacts));
                    world.components.Add(deferred);
                    world.PendingComponents++;
                    foreach (PlanDocument member in members)
                    {
                        ReachBox box = ReachBox.Of(member).Grown(8f);
                        // The id passed to Insert is the box's index in pendingBoxes, read before
                        // the Add below.
                        world.pending.Insert(world.pendingBoxes.Count, 0, box);
                        world.pendingBoxes.Add(box);
                    }
                    continue;
                }
                try
                {
                    // latticeOf is asked per member until one answers; the first non-null lattice
                    // stands for the whole component. When none is found the component continues
                    // without a lattice, and no failure is recorded.
                    foreach (Guid id in ids)
                        if (lattice == null) lattice = latticeOf(id);
                    List<LiquidContact> componentContacts = LiquidContacts.Of(contacts, members);
                    // Zero marks no lattice; the key is not read again in that case.
                    ulong key = lattice == null
                        ? 0ul
                        : ComponentKey(members, oceanLevel, true, componentContacts);
                    // The supplied lattice must match the component's current documents; a
                    // mismatch throws into the catch below and is recorded like any other error.
                    if (lattice != null && !IsLatticeOf(lattice, members, oceanLevel, key, componentContacts))
                        throw new InvalidOperationException(
                            "the component's lattice was not built from the component's documents");
                    if (lattice != null)
                        zoneCells = world.Cache.Zones(key, lattice);
                }
                catch (Exception error)
                {
                    // Any error from the lattice lookup, validation or zone cells leaves the
                    // component in the world without lattice or zone cells and lists all its plans
                    // as failed; Build itself carries on.
                    lattice = null;
                    zoneCells = ShoreCellZones.None;
                    world.failures.Add(new PlanVolumes.ComponentFailure
                    {
                        Plans = new List<Guid>(ids),
                        Error = error,
                    });
                }
                // The derived flag follows whether a lattice survived, so a failed or latticeless
                // component keys differently from the same documents with a lattice, and Reusable
                // treats that as a change.
                ShoreComponent component = new ShoreComponent(
                    ComponentKey(members, oceanLevel, lattice != null, LiquidContacts.Of(contacts, members)),
                    lattice,
                    ids,
                    zoneCells);
                world.components.Add(component);
                // Only lattices with contacts can reach a window through seams.
                if (lattice != null && lattice.Contacts.Count > 0)
                    seamed.Add(Seamed.Of(component));
                // Each zone-cell slot is filed under its zone as a (component, slot) pair; the
                // slot later indexes the component's boxes in HasColumn. Deferred and failed
                // components carry ShoreCellZones.None here.
                for (int slot = 0; slot < zoneCells.Zones.Length; slot++)
                {
                    List<(ShoreComponent, int)> list;
                    if (!windowIndex.TryGetValue(zoneCells.Zones[slot], out list))
                        windowIndex.Add(zoneCells.Zones[slot], list = new List<(ShoreComponent, int)>());
                    list.Add((component, slot));
                }
            }
            // Second pass: each plan inside each latticed component may become a body.
            List<ShoreWorldBody> scatterOnly = new List<ShoreWorldBody>();
            foreach (ShoreComponent component in world.components)
            {
                SurfaceLattice lattice = component.Lattice;
                if (lattice == null) continue;

                for (int i = 0; i < lattice.Plans.Count; i++)
                {
                    // The current document wins over the copy stored in the lattice, so shore
                    // settings follow the latest edit; the stored copy is used only when the plan
                    // is absent from documents.
                    PlanDocument document = byId.TryGetValue(lattice.Plans[i].PlanId, out PlanDocument current)
                        ? current
                        : lattice.Plans[i];
                    // A body carves when shore carving or ground painting is on. A non-carving
                    // plan still becomes a scatter-only body when its canonical liquid is water
                    // and its clamped reed amount is above zero; anything else is skipped.
                    bool carves = document.ShoreEnabled || document.PaintGround;
                    bool hasWater = Liquids.Canonical(document.Liquid) == Liquid.Water;
                    if (!carves
                        && !(hasWater && document.Shore.Clamped().Reeds > 0f))
                        continue;

                    ShoreCache.BodyPart part;
                    // A failing body build records only that plan as failed and drops the body;
                    // the component and its other bodies stay.
                    try { part = world.Cache.Body(component.Key, lattice, i, document.Shore.Clamped()); }
                    catch (Exception error)
                    {
                        world.failures.Add(new PlanVolumes.ComponentFailure
                        {
                            Plans = new List<Guid> { document.PlanId },
                            Error = error,
                        });
                        continue;
                    }
                    // Carving or painting bodies go to Bodies; the rest wait in scatterOnly for
                    // the scatter pass.
                    ShoreWorldBody body = new ShoreWorldBody(part.Body, component, part.Reach, document.ShoreEnabled, document.PaintGround, hasWater);
                    (carves ? world.bodies : scatterOnly).Add(body);
                }
            }
            // planId order makes Bodies and the per-zone lists independent of document order; fold
            // order is applied per zone later by CompareFold.
            world.bodies.Sort((a, b) => a.Body.PlanId.CompareTo(b.Body.PlanId));
            // bodyMargin spans both lists, so IsSettledArea reaches as far as any body,
            // scatter-only ones included.
            foreach (ShoreWorldBody body in world.bodies)
                world.bodyMargin = Math.Max(world.bodyMargin, body.Body.Margin);
            foreach (ShoreWorldBody body in scatterOnly)
                world.bodyMargin = Math.Max(world.bodyMargin, body.Body.Margin);
            // Per-zone lists gather bodies in planId order; each is re-sorted into fold order
            // before use.
            Dictionary<ShoreZone, List<ShoreWorldBody>> lists = ListsByZone(world.bodies, world.zones);
            // Carry-over is considered only when the previous world used the same cache instance,
            // the same ground delegate instance and a bit-identical ocean level; otherwise every
            // zone is rebuilt. Reusable returns the zones around components that differ between
            // the two worlds.
            HashSet<ShoreZone> reusable = previous != null && ReferenceEquals(previous.Cache, world.Cache)
                && ReferenceEquals(previous.Hill, hill)
                && FloatBits(previous.OceanLevel) == FloatBits(oceanLevel)
                    ? Reusable(previous, world)
                    : null;
            foreach (ShoreZone zone in world.zones)
            {
                List<ShoreWorldBody> list = lists[zone];
                list.Sort(CompareFold);
                // A zone keeps the previous slot when it lies outside that set, had a slot before,
                // and holds the same bodies in the same fold order with bit-identical settings;
                // entries and key are then shared as they stand.
                if (reusable != null && !reusable.Contains(zone)
                    && previous.slots.TryGetValue(zone, out ZoneSlot old)
                    && SameBodies(old.Entries, list))
                {
                    world.slots.Add(zone, old);
                    world.TileCount += old.Entries.Length;
                    world.KeptZones++;
                    continue;
                }
                // A rebuilt zone gets fresh entries, each with its own window components and tile
                // key.
                ShoreFoldEntry[] entries = new ShoreFoldEntry[list.Count];
                // The zone key mixes the entry count, then per body its planId, flag bits (carves
                // 1, paints 2, so both give 3), geometry settings, seed and tile inputs, in fold
                // order. Reeds and pebbles stay out of it; the scatter key covers those.
                ulong key = FnvOffset;
                key = Mix(key, list.Count);
                for (int i = 0; i < list.Count; i++)
                {
                    ShoreWorldBody body = list[i];
                    ShoreComponent[] window = WindowComponents(body.Body, zone, windowIndex, seamed);
                    entries[i] = new ShoreFoldEntry(
                        body,
                        zone,
                        TileKey(body, zone, window, world.Hill != null),
                        window);
                    ShoreSettings storedShore = body.Body.Settings;
                    key = Mix(key, body.Body.PlanId);
                    key = Mix(key, (body.Carves ? 1 : 0) | (body.Paints ? 2 : 0));
                    key = Mix(key, FloatBits(storedShore.Depth));
                    key = Mix(key, FloatBits(storedShore.Jitter));
                    key = Mix(key, FloatBits(storedShore.Slope));
                    key = Mix(key, FloatBits(storedShore.BankHeight));
                    key = Mix(key, FloatBits(storedShore.BankVariation));
                    key = Mix(key, FloatBits(storedShore.Bends));
                    key = Mix(key, FloatBits(storedShore.PaintWidth));
                    key = Mix(key, storedShore.Seed);
                    key = Mix(key, entries[i].Tile.Inputs);
                }
                // Zero is reserved because ZoneKey returns 0 for a zone outside the index, so a
                // computed zero becomes 1.
                key = key == 0ul ? 1ul : key;
                world.slots.Add(zone, new ZoneSlot(entries, key));
                world.TileCount += entries.Length;
            }

            scatterOnly.Sort((a, b) => a.Body.PlanId.CompareTo(b.Body.PlanId));
            // Zones reached by scatter-only bodies, gathered in their own list so world.zones
            // stays fold-only.
            List<ShoreZone> scatterMembersZones = new List<ShoreZone>();
            Dictionary<ShoreZone, List<ShoreWorldBody>> scatterMembers = ListsByZone(scatterOnly, scatterMembersZones);
            // Scatter candidates are every fold zone plus each zone reached only by scatter-only
            // bodies; a zone already holding a fold slot is not added twice.
            world.scatterZones.AddRange(world.zones);
            foreach (ShoreZone zone in scatterMembersZones)
                if (!world.slots.ContainsKey(zone))
                    world.scatterZones.Add(zone);
            world.scatterZones.Sort(CompareZones);
            List<ShoreZone> settledScatter = new List<ShoreZone>(world.scatterZones.Count);
            foreach (ShoreZone zone in world.scatterZones)
            {
                // The fold slot's entries are the starting point; a zone without a fold slot
                // starts empty.
                ShoreFoldEntry[] baseEntries = world.slots.TryGetValue(zone, out ZoneSlot baseSlot)
                    ? baseSlot.Entries
                    : NoEntries;
                List<ShoreWorldBody> members;
                members = scatterMembers.TryGetValue(zone, out List<ShoreWorldBody> foundMembers)
                    ? foundMembers
                    : null;
                ShoreFoldEntry[] entries = baseEntries;
                // Both lists are in fold order, so one pass merges them. Example: base [lake A,
                // river C], member [river B] with B's planId below C's: B against A puts the lake
                // first, so A; B against C ties on kind and B's planId is lower, so B; then C.
                // Result A, B, C.
                if (members != null)
                {
                    members.Sort(CompareFold);
                    entries = new ShoreFoldEntry[baseEntries.Length + members.Count];
                    int a = 0;
                    int b = 0;
                    for (int i = 0; i < entries.Length; i++)
                    {
                        // A member is taken when base is exhausted or it sorts strictly before the
                        // current base entry; ties take the base entry.
                        if (b < members.Count && (a >= baseEntries.Length || CompareFold(members[b], baseEntries[a].Body) < 0))
                        {
                            // Scatter-only bodies get their window and tile key here, since they
                            // never entered a fold slot.
                            ShoreWorldBody body = members[b++];
                            ShoreComponent[] window = WindowComponents(body.Body, zone, windowIndex, seamed);
                            entries[i] = new ShoreFoldEntry(body, zone, TileKey(body, zone, window, world.Hill != null), window);
                        }
                        else entries[i] = baseEntries[a++];
                    }
                }
                // Entries whose body does not scatter are dropped; the Exists test skips the copy
                // when every entry already scatters, leaving the fold slot's array shared.
                if (Array.Exists(entries, e => !e.Body.Scatters))
                    entries = Array.FindAll(entries, e => e.Body.Scatters);
                // A zone left with no scattering entry gets no scatter slot and drops off the
                // scatter zone list.
                if (entries.Length == 0) continue;
                // The scatter key: reeds and pebbles per body; a scatter-only
                // body's key also rides its own geometry settings and tile,
                // and the zone's fold key is mixed in last.
                ulong hash = FnvOffset;
                hash = Mix(hash, entries.Length);
                foreach (ShoreFoldEntry e in entries)
                {
                    ShoreWorldBody body = e.Body;
                    ShoreSettings settings = body.Body.Settings;
                    hash = Mix(hash, body.Body.PlanId);
                    hash = Mix(hash, FloatBits(settings.Reeds));
                    hash = Mix(hash, FloatBits(settings.Pebbles));
                    // A scatter-only body appears in no fold key, so its geometry settings and
                    // tile inputs go into the scatter key here; carving and painting bodies are
                    // already covered by the fold key mixed in below.
                    if (!body.Carves && !body.Paints)
                    {
                        hash = Mix(hash, FloatBits(settings.Depth));
                        hash = Mix(hash, FloatBits(settings.Jitter));
                        hash = Mix(hash, FloatBits(settings.Slope));
                        hash = Mix(hash, FloatBits(settings.BankHeight));
                        hash = Mix(hash, FloatBits(settings.BankVariation));
                        hash = Mix(hash, FloatBits(settings.Bends));
                        hash = Mix(hash, settings.Seed);
                        hash = Mix(hash, e.Tile.Inputs);
                    }
                }
                // Mixing the fold key last makes any change to the zone's fold list change its
                // scatter key too; a zone with no fold slot mixes 0.
                hash = Mix(hash, baseSlot != null ? baseSlot.Key : 0ul);
                world.scatterSlots.Add(zone, new ScatterSlot(entries, hash));
                settledScatter.Add(zone);
            }
            // Only zones with scatter entries stay on the scatter menu.
            world.scatterZones.Clear();
            world.scatterZones.AddRange(settledScatter);
            return world;
        }

        /// <summary>
        /// Collects the zones that may differ between the two worlds: the areas of every component
        /// that was added, removed or given another lattice instance, widened by the widest body
        /// margin of either world plus 3.
        /// </summary>
        private static HashSet<ShoreZone> Reusable(ShoreWorld previous, ShoreWorld world)
        {
            HashSet<ShoreZone> dirty = new HashSet<ShoreZone>();
            // Key-to-lattice maps for both worlds; a component counts as unchanged only when the
            // other world binds its key to the same lattice object. With repeated keys the later
            // component wins.
            Dictionary<ulong, SurfaceLattice> before = new Dictionary<ulong, SurfaceLattice>();
            Dictionary<ulong, SurfaceLattice> after = new Dictionary<ulong, SurfaceLattice>();
            foreach (ShoreComponent component in previous.components)
                before[component.Key] = component.Lattice;
            foreach (ShoreComponent component in world.components)
                after[component.Key] = component.Lattice;
            int margin = 0;
            foreach (ShoreWorldBody body in previous.bodies)
                margin = Math.Max(margin, body.Body.Margin);
            foreach (ShoreWorldBody body in world.bodies)
                margin = Math.Max(margin, body.Body.Margin);
            // Example: a widest margin of 5 gives reach 8, so a box from x 100 to 110 marks zones
            // from ShoreZone.Of(92, …) through ShoreZone.Of(118, …).
            int reach = margin + 3;
            // Marks every zone between the zones holding the two widened corners, both ends
            // inclusive.
            void Mark(float minX, float minZ, float maxX, float maxZ)
            {
                ShoreZone low = ShoreZone.Of(minX - reach, minZ - reach);
                ShoreZone high = ShoreZone.Of(maxX + reach, maxZ + reach);
                for (int z = low.Z; z <= high.Z; z++)
                    for (int x = low.X; x <= high.X; x++)
                        dirty.Add(new ShoreZone(x, z));
            }
            // Marks each zone-cell box of the component and, when it has a lattice, each seam
            // segment.
            void MarkComponent(ShoreComponent component)
            {
                // Boxes hold four ints per slot (min i, min j, max i, max j); one is added to the
                // max corners so the far edge of the last cell is covered.
                int[] boxes = component.Zones.Boxes;
                for (int slot = 0; slot < component.Zones.Zones.Length; slot++)
                    Mark(boxes[slot * 4], boxes[slot * 4 + 1],
                        boxes[slot * 4 + 2] + 1, boxes[slot * 4 + 3] + 1);
                if (component.Lattice == null) return;
                foreach (LiquidContact contact in component.Lattice.Contacts)
                    for (int part = 0; part < contact.SeamParts; part++)
                    {
                        contact.SeamPart(part, out Float2 a, out Float2 b);
                        Mark(a.X, a.Y, b.X, b.Y);
                    }
            }
            // Both directions are needed: this loop catches removed or replaced components, the
            // next catches added or replaced ones.
            foreach (ShoreComponent component in previous.components)
                if (!after.TryGetValue(component.Key, out SurfaceLattice lattice)
                    || !ReferenceEquals(lattice, component.Lattice))
                    MarkComponent(component);
            foreach (ShoreComponent component in world.components)
                if (!before.TryGetValue(component.Key, out SurfaceLattice lattice)
                    || !ReferenceEquals(lattice, component.Lattice))
                    MarkComponent(component);
            return dirty;
        }

        /// <summary>
        /// Compares position by position, so both sides must already be in fold order; settings are
        /// compared by bit pattern, so 0 and −0 differ while identical NaN patterns match.
        /// </summary>
        private static bool SameBodies(ShoreFoldEntry[] entries, List<ShoreWorldBody> list)
        {
            if (entries.Length != list.Count) return false;
            for (int i = 0; i < entries.Length; i++)
            {
                ShoreWorldBody a = entries[i].Body, b = list[i];
                ShoreSettings sa = a.Body.Settings, sb = b.Body.Settings;
                if (a.Body.PlanId != b.Body.PlanId || a.Component.Key != b.Component.Key
                    || a.Carves != b.Carves || a.Paints != b.Paints || a.Scatters != b.Scatters
                    || FloatBits(sa.Depth) != FloatBits(sb.Depth)
                    || FloatBits(sa.Jitter) != FloatBits(sb.Jitter)
                    || FloatBits(sa.Slope) != FloatBits(sb.Slope)
                    || FloatBits(sa.BankHeight) != FloatBits(sb.BankHeight)
                    || FloatBits(sa.BankVariation) != FloatBits(sb.BankVariation)
                    || FloatBits(sa.Bends) != FloatBits(sb.Bends)
                    || FloatBits(sa.PaintWidth) != FloatBits(sb.PaintWidth)
                    || FloatBits(sa.Reeds) != FloatBits(sb.Reeds)
                    || FloatBits(sa.Pebbles) != FloatBits(sb.Pebbles)
                    || sa.Seed != sb.Seed)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Appends each body to every zone in its Reach, keeping body order within each list; zones
        /// receives each zone once, when first seen, and is sorted at the end.
        /// </summary>
        private static Dictionary<ShoreZone, List<ShoreWorldBody>> ListsByZone(
            List<ShoreWorldBody> bodies, List<ShoreZone> zones)
        {
            Dictionary<ShoreZone, List<ShoreWorldBody>> lists =
                new Dictionary<ShoreZone, List<ShoreWorldBody>>();
            foreach (ShoreWorldBody body in bodies)
                foreach (ShoreZone zone in body.Reach)
                {
                    List<ShoreWorldBody> list;
                    if (!lists.TryGetValue(zone, out list))
                    {
                        lists.Add(zone, list = new List<ShoreWorldBody>());
                        zones.Add(zone);
                    }
                    list.Add(body);
                }
            zones.Sort(CompareZones);
            return lists;
        }

        /// Whether `lattice` was built from exactly the admitted members of
        /// the component, checked by plan order and by component key.
        internal static bool IsLatticeOf(
            SurfaceLattice lattice, List<PlanDocument> members, float oceanLevel,
            ulong key, IReadOnlyList<LiquidContact> contacts)
        {
            // Only admitted members may be in the lattice, in the same order as the lattice's
            // plans.
            List<PlanDocument> admitted = members.FindAll(SurfaceLattice.Admits);
            if (admitted.Count != lattice.Plans.Count)
                return false;
            for (int i = 0; i < admitted.Count; i++)
                if (admitted[i].PlanId != lattice.Plans[i].PlanId)
                    return false;
            // When every member is admitted the precomputed key is compared directly; when some
            // were left out the key is recomputed over just the admitted ones with the given
            // contacts. The lattice side always hashes its own plans and contacts.
            return admitted.Count != members.Count
                ? ComponentKey(lattice.Plans, oceanLevel, true, lattice.Contacts)
                    == ComponentKey(admitted, oceanLevel, true, contacts)
                : ComponentKey(lattice.Plans, oceanLevel, true, lattice.Contacts) == key;
        }

        /// Fold order: lakes before rivers, then by planId.
        static int CompareFold(ShoreWorldBody a, ShoreWorldBody b)
        {
            // Lakes rank 0 and every other kind 1. Example: a river with a lower planId still
            // folds after any lake.
            int al = a.Body.Kind == PlanKind.Lake ? 0 : 1, bl = b.Body.Kind == PlanKind.Lake ? 0 : 1;
            return al != bl
                ? al.CompareTo(bl)
                : a.Body.PlanId.CompareTo(b.Body.PlanId);
        }

        /// <summary>
        /// The contact-free key, the same as passing null contacts.
        /// </summary>
        public static ulong ComponentKey(IReadOnlyList<PlanDocument> members,
            float oceanLevel, bool derived)
        {
            return ComponentKey(members, oceanLevel, derived, null);
        }

        public static ulong ComponentKey(IReadOnlyList<PlanDocument> members,
            float oceanLevel, bool derived, IReadOnlyList<LiquidContact> contacts)
        {
            if (members == null) throw new ArgumentNullException("members");
            // Sorting a copy by planId makes the key independent of member order and leaves the
            // caller's list untouched.
            List<PlanDocument> sorted = new List<PlanDocument>(members);
            sorted.Sort((a, b) => a.PlanId.CompareTo(b.PlanId));
            ulong h = FnvOffset;
            // Ocean level and the derived flag are part of the key, so the same documents hashed
            // with and without a lattice, or at another ocean level, give different keys.
            h = Mix(h, FloatBits(oceanLevel));
            h = Mix(h, derived ? 1 : 0);
            h = Mix(h, sorted.Count);
            foreach (PlanDocument document in sorted)
            {
                h = Mix(h, document.PlanId);
                h = Mix(h, (byte)document.Kind);
                h = Mix(h, (byte)Liquids.Canonical(document.Liquid));
                h = Mix(h, FloatBits(document.HalfWidth));
                // Only whether the revision is zero enters, not its value.
                h = Mix(h, document.Revision == 0 ? 1 : 0);
                h = Mix(h, document.Knots.Count);
                foreach (PlanKnot knot in document.Knots)
                {
                    h = Mix(h, knot.Pos);
                    // A missing width mixes −1 and then a 0 flag; the flag keeps a missing value
                    // apart from a present one whose bits equal −1. Tension follows the same
                    // pattern.
                    h = Mix(h, knot.Width.HasValue ? FloatBits(knot.Width.Value) : -1);
                    h = Mix(h, knot.Width.HasValue ? 1 : 0);
                    h = Mix(h, knot.Tension.HasValue ? FloatBits(knot.Tension.Value) : -1);
                    h = Mix(h, knot.Tension.HasValue ? 1 : 0);
                    h = Mix(h, knot.Underground ? 1 : 0);
                }
                // Keep-outs add nothing when the list is empty, whereas falls, levels and
                // connections are always count-prefixed.
                if (document.CarveKeepOuts.Count > 0)
                {
                    h = Mix(h, document.CarveKeepOuts.Count);
                    foreach (CarveKeepOut sphere in document.CarveKeepOuts)
                    {
                        h = Mix(h, FloatBits(sphere.X));
                        h = Mix(h, FloatBits(sphere.Z));
                        h = Mix(h, FloatBits(sphere.Radius));
                    }
                }
                h = Mix(h, document.Falls.Count);
                foreach (int fall in document.Falls)
                    h = Mix(h, fall);
                h = Mix(h, document.Levels.Count);
                foreach (float level in document.Levels)
                    h = Mix(h, FloatBits(level));
                h = Mix(h, document.Connections.Count);
                foreach (PlanConnection connection in document.Connections)
                {
                    h = Mix(h, connection.OtherPlanId);
                    h = Mix(h, (byte)connection.Kind);
                    h = Mix(h, connection.LocalPoint);
                    h = Mix(h, connection.RemotePoint);
                }
            }
            // Each contact's 64-bit hash goes in as its low then high 32 bits; with no contacts
            // nothing is mixed.
            if (contacts != null && contacts.Count > 0)
            {
                h = Mix(h, contacts.Count);
                foreach (LiquidContact contact in contacts)
                {
                    h = Mix(h, (int)contact.Hash);
                    h = Mix(h, (int)(contact.Hash >> 32));
                }
            }
            // Zero is avoided so 0 can mean no key.
            return h == 0 ? 1ul : h;
        }

        /// The zones one body touches: its own lattice columns and the seams
        /// it enters, each widened by the body's reach plus half a zone,
        /// landed on every 64 m zone the box overlaps, in zone order.
        internal static ShoreZone[] ReachZones(SurfaceLattice lattice, ShoreBody body)
        {
            // The body's reach, plus 32 m of half zone, widens every footprint added below.
            float reach = ReachOf(body);
            HashSet<ShoreZone> found = new HashSet<ShoreZone>();
            void Add(float minX, float minZ, float maxX, float maxZ)
            {
                // Zone index x is taken exactly when 64·x lies in the widened span. Example: a
                // cell at column 100 with reach 52: 100.5 − 84 = 16.5 gives ceil(0.26) = 1 and
                // 100.5 + 84 = 184.5 gives floor(2.88) = 2, so zones x 1 and 2.
                int lx = (int)Math.Ceiling((minX - reach - 32f) / 64f);
                int hx = (int)Math.Floor((maxX + reach + 32f) / 64f);
                int lz = (int)Math.Ceiling((minZ - reach - 32f) / 64f);
                int hz = (int)Math.Floor((maxZ + reach + 32f) / 64f);
                for (int z = lz; z <= hz; z++)
                    for (int x = lx; x <= hx; x++)
                        found.Add(new ShoreZone(x, z));
            }
            // Consecutive cells in the same column are added once; the tracker moves only on cells
            // that belong to this body, and the set removes any later repeat.
            int lastI = int.MinValue, lastJ = int.MinValue;
            for (int i = 0; i < lattice.CellCount; i++)
            {
                int ci = lattice.CellI(i), cj = lattice.CellJ(i);
                if (ci == lastI && cj == lastJ) continue;
                if (!ShoreCarve.Belongs(lattice, i, body.PlanIndex)) continue;
                lastI = ci;
                lastJ = cj;
                Add(ci + 0.5f, cj + 0.5f, ci + 0.5f, cj + 0.5f);
            }
            // Seams count only for contacts whose entering plan is this body.
            foreach (LiquidContact contact in lattice.Contacts)
            {
                if (contact.Entering != body.PlanId) continue;
                for (int part = 0; part < contact.SeamParts; part++)
                {
                    contact.SeamPart(part, out Float2 a, out Float2 b);
                    Add(a.X, a.Y, b.X, b.Y);
                }
            }

            List<ShoreZone> zones = new List<ShoreZone>(found);
            zones.Sort(CompareZones);
            return zones.ToArray();
        }

        /// The components whose columns or seams fall inside one body's
        /// window at a zone (padded by two columns), in lattice order.
        private static ShoreComponent[] WindowComponents(ShoreBody body, ShoreZone zone,
            Dictionary<ShoreZone, List<(ShoreComponent, int)>> index, List<Seamed> seamed)
        {
            // WindowOf gives the window's first column and row and its side; the query box pads by
            // two columns on each side, so i1 is the last column x0 + size − 1 plus 2.
            ShoreWindow.WindowOf(body, zone, out int x0, out int z0, out int size);
            int i0 = x0 - 2;
            int j0 = z0 - 2;
            int i1 = x0 + size + 1;
            int j1 = z0 + size + 1;
            // Only zones under the padded box can hold a candidate, looked up through the index
            // built in Build.
            ShoreZone low = ShoreZone.Of(i0, j0);
            ShoreZone high = ShoreZone.Of(i1, j1);
            List<ShoreComponent> window = new List<ShoreComponent>();
            for (int z = low.Z; z <= high.Z; z++)
                for (int x = low.X; x <= high.X; x++)
                {
                    List<(ShoreComponent, int)> list;
                    if (!index.TryGetValue(new ShoreZone(x, z), out list)) continue;
                    // Contains keeps each component once even when several of its slots fall in
                    // the window.
                    foreach ((ShoreComponent component, int slot) in list)
                        if (!window.Contains(component) && HasColumn(component, slot, i0, j0, i1, j1))
                            window.Add(component);
                }
            // A component whose columns miss the window still joins when a seam segment reaches
            // it; Reaches applies the same two-column padding to the unpadded window.
            foreach (Seamed seam in seamed)
                if (seam.Reaches(x0, z0, x0 + size - 1, z0 + size - 1) && !window.Contains(seam.Component))
                    window.Add(seam.Component);
            // Lattice order makes the window, and so TileKey, independent of the order the zones
            // were walked.
            window.Sort((a, b) => ShoreWindow.CompareLattices(a.Lattice, b.Lattice));
            return window.ToArray();
        }

        private static bool HasColumn(ShoreComponent component, int slot, int i0, int j0, int i1, int j1)
        {
            // Clips the slot's box to the query box before any cell is read.
            int[] boxes = component.Zones.Boxes;
            int minI = boxes[slot * 4];
            int minJ = boxes[slot * 4 + 1];
            int maxI = boxes[slot * 4 + 2];
            int maxJ = boxes[slot * 4 + 3];
            int lowI = Math.Max(minI, i0);
            int lowJ = Math.Max(minJ, j0);
            int highI = Math.Min(maxI, i1);
            int highJ = Math.Min(maxJ, j1);
            // Disjoint boxes reject without touching the cells.
            if (lowI > highI || lowJ > highJ) return false;
            // A slot box lying wholly inside the query counts as a hit without scanning cells.
            if (lowI == minI && lowJ == minJ && highI == maxI && highJ == maxJ) return true;
            // Otherwise only the overlap is scanned for a column.
            return component.Zones.AnyColumn(slot, lowI, lowJ, highI, highJ);
        }

        /// One body's tile key at a zone: its geometry settings, its own
        /// component and every window component, and whether a ground
        /// function is in use.
        private static ShoreTileKey TileKey(ShoreWorldBody body, ShoreZone zone, ShoreComponent[] window, bool hill)
        {
            // The key mixes the planId and zone first, so the same body keys differently in each
            // zone.
            ShoreSettings settings = body.Body.Settings;
            ulong key = FnvOffset;
            key = Mix(key, body.Body.PlanId);
            key = Mix(key, zone.X);
            key = Mix(key, zone.Z);
            key = Mix(key, FloatBits(settings.Depth));
            key = Mix(key, FloatBits(settings.Jitter));
            key = Mix(key, FloatBits(settings.Slope));
            // Bends enter exactly only when Jitter is above zero; otherwise only whether Bends is
            // positive counts. Example: with Jitter 0, Bends 0.3 and 0.7 give the same key.
            key = Mix(key, settings.Jitter > 0f ? FloatBits(settings.Bends) : settings.Bends > 0f ? 1 : 0);
            // Own component key, then each window component's key in window order, so a change to
            // a neighbouring component's documents changes this tile key.
            key = Mix(key, body.Component.Key);
            key = Mix(key, window.Length);
            foreach (ShoreComponent component in window)
                key = Mix(key, component.Key);
            // Only the presence of a ground function counts, not which; Build avoids stale reuse
            // by refusing carry-over when the delegate instance changes.
            key = Mix(key, hill ? 1 : 0);
            return new ShoreTileKey(body.Body.PlanId, zone, key);
        }

        /// Whether no pending component can reach the zone: pending areas are
        /// checked 60 m around the zone, then over the widest margin of the
        /// zone's fold and scatter bodies.
        public bool IsSettled(ShoreZone zone)
        {
            // With no pending boxes every zone is settled.
            if (pendingBoxes.Count == 0) return true;
            ReachBox area = DerivationScope.BoxOf(zone);
            // The fixed 60 m check runs first and needs no slot lookups.
            if (PendingMeets(area.Grown(60f))) return false;
            int margin = 0;
            IReadOnlyList<ShoreFoldEntry> fold = FoldList(zone);
            for (int i = 0; i < fold.Count; i++)
                margin = Math.Max(margin, fold[i].Body.Body.Margin);
            IReadOnlyList<ShoreFoldEntry> scatter = ScatterList(zone);
            for (int i = 0; i < scatter.Count; i++)
                margin = Math.Max(margin, scatter[i].Body.Body.Margin);
            // Example: a widest margin of 40 gives 43, inside the 60 m already checked, so the
            // zone is settled; a margin of 80 gives 83 and a second, wider query.
            float spread = margin + 3f;
            return spread <= 60f || !PendingMeets(area.Grown(spread));
        }

        public bool IsSettled(ReachBox box, float reach)
        {
            // Settled when no pending box meets the given box grown by reach.
            return pendingBoxes.Count == 0
                || !PendingMeets(box.Grown(reach));
        }

        public bool IsSettledArea(ReachBox area)
        {
            if (pendingBoxes.Count == 0) return true;
            // The spread is the larger of 60 m and the widest body margin plus 3, and the box
            // grows by a further 64 m. Example: bodyMargin 10 gives spread 60 and growth 124 m.
            float spread = Math.Max(60f, bodyMargin + 3f);
            return !PendingMeets(area.Grown(64f + spread));
        }

        bool PendingMeets(ReachBox query)
        {
            return pending.AnyMeets(query);
        }

        /// The zone's fold key: every fold body's planId, flags, geometry
        /// settings and tile key, in fold order. Zero outside the zone index.
        public ulong ZoneKey(ShoreZone zone)
        {
            ZoneSlot slot;
            // Stored zone keys are never 0, so 0 means the zone is not in the fold index.
            return slots.TryGetValue(zone, out slot) ? slot.Key : 0ul;
        }

        /// The zone's scatter key. Zero outside the scatter index.
        public ulong ScatterKey(ShoreZone zone)
        {
            ScatterSlot slot;
            // ScatterSlot turns a 0 key into 1, so 0 likewise means not in the scatter index.
            return scatterSlots.TryGetValue(zone, out slot) ? slot.Key : 0ul;
        }

        /// The zone's fold bodies, in fold order. Same collection every call.
        public IReadOnlyList<ShoreFoldEntry> FoldList(ShoreZone zone)
        {
            ZoneSlot slot;
            // The slot's own array is returned, and carried-over worlds share that array.
            return slots.TryGetValue(zone, out slot) ? slot.Entries : NoEntries;
        }

        /// The zone's scatter entries, in fold order, or an empty list outside
        /// the scatter index. Same collection every call.
        public IReadOnlyList<ShoreFoldEntry> ScatterList(ShoreZone zone)
        {
            ScatterSlot slot;
            return scatterSlots.TryGetValue(zone, out slot) ? slot.Entries : NoEntries;
        }

        /// One entry's tile at its own zone, built over the entry's window
        /// components through the cache's blocks.
        public ShoreCarveField Tile(ShoreFoldEntry entry)
        {
            // The tile is rebuilt on each call; the cache supplies its blocks.
            if (entry == null)
                throw new ArgumentNullException("entry");
            IReadOnlyList<ShoreComponent> window = entry.Window;
            List<SurfaceLattice> lattices = new List<SurfaceLattice>(window.Count);
            // The lattice list follows window order.
            foreach (ShoreComponent component in window)
                lattices.Add(component.Lattice);
            return ShoreWindow.TileOf(entry.Body.Body, entry.Zone, lattices,
                delegate(SurfaceLattice lattice, ShoreZone zone)
                {
                    // Blocks for window lattices come from the cache under their component key;
                    // any other lattice is sampled directly without the cache.
                    foreach (ShoreComponent component in window)
                        if (ReferenceEquals(component.Lattice, lattice))
                            return Cache.Block(component.Key, lattice, zone);
                    return ShoreLayerBlock.Sample(lattice, zone);
                },
                Hill);
        }

        /// An empty tile for a zone: every vertex foreign, no water.
        public static ShoreCarveField EmptyTile(ShoreZone zone)
        {
            // 65 vertices per side, with x and z stepping by 1 from the zone's minimum corner.
            // Example: vertex 66 sits at (MinX + 1, MinZ + 1).
            const int side = 65;
            const int n = side * side;
            ShoreCarveField tile = new ShoreCarveField
            {
                X0 = zone.MinX, Z0 = zone.MinZ, Width = side, Height = side,
                Own = new bool[n], Foreign = new bool[n],
                FallFace = new bool[n], Signed = new float[n],
                ShoreX = new float[n], ShoreZ = new float[n],
                Water = new float[n], Empty = true,
            };
            // Own stays false and Signed zero; ShoreX and ShoreZ hold each vertex's own
            // coordinates.
            for (int i = 0; i < n; i++)
            {
                tile.Foreign[i] = true;
                tile.Water[i] = float.NaN;
                tile.ShoreX[i] = zone.MinX + i % side;
                tile.ShoreZ[i] = zone.MinZ + i / side;
            }
            return tile;
        }

        /// The zone's carve at every one of its 65 × 65 vertices, against the
        /// zone's own base heights: `Delta[local] = carved − base`. Null when
        /// any carving body's tile is missing.
        public float[] CarveZone(ShoreZone zone, float[] raw,
            Func<ShoreFoldEntry, ShoreCarveField> tiles = null, Func<float, float, float> hill = null)
        {
            ulong[] splits;
            // The short overload throws away the split regions.
            return CarveZone(zone, raw, out splits, tiles, hill);
        }

        /// The zone's carve at every one of its 65 × 65 vertices, against the
        /// zone's own base heights: each carving body's tile folded in fold
        /// order, then held over every applying body's wet footprint —
        /// `Delta[local] = carved − base`. `splits` records the result's
        /// fall regions. Null when any carving body's tile is missing.
        public float[] CarveZone(ShoreZone zone, float[] raw, out ulong[] splits,
            Func<ShoreFoldEntry, ShoreCarveField> tiles = null, Func<float, float, float> hill = null)
        {
            splits = null;
            // 4225 is 65 × 65.
            if (raw == null || raw.Length != 4225)
                throw new ArgumentException("a zone has 65 × 65 base heights", "raw");
            IReadOnlyList<ShoreFoldEntry> list = FoldList(zone);
            float[] delta = new float[4225];
            // No fold bodies gives an all-zero delta and leaves splits null.
            if (list.Count == 0) return delta;
            // One tile per carving body, in fold order.
            ShoreCarveField[] tile = new ShoreCarveField[list.Count];
            List<Guid> applying = new List<Guid>(list.Count);
            // Only carving entries fetch a tile; the others stay null in tile and are skipped
            // below. A null tile from the supplier aborts the whole carve.
            for (int i = 0; i < list.Count; i++)
            {
                ShoreFoldEntry entry = list[i];
                if (!entry.Body.Carves) continue;
                ShoreCarveField candidate = tiles != null ? tiles(entry) : Tile(entry);
                if (candidate == null) return null;
                tile[i] = candidate;
                // applying lists carving bodies with non-empty tiles; ShoreCarve.Build gets it as
                // the river membership test.
                if (!candidate.Empty) applying.Add(entry.Body.Body.PlanId);
            }
            Func<Guid, bool> riverMember = applying.Contains;
            // Working heights start at the base and take each carve in turn, so each body is built
            // against the heights left by those before it in fold order.
            float[] current = (float[])raw.Clone();
            List<ShoreHold.Source> holds = new List<ShoreHold.Source>();
            for (int i = 0; i < list.Count; i++)
                if (tile[i] != null)
                {
                    Fold(current, ShoreCarve.Build(tile[i], current, list[i].Body.Body.Settings,
                        OceanLevel, hill, riverMember).Delta);
                    // Empty tiles still fold their delta but add no hold.
                    if (!tile[i].Empty) holds.Add(HoldOf(list[i].Body));
                }
            // One hold over every applying body's own wet footprint, in the
            // fold's own carve order.
            ShoreHold.Apply(current, raw, zone.MinX, zone.MinZ,
                65, 65, holds, OceanLevel);
            // The hold compares carved heights with the untouched raw heights, and the delta is
            // taken after it, so the hold's effect is included.
            for (int i = 0; i < delta.Length; i++)
                delta[i] = current[i] - raw[i];
            // Split regions come from the holds' fall regions over the same 65 × 65 grid.
            splits = ShoreSplits.Of(raw, delta,
                ShoreHold.FallRegions(holds, zone.MinX, zone.MinZ,
                    65, 65),
                zone.MinX, zone.MinZ);
            return delta;
        }

        /// The zone's paint contribution: every body that paints folds its own
        /// tile through `ShorePaint.Fold`. `paint` stays null when no body
        /// paints the zone; false when any painting body's tile is missing.
        public bool PaintZone(ShoreZone zone,
            Func<ShoreFoldEntry, ShoreCarveField> tiles, out float[] paint)
        {
            // paint is allocated on the first painting body, so a zone where none paints returns
            // true with paint null.
            paint = null;
            IReadOnlyList<ShoreFoldEntry> list = FoldList(zone);
            for (int i = 0; i < list.Count; i++)
            {
                ShoreFoldEntry entry = list[i];
                // Tiles are fetched only for painting entries.
                if (!entry.Body.Paints) continue;
                ShoreCarveField tile = tiles != null ? tiles(entry) : Tile(entry);
                if (tile == null)
                {
                    paint = null;
                    return false;
                }
                // On a missing tile above, paint is reset to null even after earlier bodies folded
                // into it.
                if (paint == null)
                    paint = new float[4225];
                ShorePaint.Fold(paint, tile, entry.Body.Body.Settings, entry.Body.Carves);
            }
            return true;
        }

        /// The zone's water level per vertex: the highest level any fold
        /// body's tile owns there, NaN where none does. False when any tile
        /// is missing.
        public bool WaterZone(ShoreZone zone,
            Func<ShoreFoldEntry, ShoreCarveField> tiles, out float[] water)
        {
            // water is allocated and NaN-filled on the first tile, so an empty fold list returns
            // true with water null.
            water = null;
            IReadOnlyList<ShoreFoldEntry> list = FoldList(zone);
            for (int i = 0; i < list.Count; i++)
            {
                // Unlike carving and painting, every fold entry's tile is fetched here.
                ShoreCarveField tile = tiles != null ? tiles(list[i]) : Tile(list[i]);
                if (tile == null)
                {
                    water = null;
                    return false;
                }
                if (water == null)
                {
                    water = new float[4225];
                    for (int v = 0; v < water.Length; v++)
                        water[v] = float.NaN;
                }
                for (int v = 0; v < water.Length; v++)
                {
                    float level = tile.Water[v];
                    // Only owned vertices with a level count; !(water >= level) also holds while
                    // water is NaN, so the first level replaces NaN. Example: NaN, then 3 gives 3,
                    // then 2 keeps 3.
                    if (tile.Own[v] && !float.IsNaN(level)
                        && !(water[v] >= level))
                        water[v] = level;
                }
            }
            return true;
        }

        /// The carve over an arbitrary region: every carving body's field over
        /// the region, folded in fold order and held like `CarveZone`.
        /// Returns `carved − ground` per vertex.
        public float[] CarveRegion(int x0, int z0, int width, int height, float[] ground,
            Func<float, float, float> hill = null)
        {
            // Width times height must match ground, one value per vertex row by row.
            if (ground == null || ground.Length != width * height)
                throw new ArgumentException("ground grid size mismatch", "ground");
            // Every latticed component's lattice is offered to each body's field, not a per-body
            // window.
            List<SurfaceLattice> lattices = new List<SurfaceLattice>();
            foreach (ShoreComponent component in components)
                if (component.Lattice != null) lattices.Add(component.Lattice);
            List<ShoreWorldBody> list = bodies.FindAll(body => body.Carves);
            list.Sort(CompareFold);
            // Every carving body counts as a river member here, whereas CarveZone counts only
            // bodies with non-empty tiles.
            Func<Guid, bool> riverMember = list.ConvertAll(body => body.Body.PlanId).Contains;
            // Same accumulate-then-hold order as CarveZone, against the caller's ground.
            float[] heights = (float[])ground.Clone();
            foreach (ShoreWorldBody body in list)
            {
                ShoreCarveField tile = ShoreWindow.Field(
                    body.Body, lattices, x0, z0, width, height, true, Hill);
                Fold(heights, ShoreCarve.Build(tile, heights, body.Body.Settings, OceanLevel, hill, riverMember).Delta);
            }
            ShoreHold.Apply(heights, ground, x0, z0, width, height,
                list.ConvertAll(HoldOf), OceanLevel);
            float[] delta = new float[heights.Length];
            for (int i = 0; i < delta.Length; i++) delta[i] = heights[i] - ground[i];
            return delta;
        }

        static ShoreHold.Source HoldOf(ShoreWorldBody body)
        {
            // A hold source from the body's own lattice, its plan index within that lattice and
            // its keep-outs.
            return new ShoreHold.Source(body.Component.Lattice, body.Body.PlanIndex, body.Body.KeepOuts);
        }

        // The fold: each body's delta added once.
        static void Fold(float[] g, float[] delta)
        {
            // g's length drives the loop, so delta must be at least as long.
            for (int i = 0; i < g.Length; i++) g[i] += delta[i];
        }

        /// The zones whose fold key differs between two worlds, including
        /// zones present in only one of them, in zone order.
        public static List<ShoreZone> ChangedZones(ShoreWorld before, ShoreWorld after)
        {
            return Changed(before, after, false);
        }

        /// The zones whose scatter key differs between two worlds, including
        /// zones present in only one of them, in zone order.
        public static List<ShoreZone> ChangedScatterZones(ShoreWorld before, ShoreWorld after)
        {
            return Changed(before, after, true);
        }

        static List<ShoreZone> Changed(ShoreWorld before, ShoreWorld after, bool scatter)
        {
            // Null worlds become Empty, so a null side reports every zone of the other.
            before = before ?? Empty;
            after = after ?? Empty;
            List<ShoreZone> a = scatter ? before.scatterZones : before.zones;
            List<ShoreZone> b = scatter ? after.scatterZones : after.zones;
            List<ShoreZone> changed = new List<ShoreZone>();
            int x = 0, y = 0;
            // Merge walk over two zone-ordered lists. Example: a = [(0,0), (1,0)], b = [(1,0),
            // (0,1)]: (0,0) is only in a and is added, (1,0) is in both and added only if its keys
            // differ, (0,1) is only in b and is added.
            while (x < a.Count || y < b.Count)
            {
                int order = x >= a.Count ? 1
                    : y >= b.Count ? -1
                    : CompareZones(a[x], b[y]);
                if (order < 0)
                    changed.Add(a[x++]);
                else if (order > 0)
                    changed.Add(b[y++]);
                else
                {
                    ShoreZone zone = b[y];
                    if (scatter ? before.ScatterKey(zone) != after.ScatterKey(zone)
                                : before.ZoneKey(zone) != after.ZoneKey(zone))
                        changed.Add(zone);
                    x++;
                    y++;
                }
            }
            return changed;
        }

        // 64-bit FNV-1a over the payload bits and planId bytes.
        internal static unsafe int FloatBits(float value)
        {
            // Reinterprets the float's 32 bits as an int, so keys see bit-level differences such
            // as 0 versus −0.
            return *(int*)&value;
        }
        /// <summary>
        /// An int goes in as four bytes, lowest first.
        /// </summary>
        static ulong Mix(ulong h, int value) { return Mix(h, (uint)value, 4); }
        static ulong Mix(ulong h, ulong value)
        {
            // Low 32 bits first, then high.
            return Mix(Mix(h, (uint)value, 4), (uint)(value >> 32), 4);
        }
        static ulong Mix(ulong h, Float3 point)
        {
            // The three coordinates' bit patterns in X, Y, Z order.
            return Mix(Mix(Mix(h, FloatBits(point.X)), FloatBits(point.Y)), FloatBits(point.Z));
        }
        static ulong Mix(ulong h, Guid id)
        {
            // All 16 bytes of the Guid's byte array, one FNV-1a step each.
            foreach (byte b in id.ToByteArray()) h = (h ^ b) * FnvPrime;
            return h;
        }
        static ulong Mix(ulong h, uint value, int bytes)
        {
            // One FNV-1a step per byte: xor the byte into the hash, then multiply by the prime;
            // the shift binds before the mask. Example: value 0x0102 over 4 bytes feeds 0x02,
            // 0x01, 0x00, 0x00.
            for (int i = 0; i < bytes; i++) h = (h ^ (value >> (8 * i) & 0xff)) * FnvPrime;
            return h;
        }

        /// A component's seam segments and their bounding box, for the
        /// window query.
        private sealed class Seamed
        {
            public ShoreComponent Component;
            /// <summary>
            /// Four floats per segment: start x, start z, end x, end z.
            /// </summary>
            public float[] Parts;
            /// <summary>
            /// Infinite starting bounds stay when no contact yields a segment, and Reaches then
            /// returns false.
            /// </summary>
            public float MinX = float.PositiveInfinity;
            public float MinZ = float.PositiveInfinity;
            public float MaxX = float.NegativeInfinity;
            public float MaxZ = float.NegativeInfinity;

            /// <summary>
            /// Walks every seam segment of the component's lattice contacts, so it needs a
            /// component that has a lattice.
            /// </summary>
            public static Seamed Of(ShoreComponent component)
            {
                List<float> parts = new List<float>();
                Seamed seamed = new Seamed { Component = component };
                foreach (LiquidContact contact in component.Lattice.Contacts)
                    for (int part = 0; part < contact.SeamParts; part++)
                    {
                        contact.SeamPart(part, out Float2 a, out Float2 b);
                        parts.Add(a.X);
                        parts.Add(a.Y);
                        parts.Add(b.X);
                        parts.Add(b.Y);
                        seamed.MinX = Math.Min(seamed.MinX, a.X);
                        seamed.MinZ = Math.Min(seamed.MinZ, a.Y);
                        seamed.MaxX = Math.Max(seamed.MaxX, b.X);
                        seamed.MaxZ = Math.Max(seamed.MaxZ, b.Y);
                    }
                seamed.Parts = parts.ToArray();
                return seamed;
            }

            /// <summary>
            /// Takes an inclusive column range and pads it by two on each side; the bounding box
            /// rejects most components before any segment is tested, and the negated comparisons
            /// also reject NaN bounds.
            /// </summary>
            public bool Reaches(int x0, int z0, int x1, int z1)
            {
                if (!(MaxX >= x0 - 2) || !(MinX <= x1 + 2) || !(MaxZ >= z0 - 2) || !(MinZ <= z1 + 2))
                    return false;
                // A segment hits when its span overlaps the padded range on both axes.
                for (int i = 0; i < Parts.Length; i += 4)
                    if (Parts[i + 2] >= x0 - 2 && Parts[i] <= x1 + 2
                        && Parts[i + 3] >= z0 - 2 && Parts[i + 1] <= z1 + 2)
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Pairs a zone's fold entries with its zone key; a carried-over zone shares this instance
        /// between worlds.
        /// </summary>
        private sealed class ZoneSlot
        {
            public ZoneSlot(ShoreFoldEntry[] entries, ulong key)
            {
                Entries = entries;
                Key = key;
            }

            public ShoreFoldEntry[] Entries { get; }
            public ulong Key { get; }
        }

        /// <summary>
        /// Pairs a zone's scatter entries with its scatter key.
        /// </summary>
        private sealed class ScatterSlot
        {
            public ScatterSlot(ShoreFoldEntry[] entries, ulong key)
            {
                Entries = entries;
                // Zero becomes 1 so that ScatterKey's 0 keeps meaning not indexed.
                Key = key == 0ul ? 1ul : key;
            }

            public ShoreFoldEntry[] Entries { get; }
            public ulong Key { get; }
        }
    }
}
