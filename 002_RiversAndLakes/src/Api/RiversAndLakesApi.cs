/*
 * Exposes the mod's plan pipeline to other mods. Public body specs are copied into internal
 * placement specs, and every write is gated on being the host, the world being ready, a successful
 * stored-plan import and the world's main thread. Internal documents and verdicts are turned back
 * into public info and result objects. Readiness is a latch: OnServerWorldLoaded records the main
 * thread and arms a location-generation hook tagged with a session number, BecomeReady sets the
 * latch and fires the Ready handlers, and ResetForNewSession clears the latch and bumps the
 * session so older hooks ignore themselves. Placement goes through Prepare, which splits a batch
 * into per-body refusals and valid specs before PlacementJobs takes over.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx.Logging;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.Persistence;
using RiversAndLakes.WorldGen;
using UnityEngine;

namespace RiversAndLakes.Api
{
    /// <summary>
    /// Lets other mods place, list and remove rivers and lakes through this mod's plan pipeline, so every body they
    /// place carries a permanent id and is validated like a player's own.
    /// </summary>
    public static class RiversAndLakesApi
    {
        /// <summary>
        /// ResetForNewSession does not clear this list, so a subscriber stays registered and fires
        /// again each time a later world becomes ready.
        /// </summary>
        private static readonly List<Action> s_readyHandlers = new List<Action>();

        // The thread the host world was loaded on, recorded when the world loads.
        private static int s_mainThread = -1;

        /// <summary>
        /// Set once per session by BecomeReady and cleared by ResetForNewSession; IsReady still
        /// rechecks host and import state on every read.
        /// </summary>
        private static bool s_ready;

        // Counts sessions, so a readiness hook from an earlier world or session drops itself.
        private static int s_session;

        /// <summary>
        /// This interface's version - bumped only when the shape of the contract changes.
        /// </summary>
        public static int ApiVersion => 1;

        /// <summary>
        /// Whether placing now is safe: this is the host, the world's locations have finished generating, and its
        /// stored plans did not fail to import. Subscribe to <see cref="Ready"/> for the moment it first becomes true.
        /// </summary>
        public static bool IsReady => s_ready && IsHost && !PlanStore.ImportFailed;

        /// <summary>
        /// Fires on the host when this world becomes ready to place.
        /// </summary>
        public static event Action Ready
        {
            // Null handlers are dropped here, so BecomeReady never invokes null. Adding only
            // stores the handler, so subscribing after the latch is set does not fire it for the
            // current session; a late subscriber has to check IsReady itself.
            add { if (value != null) s_readyHandlers.Add(value); }
            remove { s_readyHandlers.Remove(value); }
        }

        /// <summary>
        /// Every body in the world now, from any source.
        /// </summary>
        public static IReadOnlyList<BodyInfo> GetBodies()
        {
            // Reads the registry with no host or readiness check and builds a fresh list on each
            // call; InfoOf turns each document into a LakeInfo, RingRiverInfo or RiverInfo.
            var registry = PlanNetwork.Registry;
            var result = new List<BodyInfo>(registry.Count);
            foreach (PlanDocument document in registry.Documents)
                result.Add(InfoOf(document));
            return result;
        }

        /// <summary>
        /// Places the bodies as one batch, asynchronously; <paramref name="completed"/> is handed the results in the
        /// order the bodies were given.
        /// </summary>
        /// <param name="bodies">The bodies to place - rivers, lakes, or a mix.</param>
        /// <param name="completed">The per-body outcomes.</param>
        /// <returns>The job to poll; never null, even for a job refused before it starts.</returns>
        public static PlaceJob PlaceAllAsync(IEnumerable<BodySpec> bodies, Action<IReadOnlyList<PlaceResult>> completed)
        {
            try
            {
                // Prepare returns a non-null list only when the whole batch is refused. Otherwise
                // refused has one slot per body, filled for bad bodies and null for good ones, and
                // valid and slots carry the good specs and their original indices.
                IReadOnlyList<PlaceResult> early = Prepare(bodies, "PlaceAllAsync", out PlaceResult[] refused, out List<PlacementSpec> valid, out List<int> slots);
                // Either way the job's Count is the number of bodies read: three bodies give Count
                // 3 whether all three are refused or only one is.
                var job = new PlaceJob(early != null ? early.Count : refused.Length);
                if (early != null) PlacementJobs.Refuse(job, early, completed);
                else PlacementJobs.Enqueue(job, refused, valid, slots, completed);
                return job;
            }
            catch (Exception e)
            {
                // Anything thrown by Prepare or the job calls is logged, and the caller gets a job
                // with Count 0 and an empty result list instead of the exception.
                Plugin.Log.LogError("[RiversAndLakes] api: PlaceAllAsync threw: " + e);
                var job = new PlaceJob(0);
                PlacementJobs.Refuse(job, Array.Empty<PlaceResult>(), completed);
                return job;
            }
        }

        /// <summary>
        /// Removes bodies by plan id, from any source. Ids that don't name a current body are ignored.
        /// </summary>
        /// <returns>The ids removed - empty when not the host, not ready, or off the main thread.</returns>
        public static IReadOnlyList<Guid> RemoveBodies(IEnumerable<Guid> planIds)
        {
            var ids = new List<Guid>();
            try
            {
                // The ids are copied in full before any check, so an enumerable that throws
                // partway through removes nothing rather than a partial set.
                if (planIds != null) ids.AddRange(planIds);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] api: RemoveBodies' ids threw while being read; nothing removed: " + e);
                return Array.Empty<Guid>();
            }

            // This is the same gate Prepare uses. s_mainThread is -1 until a world loads and
            // managed thread ids are positive, so a call made before then fails the thread test as
            // well.
            if (!IsHost || PlanStore.ImportFailed || !IsReady || Thread.CurrentThread.ManagedThreadId != s_mainThread)
            {
                Plugin.Log.LogInfo("[RiversAndLakes] api: RemoveBodies refused (not the host, not ready, or off the main thread)");
                return Array.Empty<Guid>();
            }

            try
            {
                return PlanNetwork.RemoveOnHost(ids);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[RiversAndLakes] api: RemoveBodies threw: " + e);
                return Array.Empty<Guid>();
            }
        }

        /// <summary>
        /// Registers a whole-world water generator.
        /// </summary>
        public static bool RegisterGenerator(WaterGenerator generator)
        {
            try
            {
                // The registry's refusal text is logged as a warning; both a refusal and a throw
                // end in false.
                if (WaterGeneratorRegistry.TryRegister(generator, out string refusal))
                {
                    Plugin.Log.LogInfo($"[RiversAndLakes] api: water generator \"{generator.Id}\" registered");
                    return true;
                }
                Plugin.Log.LogWarning($"[RiversAndLakes] api: RegisterGenerator refused: {refusal}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[RiversAndLakes] api: RegisterGenerator threw: " + e);
            }
            return false;
        }

        /// <summary>
        /// Plan ids are copied into a new list only for a placed verdict. Any other verdict passes
        /// null, which PlaceResult turns into an empty array.
        /// </summary>
        internal static PlaceResult ResultOf(PlacementVerdict verdict)
        {
            return new PlaceResult(StatusOf(verdict.Status), verdict.Reason,
                verdict.Placed ? new List<Guid>(verdict.PlanIds) : null);
        }

        private static IReadOnlyList<PlaceResult> Prepare(IEnumerable<BodySpec> bodies, string caller, out PlaceResult[] results, out List<PlacementSpec> valid, out List<int> slots)
        {
            results = null;
            valid = null;
            slots = null;
            var all = new List<PlacementSpec>();
            var bodyProblems = new List<string>();
            try
            {
                // Each body is copied at once and its problem recorded at the same index, so all
                // and bodyProblems stay parallel. A null bodies argument leaves both empty, giving
                // a batch of zero results.
                if (bodies != null) foreach (BodySpec body in bodies) { all.Add(Copy(body, out string problem)); bodyProblems.Add(problem); }
            }
            catch (Exception e)
            {
                // Whatever was read before the throw isn't all the caller asked for - refuse everything, say so once.
                Plugin.Log.LogWarning("[RiversAndLakes] api: " + caller + "'s bodies threw while being read; nothing placed: " + e);
                // Only bodies read before the throw are counted: an enumerable that throws on its
                // fourth item yields three Invalid results.
                return Refuse(all.Count, PlaceStatus.Invalid, "reading the bodies threw: " + e.Message);
            }

            // The gates run in this order so the most specific reason wins. A client gets NotHost
            // even though IsReady is also false for it, and a failed import reports ImportFailed
            // rather than NotReady.
            if (!IsHost) return Refuse(all.Count, PlaceStatus.NotHost, "only the host places rivers and lakes");
            if (PlanStore.ImportFailed) return Refuse(all.Count, PlaceStatus.ImportFailed, "this world's stored rivers and lakes failed to load");
            if (!IsReady) return Refuse(all.Count, PlaceStatus.NotReady, "the world is not ready yet");
            // This is only reached once ready, so OnServerWorldLoaded has already recorded
            // s_mainThread.
            if (Thread.CurrentThread.ManagedThreadId != s_mainThread)
                return Refuse(all.Count, PlaceStatus.Invalid, "call from the main thread");

            results = new PlaceResult[all.Count];
            valid = new List<PlacementSpec>(all.Count);
            slots = new List<int>(all.Count);
            // For bodies [good river, null, good lake], results[1] becomes Invalid with "the body
            // is null", valid holds the river and the lake, and slots is [0, 2] so their verdicts
            // can be put back at their original indices.
            for (int i = 0; i < all.Count; i++)
            {
                if (bodyProblems[i] != null) results[i] = new PlaceResult(PlaceStatus.Invalid, bodyProblems[i], null);
                else { valid.Add(all[i]); slots.Add(i); }
            }
            return null;
        }

        /// <summary>
        /// A missing ZNet instance counts as not the host.
        /// </summary>
        private static bool IsHost => ZNet.instance != null && ZNet.instance.IsServer();

        internal static void OnServerWorldLoaded()
        {
            // The thread is recorded even on a client, before the host check returns.
            s_mainThread = Thread.CurrentThread.ManagedThreadId;
            if (!IsHost || ZoneSystem.instance == null) return;
            // A hook armed for an earlier session finds the counter moved on and drops itself.
            int session = ++s_session;
            // The lambda captures this session's number. If a reset or another load moves
            // s_session on before locations finish, BecomeReady ignores this hook.
            ZoneSystem.instance.GenerateLocationsCompleted += () => BecomeReady(session);
        }

        // Drops the ready latch and moves the session on; the next host-world load re-arms it.
        internal static void ResetForNewSession()
        {
            // The ready handlers are kept; only the latch, the session counter and the placement
            // job state are reset.
            s_ready = false;
            s_session++;
            PlacementJobs.Reset();
        }

        private static void BecomeReady(int session)
        {
            // A stale hook from an earlier session doesn't get to announce readiness for the current one.
            if (session != s_session || s_ready || !IsHost || PlanStore.ImportFailed) return;
            // The latch also means a second location-completion event in the same session fires
            // Ready only once.
            s_ready = true;
            Plugin.Log.LogInfo("[RiversAndLakes] api: ready to place");
            // Handlers run from a snapshot, so one that subscribes or unsubscribes while running
            // does not disturb the iteration. Each runs through Run, so one throwing handler does
            // not stop the rest.
            foreach (Action callback in s_readyHandlers.ToArray()) Run(callback, "Ready");
        }

        // A callback must not bring down this mod's own work.
        private static void Run(Action callback, string what)
        {
            try { callback(); }
            catch (Exception e) { Plugin.Log.LogError($"[RiversAndLakes] api: a {what} callback threw: {e}"); }
        }

        private static IReadOnlyList<PlaceResult> Refuse(int count, PlaceStatus status, string reason)
        {
            // Every slot gets the same status and reason. A count of zero gives an empty array,
            // not null, so an empty batch refused by a gate still takes the early-refusal path in
            // PlaceAllAsync.
            var results = new PlaceResult[count];
            for (int i = 0; i < count; i++) results[i] = new PlaceResult(status, reason, null);
            return results;
        }

        private static PlaceStatus StatusOf(PlacementStatus status)
        {
            // Placement statuses without a public counterpart all map to Invalid.
            return status switch
            {
                PlacementStatus.Placed => PlaceStatus.Placed,
                PlacementStatus.Overlaps => PlaceStatus.Overlaps,
                PlacementStatus.TooLarge => PlaceStatus.TooLarge,
                _ => PlaceStatus.Invalid
            };
        }

        /// <summary>
        /// Reports only the first problem found and returns at once, leaving the spec partly
        /// filled. Prepare then discards that spec and keeps only the problem text.
        /// </summary>
        internal static PlacementSpec Copy(BodySpec body, out string problem)
        {
            problem = null;
            var spec = new PlacementSpec();
            if (body is RiverSpec river)
            {
                spec.Kind = PlanKind.River;
                spec.HalfWidth = river.HalfWidth;
                spec.Name = river.Name;
                spec.Liquid = LiquidOf(river.Liquid);
                spec.Look = LookOf(river.Look);
                spec.ShoreEnabled = river.CarveShore;
                spec.PaintGround = river.PaintGround;
                spec.HideGrass = river.HideGrass;
                spec.Fish = river.Fish;
                spec.FlowScale = river.FlowScale;
                spec.FlowDirection = FlowDirectionOf(river.FlowDirection);
                // Keep-outs are checked before knots, so a null keep-out is reported even when a
                // knot is also null.
                if (!CopyKeepOuts(river.CarveKeepOuts, spec, out problem)) return spec;
                bool anyWidth = false, anyWhitewater = false, anyGather = false;
                foreach (RiverKnotSpec knot in river.Knots)
                {
                    // The index is the count of knots already copied, which is the null knot's
                    // position in the chain: "river knot 2 is null" names the third knot.
                    if (knot == null) { problem = $"river knot {spec.Knots.Count} is null"; return spec; }
                    Vector3 position = knot.Position;
                    spec.Knots.Add(new Float3(position.x, position.y, position.z));
                    spec.KnotHalfWidths.Add(knot.HalfWidth);
                    anyWidth |= knot.HalfWidth.HasValue;
                    spec.KnotWhitewater.Add(WhitewaterOf(knot.Whitewater));
                    anyWhitewater |= knot.Whitewater.HasValue;
                    spec.KnotGatheredWater.Add(knot.GatheredWater);
                    anyGather |= knot.GatheredWater.HasValue;
                }
                // Each per-knot list ends up either empty or with one entry per knot; a list where
                // every entry is unset is emptied. BodyOf's bounds checks read an empty list back
                // as unset for every knot.
                if (!anyWidth) spec.KnotHalfWidths.Clear();
                if (!anyWhitewater) spec.KnotWhitewater.Clear();
                if (!anyGather) spec.KnotGatheredWater.Clear();
            }
            else if (body is LakeSpec lake)
            {
                spec.Kind = PlanKind.Lake;
                spec.Level = lake.Level;
                spec.Name = lake.Name;
                spec.Liquid = LiquidOf(lake.Liquid);
                spec.Look = LookOf(lake.Look);
                spec.ShoreEnabled = lake.CarveShore;
                spec.PaintGround = lake.PaintGround;
                spec.HideGrass = lake.HideGrass;
                spec.Fish = lake.Fish;
                spec.FlowScale = lake.FlowScale;
                spec.ShoreDepth = lake.ShoreDepth;
                if (!CopyKeepOuts(lake.CarveKeepOuts, spec, out problem)) return spec;
                foreach (LakeKnotSpec knot in lake.Knots)
                {
                    if (knot == null) { problem = $"lake knot {spec.Knots.Count} is null"; return spec; }
                    // A lake knot is plan-only. Its y is stored as 0 and the water height travels
                    // separately in Level, so BodyOf drops y again.
                    spec.Knots.Add(new Float3(knot.Position.x, 0f, knot.Position.y));
                }
            }
            else
            {
                // Null and unknown kinds still return a spec, so all and bodyProblems in Prepare
                // keep one entry per body.
                problem = body == null ? "the body is null" : "unknown body kind";
            }
            return spec;
        }

        /// <summary>
        /// The API shape of a placement spec: the inverse of <see cref="Copy"/>.
        /// </summary>
        internal static BodySpec BodyOf(PlacementSpec spec)
        {
            if (spec == null) return null;
            switch (spec.Kind)
            {
                case PlanKind.River:
                {
                    var river = new RiverSpec
                    {
                        HalfWidth = spec.HalfWidth,
                        Name = spec.Name,
                        Liquid = spec.Liquid == null ? (BodyLiquid?)null : (BodyLiquid)spec.Liquid,
                        Look = spec.Look == null ? (BodyLook?)null : (BodyLook)spec.Look,
                        CarveShore = spec.ShoreEnabled,
                        PaintGround = spec.PaintGround,
                        HideGrass = spec.HideGrass,
                        Fish = spec.Fish,
                        FlowScale = spec.FlowScale,
                        FlowDirection = spec.FlowDirection == null ? (BodyFlowDirection?)null : (BodyFlowDirection)spec.FlowDirection
                    };
                    for (int i = 0; i < spec.Knots.Count; i++)
                    {
                        // The per-knot lists may be empty, so each index is bounds-checked and
                        // read as null when it is missing.
                        Whitewater? whitewater = i < spec.KnotWhitewater.Count ? spec.KnotWhitewater[i] : null;
                        river.Knots.Add(new RiverKnotSpec(new Vector3(spec.Knots[i].X, spec.Knots[i].Y, spec.Knots[i].Z))
                        {
                            HalfWidth = i < spec.KnotHalfWidths.Count ? spec.KnotHalfWidths[i] : null,
                            Whitewater = whitewater == null ? (BodyWhitewater?)null : (BodyWhitewater)whitewater,
                            GatheredWater = i < spec.KnotGatheredWater.Count ? spec.KnotGatheredWater[i] : null
                        });
                    }
                    foreach (CarveKeepOut keepOut in spec.CarveKeepOuts)
                        river.CarveKeepOuts.Add(new KeepOutSpec(new Vector2(keepOut.X, keepOut.Z), keepOut.Radius));
                    return river;
                }
                case PlanKind.Lake:
                {
                    var lake = new LakeSpec
                    {
                        Level = spec.Level,
                        Name = spec.Name,
                        Liquid = spec.Liquid == null ? (BodyLiquid?)null : (BodyLiquid)spec.Liquid,
                        Look = spec.Look == null ? (BodyLook?)null : (BodyLook)spec.Look,
                        CarveShore = spec.ShoreEnabled,
                        PaintGround = spec.PaintGround,
                        HideGrass = spec.HideGrass,
                        Fish = spec.Fish,
                        FlowScale = spec.FlowScale,
                        ShoreDepth = spec.ShoreDepth
                    };
                    foreach (Float3 knot in spec.Knots)
                        lake.Knots.Add(new LakeKnotSpec(new Vector2(knot.X, knot.Z)));
                    foreach (CarveKeepOut keepOut in spec.CarveKeepOuts)
                        lake.CarveKeepOuts.Add(new KeepOutSpec(new Vector2(keepOut.X, keepOut.Z), keepOut.Radius));
                    return lake;
                }
            }
            return null;
        }

        /// <summary>
        /// The spec classes initialise this list and expose no setter, so it is not null here. A
        /// null entry stops the copy, and the index in the message is that entry's position.
        /// </summary>
        private static bool CopyKeepOuts(List<KeepOutSpec> keepOuts, PlacementSpec spec, out string problem)
        {
            problem = null;
            foreach (KeepOutSpec keepOut in keepOuts)
            {
                if (keepOut == null) { problem = $"carve keep-out {spec.CarveKeepOuts.Count} is null"; return false; }
                spec.CarveKeepOuts.Add(new CarveKeepOut(keepOut.Center.x, keepOut.Center.y, keepOut.Radius));
            }
            return true;
        }

        private static WaterLookPreset? LookOf(BodyLook? look)
        {
            // Values outside 0..6 become 0xFF rather than being cast through: look 3 stays 3,
            // while look 9 or -1 becomes 0xFF.
            return look == null ? (WaterLookPreset?)null : (WaterLookPreset)(byte)((int)look.Value < 0 || (int)look.Value > 6 ? 0xFF : (int)look.Value);
        }

        private static Whitewater? WhitewaterOf(BodyWhitewater? whitewater)
        {
            // Same pattern with the range 0..3: whitewater 2 stays 2 and 5 becomes 0xFF.
            return whitewater == null ? (Whitewater?)null : (Whitewater)(byte)((int)whitewater.Value < 0 || (int)whitewater.Value > 3 ? 0xFF : (int)whitewater.Value);
        }

        private static FlowDirection? FlowDirectionOf(BodyFlowDirection? direction)
        {
            // Here the test is Enum.IsDefined rather than a fixed range, so any value not named in
            // BodyFlowDirection becomes 0xFF; LiquidOf below does the same with BodyLiquid.
            return direction == null ? (FlowDirection?)null : (FlowDirection)(byte)(Enum.IsDefined(typeof(BodyFlowDirection), (int)direction.Value) ? (byte)direction.Value : 0xFF);
        }

        private static Liquid? LiquidOf(BodyLiquid? liquid)
        {
            return liquid == null ? (Liquid?)null : (Liquid)(byte)(Enum.IsDefined(typeof(BodyLiquid), (int)liquid.Value) ? (byte)liquid.Value : 0xFF);
        }

        /// <summary>
        /// Any kind other than Lake or RingRiver is reported as a RiverInfo. Lakes keep only x and
        /// z per knot and take their height from PrimaryLevel.
        /// </summary>
        private static BodyInfo InfoOf(PlanDocument document)
        {
            switch (document.Kind)
            {
                case PlanKind.Lake:
                {
                    var knots = new List<Vector2>(document.Knots.Count);
                    foreach (PlanKnot knot in document.Knots) knots.Add(new Vector2(knot.Pos.X, knot.Pos.Z));
                    return new LakeInfo(document.PlanId, document.Revision, knots.AsReadOnly(), document.PrimaryLevel);
                }
                case PlanKind.RingRiver:
                    return new RingRiverInfo(document.PlanId, document.Revision, PositionsOf(document));
                default:
                    return new RiverInfo(document.PlanId, document.Revision, PositionsOf(document));
            }
        }

        private static IReadOnlyList<Vector3> PositionsOf(PlanDocument document)
        {
            var knots = new List<Vector3>(document.Knots.Count);
            foreach (PlanKnot knot in document.Knots) knots.Add(new Vector3(knot.Pos.X, knot.Pos.Y, knot.Pos.Z));
            // AsReadOnly wraps the fresh list, so a caller cannot cast the result back to a List
            // and edit it.
            return knots.AsReadOnly();
        }
    }
}
