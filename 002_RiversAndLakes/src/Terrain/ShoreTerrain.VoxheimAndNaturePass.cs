using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;
using UnityEngine.Scripting;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace RiversAndLakes.Terrain
{
    internal static partial class ShoreTerrain
    {
        // ----- rewrite application (main thread) ---------------------------

        private static void ApplyRewrites()
        {
            DrainRewriteResults();
            if (s_rewriteReady.Count == 0) return;

            // Sort only when new results arrived since the last sort; lowest Order is applied
            // first.
            if (!s_rewriteSorted)
            {
                s_rewriteReady.Sort((a, b) => a.Order.CompareTo(b.Order));
                s_rewriteSorted = true;
            }

            long frameStart = Stopwatch.GetTimestamp();
            int applied = 0;
            int index = 0;
            // Only jobs that really changed a map count toward the four; stale or restamp-only
            // jobs are cheap and do not use up that limit, though they still count against the 6
            // ms budget.
            while (index < s_rewriteReady.Count && applied < MaxRewritesPerFrame)
            {
                Rewrite job = s_rewriteReady[index++];
                try { if (ApplyRewrite(job)) applied++; }
                catch (Exception e) { WarnOnce("terrain rewrite apply", e); }
                // The budget is checked after each job, so at least one job runs per call and one
                // slow job can overrun 6 ms.
                if (MsSince(frameStart) >= RewriteFrameBudgetMs) break;
            }
            // Every job visited this frame leaves the list, whether it applied, was stale or
            // threw; none of them is retried from here.
            s_rewriteReady.RemoveRange(0, index);
            s_worstRewriteFrameMs = Math.Max(s_worstRewriteFrameMs, MsSince(frameStart));
        }

        private static void DrainRewriteResults()
        {
            Rewrite job;
            while (s_rewriteDone.TryDequeue(out job))
            {
                s_rewriteReady.Add(job);
                s_rewriteSorted = false;
            }
        }

        private static bool StillValid(Rewrite job)
        {
            // Valid only while the map holds the same build data, that data still carries the
            // stamp the job began from, and the zone's committed key is unchanged.
            return job.Map != null
                && job.Map.m_buildData == job.Data
                && StampOf(job.Data) == job.From
                && Committed.ZoneKey(job.Zone) == job.Key;
        }

        /// <summary>
        /// True only when heights or paint changed and the client should resend them.
        /// Restamping the same bytes must not trigger another terrain sync.
        /// </summary>
        private static bool ApplyRewrite(Rewrite job)
        {
            Heightmap hmap = job.Map;
            HeightmapBuilder.HMBuildData data = job.Data;
            if (hmap == null || hmap.m_buildData != data || StampOf(data) != job.From
                || ZNet.instance == null || WorldGenerator.instance == null) return false;

            // A job computed from an unstamped build drops the map's build data and pokes it, so
            // it is built again. This branch comes before the zone key check, so it still runs if
            // the zone's key has moved on.
            if (job.From == null)
            {
                hmap.m_buildData = null;
                hmap.Poke(0, false);
                s_reloaded++;
                return true;
            }
            if (Committed.ZoneKey(job.Zone) != job.Key) return false;

            BuildStamp next = job.Result;
            if (SameHeights(job.From, next) && SamePaint(job.From, next))
            {
                // Same heights and paint. Update the request, not the resident
                // map; an unrelated publication must not mark the client.
                SetStamp(data, next);
                // The applied stamp moves forward only if the map currently shows the stamp the
                // job started from; a map showing anything else keeps its record.
                if (AppliedStamp(hmap) == job.From) SetApplied(hmap, next);
                s_restamped++;
                return false;
            }

            // Publish data first; the ocean test and biome paint read it.
            Write(data, next);
            SetStamp(data, next);
            // The poke comes after the data and stamp are in place, so the rebuilt map reads the
            // new heights.
            hmap.Poke(0, false);
            ClutterSystem grass = ClutterSystem.instance;
            // Clutter within GrassResetRadius of the map is reset so grass sits on the new
            // surface.
            if (grass != null) grass.ResetGrass(hmap.transform.position, GrassResetRadius);
            s_rewritten++;
            return true;
        }

        private static bool SameHeights(BuildStamp a, BuildStamp b)
        {
            float[] ah = a.Delta;
            float[] bh = b.Delta;
            // Two nulls are equal; one null against an array is a change.
            if (ah == null || bh == null) return ah == bh;
            if (!ShoreSplits.Same(a.Splits, b.Splits)) return false;
            // Lengths are not compared; both deltas are taken to share a's length.
            for (int i = 0; i < ah.Length; i++)
            {
                // Bit patterns are compared, not values. Widening float to double is exact, so 0
                // and -0 count as different heights and a NaN matches an identical NaN.
                if (BitConverter.DoubleToInt64Bits(ah[i]) != BitConverter.DoubleToInt64Bits(bh[i]))
                    return false;
            }
            return true;
        }

        private static bool SamePaint(BuildStamp a, BuildStamp b)
        {
            float[] ap = a.Paint;
            float[] bp = b.Paint;
            if (ap == null || bp == null) return ap == bp;
            // Paint compares by value, unlike heights: 0 and -0 match, and a NaN never matches, so
            // NaN paint always counts as changed.
            for (int i = 0; i < ap.Length; i++)
                if (ap[i] != bp[i]) return false;
            return true;
        }

        // ----- Voxheim compatibility: use its own observer -----------------

        /// <summary>Voxheim authors each zone's terrain object and records it
        /// in the world save. A changed carve stamps current heights into
        /// Valheim while clearing that record, which leaves a newly-near zone
        /// baked against the raw mountain. Resolved once by type name. Its
        /// observer reads the carved Heightmap rather than a fresh stamp, so it
        /// keeps its authored mountain scale while moving the coast flat.</summary>
        private static bool VoxheimPresent()
        {
            // Resolution is tried once; s_voxheimResolved is set before the attempt, so a failed
            // bind is not retried.
            if (s_voxheimResolved) return s_voxheimObserveBase != null || s_voxheimObserve != null;
            s_voxheimResolved = true;
            try
            {
                Assembly asm = null;
                foreach (Assembly candidate in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Matched by exact assembly simple name.
                    if (candidate.GetName().Name == "Voxheim") { asm = candidate; break; }
                }
                if (asm == null) return false;

                Type session = asm.GetType("Voxheim.Unity.AuthoritySessionRuntime", false);
                MethodInfo baseMethod = session == null ? null : session.GetMethod(
                    "ObserveBaseChanged",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(int), typeof(int) }, null);
                // The base-change hook is preferred; when it binds, the ZDO hook is never looked
                // up.
                if (baseMethod != null && baseMethod.ReturnType == typeof(void))
                {
                    s_voxheimObserveBase = (Action<int, int>)Delegate.CreateDelegate(
                        typeof(Action<int, int>), baseMethod);
                    // Service may come back null; VoxheimReady then treats Voxheim as always
                    // ready.
                    s_voxheimService = session.GetProperty("Service",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    Plugin.Log.LogInfo(
                        "[RiversAndLakes] voxheim found: a changed shoreline carve rebases its loaded zones");
                    return true;
                }

                MethodInfo observe = session == null ? null : session.GetMethod(
                    "ObserveZdoChanged",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(ZDO) }, null);
                if (observe == null || observe.ReturnType != typeof(void))
                {
                    Plugin.Log.LogWarning(
                        "[RiversAndLakes] voxheim found, but not its change hook: its loaded zones pick up a changed shoreline carve only when they re-materialize");
                    return false;
                }
                s_voxheimObserve = (Action<ZDO>)Delegate.CreateDelegate(
                    typeof(Action<ZDO>), observe);
                s_voxheimService = session.GetProperty("Service",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (asm.GetType("Voxheim.Unity.AuthorityCarrierPrefab", false) != null)
                    Plugin.Log.LogWarning(
                        "[RiversAndLakes] this voxheim keeps its zones on its own carrier and has no ObserveBaseChanged: only zones with terrain edits rebase on a changed shoreline carve, the rest when they re-materialize (update voxheim)");
                else
                    Plugin.Log.LogInfo(
                        "[RiversAndLakes] voxheim found (ZDO observer): a changed shoreline carve rebases its loaded zones");
            }
            catch (Exception e)
            {
                // Both delegates are cleared, so a half-bound hook is never used.
                s_voxheimObserveBase = null;
                s_voxheimObserve = null;
                Plugin.Log.LogWarning(
                    "[RiversAndLakes] voxheim found, but its change hook failed to bind: " + e.Message);
            }
            return s_voxheimObserveBase != null || s_voxheimObserve != null;
        }

        /// <summary>Voxheim constructs its live service after the ZDO manager.
        /// While its authored step is busy its observer returns unclaimed, and
        /// neither a rebase nor a direct attempt remains. Treat a null service
        /// as an older build that has no such gate. A service created after
        /// observation has a later phase transition to re-enter the queue.</summary>
        private static bool VoxheimReady()
        {
            // No Service property counts as ready.
            if (s_voxheimService == null) return true;
            try
            {
                object service = s_voxheimService.GetValue(null, null);
                // The property exists but has no value yet: not ready.
                if (service == null) return false;
                // The Phase property is looked up once per service type and reused until the type
                // changes.
                if (s_voxheimServiceType != service.GetType())
                {
                    s_voxheimServiceType = service.GetType();
                    s_voxheimPhase = s_voxheimServiceType.GetProperty("Phase",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                // Without a Phase property the service is ready; otherwise only when Phase reads
                // "Ready".
                return s_voxheimPhase == null
                    || s_voxheimPhase.GetValue(service, null)?.ToString() == "Ready";
            }
            catch (Exception) { return true; }
        }

        /// <summary>Record what just changed. A carve change replaces the whole
        /// pair when compatible; outside its backup it diffs retained coverage.
        /// Areas from a refused carve are never recorded.</summary>
        private static void NoteVoxheimChanges(Publication publication)
        {
            if (publication.ScopeOnly || !IsServer || !VoxheimPresent() || !VoxheimReady()) return;
            var after = publication.World;
            // With both a commit-before world and commit areas, the zones come from those areas;
            // otherwise from a diff of the published pair.
            List<ShoreZone> changed = publication.CommitBefore != null
                && publication.CommitAreas != null
                    ? ZonesOf(publication.CommitAreas)
                    : ShoreWorld.ChangedZones(publication.Before, after);
            var before = publication.CommitBefore ?? publication.Before;
            foreach (ShoreZone zone in changed)
            {
                // A zone not settled in the new world is not queued here.
                if (!after.IsSettled(zone)) continue;
                if (!before.IsSettled(zone) || before.ZoneKey(zone) != after.ZoneKey(zone))
                {
                    // The pending set makes each zone enter the queue at most once until it is
                    // taken off.
                    if (s_voxheimPending.Add(zone)) s_voxheimZones.Enqueue(zone);
                }
            }
        }

        private static List<ShoreZone> ZonesOf(List<ReachBox> areas)
        {
            return DerivationScope.ZonesOf(areas);
        }

        /// <summary>Trigger queued zones, paced so a derivation touching many
        /// zones does not become one synchronous authorship pass. Until Voxheim
        /// has loaded its generator assembly, leave its observer alone. A zone
        /// whose own summary describes the old carve is refreshed first:
        /// requeued without its one-shot mark. Normally the observer finds no
        /// compiler there and keeps a later authored generation queued. With
        /// script restamping disabled, its direct compiler search may create one.</summary>
        private static void TickVoxheim()
        {
            float now = Time.unscaledTime;
            bool pass = s_voxheimZones.Count > 0 && now >= s_nextVoxheimPass;
            bool warm = now >= s_nextPrewarm;
            if (!pass && !warm) return;
            // Both timers advance before the gate, so a refused tick still waits a full interval.
            if (pass) s_nextVoxheimPass = now + VoxheimPassSeconds;
            if (warm) s_nextPrewarm = now + PrewarmPassSeconds;
            if (!IsServer || !VoxheimPresent() || !VoxheimReady()
                || ZDOMan.instance == null)
            {
                // Zones queued while Voxheim is absent or not ready are dropped, not deferred.
                // Prewarm runs only past this gate too, so it needs a server with a ready Voxheim.
                s_voxheimZones.Clear();
                s_voxheimPending.Clear();
                return;
            }
            ShoreWorld world = Committed;
            if (pass) TriggerVoxheim(world);
            if (warm) Prewarm(world);
        }

        private static void TriggerVoxheim(ShoreWorld world)
        {
            var compilers = new List<ZDO>();
            // The count is fixed at the start of the pass, so zones requeued to the back are not
            // seen again in the same pass.
            for (int n = Math.Min(VoxheimZonesPerPass, s_voxheimZones.Count); n > 0; n--)
            {
                ShoreZone zone = s_voxheimZones.Dequeue();
                compilers.Clear();
                // Only the ZDO observer needs compiler objects. A zone with none leaves the queue
                // and its pending mark, so a later change can queue it again.
                if (s_voxheimObserveBase == null)
                {
                    FindCompilers(zone, compilers);
                    if (compilers.Count == 0)
                    {
                        s_voxheimPending.Remove(zone);
                        continue;
                    }
                }
                // An unsettled zone is requested from the plan surfaces and requeued with its
                // pending mark kept.
                if (!world.IsSettled(zone))
                {
                    PlanSurfaces.Instance.WantZone(zone);
                    s_voxheimZones.Enqueue(zone);
                }
                else if (!QueueMissingTiles(world, zone, float.NaN))
                {
                    // The summary is newer than any of its fold tiles; let
                    // Voxheim read it later without clearing the trigger.
                    s_voxheimZones.Enqueue(zone);
                }
                else
                {
                    // The pending mark is cleared before triggering, so a later change to this
                    // zone can queue it again.
                    s_voxheimPending.Remove(zone);
                    if (s_voxheimObserveBase != null)
                    {
                        // Rebase one coordinate while leaving its ZDO.Generated
                        // record intact; this avoids a later restart of
                        // streamed protection at the same zone coordinates.
                        s_voxheimObserveBase.Invoke(zone.X, zone.Z);
                        s_voxheimTriggered++;
                        continue;
                    }
                    for (int i = 0; i < compilers.Count; i++)
                    {
                        // Mark only after the authored summary describes the new
                        // carve. The rest of its normal restart decides whether
                        // any cached object needs regenerating.
                        s_voxheimObserve.Invoke(compilers[i]);
                        s_voxheimTriggered++;
                    }
                }
            }
        }

        /// <summary>Reuse compiler enumerators for each bounded pass.</summary>
        private static void FindCompilers(ShoreZone zone, List<ZDO> result)
        {
            List<ZDO> objects = ZdoScratch.Objects;
            objects.Clear();
            ZdoScratch.Sectors.Clear();
            // Scratch lists are shared and cleared around each use, so this is not reentrant and
            // keeps no ZDO after returning.
            ZDOMan.instance.FindObjects(new Vector2s(zone.X, zone.Z), objects, ZdoScratch.Sectors);
            for (int i = 0; i < objects.Count; i++)
            {
                if (objects[i] != null && objects[i].GetPrefab() == ZdoScratch.CompilerPrefab)
                {
                    Vector3 p = objects[i].GetPosition();
                    // Only compiler objects whose position falls in this exact zone are kept.
                    if (ShoreZone.Of(p.x, p.z).Equals(zone)) result.Add(objects[i]);
                }
            }
            objects.Clear();
        }

        /// <summary>Queue every fold tile a zone still lacks. Returns true when
        /// that is every tile now: only then may the zone be left to itself. A
        /// miss that is not queued (TryQueueTile refuses a summary that already
        /// describes a newer carve) must keep the zone waiting, or its authored
        /// object is baked from a stale carve that nothing re-examines.
        /// Patches are keyed per tile, so a later pass is harmless.</summary>
        private static bool QueueMissingTiles(ShoreWorld world, ShoreZone zone, float order)
        {
            // The result stays true only when no fold tile was missing; any miss returns false
            // even though that tile is now queued.
            bool queued = true;
            IReadOnlyList<ShoreFoldEntry> fold = world.FoldList(zone);
            for (int i = 0; i < fold.Count; i++)
            {
                if (Tiles.Contains(fold[i].Tile)) continue;
                // A NaN order is replaced by the zone's distance order, computed once and only on
                // the first miss.
                if (queued && float.IsNaN(order))
                    order = DistanceOrder(new Vector3(zone.X * ShoreTiles.ZoneSize, 0f, zone.Z * ShoreTiles.ZoneSize));
                queued = false;
                QueueTile(world, fold[i], CarveWorker.Priority.Prewarm, order, PrewarmJobSeconds);
            }
            return queued;
        }

        /// <summary>Keep carve tiles only around active viewers, nearest first.
        /// A derivation's required-tile set is its own concern.</summary>
        private static void Prewarm(ShoreWorld world)
        {
            ZNet net = ZNet.instance;
            if (world.Zones.Count == 0 || net == null) return;
            // At least one zone of radius even when the synced distance is 0.
            int radius = Math.Max(1, net.GetSyncedSimulationDistance().NearSimulationDistance);
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer != null) PrewarmAround(world, peer.m_refPos, radius);
            // A listen server adds the host's own position; a dedicated server has no local
            // viewer.
            if (!net.IsDedicated()) PrewarmAround(world, net.GetReferencePosition(), radius);
        }

        private static void PrewarmAround(ShoreWorld world, Vector3 centre, int radius)
        {
            ShoreZone c = ShoreZone.Of(centre.x, centre.z);
            // A square of (2r + 1)² zones; radius 2 covers 25.
            for (int dz = -radius; dz <= radius; dz++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                var zone = new ShoreZone(c.X + dx, c.Z + dz);
                // A zone whose key is 0 or which is unsettled is skipped.
                if (world.ZoneKey(zone) == 0 || !world.IsSettled(zone)) continue;
                // Order is the squared zone distance times 4096: the centre zone gets 0, and dx =
                // 2, dz = 1 gives 5 × 4096 = 20480.
                QueueMissingTiles(world, zone, (dx * dx + dz * dz) * 4096f);
            }
        }

        /// <summary>Nothing below applies a shoreline if no registry ever
        /// arrives: change hooks never fire and the carve answers with no
        /// ground. Say so once, where the player will see it, and watch
        /// until the registry is installed.</summary>
        private static void WarnIfGaveUp()
        {
            // Once the registry arrives the flag resets, so a later give-up warns again.
            if (!PlanNetwork.RegistrySyncGaveUp) { s_giveUpWarned = false; return; }
            if (s_giveUpWarned) return;
            s_giveUpWarned = true;
            const string text =
                "[RiversAndLakes] No plan registry from the server: the terrain shows no shoreline carve, and terrain edits made now will be offset once it arrives.";
            Plugin.Log.LogWarning(text);
            Chat chat = Chat.instance;
            if (chat != null) chat.AddString(text);
            MessageHud hud = MessageHud.instance;
            if (hud != null) hud.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }

        private static void AppendLiveStatus(StringBuilder text)
        {
            text.Append(string.Format(CultureInfo.InvariantCulture,
                "  last registry change: derive {0:F1} ms, carve snapshot {1:F1} ms, rewrite scan {2:F1} ms; worst rewrite frame since {3:F1} ms\n",
                s_lastDeriveMs, s_lastSnapshotMs, s_lastScanMs, s_worstRewriteFrameMs));
            text.Append(string.Format("  loaded maps: {0} rewrite(s) scheduled, {1} rewritten, {2} restamped, ",
                s_rewriteScheduled, s_rewritten, s_restamped)
                + string.Format("{0} reloaded, {1} ready to apply, {2} left for an unsettled zone\n",
                    s_reloaded, s_rewriteReady.Count, s_unsettledMaps));
            text.Append(!IsServer
                ? "  voxheim: server only"
                : !s_voxheimResolved
                    ? "  voxheim: not checked yet"
                    : s_voxheimObserveBase == null && s_voxheimObserve == null
                        ? "  voxheim: absent (or its observer is missing)"
                        : string.Format("  voxheim: {0}, {1} zone(s) awaiting trigger, ",
                              VoxheimReady() ? "ready" : "not ready", s_voxheimZones.Count)
                          + (s_voxheimObserveBase != null
                              ? string.Format("{0} zone(s) rebased (ObserveBaseChanged)",
                                  s_voxheimTriggered)
                              : string.Format("{0} compiler(s) triggered (ObserveZdoChanged)",
                                    s_voxheimTriggered)));
        }

        // ----- summary placement follow ------------------------------------

        /// <summary>What each reworked zone's terrain must be measured against.
        /// A zone's trees and rocks sit on the height it had where the ground
        /// was settled, so that is always the reference: the carve before its
        /// last change while its rework is in hand, the ground otherwise.</summary>
        private static ShoreWorld NatureRef(ShoreZone zone)
        {
            ShoreWorld before;
            return s_natureSeen.TryGetValue(zone, out before) ? before : s_natureBase;
        }

        /// <summary>Track ZDO positions through Valheim's setter.
        /// Change hooks do not see this route; failure leaves reloads to catch it.</summary>
        private static void ApplyNatureFollow(Harmony harmony)
        {
            try
            {
                MethodBase setter = AccessTools.Method(typeof(ZDO), "InternalSetPosition");
                // FindInstance is only checked for; the patch goes on the setter alone, and both
                // must exist for it to be applied.
                MethodBase finder = AccessTools.Method(typeof(ZNetScene), "FindInstance",
                    new[] { typeof(ZDO) });
                if (setter == null || finder == null)
                    throw new MissingMethodException("ZDO.InternalSetPosition or ZNetScene.FindInstance is missing");
                harmony.Patch(setter, postfix: new HarmonyMethod(
                    typeof(ShoreTerrain), "InternalSetPositionPostfix"));
                s_natureFollowPatched = true;
            }
            catch (Exception e)
            {
                s_natureFollowPatched = false;
                Plugin.Log.LogWarning(
                    "[RiversAndLakes] moved trees/rocks show their new height only once reloaded (a ZDO method changed): "
                    + e.Message);
            }
        }

        // ----- the derivation (main thread: scan, enqueue, discard) --------

        /// <summary>The shoreline just changed. Publish its total scope: a
        /// shrink hides its carve stack and another world reveals it. Time the
        /// rework if the ground has settled and two heights exist to compare.
        /// Zone areas shared by every pre-commit writer coalesce in
        /// <see cref="DerivationScope"/> before the pair reaches here.</summary>
        private static void NoteNatureChange(Publication publication)
        {
            ShoreWorld world = publication.World;
            // Latched on by the first world with zones; nothing here turns it off.
            if (world.Zones.Count > 0) s_natureFollow = true;
            // The stamp is kept even for scope-only publications.
            s_latestStamp = publication.Stamp;
            if (publication.ScopeOnly) return;
            // A non-carve change or a client resets all comparison state to this world.
            if (publication.Change != PlanNetwork.RegistryChange.Commit || !IsServer)
            {
                ResetNature(world);
                return;
            }

            // A running pass is aborted before new areas are added, so its finished zones keep
            // their reference.
            AbortNaturePass();
            if (publication.CommitAreas != null)
            {
                s_natureAreas.AddRange(publication.CommitAreas);
                if (publication.CommitBefore != null)
                {
                    foreach (ShoreZone zone in ZonesOf(publication.CommitAreas))
                    {
                        // The commit-before world becomes the reference only for zones without a
                        // settled one that were settled in it; existing references are kept.
                        if (!NatureRef(zone).IsSettled(zone)
                            && publication.CommitBefore.IsSettled(zone))
                        {
                            s_natureSeen[zone] = publication.CommitBefore;
                        }
                    }
                }
            }
            s_naturePending = true;
            // Each carve change pushes the start 2 s past now on the real-time clock, so a burst
            // of changes yields one pass.
            s_natureDue = Time.realtimeSinceStartup + NatureSettleSeconds;
        }

        /// <summary>The carve left no usable reference. Drop any comparison
        /// still in hand: the next carve to stand measures the ground itself.</summary>
        private static void ResetNature(ShoreWorld world)
        {
            // A new pass number makes queued and in-flight jobs fail the pass check and be
            // dropped.
            Interlocked.Increment(ref s_naturePass);
            s_natureBase = world;
            s_natureSeen.Clear();
            s_natureAreas.Clear();
            PlanSurfaces.Instance.ReleaseCommitAreas(s_latestStamp);
            s_natureFinished.Clear();
            s_naturePending = false;
            s_natureLatest = null;
            s_natureLeft = 0;
            NatureJob discarded;
            // Results already finished are discarded without being applied.
            while (s_natureDone.TryDequeue(out discarded)) { }
            ClearNatureEdits();
        }

        private static void ClearNatureEdits()
        {
            NatureScratch.Edits.Clear();
        }

        /// <summary>A newer carve led before this pass's last reworked zone
        /// was visited. Keep what it collected as the newer zones' reference:
        /// that zone holds the world they stand in now. Restamp nothing at all:
        /// the next pass redoes this one's arrivals against their final carve,
        /// and a pass already settled is never walked a second time.</summary>
        private static void AbortNaturePass()
        {
            if (s_natureLatest == null) return;

            // Zones this pass finished take its world as their reference before the pass number
            // moves on.
            foreach (ShoreZone zone in s_natureFinished) s_natureSeen[zone] = s_natureLatest;
            Interlocked.Increment(ref s_naturePass);
            s_natureFinished.Clear();
            s_natureLatest = null;
            s_natureLeft = 0;
            s_natureAborted++;
        }

        /// <summary>Watch every zone that settles: its first comparison is
        /// the world that was in force when its terrain was taken.</summary>
        private static void NoteGenerated(ShoreZone zone)
        {
            if (!IsServer) return;
            ShoreWorld now = Committed;
            ShoreWorld before = NatureRef(zone);
            if (now.IsSettled(zone) && (!before.IsSettled(zone) || before.ZoneKey(zone) != now.ZoneKey(zone)))
                s_natureSeen[zone] = now;
        }

        /// <summary>Watch every zone that settles while the option is on: its
        /// first comparison is the world that was in force when it was taken.</summary>
        private static void SpawnZonePrefix(ZoneSystem __instance, Vector2s zoneID, out bool __state)
        {
            long t = HitchMonitor.Enter();
            try { SpawnZonePrefixWork(__instance, zoneID, out __state); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.SpawnZone, t); }
        }

        private static void SpawnZonePrefixWork(ZoneSystem __instance, Vector2s zoneID, out bool __state)
        {
            // __state is true only when the zone was ungenerated before the spawn call.
            __state = false;
            if (!s_enabled) return;
            try { __state = !__instance.IsZoneGenerated(zoneID); }
            catch (Exception e) { WarnOnce("zone generation record", e); }
        }

        private static void SpawnZonePostfix(ZoneSystem __instance, Vector2s zoneID, bool __result, bool __state)
        {
            long t = HitchMonitor.Enter();
            try { SpawnZonePostfixWork(__instance, zoneID, __result, __state); }
            finally { HitchMonitor.Exit(HitchMonitor.Phase.SpawnZone, t); }
        }

        private static void SpawnZonePostfixWork(ZoneSystem __instance, Vector2s zoneID, bool __result, bool __state)
        {
            // Acts only on a zone's first generation: it was ungenerated before, the spawn
            // returned true, and it is generated now.
            if (!__state || !__result || !s_enabled) return;
            try
            {
                if (__instance.IsZoneGenerated(zoneID))
                {
                    var zone = new ShoreZone(zoneID.x, zoneID.y);
                    NoteGenerated(zone);
                    WaterClearing.ZoneGenerated(zone);
                }
            }
            catch (Exception e) { WarnOnce("zone generation record", e); }
        }

        // ----- the summary follow (main thread) ----------------------------

        /// <summary>Apply finished edits and results, then start the pending
        /// pass once its delay is over.</summary>
        private static void TickNature()
        {
            if (!IsServer || ZDOMan.instance == null
                || ZoneSystem.instance == null || ZNetScene.instance == null) return;
            ApplyNatureEdits();
            ApplyNatureResults();
            // Finished work is applied first; a new pass starts only when none is running and its
            // delay is over.
            if (s_naturePending && s_natureLatest == null && Time.realtimeSinceStartup >= s_natureDue)
                StartNaturePass();
        }

        private static void StartNaturePass()
        {
            ShoreWorld world = Committed;
            s_naturePending = false;
            // Jobs still carrying an older number are dropped by the worker and on apply.
            int p = Interlocked.Increment(ref s_naturePass);
            s_natureLatest = world;
            s_natureStamp = s_latestStamp;
            s_natureFinished.Clear();
            s_natureMovedThisPass = 0;
            s_natureRemovedThisPass = 0;

            // The pass covers the committed areas plus every zone with a recorded reference.
            var zones = new HashSet<ShoreZone>(ZonesOf(s_natureAreas));
            foreach (KeyValuePair<ShoreZone, ShoreWorld> seen in s_natureSeen) zones.Add(seen.Key);
            var raw = new Dictionary<ShoreZone, float[]>();
            // Raw heights come from loaded, full-detail zone maps that carry a stamp; other zones
            // fetch theirs on the worker.
            foreach (Heightmap hmap in Heightmap.GetAllHeightmaps())
            {
                if (hmap == null || hmap.IsDistantLod) continue;
                ShoreZone zone;
                if (!IsZoneBuild(hmap.m_buildData, out zone)) continue;
                float[] stampedRaw = StampOf(hmap.m_buildData)?.Raw;
                if (stampedRaw != null) raw[zone] = stampedRaw;
            }

            if (s_builder == null) s_builder = HeightmapBuilder.instance;
            ZoneSystem zs = ZoneSystem.instance;
            int zonesScheduled = 0;
            foreach (ShoreZone zone in zones)
            {
                ShoreWorld before = NatureRef(zone);
                // Unsettled zones are only counted; an unchanged key needs no work; a zone never
                // generated is dropped from tracking.
                if (!before.IsSettled(zone) || !world.IsSettled(zone))
                    s_natureUnsettled++;
                else if (before.ZoneKey(zone) == world.ZoneKey(zone)) { }
                else if (!zs.IsZoneGenerated(new Vector2s(zone.X, zone.Z)))
                    s_natureSeen.Remove(zone);
                else
                {
                    float[] zoneRaw;
                    raw.TryGetValue(zone, out zoneRaw);
                    QueueNature(new NatureJob { Zone = zone, Before = before, After = world, Pass = p, Raw = zoneRaw,
                        Order = DistanceOrder(new Vector3(zone.X * ShoreTiles.ZoneSize, 0f, zone.Z * ShoreTiles.ZoneSize)) });
                    zonesScheduled++;
                }
            }
            s_natureLeft = zonesScheduled;
            s_natureZones = zonesScheduled;
            // With nothing scheduled the pass completes at once, since no result would count it
            // down.
            if (zonesScheduled == 0) CompleteNaturePass();
        }

        private static void QueueNature(NatureJob job)
        {
            // The predicate drops the job on the worker once a newer pass has started.
            CarveWorker.Enqueue(job, CarveWorker.Priority.Nature, job.Order, 0d,
                () => job.Pass == Volatile.Read(ref s_naturePass),
                () => RunNature(job));
        }

        private static void RunNature(NatureJob job)
        {
            try
            {
                if (job.Raw == null)
                {
                    // A fetched raw is requeued, so the fetch and the fold happen in separate
                    // worker turns; no raw marks the job failed.
                    job.Raw = RawBase(job.Zone);
                    if (job.Raw != null) { QueueNature(job); return; }
                    job.Failed = true;
                }
                else
                {
                    // At most one missing tile is computed per turn, before-world first, then the
                    // job is requeued.
                    if (ComputeOneMissingTile(job.Before, job.Zone)
                        || ComputeOneMissingTile(job.After, job.Zone)) { QueueNature(job); return; }

                    float[] oldDelta, newDelta, water;
                    ulong[] oldSplits, newSplits;
                    if (!TryFoldCached(job.Before, job.Zone, job.Raw, out oldDelta, out oldSplits)
                        || !TryFoldCached(job.After, job.Zone, job.Raw, out newDelta, out newSplits)
                        || !TryWaterCached(job.After, job.Zone, out water)) { QueueNature(job); return; }
                    job.BeforeDelta = oldDelta;
                    job.AfterDelta = newDelta;
                    job.AfterWater = water;
                    job.BeforeSplits = oldSplits;
                    job.AfterSplits = newSplits;
                }
            }
            catch (Exception e)
            {
                WarnOnce("nature pass", e);
                job.Failed = true;
            }
            // Failed jobs are still returned, so the pass countdown can reach zero.
            s_natureDone.Enqueue(job);
        }

        /// <summary>Compute one of a zone's fold tiles the running world does
        /// not have. True when it worked one, so the zone goes back to the
        /// queue for that tile rather than be read without it.</summary>
        private static bool ComputeOneMissingTile(ShoreWorld world, ShoreZone zone)
        {
            IReadOnlyList<ShoreFoldEntry> fold = world.FoldList(zone);
            for (int i = 0; i < fold.Count; i++)
                if (!Tiles.Contains(fold[i].Tile)) { ComputeTile(world, fold[i]); return true; }
            return false;
        }

        /// <summary>Fold a finite target and its raster on the worker. Cached
        /// tiles arrive as texture reads; the residual geometric solve is
        /// bounded by this patch's triangles, splits and grid only.</summary>
        private static bool TryFoldCached(ShoreWorld world, ShoreZone zone, float[] raw, out float[] delta, out ulong[] splits)
        {
            delta = null; splits = null;
            // A fold that throws returns true with null outputs, so it is not requeued without
            // end; only an unfinished fold returns false.
            try { BuildStamp fold = Fold(world, zone, raw, null, true); if (!fold.Folded) return false; delta = fold.Delta; splits = fold.Splits; }
            catch (Exception e) { WarnOnce("nature fold", e); }
            return true;
        }

        /// <summary>A zone's water height from its cached tiles.</summary>
        private static bool TryWaterCached(ShoreWorld world, ShoreZone zone, out float[] water)
        {
            water = null;
            try
            {
                return world.WaterZone(zone, CachedTile, out water);
            }
            catch (Exception e) { WarnOnce("nature water", e); water = null; return true; }
        }

        /// <summary>Apply ready results within a small time budget per frame.</summary>
        private static void ApplyNatureResults()
        {
            long start = Stopwatch.GetTimestamp();
            NatureJob job;
            while (s_natureDone.TryDequeue(out job))
            {
                ApplyNature(job);
                // At least one result is applied per call; the 2 ms budget is checked after each.
                if (MsSince(start) >= NatureFrameBudgetMs) break;
            }
        }

        private static void ApplyNature(NatureJob job)
        {
            // A job from an older pass is dropped without touching the countdown, which the newer
            // pass has already reset.
            if (job.Pass != s_naturePass) return;

            // The reference a job arrived with can move while it is on a
            // worker: when its zone was restamped under the scope to reveal
            // the carve, while a read job had already taken in the
            // settle-time world it began from.
            ShoreWorld reference = NatureRef(job.Zone);
            // A changed reference clears the job's outputs and requeues it in the same pass; the
            // countdown is unchanged.
            if (reference != job.Before)
            {
                job.Before = reference;
                job.BeforeDelta = job.AfterDelta = job.AfterWater = null;
                job.BeforeSplits = job.AfterSplits = null;
                job.Failed = false;
                QueueNature(job);
                return;
            }

            if (!job.Failed)
            {
                try { ShapeNature(job.Zone, job.Raw,
                          job.BeforeDelta, job.AfterDelta, job.AfterWater, job.BeforeSplits, job.AfterSplits); }
                catch (Exception e) { WarnOnce("nature scan", e); }
            }
            // Failed jobs still count as finished and join the finished set.
            s_natureFinished.Add(job.Zone);
            if (--s_natureLeft <= 0)
                CompleteNaturePass();
        }
    }
}
