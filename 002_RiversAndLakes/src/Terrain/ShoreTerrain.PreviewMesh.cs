/*
 * Draws a previewed shore carve on a heightmap's render mesh while leaving its committed heights,
 * mask and collider untouched, and answers ray picks against both the previewed and the natural
 * ground. Each frame, ScheduleOverlays compares loaded maps with the preview set and queues fold
 * jobs to CarveWorker. RunOverlay folds them on the worker and posts them to s_overlayDone.
 * TickPreviewMesh turns the still-matching ones into overlays and calls RebuildRenderMesh within a
 * time budget, and the Harmony postfix then writes the overlay over vanilla's mesh. A generation
 * counter, bumped by ForgetOverlays, marks older jobs stale. The pick methods share s_pickMap and
 * s_pickBody, so they run one at a time and clear them afterwards.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using RiversAndLakes.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace RiversAndLakes.Terrain
{
    internal static partial class ShoreTerrain
    {
        // The preview mesh needs vanilla's render rebuild, its vertex and generate calls and the
        // fields they write; a missing one turns the preview off rather than half-drawing it.
        private static void ApplyPreviewMesh(Harmony harmony)
        {
            // Any exception here, including one thrown by Patch itself, ends in the catch, so the
            // preview is either fully installed or off.
            try
            {
                // Resolved once so the same handle can be both checked with the others and
                // patched.
                MethodBase rebuilt = AccessTools.Method(typeof(Heightmap), "RebuildRenderMesh");
                foreach (MemberInfo member in new MemberInfo[]
                {
                    rebuilt,
                    AccessTools.Method(typeof(Heightmap), "CalcVertex"),
                    AccessTools.Method(typeof(Heightmap), "Generate"),
                    AccessTools.Field(typeof(Heightmap), "m_renderMesh"),
                    AccessTools.Field(typeof(Heightmap), "m_collisionMesh"),
                    AccessTools.Field(typeof(Heightmap), "m_paintMask"),
                    AccessTools.Field(typeof(Heightmap), "m_materialInstance"),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), "m_baseMask"),
                    AccessTools.Field(typeof(Heightmap), "m_heights"),
                    AccessTools.Field(typeof(HeightmapBuilder.HMBuildData), "m_worldGen"),
                    AccessTools.Property(typeof(HeightmapBuilder), "instance"),
                })
                {
                    // AccessTools answers null for a member it cannot find, so one null routes the
                    // whole setup into the catch.
                    if (member == null)
                        throw new MissingMemberException("a Heightmap / HeightmapBuilder member is missing");
                }
                harmony.Patch(rebuilt,
                    postfix: new HarmonyMethod(typeof(ShoreTerrain), nameof(RebuildRenderMeshPostfix)));
                // Set only after the patch is in place, so a failed Patch leaves the flag false.
                s_previewMesh = true;
            }
            catch (Exception exc)
            {
                s_previewMesh = false;
                Plugin.Log.LogWarning("[RiversAndLakes] terrain preview disabled (a heightmap method changed): " + exc.Message);
            }
        }

        // The key a zone's ground should carry: the preview's while it is previewed.
        private static ulong TargetKey(Core.ShoreZone zone)
        {
            // A previewed zone should carry Preview's key; any other zone should carry
            // Committed's.
            return IsPreviewed(zone) ? Preview.ZoneKey(zone) : Committed.ZoneKey(zone);
        }

        // An overlay shows while it belongs to the map's current build and the applied
        // ground does not already hold the target key.
        private static bool ShowsOverlay(Heightmap map, Overlay overlay)
        {
            // The "!= true" makes a map with no applied stamp count as not holding the key, so its
            // overlay shows.
            return overlay != null && overlay.Data == map.m_buildData
                && AppliedStamp(map)?.Holds(TargetKey(overlay.Zone)) != true;
        }

        /// <summary>
        /// Returns true only when a rendered overlay of the current preview key and build exists
        /// and the applied ground holds the committed key. When the overlay checks pass but the
        /// stamp is null or holds another key, overlay stays set while the result is false.
        /// </summary>
        private static bool ShowingCurrent(Heightmap map, Core.ShoreZone zone, out Overlay overlay, out BuildStamp applied)
        {
            applied = null;
            if (!IsPreviewed(zone) || !s_overlays.TryGetValue(map, out overlay) || !overlay.Rendered
                || overlay.Key != Preview.ZoneKey(zone) || overlay.Data != map.m_buildData)
            {
                overlay = null;
                return false;
            }
            applied = AppliedStamp(map);
            return applied != null && applied.Holds(Committed.ZoneKey(zone));
        }

        // The heights the preview mesh draws, or null where no overlay is shown.
        internal static float[] PreviewHeights(Heightmap map)
        {
            // Null both when no rendered overlay exists and when a rendered one has no heights
            // yet.
            return RenderedOverlay(map)?.Heights;
        }

        // Moves a point lying on the committed ground onto the previewed ground, with its
        // normal; a point elsewhere stays as it is.
        internal static void PreviewGround(Heightmap map, ref Vector3 point, ref Vector3 normal)
        {
            float[] heights = PreviewHeights(map);
            if (heights == null) return;
            // Worked example: a point at the map's own position gives x = z = ShoreTiles.HalfZone,
            // the middle of the grid.
            Vector3 pos = map.transform.position;
            // Offsets move from the map's centre to its corner, with ShoreTiles.HalfZone as the
            // half-width. Grid coordinates therefore span 0 to twice that.
            float x = point.x - pos.x + ShoreTiles.HalfZone, z = point.z - pos.z + ShoreTiles.HalfZone;
            // The collider's splits pick the same triangle diagonal the collider uses; null when
            // the cut no longer matches the current mesh.
            ulong[] splits = MeshSplits(map);
            // Only a point within 0.02 m of the committed triangle is treated as lying on the
            // ground; anything above or below it is left alone.
            if (Math.Abs(point.y - pos.y - ShoreTiles.TriangleHeight(map.m_heights, x, z, splits)) > 0.02f) return;
            float dx, dz;
            // TriangleSlope samples the preview heights and returns their height while giving the
            // slope along x and z.
            point.y = pos.y + ShoreTiles.TriangleSlope(heights, x, z, out dx, out dz, splits);
            // Flat ground (dx = dz = 0) gives (0, 1, 0); dx = 1 gives (-1, 1, 0) normalized, about
            // (-0.707, 0.707, 0).
            normal = new Vector3(-dx, 1f, -dz).normalized;
        }

        private static void ResetGrassOn(Heightmap map)
        {
            // The clutter system can be absent, and then no grass is reset.
            ClutterSystem clutter = ClutterSystem.instance;
            if (clutter != null) clutter.ResetGrass(map.transform.position, GrassResetRadius);
        }

        private static Overlay RenderedOverlay(Heightmap map)
        {
            Overlay overlay;
            // The Count test is a cheap exit before the lookup; an overlay counts only once it is
            // rendered and has heights.
            if (map == null || s_overlays.Count <= 0 || !s_overlays.TryGetValue(map, out overlay)
                || !overlay.Rendered || overlay.Heights == null)
                return null;
            return overlay;
        }

        // Per frame: drops stale jobs and overlays, and queues a fold for every loaded zone
        // whose preview key has no overlay yet.
        internal static void ScheduleOverlays()
        {
            // && binds tighter than ||, so this returns when the preview is off, or when the
            // preview set, the overlays and the pending jobs are all empty.
            if (!s_previewMesh || s_previewSet.Count == 0 && s_overlays.Count == 0 && s_overlayPending.Count == 0) return;
            // Read once, so the stale check and every job queued in this pass use the same
            // generation.
            int generation = Volatile.Read(ref s_overlayGeneration);
            // Removals are gathered into the reused s_overlayDrop list first, because a Dictionary
            // cannot change while it is being enumerated.
            s_overlayDrop.Clear();
            foreach (KeyValuePair<Heightmap, OverlayJob> pending in s_overlayPending)
            {
                // The null test uses Unity's overloaded ==, so it also catches maps that have been
                // destroyed.
                if (pending.Value.Generation != generation || pending.Key == null)
                    s_overlayDrop.Add(pending.Key);
            }
            foreach (Heightmap map in s_overlayDrop)
                s_overlayPending.Remove(map);

            foreach (Heightmap map in Heightmap.GetAllHeightmaps())
            {
                // Distant LOD maps never get a preview.
                if (map == null || map.IsDistantLod) continue;
                HeightmapBuilder.HMBuildData data = map.m_buildData;
                Overlay overlay;
                s_overlays.TryGetValue(map, out overlay);
                // A rebuilt map loses the overlay of its old build.
                if (overlay != null && overlay.Data != data)
                {
                    // Only a drawn overlay needs its mesh rebuilt back to vanilla and the grass
                    // reset; an undrawn one is just dropped.
                    if (overlay.Rendered)
                    {
                        QueueRender(map);
                        ResetGrassOn(map);
                    }
                    ReleasePaint(map, overlay);
                    s_overlays.Remove(map);
                    overlay = null;
                }
                Core.ShoreZone zone;
                // Maps for which IsZoneBuild gives no zone get no job, but the stale overlay is
                // still removed above.
                if (!IsZoneBuild(data, out zone)) continue;
                if (IsPreviewed(zone))
                {
                    ulong key = Preview.ZoneKey(zone);
                    OverlayJob job;
                    // A job is queued only when the ground does not already hold the key, no
                    // overlay carries the key, and no pending job exists for the same build data
                    // and key. Each (data, key) pair therefore has at most one job in flight.
                    if (AppliedStamp(map)?.Holds(key) != true && (overlay == null || overlay.Key != key)
                        && (!s_overlayPending.TryGetValue(map, out job) || job.Data != data || job.Key != key))
                        QueueOverlay(map, data, zone, key, generation);
                }
                if (overlay != null)
                {
                    // A mismatch between whether the overlay should show and whether it is drawn
                    // triggers a rebuild. For an overlay removed just below, the postfix then
                    // finds nothing to write, so vanilla's mesh remains.
                    bool shows = ShowsOverlay(map, overlay);
                    if (shows != overlay.Rendered) QueueRender(map);
                    if (!shows)
                    {
                        if (overlay.Rendered) ResetGrassOn(map);
                        ReleasePaint(map, overlay);
                        s_overlays.Remove(map);
                    }
                }
            }

            s_overlayDrop.Clear();
            // Entries whose maps have been destroyed are released with a null map, so only their
            // textures are freed and no material is touched.
            foreach (Heightmap map in s_overlays.Keys)
            {
                if (map == null) s_overlayDrop.Add(map);
            }
            foreach (Heightmap map in s_overlayDrop)
            {
                ReleasePaint(null, s_overlays[map]);
                s_overlays.Remove(map);
            }
        }

        private static void QueueOverlay(Heightmap map, HeightmapBuilder.HMBuildData data, Core.ShoreZone zone, ulong key, int generation)
        {
            // Without a stamp's raw heights no job is queued; nothing is left pending, so a later
            // pass tries again.
            BuildStamp stamp = StampOf(data);
            float[] raw = stamp?.Raw;
            if (raw == null) return;
            var job = new OverlayJob
            {
                Map = map,
                Data = data,
                Raw = raw,
                RawMask = stamp.RawMask,
                Zone = zone,
                World = Preview,
                Key = key,
                Generation = generation,
                Order = DistanceOrder(data.m_center),
            };
            // This replaces any earlier job for the map; the earlier one may still finish, but
            // TickPreviewMesh checks identity and discards it.
            s_overlayPending[map] = job;
            EnqueueOverlay(job);
        }

        private static void EnqueueOverlay(OverlayJob job)
        {
            // The first delegate is true only while the job's generation is still current, so the
            // increment in ForgetOverlays makes older jobs report false.
            CarveWorker.Enqueue(job, CarveWorker.Priority.Overlay, job.Order, 0d,
                () => job.Generation == Volatile.Read(ref s_overlayGeneration),
                () => RunOverlay(job));
        }

        // On the worker: folds the preview carve; a job still missing a tile, the fold or
        // its water goes back in the queue.
        private static void RunOverlay(OverlayJob job)
        {
            try
            {
                // A missing tile sends the job back to the queue and posts nothing to
                // s_overlayDone.
                if (ComputeMissingTile(job.World, job.Zone))
                {
                    EnqueueOverlay(job);
                    return;
                }
                BuildStamp folded = Fold(job.World, job.Zone, job.Raw, job.RawMask, true);
                if (!folded.Folded)
                {
                    EnqueueOverlay(job);
                    return;
                }
                float[] water;
                if (!job.World.WaterZone(job.Zone, CachedTile, out water))
                {
                    EnqueueOverlay(job);
                    return;
                }
                // The results are copied onto the job only after the tile, fold and water steps
                // have all succeeded.
                job.Delta = folded.Delta;
                job.Splits = folded.Splits;
                job.Paint = folded.Paint;
                job.Water = water;
            }
            catch (Exception exc)
            {
                // A failed job is still posted, so the main thread can count it.
                WarnOnce("terrain preview fold", exc);
                job.Failed = true;
            }
            // The concurrent queue is the only hand-off from the worker thread to the main thread.
            s_overlayDone.Enqueue(job);
        }

        // On the main thread: turns finished jobs that still match their map and key into
        // overlays, then redraws what is queued.
        private static void TickPreviewMesh()
        {
            // Cheap exit for frames with no finished jobs and no queued renders.
            if (s_overlayDone.IsEmpty && s_renderQueue.Count == 0) return;
            OverlayJob job;
            while (s_overlayDone.TryDequeue(out job))
            {
                // A failed job is counted and skipped without being removed from s_overlayPending.
                // It therefore keeps blocking a requeue for the same data and key, and the status
                // line counts it among the failed.
                if (job.Failed)
                {
                    s_overlayFailures++;
                    continue;
                }
                OverlayJob pending;
                // Only this exact job is unregistered; a newer job that replaced it stays pending.
                if (s_overlayPending.TryGetValue(job.Map, out pending) && pending == job)
                    s_overlayPending.Remove(job.Map);
                Heightmap map = job.Map;
                // Discarded when the map is gone, has been rebuilt, left the preview, or the
                // preview key has changed since the job was queued.
                if (map == null || map.m_buildData != job.Data || !IsPreviewed(job.Zone)
                    || Preview.ZoneKey(job.Zone) != job.Key)
                    continue;
                Overlay old;
                s_overlays.TryGetValue(map, out old);
                // The previous overlay's paint texture is carried over so it is reused rather than
                // allocated again.
                s_overlays[map] = new Overlay
                {
                    Data = job.Data,
                    Zone = job.Zone,
                    Key = job.Key,
                    Delta = job.Delta,
                    Paint = job.Paint,
                    Water = job.Water,
                    Splits = job.Splits,
                    PaintTexture = old != null ? old.PaintTexture : null,
                };
                QueueRender(map);
            }
            RefreshRenders();
        }

        private static void QueueRender(Heightmap map)
        {
            // The HashSet keeps a map from entering the list twice.
            if (s_renderQueued.Add(map)) s_renderQueue.Add(map);
        }

        // Rebuilds queued render meshes nearest first, within 4 ms a frame.
        private static void RefreshRenders()
        {
            if (s_renderQueue.Count == 0) return;
            // Sorted on every call, since the distances change as the view moves.
            if (s_renderQueue.Count > 1)
                s_renderQueue.Sort((a, b) => RenderOrder(a).CompareTo(RenderOrder(b)));
            long start = Stopwatch.GetTimestamp();
            int done = 0;
            while (done < s_renderQueue.Count)
            {
                // done is advanced before the rebuild, so the map that uses up the budget is still
                // counted and removed.
                Heightmap map = s_renderQueue[done++];
                s_renderQueued.Remove(map);
                // Maps without both meshes are dropped from the queue rather than kept.
                if (map == null || map.m_collisionMesh == null || map.m_renderMesh == null) continue;
                try
                {
                    map.RebuildRenderMesh();
                }
                catch (Exception exc)
                {
                    WarnOnce("terrain preview render", exc);
                }
                // The budget is checked after each rebuild, so each call rebuilds at least one map
                // even when that one runs over.
                if (MsSince(start) >= RenderFrameBudgetMs) break;
            }
            // Example: with 10 queued and the budget reached after 3 rebuilds, RemoveRange(0, 3)
            // leaves 7 for the next frame.
            s_renderQueue.RemoveRange(0, done);
        }

        private static float RenderOrder(Heightmap map)
        {
            // A null map sorts as -1 and is skipped by the null check when its turn comes.
            return map == null ? -1f : DistanceOrder(map.transform.position);
        }

        private static void ForgetOverlays()
        {
            // The generation is bumped first so that queued and running jobs fail their staleness
            // check; finished ones are drained and discarded below.
            Interlocked.Increment(ref s_overlayGeneration);
            foreach (KeyValuePair<Heightmap, Overlay> entry in s_overlays)
                ReleasePaint(entry.Key, entry.Value);
            s_overlays.Clear();
            s_overlayPending.Clear();
            s_renderQueue.Clear();
            s_renderQueued.Clear();
            OverlayJob done;
            while (s_overlayDone.TryDequeue(out done)) { }
        }

        private static void RebuildRenderMeshPostfix(Heightmap __instance)
        {
            // Times the postfix under the render-mesh phase, even when the work throws.
            long entered = Gameplay.HitchMonitor.Enter();
            try { RebuildRenderMeshPostfixWork(__instance); }
            finally { Gameplay.HitchMonitor.Exit(Gameplay.HitchMonitor.Phase.RenderMesh, entered); }
        }

        // After vanilla rebuilds a render mesh, an overlay that still shows is written over it.
        private static void RebuildRenderMeshPostfixWork(Heightmap __instance)
        {
            if (s_overlays.Count == 0) return;
            try
            {
                Overlay overlay;
                if (!s_overlays.TryGetValue(__instance, out overlay)) return;
                // Rendered is cleared before any work, so an exception leaves it false, matching
                // the vanilla mesh just built.
                bool wasRendered = overlay.Rendered;
                overlay.Rendered = false;
                if (!ShowsOverlay(__instance, overlay))
                {
                    ReleasePaint(__instance, overlay);
                    s_overlays.Remove(__instance);
                }
                else
                {
                    long start = Stopwatch.GetTimestamp();
                    overlay.Rendered = WritePreviewMesh(__instance, overlay);
                    if (overlay.Rendered)
                    {
                        s_overlayRenders++;
                        s_overlayRenderMs = MsSince(start);
                    }
                    else ReleasePaint(__instance, overlay);
                }
                // Grass is reset whenever the visible ground changed, whether the overlay
                // appeared, vanished or was redrawn.
                if (wasRendered || overlay.Rendered) ResetGrassOn(__instance);
            }
            catch (Exception exc)
            {
                WarnOnce("terrain preview mesh", exc);
            }
        }

        // Runs vanilla's Generate on the lifted base heights (and mask) to get the preview's
        // vertices, heights and paint, then restores the committed state before the mesh is
        // written.
        private static bool WritePreviewMesh(Heightmap map, Overlay overlay)
        {
            HeightmapBuilder.HMBuildData data = map.m_buildData;
            BuildStamp stamp = StampOf(data);
            float[] raw = stamp?.Raw;
            Mesh mesh = map.m_renderMesh;
            // Returns false without touching anything unless the grid, scale, centre and world
            // generator all match what Generate will use.
            if (raw == null || mesh == null || !CanGenerateInPlace(map, data)) return false;
            List<float> baseHeights = data.m_baseHeights;
            List<float> heights = map.m_heights;
            float[] delta = overlay.Delta;
            // The static save buffers are shared, so this only works on the main thread, one map
            // at a time.
            baseHeights.CopyTo(s_savedBase);
            heights.CopyTo(s_savedHeights);
            // 65 × 65 = 4225, the vertex grid of a map 64 cells wide.
            Color[] paint = map.m_paintMask.GetPixels(0, 0, 65, 65);
            Color[] mask = stamp.RawMask != null ? data.m_baseMask : null;
            // The mask is lifted and saved only when the stamp has a raw mask and the mask is
            // exactly one grid long.
            Color[] savedMask = mask != null && mask.Length == 4225 ? (Color[])mask.Clone() : null;
            Color[] shownPaint = null;
            try
            {
                for (int i = 0; i < 4225; i++)
                    baseHeights[i] = delta == null ? raw[i] : raw[i] + delta[i];
                if (savedMask != null) WriteMask(mask, stamp.RawMask, overlay.Paint);
                t_previewGenerate = true;
                // Generate rebuilds m_heights, and the paint mask, from the lifted base;
                // t_previewGenerate is set only across this call.
                map.Generate();
                if (savedMask != null) shownPaint = map.m_paintMask.GetPixels(0, 0, 65, 65);
                s_vertices.Clear();
                for (int y = 0; y < 65; y++)
                {
                    for (int x = 0; x < 65; x++)
                        s_vertices.Add(map.CalcVertex(x, y));
                }
                // Allocated once per overlay and overwritten on each redraw.
                if (overlay.Heights == null) overlay.Heights = new float[4225];
                heights.CopyTo(overlay.Heights);
                float shift = 0f;
                // Example: a preview height of 12.0 over a committed 10.5 makes the shift 1.5
                // unless another vertex moved further; PreviewSurfaceHit uses it to size its
                // search.
                for (int i = 0; i < 4225; i++)
                    shift = Math.Max(shift, Math.Abs(overlay.Heights[i] - s_savedHeights[i]));
                overlay.Shift = shift;
            }
            finally
            {
                // Runs even when Generate throws, so the base, heights, mask and paint are always
                // back to committed values before anything else reads them.
                t_previewGenerate = false;
                for (int i = 0; i < 4225; i++)
                {
                    baseHeights[i] = s_savedBase[i];
                    heights[i] = s_savedHeights[i];
                }
                if (savedMask != null) Array.Copy(savedMask, mask, savedMask.Length);
                map.m_paintMask.SetPixels(paint);
                map.m_paintMask.Apply();
            }
            // The vertices were captured while the lift was in place, so only the render mesh
            // shows it.
            mesh.SetVertices(s_vertices);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            // shownPaint is null when the mask was not lifted, and ShowPaint then drops any
            // preview texture.
            ShowPaint(map, overlay, shownPaint);
            return true;
        }

        // The preview's paint goes on a texture of its own, so the map's mask stays committed.
        private static void ShowPaint(Heightmap map, Overlay overlay, Color[] pixels)
        {
            Material material = map.m_materialInstance;
            // Without pixels or a material there is nothing to show, so the map's own mask is put
            // back.
            if (pixels == null || material == null)
            {
                ReleasePaint(map, overlay);
                return;
            }
            if (overlay.PaintTexture == null)
            {
                Texture2D mask = map.m_paintMask;
                // Created once per overlay, copying the mask's wrap and filter modes so it samples
                // the way the mask does.
                overlay.PaintTexture = new Texture2D(65, 65)
                {
                    name = "RiversAndLakes preview paint",
                    wrapMode = mask.wrapMode,
                    filterMode = mask.filterMode,
                };
            }
            overlay.PaintTexture.SetPixels(pixels);
            overlay.PaintTexture.Apply();
            material.SetTexture(s_clearedMaskTex, overlay.PaintTexture);
        }

        private static void ReleasePaint(Heightmap map, Overlay overlay)
        {
            if (overlay == null || overlay.PaintTexture == null) return;
            // The material is pointed back at the map's own mask before the texture it was using
            // is destroyed.
            if (map != null && map.m_materialInstance != null && map.m_paintMask != null)
                map.m_materialInstance.SetTexture(s_clearedMaskTex, map.m_paintMask);
            UnityEngine.Object.Destroy(overlay.PaintTexture);
            overlay.PaintTexture = null;
        }

        private static bool CanGenerateInPlace(Heightmap map, HeightmapBuilder.HMBuildData data)
        {
            // A width of 64 gives the 65-per-side grid that the 4225-element loops index.
            return HeightmapBuilder.instance != null && WorldGenerator.instance != null && data != null
                && map.m_paintMask != null && map.m_width == 64
                && map.m_heights.Count == 4225 && data.m_baseHeights.Count == 4225
                && data.m_center == map.transform.position && data.m_scale == map.m_scale
                && data.m_worldGen == WorldGenerator.instance;
        }

        internal static bool PreviewSurfaceHit(Heightmap map, Vector3 origin, Vector3 direction, float hitDistance,
            Guid body, out Vector3 point, out float naturalY)
        {
            point = default(Vector3);
            naturalY = 0f;
            Overlay overlay = RenderedOverlay(map);
            if (overlay == null) return false;
            float shift = overlay.Shift;
            // A slack hypotenuse to project the tube's end along direction.
            // The preview lies at most the overlay's shift from the committed ground, so the
            // march starts one reach short of the committed hit.
            float reach = Math.Min(
                (shift + PickMargin) / Math.Max(Math.Abs(direction.y), PickMinSlope), PickMaxReach);
            var from = new Float3(origin.x, origin.y, origin.z);
            var heading = new Float3(direction.x, direction.y, direction.z);
            // Clamped at 0 so the march never starts behind the origin.
            float near = Math.Max(hitDistance - reach, 0f);
            try
            {
                // PickMapAt begins from s_pickMap; the finally clears it so no later pick inherits
                // it.
                s_pickMap = map;
                float hit;
                if (!ShoreTiles.MarchSurface(from, heading, near, hitDistance + reach, s_pickSurface, out hit))
                {
                    // One extra march from the origin catches ground the shortened start skipped.
                    if (!(near > 0f) || !ShoreTiles.MarchSurface(from, heading, 0f, hitDistance + reach, s_pickSurface, out hit)) return false;
                }
                point = origin + direction * hit;
                // The map under the hit answers for its natural height.
                Heightmap at = PickMapAt(point.x, point.z);
                if (at == null) return false;
                Overlay shown = RenderedOverlay(at);
                Vector3 pos = at.transform.position;
                float x = point.x - pos.x + ShoreTiles.HalfZone, z = point.z - pos.z + ShoreTiles.HalfZone;
                // With no overlay at the hit, the authoring offset is subtracted. Otherwise the
                // overlay's lift there, less what the body keeps, is subtracted; no delta counts
                // as zero lift.
                naturalY = point.y - (shown == null
                    ? AuthoringOffsetAt(at, point, body)
                    : (shown.Delta == null ? 0f : ShoreTiles.TriangleHeight(shown.Delta, x, z, MeshSplits(at)))
                      - KeptAt(at, x, z, body));
                return true;
            }
            finally
            {
                s_pickMap = null;
            }
        }

        // The ground as it would be without the lift, for a pick at the same ray: the shown
        // ground less its lift, plus what the body keeps, on the collider's triangles.
        internal static bool NaturalSurfaceHit(Heightmap map, Vector3 origin, Vector3 direction,
            float shownDistance, Guid body, out Vector3 point)
        {
            point = default(Vector3);
            Overlay overlay = RenderedOverlay(map);
            // The largest gap between the lift and the body's kept carve bounds how far the
            // natural ground can lie from the shown ground; zero or NaN means nothing to search.
            float rise = MaxAbsDifference(overlay != null ? overlay.Delta : AppliedDeltas(map), KeptCarve(map, body));
            if (!(rise > 0f)) return false;
            // A slack hypotenuse to project the tube's end along direction.
            float reach = Math.Min(
                (rise + PickMargin) / Math.Max(Math.Abs(direction.y), PickMinSlope), PickMaxReach);
            var from = new Float3(origin.x, origin.y, origin.z);
            var heading = new Float3(direction.x, direction.y, direction.z);
            float near = Math.Max(shownDistance - reach, 0f);
            try
            {
                s_pickMap = map;
                // PickNatural reads s_pickBody; the finally resets it to Guid.Empty.
                s_pickBody = body;
                float hit;
                if (!ShoreTiles.MarchSurface(from, heading, near, shownDistance + reach, s_pickNatural, out hit))
                {
                    if (!(near > 0f) || !ShoreTiles.MarchSurface(from, heading, 0f, shownDistance + reach, s_pickNatural, out hit)) return false;
                }
                point = origin + direction * hit;
                return true;
            }
            finally
            {
                s_pickMap = null;
                s_pickBody = Guid.Empty;
            }
        }
        // The largest float-by-float gap between two lifted grids, the rise any
        // natural answer can fold off. Memoized by the arrays' identity.
        private static float MaxAbsDifference(float[] delta, float[] less)
        {
            if (delta == null && less == null) return 0f;
            // The cache is keyed on reference identity, so arrays changed in place after a call
            // are not seen again.
            if (delta != s_maxAbsOf || less != s_maxAbsLess)
            {
                float worst = 0f;
                for (int i = 0; i < 4225; i++)
                {
                    // Null or short arrays read as 0 past their end.
                    float a = delta != null && i < delta.Length ? delta[i] : 0f;
                    float b = less != null && i < less.Length ? less[i] : 0f;
                    worst = Math.Max(worst, Math.Abs(a - b));
                }
                s_maxAbsOf = delta;
                s_maxAbsLess = less;
                s_maxAbs = worst;
            }
            return s_maxAbs;
        }

        // The natural height below (x, z): the shown ground, plus what the body keeps,
        // less the lift. NaN outside the grid.
        private static float PickNatural(float x, float z)
        {
            Heightmap map = PickMapAt(x, z);
            if (map == null) return float.NaN;
            Overlay overlay = RenderedOverlay(map);
            // A rendered overlay's heights are used in place of the map's committed heights.
            IReadOnlyList<float> heights = overlay != null ? (IReadOnlyList<float>)overlay.Heights : map.m_heights;
            float[] delta = overlay != null ? overlay.Delta : AppliedDeltas(map);
            if (heights.Count < 4225) return float.NaN;
            Vector3 pos = map.transform.position;
            float gx = x - pos.x + ShoreTiles.HalfZone, gz = z - pos.z + ShoreTiles.HalfZone;
            ulong[] splits = MeshSplits(map);
            // Example: height 10, pos.y 30, kept 0.5 and delta 2 give 30 + 10 + 0.5 − 2 = 38.5.
            float nat = ShoreTiles.TriangleHeight(heights, gx, gz, splits) + pos.y
                + KeptAt(map, gx, gz, s_pickBody);
            if (delta != null && delta.Length >= 4225)
                return nat - ShoreTiles.TriangleHeight(delta, gx, gz, splits);
            return nat;
        }

        // The ground below (x, z), committed or preview, cut as the collider mesh is.
        // NaN outside the grid.
        private static float PickSurface(float x, float z)
        {
            Heightmap map = PickMapAt(x, z);
            if (map == null) return float.NaN;
            Overlay overlay = RenderedOverlay(map);
            IReadOnlyList<float> heights = overlay != null ? (IReadOnlyList<float>)overlay.Heights : map.m_heights;
            if (heights.Count < 4225) return float.NaN;
            Vector3 pos = map.transform.position;
            return ShoreTiles.TriangleHeight(heights, x - pos.x + ShoreTiles.HalfZone, z - pos.z + ShoreTiles.HalfZone,
                MeshSplits(map)) + pos.y;
        }

        // The map the marched point belongs to: the asking map while its square holds
        // the point (two squares abut at one 64 m boundary, either one's floats answer
        // there), else the zone's map; null for a zone with no loaded map.
        private static Heightmap PickMapAt(float x, float z)
        {
            Heightmap at = s_pickMap;
            if (at != null)
            {
                Vector3 pos = at.transform.position;
                // The test is inclusive, so a point on the shared edge stays with the asking map.
                if (Math.Abs(x - pos.x) <= ShoreTiles.HalfZone && Math.Abs(z - pos.z) <= ShoreTiles.HalfZone)
                    return at;
            }
            // The found map becomes s_pickMap so later samples of the same march check it first;
            // it stays null where no map is loaded.
            s_pickMap = ZoneMap(Core.ShoreZone.Of(x, z));
            return s_pickMap;
        }

        // The preview tally, in its own line: overlays built and shown, jobs pending and
        // failed, and the last render. Always present, so a preview that is off says so.
        private static void AppendPreviewMeshStatus(StringBuilder text)
        {
            // The variable named pending counts failed jobs; the format subtracts it to show the
            // jobs that are really still waiting.
            int shown = 0, pending = 0;
            foreach (Overlay o in s_overlays.Values)
                if (o.Rendered) shown++;
            foreach (OverlayJob j in s_overlayPending.Values)
                if (j.Failed) pending++;
            text.Append(string.Format(CultureInfo.InvariantCulture,
                "\n  preview mesh: {0}; {1} overlay(s), {2} shown; {3} job(s) pending, {4} failed ({5} since start); {6} render(s), last {7:F2} ms, {8} refresh(es) queued",
                s_previewMesh ? "on" : "OFF (a heightmap method changed: no preview)",
                s_overlays.Count, shown, s_overlayPending.Count - pending, pending, s_overlayFailures,
                s_overlayRenders, s_overlayRenderMs, s_renderQueue.Count));
        }

        // One zone's preview line: its key, the overlay and its height at float k, and
        // whether a job is pending; nothing for a zone without any of these.
        private static void DescribePreview(StringBuilder text, Core.ShoreZone zone, Heightmap map, int k)
        {
            Overlay overlay = null;
            // A job is counted as pending even if it has failed.
            bool pending = map != null && s_overlayPending.ContainsKey(map);
            if (map != null) s_overlays.TryGetValue(map, out overlay);
            bool previewed = IsPreviewed(zone);
            if (!previewed && overlay == null && !pending) return;
            text.Append("  previewed on this client: ").Append(previewed
                ? "preview key " + Hex(Preview.ZoneKey(zone)) : "zone left the preview set");
            if (overlay != null)
            {
                text.Append(", overlay ").Append(Hex(overlay.Key)).Append(overlay.Rendered ? " shown" : " not shown");
                if (overlay.Rendered && overlay.Heights != null)
                    text.Append(string.Format(CultureInfo.InvariantCulture, ", preview height {0:F3} m",
                        overlay.Heights[k] + map.transform.position.y));
            }
            else text.Append(map == null ? ", zone not loaded" : ", no overlay");
            text.Append(pending ? ", job pending\n" : "\n");
        }

        // Whether the mesh splits are in effect: the patch installed and the patched
        // methods resolved.
        internal static bool SplitsLive
        {
            get { return s_splitsLive; }
        }

        private static void ApplySplits(Harmony harmony)
        {
            try
            {
                // The method and both fields are checked together; a missing one disables splits.
                MethodBase rebuilt = AccessTools.Method(typeof(Heightmap), "RebuildCollisionMesh");
                if (rebuilt == null || AccessTools.Field(typeof(Heightmap), "m_collisionMesh") == null
                    || AccessTools.Field(typeof(Heightmap), "m_width") == null)
                    throw new MissingMethodException("Heightmap.RebuildCollisionMesh or its mesh is missing");
                // FieldRefAccess builds a getter that MeshSplits calls to read the collider mesh
                // field.
                s_collisionMesh = AccessTools.FieldRefAccess<Heightmap, Mesh>("m_collisionMesh");
                harmony.Patch(rebuilt,
                    prefix: new HarmonyMethod(typeof(ShoreTerrain), nameof(RebuildCollisionMeshPrefix)));
                // Set only after the prefix is installed.
                s_splitsLive = true;
            }
            catch (Exception exc)
            {
                s_splitsLive = false;
                Plugin.Log.LogWarning("[RiversAndLakes] terrain cell splits disabled (vanilla's cut everywhere): " + exc.Message);
            }
        }

        // The splits the current collider mesh was cut with, or null while the mesh is
        // not the one they were cut for. Reads m_collisionMesh, never m_renderMesh.
        internal static ulong[] MeshSplits(Heightmap map)
        {
            MeshCut cut;
            // Null unless splits are on and a cut has been recorded for this map.
            if (map == null || s_collisionMesh == null || !s_meshCuts.TryGetValue(map, out cut)) return null;
            Mesh mesh = s_collisionMesh(map);
            // Compared by reference, so once the collider mesh is replaced by a new object the old
            // splits stop being returned.
            return mesh != null && mesh == cut.Mesh ? cut.Splits : null;
        }

        private static void RebuildCollisionMeshPrefix(Heightmap __instance)
        {
            // Times the prefix under the collider phase, even when the work throws.
            long entered = Gameplay.HitchMonitor.Enter();
            try { RebuildCollisionMeshPrefixWork(__instance); }
            finally { Gameplay.HitchMonitor.Exit(Gameplay.HitchMonitor.Phase.Collider, entered); }
        }
    }
}
