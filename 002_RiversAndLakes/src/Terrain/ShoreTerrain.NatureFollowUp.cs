using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RiversAndLakes.Terrain
{
    /// <summary>Nature follow-up to the shoreline carve, its status lines, and the client-side
    /// plan preview.</summary>
    internal static partial class ShoreTerrain
    {
        private static void CompleteNaturePass()
        {
            // The snapshot is read before s_natureLatest is cleared further down, and it becomes
            // the base the next pass compares against.
            ShoreWorld snapshot = s_natureLatest;
            s_natureBase = snapshot;

            // Zones finished this pass, or settled with an unchanged key in this snapshot, are
            // forgotten; everything else is seen again next pass.
            var forget = new List<ShoreZone>();
            // && binds tighter than ||, so a zone is forgotten if it finished this pass, or if it
            // is settled and its key in the recorded world equals its key in this snapshot.
            foreach (KeyValuePair<ShoreZone, ShoreWorld> seen in s_natureSeen)
            {
                if (s_natureFinished.Contains(seen.Key)
                    || snapshot.IsSettled(seen.Key) && seen.Value.ZoneKey(seen.Key) == snapshot.ZoneKey(seen.Key))
                    forget.Add(seen.Key);
            }
            // Keys are removed in a second loop because removing from a Dictionary while
            // enumerating it throws InvalidOperationException.
            foreach (ShoreZone zone in forget)
                s_natureSeen.Remove(zone);
            // This is cleared only after the forget loop, which still reads it.
            s_natureFinished.Clear();

            s_natureLatest = null;
            s_natureLeft = 0;
            s_naturePasses++;
            s_natureAreas.Clear();
            PlanSurfaces.Instance.ReleaseCommitAreas(s_natureStamp);
            // The line is logged only when this pass queued at least one move or removal.
            if (s_natureMovedThisPass > 0 || s_natureRemovedThisPass > 0)
                Plugin.Log.LogInfo($"[RiversAndLakes] shoreline carve: {s_natureMovedThisPass} tree(s)/rock(s)/plant(s) move with the ground, "
                    + $"{s_natureRemovedThisPass} plant(s) in the water or on new cliffs are removed, in {s_natureZones} changed zone(s)");
        }

        /// <summary>Queues moves and removals for the nature instances of one shaped zone,
        /// judged against the ground before and after the carve.</summary>
        private static void ShapeNature(ShoreZone zone, float[] raw, float[] before, float[] after, float[] water,
            ulong[] beforeSplits, ulong[] afterSplits)
        {
            // These scratch lists are shared, so they are emptied before this zone's objects are
            // gathered into them.
            List<ZDO> objects = ZdoScratch.Objects;
            objects.Clear();
            ZdoScratch.Sectors.Clear();
            ZDOMan.instance.FindObjects(new Vector2s(zone.X, zone.Z), objects, ZdoScratch.Sectors);

            List<Vector4> locations = NearLocations(zone);
            Queue<NatureEdit> edits = NatureScratch.Edits;
            foreach (ZDO zdo in objects)
            {
                NatureFate fate = NatureFateOf(zdo, zone, raw, before, after, water, locations, out Vector3 at, out float movement,
                    beforeSplits, afterSplits);
                if (fate == NatureFate.Remove)
                {
                    edits.Enqueue(new NatureEdit { Id = zdo.m_uid, Remove = true });
                    s_natureRemovedThisPass++;
                }
                else if (fate == NatureFate.Move)
                {
                    // A move carries both the expected change and the new ground height at the
                    // instance's own x/z. The drain recomputes the step from the height the
                    // instance has when it is applied.
                    float ground = ShoreTiles.GroundHeight(zone, at.x, at.z, raw, after, afterSplits);
                    edits.Enqueue(new NatureEdit { Id = zdo.m_uid, Change = movement, Ground = ground });
                    s_natureMovedThisPass++;
                }
            }
            // Emptied again so the shared list holds no ZDOs once this zone is done.
            objects.Clear();
        }

        /// <summary>What the carve does to one nature instance; returns NatureFate.Keep for
        /// everything that is not nature, lies outside the zone, or stands inside a location.</summary>
        private static NatureFate NatureFateOf(ZDO zdo, ShoreZone zone, float[] raw, float[] before, float[] after,
            float[] water, List<Vector4> locations, out Vector3 position, out float change,
            ulong[] beforeSplits, ulong[] afterSplits)
        {
            position = Vector3.zero;
            change = 0f;
            if (zdo == null)
                return NatureFate.Keep;

            NatureInfo nature = NatureOf(zdo);
            if (!nature.Nature)
                return NatureFate.Keep;

            position = zdo.GetPosition();
            // Only instances whose position maps to this zone are judged, so each one is handled
            // by a single zone. Anything inside a placed location's ring is never touched.
            if (!ShoreZone.Of(position.x, position.z).Equals(zone) || InsideLocation(locations, position))
                return NatureFate.Keep;

            // Only rocks are sampled over an area: the prefab footprint times the instance scale,
            // e.g. 2 m × 1.5 = 3 m. Trees and plants are sampled at a point.
            float footprint = nature.Kind == NatureKind.Rock ? nature.Footprint * InstanceScale(zdo, nature.Scale) : 0f;
            ShoreTiles.NatureGround ground = ShoreTiles.SampleNatureGround(zone, position.x, position.z, footprint,
                raw, before, after, water, PlanSurfaces.OceanLevel, beforeSplits, afterSplits);
            change = ground.Change;
            return ShoreTiles.NatureFateOf(nature.Kind, position.y, ground);
        }

        /// <summary>The instance's own horizontal scale: the ZDO's scale vector when set, else its
        /// scalar scale, else the prefab's.</summary>
        private static float InstanceScale(ZDO zdo, float prefabScale)
        {
            // Vector3.zero means no scale vector is stored. Only the horizontal axes count, e.g.
            // (1.2, 0.8, -1.5) gives 1.5.
            Vector3 vector = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (vector != Vector3.zero)
                return Mathf.Max(Mathf.Abs(vector.x), Mathf.Abs(vector.z));
            float scalar;
            return zdo.GetFloat(ZDOVars.s_scaleScalarHash, out scalar) ? Mathf.Abs(scalar) : prefabScale;
        }

        /// <summary>The exterior rings (centre and squared radius) of the placed locations near
        /// a zone.</summary>
        internal static List<Vector4> NearLocations(ShoreZone zone)
        {
            // 2 zones each way is a 5 × 5 block of 25 zone entries. A location centred up to two
            // zones away whose ring reaches into this zone is still found.
            const int neighbourhood = 2;

            // The returned list is shared scratch and is cleared on the next call, so callers must
            // not keep it.
            List<Vector4> locations = NatureScratch.Locations;
            locations.Clear();
            Dictionary<Vector2s, ZoneSystem.LocationInstance> instances = ZoneSystem.instance.m_locationInstances;
            for (int dz = -neighbourhood; dz <= neighbourhood; dz++)
            for (int dx = -neighbourhood; dx <= neighbourhood; dx++)
            {
                ZoneSystem.LocationInstance inZone;
                if (!instances.TryGetValue(new Vector2s(zone.X + dx, zone.Z + dz), out inZone) || !inZone.m_placed || inZone.m_location == null)
                    continue;
                float radius = inZone.m_location.m_exteriorRadius;
                // Packing: x and y hold the centre's x and z, z holds the squared radius (20 m
                // gives 400), and w is unused.
                locations.Add(new Vector4(inZone.m_position.x, inZone.m_position.z, radius * radius, 0f));
            }
            return locations;
        }

        /// <summary>True if the point is inside any of the location rings.</summary>
        internal static bool InsideLocation(List<Vector4> locations, Vector3 p)
        {
            for (int i = 0; i < locations.Count; i++)
            {
                float dx = p.x - locations[i].x;
                float dz = p.z - locations[i].y;
                // The comparison is strict, so a point exactly on the ring counts as outside.
                if (dx * dx + dz * dz < locations[i].z)
                    return true;
            }
            return false;
        }

        /// <summary>Server drain: applies a bounded number of moves/removals per update.</summary>
        private static void ApplyNatureEdits()
        {
            Queue<NatureEdit> edits = NatureScratch.Edits;
            ZDOMan manager = ZDOMan.instance;
            // At most MaxNatureEditsPerFrame edits are applied per call. The rest stay queued for
            // later updates.
            for (int i = 0; i < MaxNatureEditsPerFrame && edits.Count > 0; i++)
            {
                NatureEdit edit = edits.Dequeue();
                ZDO zdo = manager.GetZDO(edit.Id);
                // The ZDO may have gone since the edit was queued; such an edit is dropped.
                if (zdo == null)
                    continue;

                // The step is taken from the instance's current height, so an instance already
                // on its new ground is left where it is.
                Vector3 current = zdo.GetPosition();
                float move = edit.Remove ? 0f : ShoreTiles.NatureMoveStep(current.y, edit.Change, edit.Ground);
                // A zero step counts as already settled and is not queued again.
                if (!edit.Remove && move == 0f)
                {
                    s_natureSettled++;
                    continue;
                }

                // Ownership is taken only after the settled check, so edits that change nothing
                // never claim the ZDO.
                if (!zdo.IsOwner())
                    zdo.SetOwner(ZDOMan.GetSessionID());

                if (edit.Remove)
                {
                    manager.DestroyZDO(zdo);
                    s_natureRemoved++;
                    continue;
                }

                // Only the height changes. The follow postfix relies on this, because it ignores
                // any move where x or z differs.
                current.y += move;
                zdo.SetPosition(current);
                s_natureMoved++;
            }
        }

        /// <summary>Postfix on <c>ZDO.InternalSetPosition</c>: when a nature ZDO's height is
        /// changed on the main thread, moves its loaded instance to the same height.</summary>
        private static void InternalSetPositionPostfix(ZDO __instance)
        {
            // Only the main thread touches loaded transforms here, since Unity scene objects may
            // only be changed there.
            if (!s_natureFollow || Thread.CurrentThread.ManagedThreadId != s_mainThread)
                return;

            // Account the whole follow as one attributed slice for the hitch monitor.
            long hitchTimer = HitchMonitor.Enter();
            try
            {
                FollowZdo(__instance);
            }
            catch (Exception e)
            {
                // Exceptions are caught here so they do not propagate out of the patched
                // ZDO.InternalSetPosition.
                WarnOnce("nature follow", e);
            }
            finally
            {
                HitchMonitor.Exit(HitchMonitor.Phase.NatureFollow, hitchTimer);
            }
        }

        private static void FollowZdo(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            ZNetView view = scene != null ? scene.FindInstance(zdo) : null;
            if (view == null)
                return;

            Transform transform = view.transform;
            Vector3 seen = transform.position;
            Vector3 set = zdo.GetPosition();
            // Only a purely vertical change to a loaded nature instance is followed. An instance
            // already at the ZDO's height is left alone.
            if (seen.y == set.y || seen.x != set.x || seen.z != set.z || !IsNature(zdo))
                return;

            // A static object's transform is cleared of the flag for the move and restored after.
            GameObject carrier = view.gameObject;
            // The static flag is cleared only for the assignment and then restored to its previous
            // value.
            bool wasStatic = carrier.isStatic;
            carrier.isStatic = false;
            transform.position = set;
            carrier.isStatic = wasStatic;

            s_natureFollowed++;
        }

        internal static bool IsNature(ZDO zdo)
        {
            return NatureOf(zdo).Nature;
        }

        /// <summary>Which clear kind a nature instance belongs to, or None for anything else.</summary>
        internal static ClearKinds ClearKindOf(ZDO zdo)
        {
            NatureInfo nature = NatureOf(zdo);
            if (!nature.Nature)
                return ClearKinds.None;
            if (nature.Kind == NatureKind.Plant)
                return ClearKinds.Trees;
            // Pickables are classed as NatureKind.Plant, so plants fall under Trees here. Non-tree
            // nature is Ore when its drops include an ore item, else Stones.
            return nature.Ore ? ClearKinds.Ore : ClearKinds.Stones;
        }

        /// <summary>True if the prefab is listed in the current zone system's vegetation table.</summary>
        internal static bool IsVegetation(int prefabHash)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null)
                return false;

            // The set of vegetation prefab hashes is rebuilt whenever the zone system changes.
            if (s_vegetation == null || s_vegetationSystemId != zones.GetInstanceID())
            {
                var set = new HashSet<int>();
                if (zones.m_vegetation != null)
                    foreach (ZoneSystem.ZoneVegetation row in zones.m_vegetation)
                        if (row?.m_prefab != null)
                            set.Add(row.m_prefab.name.GetStableHashCode());
                s_vegetation = set;
                s_vegetationSystemId = zones.GetInstanceID();
            }

            return s_vegetation.Contains(prefabHash);
        }


        /// <summary>NatureInfo for a live ZDO: a placeable piece built by a player is not nature.</summary>
        private static NatureInfo NatureOf(ZDO zdo)
        {
            NatureInfo nature = NatureInfoOf(zdo.GetPrefab());
            // A creator of 0 means no player placed it, so only player-placed placeables lose
            // their nature status.
            if (nature.Placeable && zdo.GetLong(ZDOVars.s_creator, 0) != 0)
                nature.Nature = false;

            return nature;
        }

        private static NatureInfo NatureInfoOf(int prefabHash)
        {
            // A ZNetScene must exist when this runs; the instance is used without a null check.
            ZNetScene scene = ZNetScene.instance;
            int sceneId = scene.GetInstanceID();
            // All caches belong to one scene. A new scene clears per-prefab results and rebuilds
            // the crop and ore sets that the checks below use.
            if (sceneId != s_natureSceneId || s_plantedCrops == null)
            {
                s_natureByPrefab.Clear();
                s_plantedCrops = PlantedCrops(scene);
                s_oreItems = OreItems(scene);
                s_natureSceneId = sceneId;
            }

            NatureInfo info;
            // Negative results are cached too, so each prefab hash is resolved once per scene.
            if (s_natureByPrefab.TryGetValue(prefabHash, out info))
                return info;

            // An unknown hash yields a null prefab. Every test below is then false, and the hash
            // is cached as not nature.
            GameObject prefab = scene.GetPrefab(prefabHash);
            Destructible destructible = prefab != null ? prefab.GetComponent<Destructible>() : null;
            bool isTree = prefab != null && prefab.GetComponent<TreeBase>() != null;
            bool isPickable = prefab != null && prefab.GetComponent<Pickable>() != null;
            // MineRock and MineRock5 do not derive from Destructible, so they are tested directly.
            bool isOre = prefab != null
                && (prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null);
            bool isPiece = prefab != null && prefab.GetComponent<Piece>() != null;

            // A piece without WearNTear or Plant counts as nature unless a player placed it.
            info.Placeable = isPiece && prefab.GetComponent<WearNTear>() == null
                && prefab.GetComponent<Plant>() == null;
            // Characters, item drops, floating and transform-synced objects are excluded. What
            // remains must be a tree, pickable, ore deposit or destructible.
            info.Nature = prefab != null
                && (!isPiece || info.Placeable)
                && prefab.GetComponent<Character>() == null
                && prefab.GetComponent<ItemDrop>() == null
                && prefab.GetComponent<Floating>() == null
                && prefab.GetComponent<ZSyncTransform>() == null
                // Crops a player plants are not nature.
                && !s_plantedCrops.Contains(prefabHash)
                && (isTree || isPickable || isOre || destructible != null);

            if (info.Nature)
            {
                // Ore deposits, and destructibles that are neither trees nor pickables and shrug
                // off chopping, are rocks; everything else is a tree.
                bool isRock = isOre || !isTree && !isPickable
                    && destructible != null && ChopProof(destructible.m_damages.m_chop);
                info.Kind = isRock ? NatureKind.Rock : NatureKind.Plant;
                Vector3 locals = prefab.transform.localScale;
                info.Scale = Mathf.Max(Mathf.Abs(locals.x), Mathf.Abs(locals.z));
                // Only rocks get boxes; other kinds keep Boxes null, which RockBoxes rejects.
                info.Footprint = isRock ? Footprint(prefab, out info.Boxes) : 0f;
                info.Ore = isRock && OreDrops(prefab);
            }

            s_natureByPrefab[prefabHash] = info;
            return info;
        }

        /// <summary>Immune to or ignoring chop hits.</summary>
        private static bool ChopProof(HitData.DamageModifier chop)
        {
            return chop == HitData.DamageModifier.Immune || chop == HitData.DamageModifier.Ignore;
        }

        /// <summary>Horizontal reach of a prefab's solid colliders from its origin, with one
        /// oriented box per measured collider in the prefab's local space. Trigger colliders
        /// and colliders of unmeasured kinds are skipped.</summary>
        private static float Footprint(GameObject prefab, out RootBox[] boxes)
        {
            // Geometry is expressed through the root's worldToLocal matrix. This removes the
            // root's own position, rotation and scale, so boxes and radius are relative to the
            // unscaled prefab origin.
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
            float radius = 0f;
            var found = new List<RootBox>();
            List<Collider> colliders = NatureScratch.Colliders;
            colliders.Clear();
            // Passing true includes colliders on inactive children.
            prefab.GetComponentsInChildren(true, colliders);
            foreach (Collider collider in colliders)
                {
                    // Inside the switch, continue moves on to the next collider in the foreach
                    // loop.
                    if (collider == null || collider.isTrigger)
                        continue;

                    Bounds local;
                    switch (collider)
                    {
                        case BoxCollider box:
                            local = new Bounds(box.center, box.size);
                            break;
                        case SphereCollider sphere:
                            // A sphere is measured by its enclosing cube, so r = 1 at the origin
                            // reaches √2 ≈ 1.41 m horizontally.
                            local = new Bounds(sphere.center, Vector3.one * (2f * sphere.radius));
                            break;
                        case CapsuleCollider capsule:
                            var size = Vector3.one * (2f * capsule.radius);
                            // direction 0/1/2 is the X/Y/Z axis. The length along it is at least
                            // the diameter, e.g. radius 0.5, height 3, direction 1 gives size (1,
                            // 3, 1).
                            size[Mathf.Clamp(capsule.direction, 0, 2)] = Mathf.Max(capsule.height, 2f * capsule.radius);
                            local = new Bounds(capsule.center, size);
                            break;
                        // A mesh collider is measured by its mesh bounds.
                        case MeshCollider mesh when mesh.sharedMesh != null:
                            local = mesh.sharedMesh.bounds;
                            break;
                        default:
                            continue;
                    }

                    // Radius: the farthest horizontal reach of the box's corners.
                    Matrix4x4 toWorld = toLocal * collider.transform.localToWorldMatrix;
                    // Bits 0, 1 and 2 of the corner index pick the sign on x, y and z. Reach is
                    // horizontal from the origin: a size (2, 1, 4) box at the origin reaches √5 ≈
                    // 2.24 m.
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 p = toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                            new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f)));
                        radius = Mathf.Max(radius, Mathf.Sqrt(p.x * p.x + p.z * p.z));
                    }

                    // The box as a centre and three half-axis vectors in the prefab's space.
                    found.Add(new RootBox
                    {
                        Centre = toWorld.MultiplyPoint3x4(local.center),
                        X = toWorld.MultiplyVector(new Vector3(local.extents.x, 0f, 0f)),
                        Y = toWorld.MultiplyVector(new Vector3(0f, local.extents.y, 0f)),
                        Z = toWorld.MultiplyVector(new Vector3(0f, 0f, local.extents.z)),
                    });
                }

            colliders.Clear();
            // With no measurable colliders, this yields an empty array and radius 0, and RockBoxes
            // then returns false.
            boxes = found.ToArray();
            return radius;
        }

        /// <summary>World-space footprint boxes of one placed rock, scaled by the instance's own
        /// scale and copied into <paramref name="boxes"/>; false when the instance is not a rock
        /// or has no boxes.</summary>
        internal static bool RockBoxes(ZDO zdo, List<FootprintBox> boxes)
        {
            boxes.Clear();
            NatureInfo nature = NatureOf(zdo);
            if (!nature.Nature || nature.Kind != NatureKind.Rock || nature.Boxes == null || nature.Boxes.Length == 0)
                return false;

            // Scale: the ZDO's scale vector, else its scalar scale, else the prefab's.
            Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            // Root boxes have the root scale removed, so a scale is reapplied: the stored vector,
            // else a uniform scalar, else the prefab's own local scale. Signs are kept here.
            if (scale == Vector3.zero)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                float scalar;
                scale = zdo.GetFloat(ZDOVars.s_scaleScalarHash, out scalar) ? Vector3.one * scalar
                    : prefab != null ? prefab.transform.localScale : Vector3.one;
            }
            Vector3 position = zdo.GetPosition();
            Quaternion rotation = zdo.GetRotation();
            foreach (RootBox root in nature.Boxes)
            {
                // Each box is scaled, then rotated, then offset by the position. Half-axes are
                // scaled and rotated only.
                Vector3 centre = position + rotation * Vector3.Scale(scale, root.Centre);
                boxes.Add(new FootprintBox(ToFloat3(centre),
                    ToFloat3(rotation * Vector3.Scale(scale, root.X)),
                    ToFloat3(rotation * Vector3.Scale(scale, root.Y)),
                    ToFloat3(rotation * Vector3.Scale(scale, root.Z))));
            }
            return true;
        }

        private static Float3 ToFloat3(Vector3 v) { return new Float3(v.x, v.y, v.z); }

        /// <summary>True if the prefab's MineRock, MineRock5 or DropOnDestroyed drop table
        /// contains an ore item.</summary>
        private static bool OreDrops(GameObject prefab)
        {
            MineRock vein = prefab.GetComponent<MineRock>();
            MineRock5 mine = prefab.GetComponent<MineRock5>();
            DropOnDestroyed died = prefab.GetComponent<DropOnDestroyed>();
            // && binds tighter than ||; any one of the three drop tables is enough.
            return vein != null && DropsAny(vein.m_dropItems, s_oreItems)
                || mine != null && DropsAny(mine.m_dropItems, s_oreItems)
                || died != null && DropsAny(died.m_dropWhenDestroyed, s_oreItems);
        }

        private static bool DropsAny(DropTable table, HashSet<int> items)
        {
            if (table?.m_drops == null)
                return false;
            foreach (DropTable.DropData drop in table.m_drops)
                if (drop.m_item != null && items.Contains(drop.m_item.name.GetStableHashCode()))
                    return true;
            return false;
        }

        /// <summary>Prefab hashes of the game's ore: every item a smelter converts from.</summary>
        private static HashSet<int> OreItems(ZNetScene scene)
        {
            var items = new HashSet<int>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Smelter smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
                if (smelter == null || smelter.m_conversion == null)
                    continue;
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
                    if (conversion?.m_from != null)
                        items.Add(conversion.m_from.gameObject.name.GetStableHashCode());
            }
            return items;
        }

        private static HashSet<int> PlantedCrops(ZNetScene scene)
        {
            var hashes = new HashSet<int>();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                Plant plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                if (plant == null || plant.m_grownPrefabs == null)
                    continue;

                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    Pickable pickable = grown != null ? grown.GetComponent<Pickable>() : null;
                    // A grown pickable that never respawns (≤ 0 minutes) and is not a tree counts
                    // as a planted crop.
                    if (pickable != null && pickable.m_respawnTimeMinutes <= 0f && grown.GetComponent<TreeBase>() == null)
                        hashes.Add(grown.name.GetStableHashCode());
                }
            }
            return hashes;
        }

        private static void AppendNatureStatus(StringBuilder text)
        {
            string state = !s_natureFollowPatched ? "off (patch failed)"
                : s_natureFollow ? "armed" : "idle (nothing carved yet)";
            text.Append($"\n  nature follow (this peer): {state}; {s_natureFollowed} loaded instance(s) moved to their ZDO");
            if (!IsServer)
            {
                text.Append("\n  nature pass: host only");
                return;
            }

            // Scanned zones are the pass total minus the zones still left.
            string phase = s_natureLatest != null ? $"pass running ({s_natureZones - s_natureLeft}/{s_natureZones} zones scanned)"
                : s_naturePending ? $"pass in {Math.Max(0f, s_natureDue - Time.realtimeSinceStartup):F1} s" : "idle";
            text.Append($"\n  nature pass: {phase}; {s_natureSeen.Count} zone record(s); "
                + $"{s_naturePasses} pass(es), {s_natureAborted} aborted; "
                + $"{s_natureMoved} moved ({s_natureSettled} already settled by vanilla, left), {s_natureRemoved} removed, {NatureQueued()} queued; "
                + $"{s_natureAreas.Count} commit area(s) pending, {s_natureUnsettled} unsettled zone(s) skipped");
        }

        private static int NatureQueued() { return NatureScratch.Edits.Count; }

        /// <summary>The preview's current world, or null.</summary>
        internal static ShoreWorld Preview => Volatile.Read(ref s_preview);

        /// <summary>The documents <see cref="Preview"/> was built from.</summary>
        internal static IReadOnlyList<PlanDocument> PreviewDocuments { get; private set; }

        /// <summary>True while the feature is enabled and the preview mesh is available.</summary>
        internal static bool PreviewAvailable => s_enabled && s_previewMesh;

        /// <summary>True while plan quotes are being shown for <paramref name="zone"/>.</summary>
        private static bool IsPreviewed(ShoreZone zone)
        {
            return s_previewSet.Count > 0 && s_previewSet.Contains(zone);
        }

        /// <summary>Computes the first fold entry of the zone that has no tile yet (one per call).</summary>
        private static bool ComputeMissingTile(ShoreWorld world, ShoreZone zone)
        {
            // At most one tile is computed per call; false means every fold entry already has its
            // tile.
            IReadOnlyList<ShoreFoldEntry> entries = world.FoldList(zone);
            for (int i = 0; i < entries.Count; i++)
                if (!Tiles.Contains(entries[i].Tile))
                {
                    ComputeTile(world, entries[i]);
                    return true;
                }
            return false;
        }

        /// <summary>Publishes a new preview world (main thread).</summary>
        internal static void PublishPreview(IReadOnlyList<PlanDocument> documents, Func<Guid, SurfaceLattice> known)
        {
            if (!PreviewAvailable)
                return;

            // No documents at all clears the preview.
            if (documents == null || documents.Count == 0)
            {
                ClearPreview();
                return;
            }

            long timestamp = Stopwatch.GetTimestamp();
            ShoreWorld world;
            try
            {
                // One lattice provider serves both the fold and the world build.
                var failures = new List<PlanVolumes.ComponentFailure>();
                float oceanLevel = PlanSurfaces.OceanLevel;
                List<LiquidContact> contacts = LiquidContacts.Find(documents, oceanLevel, s_previewContacts);
                var reported = new HashSet<Guid>();
                Func<Guid, SurfaceLattice> resolve = s_previewLattices.Resolve(documents, oceanLevel,
                    Committed, known, failures, contacts, reported);
                world = ShoreWorld.Build(documents, resolve, oceanLevel, s_cache, Hill, contacts,
                    Committed, reported);
                failures.AddRange(world.Failures);
                foreach (PlanVolumes.ComponentFailure failure in failures)
                {
                    string reason = failure.Error?.Message ?? "unknown";
                    // Each distinct reason is logged once for as long as s_previewFailures keeps
                    // it.
                    if (s_previewFailures.Add(reason))
                        Plugin.Log.LogWarning($"[RiversAndLakes] shoreline preview failed for {failure.Plans.Count} plan(s): {reason}");
                }
            }
            catch (Exception e)
            {
                // A failed build still publishes null and reschedules the overlays below, which
                // removes the old preview.
                WarnOnce("terrain preview snapshot", e);
                world = null;
            }

            // The documents are written before the Volatile.Write of the world, so a reader that
            // sees the new world also sees its documents.
            PreviewDocuments = world == null ? null : documents;
            Volatile.Write(ref s_preview, world);
            RefreshPreviewSet(null);

            // The timing covers the build and the set refresh but not the overlay rescheduling.
            s_previewMs = MsSince(timestamp);
            s_previewPublishes++;
            RescheduleOverlays();
        }

        /// <summary>Drops the preview world, its zone set and its lattices, and reschedules the
        /// overlays.</summary>
        internal static void ClearPreview()
        {
            // The highlight is cleared even when there is no preview to drop.
            ClearNatureHighlight();
            if (Preview == null && s_previewSet.Count == 0)
                return;

            Volatile.Write(ref s_preview, null);
            PreviewDocuments = null;
            // A new set is assigned rather than the old one cleared, so code holding the previous
            // set keeps an unchanged copy.
            s_previewSet = new HashSet<ShoreZone>();
            s_previewLattices.Clear();
            if (s_enabled)
                RescheduleOverlays();
        }

        /// <summary>Starts a new overlay generation and schedules the loaded zones' overlays.</summary>
        private static void RescheduleOverlays()
        {
            // The generation is advanced before scheduling, so the overlays scheduled below belong
            // to the new generation.
            Interlocked.Increment(ref s_overlayGeneration);
            try
            {
                ScheduleOverlays();
            }
            catch (Exception e)
            {
                WarnOnce("terrain preview overlay scan", e);
            }
        }

        /// <summary>Follows committed registry changes: a teardown drops the whole preview;
        /// any other change refreshes the previewed set and schedules the overlays.</summary>
        private static void OnCommittedForPreview(PlanNetwork.RegistryChange change)
        {
            // A teardown forgets the overlays instead of rescheduling them.
            if (change == PlanNetwork.RegistryChange.Teardown)
            {
                Volatile.Write(ref s_preview, null);
                PreviewDocuments = null;
                s_previewSet = new HashSet<ShoreZone>();
                s_previewLattices.Clear();
                ClearNatureHighlight();
                ForgetOverlays();
                return;
            }

            // Restricting to the current set means a committed change can only shrink the
            // previewed zones, never add any.
            if (s_previewSet.Count > 0)
                RefreshPreviewSet(s_previewSet);

            try
            {
                ScheduleOverlays();
            }
            catch (Exception e)
            {
                WarnOnce("terrain preview overlay scan", e);
            }
        }

        /// <summary>Replaces s_previewSet wholesale with the zones the preview shows, restricted
        /// to <paramref name="within"/> when given.</summary>
        private static void RefreshPreviewSet(ICollection<ShoreZone> within)
        {
            s_previewSet = new HashSet<ShoreZone>(ShorePreview.PreviewSet(Committed, Preview, within));
        }

        /// <summary>The figures behind the preview, for the console: zone set, loaded zones,
        /// zones showing it, and the dig/raise volumes they show.</summary>
        internal static void PreviewSummary(out int zones, out int loaded, out int settled, out double dig, out double raise)
        {
            zones = s_previewSet.Count;
            loaded = 0;
            settled = 0;
            dig = 0d;
            raise = 0d;
            // With an empty set, all figures stay zero and no heightmap is scanned.
            if (zones == 0)
                return;

            foreach (Heightmap map in Heightmap.GetAllHeightmaps())
            {
                ShoreZone zone;
                // Distant LOD heightmaps and zones outside the preview are skipped.
                if (map == null || map.IsDistantLod || !IsZoneBuild(map.m_buildData, out zone) || !IsPreviewed(zone))
                    continue;
                loaded++;

                Overlay overlay;
                BuildStamp stamp;
                // "Loaded" counts previewed zones with a heightmap. "Showing" counts only those
                // whose overlay shows the current stamp, and only these add volume.
                if (!ShowingCurrent(map, zone, out overlay, out stamp))
                    continue;
                settled++;
                double cutVolume, fillVolume;
                overlay.Volumes(stamp, out cutVolume, out fillVolume);
                dig += cutVolume;
                raise += fillVolume;
            }
        }

        /// <summary>Status tail: what the preview is, its costs, what it currently shows.</summary>
        private static void AppendPreviewStatus(StringBuilder text)
        {
            AppendPreviewMeshStatus(text);
            if (Preview == null)
            {
                text.Append("\n  preview: none");
                return;
            }

            int zones, loaded, settled;
            double dig, raise;
            PreviewSummary(out zones, out loaded, out settled, out dig, out raise);
            // Invariant formatting keeps '.' as the decimal separator whatever the culture.
            text.Append(FormattableString.Invariant($"\n  preview (this client): {zones} zone(s), {loaded} loaded, {settled} showing it; dig {dig:F0} m³, raise {raise:F0} m³; {s_previewPublishes} publish(es), last {s_previewMs:F1} ms, {s_previewLattices.BuiltCount} component lattice(s) built for it"));
            AppendHighlightStatus(text);
        }
    }
}
