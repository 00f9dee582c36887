/*
 * Registers debug console commands that report plan geometry as text, files and OBJ meshes, toggle
 * a flat debug material on plan water surfaces, and wipe the plan registry. A Harmony postfix on
 * the terminal's init adds the commands once, and each command's handler turns its optional first
 * argument into a string printed back to the console. The dump path resolves a plan from the
 * crosshair, the registry or the active draft, then renders it through BuildPlanReport, which
 * re-derives volumes and river samples. Every report is also written under persistentDataPath, and
 * file and OBJ writes swallow and log their own failures so the console reply still comes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using HarmonyLib;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.PlanMode;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Debug console commands for dumping plan geometry so that "gap" bugs can be
    /// diagnosed from logs and dump files without eyeballing the world.
    ///
    /// Commands (in-game F5 console):
    ///   • <c>riversandlakes_dump</c>            – dump the plan under the crosshair
    ///                                             (registry pick → terrain raycast fallback).
    ///                                             Falls back to the draft if nothing is
    ///                                             under the crosshair but a draft is active.
    ///   • <c>riversandlakes_dump all</c>        – dump every committed plan in the registry to
    ///                                             <c>persistentDataPath/RiversAndLakesDumps/</c>.
    ///   • <c>riversandlakes_dump_all</c>        – same as <c>riversandlakes_dump all</c>.
    ///   • <c>riversandlakes_dump draft</c>      – dump the active draft (kind, knots, falls,
    ///                                             rim polygon for a lake, centerline samples for a river),
    ///                                             including the preview meshes (surface /
    ///                                             committed surface / ocean ghost / dry overlay / bank dash).
    ///   • <c>riversandlakes_debugsurfaces</c>   – toggle plan water surfaces between the shared
    ///                                             water material and a flat solid-blue debug
    ///                                             material (bypasses the water shader entirely).
    ///   • <c>riversandlakes_clear [confirm]</c> – wipe the registry entirely (destructive).
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class GeometryDebugCommands
    {
        /// <summary>
        /// Set once the commands have been added, so later runs of the patched init method add
        /// nothing more.
        /// </summary>
        private static bool s_registered;

        /// <summary>
        /// Runs after Terminal.InitTerminal through the HarmonyPatch attribute on the class. The
        /// constructed commands are not kept in any variable.
        /// </summary>
        private static void Postfix()
        {
            // InitTerminal can run more than once, for example when another terminal instance
            // starts, and without this guard each run would add the commands again.
            if (s_registered)
            {
                return;
            }

            s_registered = true;

            // Dump geometry under the crosshair, plus registry/draft summaries.
            new Terminal.ConsoleCommand(
                "riversandlakes_dump",
                "[RiversAndLakes] dump geometry under crosshair: knots + derived polygons. "
                + "Usage: riversandlakes_dump [all|draft] — no arg = plan under crosshair, "
                + "'all' = every committed plan, 'draft' = active draft",
                (Terminal.ConsoleEventArgs args) =>
                {
                    // Args[0] holds the command name, so Args[1] is the first user argument; any
                    // further arguments are ignored, and a missing one passes null, which Execute
                    // treats as the crosshair dump.
                    args.Context.AddString(Execute(args.Args.Length > 1 ? args.Args[1] : null));
                },
                isCheat: true, isNetwork: false, onlyServer: false);

            // Dump every committed plan.
            new Terminal.ConsoleCommand(
                "riversandlakes_dump_all",
                "[RiversAndLakes] dump every committed plan's geometry to files",
                (Terminal.ConsoleEventArgs args) =>
                {
                    // Goes through the same Execute path as 'riversandlakes_dump all', so both
                    // commands give identical output and files.
                    args.Context.AddString(Execute("all"));
                },
                isCheat: true, isNetwork: false, onlyServer: false);

            // Debug rendering: plain-colored water surfaces for geometry diagnosis.
            new Terminal.ConsoleCommand(
                "riversandlakes_debugsurfaces",
                "[RiversAndLakes] render plan water surfaces with a flat solid-blue material (no water shader) "
                + "to expose mesh holes/folds. Usage: riversandlakes_debugsurfaces [on|off] — no arg toggles",
                (Terminal.ConsoleEventArgs args) =>
                {
                    // A null argument means toggle; anything ExecuteDebugSurfaces does not
                    // recognise returns its usage text and changes nothing.
                    args.Context.AddString(ExecuteDebugSurfaces(args.Args.Length > 1 ? args.Args[1] : null));
                },
                isCheat: true, isNetwork: false, onlyServer: false);

            // Destructive maintenance: wipe every plan from the registry.
            new Terminal.ConsoleCommand(
                "riversandlakes_clear",
                "[RiversAndLakes] clear every river/lake/knot from the world. "
                + "Usage: riversandlakes_clear confirm — host only, wipes the entire registry and broadcasts empty sync",
                (Terminal.ConsoleEventArgs args) =>
                {
                    // The argument is passed through unchanged; ExecuteClear does its own trimming
                    // and case-insensitive matching of the confirmation word.
                    args.Context.AddString(ExecuteClear(args.Args.Length > 1 ? args.Args[1] : null));
                },
                isCheat: false, isNetwork: false, onlyServer: false);
        }

        /// <summary>
        /// Wipe every plan from the registry. Requires an explicit <c>confirm</c> argument because
        /// the operation is destructive. Server/host only — on a client it refuses.
        ///
        /// Once confirmed, applies and broadcasts an empty registry via <see cref="PlanNetwork.ApplyFullRegistry"/>
        /// (policy <see cref="PlanNetwork.RegistryChange.Commit"/>), then cancels every live draft
        /// so no tool keeps referencing a dead plan.
        /// </summary>
        private static string ExecuteClear(string arg)
        {
            // Accepts confirm, yes or force, trimmed and in any letter case. A null argument
            // leaves every comparison false, so omitting the word never counts as confirmation.
            var confirmed = string.Equals(arg?.Trim(), "confirm", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(arg?.Trim(), "yes", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(arg?.Trim(), "force", StringComparison.OrdinalIgnoreCase);

            // The empty check comes before the confirmation check, so 'riversandlakes_clear
            // confirm' on an empty registry only reports that there is nothing to do.
            var count = PlanNetwork.Registry.Count;
            if (count == 0)
            {
                return "[riversandlakes] registry already empty — nothing to clear";
            }

            // Without confirmation the command only reports the count, letting a user see how many
            // plans would go before committing.
            if (!confirmed)
            {
                return $"[riversandlakes] will wipe {count} plan(s) (every river/lake/knot) — this cannot be undone "
                       + "without a save backup. Run 'riversandlakes_clear confirm' to proceed (host only).";
            }

            // The server check comes after confirmation, so a client running the confirmed command
            // gets this refusal rather than the count prompt.
            if (!PlanNetwork.IsServerSide)
            {
                return "[riversandlakes] only the host/server can clear the registry — run this on the host or via dedicated server console";
            }

            // The same empty list feeds both the local apply and the encoded batch, so the
            // broadcast payload matches what the host now holds.
            var empty = new List<PlanDocument>();
            var batch = PlanCodec.EncodeBatch(empty);
            // The local registry is replaced before the broadcast, so a broadcast failure below
            // leaves the host wiped while peers may still hold the old plans; the failure is only
            // logged.
            PlanNetwork.ApplyFullRegistry(empty, "wipe", PlanNetwork.RegistryChange.Commit);
            try
            {
                PlanTransport.BroadcastRegistry(batch);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] wipe broadcast failed: " + ex.Message);
            }

            // Drop every in-progress draft — the plans they referenced no longer exist, so leaving
            // a draft behind would let the user create a plan that references the old ids.
            try { DraftSession.CancelAll(); }
            catch { /* best-effort */ }

            // Reads the registry count again after the apply, so the reply shows what is actually
            // left rather than assuming zero.
            return $"[riversandlakes] wiped {count} plan(s) — registry now empty, {PlanNetwork.Registry.Count} plan(s) remain. Save the world to persist.";
        }

        /// <summary>
        /// Toggle water surfaces between the regular water shader and a flat solid-blue debug
        /// material so the mesh topology itself is visible. Rivers with holes/folds in the mesh
        /// show up as terrain showing through the blue or as bright-blue backface edges.
        /// No arg = toggle; explicit on/off/0/1/true/false supported.
        /// </summary>
        private static string ExecuteDebugSurfaces(string arg)
        {
            // Holds the target state; every branch below either assigns it or returns the usage
            // text first.
            bool enable;
            if (string.IsNullOrWhiteSpace(arg))
            {
                // With no argument the new state is the inverse of the manager's current flag, so
                // repeated bare calls flip between the two materials.
                enable = !PlanVolumeManager.DebugPlainSurfacesEnabled;
            }
            else if (string.Equals(arg.Trim(), "on", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(arg.Trim(), "1", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(arg.Trim(), "true", StringComparison.OrdinalIgnoreCase))
            {
                enable = true;
            }
            else if (string.Equals(arg.Trim(), "off", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(arg.Trim(), "0", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(arg.Trim(), "false", StringComparison.OrdinalIgnoreCase))
            {
                enable = false;
            }
            else
            {
                return "[riversandlakes] usage: riversandlakes_debugsurfaces [on|off] (no arg toggles)";
            }

            // The manager returns how many renderers it restyled, which the reply reports; a value
            // of 0 can mean no plan surfaces currently exist.
            var restyled = PlanVolumeManager.SetDebugPlainSurfaces(enable);
            if (!enable)
            {
                return $"[riversandlakes] plan water surfaces restored to the vanilla-cloned water shader ({restyled} renderer(s) restyled).";
            }
            return $"[riversandlakes] plan water surfaces use the FLAT BLUE debug material ({restyled} renderer(s) restyled) — "
                   + "mesh holes/folds/backfaces should now appear as terrain/texture showing through or bright edges. "
                   + "Run 'riversandlakes_debugsurfaces off' to restore the water shader.";
        }

        /// <summary>
        /// Picks the dump mode from the first console argument and returns the report text that
        /// goes back to the console.
        /// </summary>
        private static string Execute(string sub)
        {
            // Trim and lowercase make 'ALL ' and 'Draft' match; null stays null and falls through
            // to the crosshair dump, as does any unrecognised word.
            sub = sub?.Trim().ToLowerInvariant();
            if (sub == "all")
            {
                return DumpAll();
            }
            if (sub == "draft")
            {
                return DumpDraft();
            }

            // Default: dump under the crosshair.
            var report = DumpUnderCrosshair();
            // If nothing found under the crosshair but a draft is active, offer the draft too.
            if (report.StartsWith("[riversandlakes] no plan", StringComparison.Ordinal)
                && DraftSession.HasActiveDraft)
            {
                return report + "\n\n" + DumpDraft();
            }
            return report;
        }

        /// <summary>
        /// Builds a report for every committed plan, joined with dashed separators for the console,
        /// and writes one file per plan.
        /// </summary>
        private static string DumpAll()
        {
            // Copies the registry's documents into a new list first, so the loop works on a fixed
            // snapshot of the current plans.
            var docs = new List<PlanDocument>(PlanNetwork.Registry.Documents);
            if (docs.Count == 0)
            {
                return "[riversandlakes] no committed plans to dump (registry empty)";
            }

            var sb = new StringBuilder();
            foreach (var doc in docs)
            {
                // wasPicked false keeps the PICKED marker out of the headers, since these plans
                // were not chosen by aiming. BuildPlanReport also writes its own text and OBJ
                // files for each plan.
                var txt = BuildPlanReport(doc, wasPicked: false);
                sb.AppendLine(txt);
                sb.AppendLine(new string('-', 80));
                TryWriteFile(doc.PlanId, txt);
            }
            // TrimEnd drops the trailing newline left by the last separator line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Reports the in-progress draft: its flags, every knot, falls, centerline or rim points,
        /// and the sizes of its preview meshes.
        /// </summary>
        private static string DumpDraft()
        {
            if (!DraftSession.HasActiveDraft)
            {
                return "[riversandlakes] no active draft (enter plan mode and draw a spline)";
            }

            var draft = DraftSession.Draft;
            var sb = new StringBuilder();
            // Reads the draft once and uses that reference for the whole report.
            sb.AppendLine($"[riversandlakes] ACTIVE DRAFT kind={draft.Kind} closed={draft.Closed} ring={draft.IsRingRiver}");
            sb.AppendLine($"  knots={draft.Knots.Count} halfWidth={draft.HalfWidth:0.###} resolvedLevel={draft.ResolvedLevel:0.###} snapsToOcean={draft.SnapsToOcean}");
            sb.AppendLine($"  selfIntersecting={draft.SelfIntersecting} selfOverlapping={draft.SelfOverlapping} dryCount={draft.DryCount} falls={draft.Falls.Count} pendingConnection={(draft.PendingConnection.HasValue ? draft.PendingConnection.Value.Kind.ToString() : "none")}");

            for (var i = 0; i < draft.Knots.Count; i++)
            {
                var k = draft.Knots[i];
                // Prints both the effective value and the raw per-knot value, where a null raw
                // value prints 'inherit', to show whether a knot overrides the draft-wide width or
                // tension.
                var w = draft.EffectiveKnotWidth(i);
                var t = draft.EffectiveKnotTension(i);
                sb.AppendLine($"  knot {i}: pos=({k.x:0.###},{k.y:0.###},{k.z:0.###}) width={w:0.###} tension={t:0.###} rawWidth={draft.KnotWidths[i]?.ToString("0.###") ?? "inherit"} rawTension={draft.KnotTensions[i]?.ToString("0.###") ?? "inherit"}");
            }

            if (draft.Falls.Count > 0)
            {
                sb.Append("  falls: ");
                foreach (var seg in draft.Falls)
                {
                    sb.Append($"{seg} ");
                }
                sb.AppendLine();
            }

            if (draft.Centerline != null)
            {
                sb.AppendLine($"  centerline samples={draft.Centerline.Count}");
                // Only the first 20 centerline samples are listed, with a count of the rest; a
                // 35-sample centerline prints c0 to c19 and then '... +15 more'.
                for (var i = 0; i < Math.Min(draft.Centerline.Count, 20); i++)
                {
                    sb.AppendLine($"    c{i}: ({draft.Centerline[i].x:0.###},{draft.Centerline[i].y:0.###},{draft.Centerline[i].z:0.###})");
                }
                if (draft.Centerline.Count > 20)
                {
                    sb.AppendLine($"    ... +{draft.Centerline.Count - 20} more");
                }
            }

            // Unlike the centerline, every rim vertex is printed. The rim is 2D, so each line
            // repeats the single resolved level as its height.
            if (draft.RimPolygon != null)
            {
                sb.AppendLine($"  lake rim verts={draft.RimPolygon.Count}");
                for (var i = 0; i < draft.RimPolygon.Count; i++)
                {
                    sb.AppendLine($"    p{i}: ({draft.RimPolygon[i].X:0.###},{draft.RimPolygon[i].Y:0.###}) level={draft.ResolvedLevel:0.###}");
                }
            }

            AppendMeshInfo(sb, "  surface", draft.SurfaceMesh);
            AppendMeshInfo(sb, "  committedSurface", draft.CommittedSurfaceMesh);
            AppendMeshInfo(sb, "  oceanGhost", draft.OceanGhostMesh);
            // Tells the reader which of the two surface meshes above the preview is actually
            // showing.
            sb.AppendLine("  committedSurfaceActive=" + (draft.HasCommittedSurface ? "yes (preview shows committedSurface; 'surface' is the hint fallback only)" : "no (preview shows hint 'surface')"));
            AppendMeshInfo(sb, "  dryOverlay", draft.DryOverlayMesh);
            AppendMeshInfo(sb, "  bankDash", draft.BankDashMesh);

            var result = sb.ToString().TrimEnd();
            // A fresh Guid stands in for the plan id in the file name, which also carries the
            // 'draft' suffix.
            TryWriteFile(Guid.NewGuid(), result, suffix: "draft");
            return result;
        }

        /// <summary>
        /// Finds the plan under the screen centre in three stages: a registry pick, then a terrain
        /// raycast matched against surface footprints, then the nearest knot within 50 m of the
        /// ground hit.
        /// </summary>
        private static string DumpUnderCrosshair()
        {
            var camera = GetCamera();
            if (camera == null)
            {
                return "[riversandlakes] no camera for picking (not in game?)";
            }

            // The screen centre in pixel coordinates, taken as the crosshair position; the z of 0
            // is only a placeholder in the Vector3.
            var centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);

            // 1) Registry pick.
            if (PlanPicker.PickAny(camera, centre, out var hit))
            {
                // A pick can name a plan id the registry no longer holds; a null here falls
                // through to the raycast stage instead of failing.
                var doc = PlanNetwork.Registry.Find(hit.PlanId);
                if (doc != null)
                {
                    return BuildPlanReport(doc, wasPicked: true);
                }
            }

            // 2) Terrain raycast fallback: find the lake/river surface under the crosshair and map it
            //    back to a plan id via the surface entries.
            if (TerrainSampler.RaycastFromCamera(camera, centre, 2000f, out var groundPoint))
            {
                foreach (var entry in PlanSurfaces.Instance.Entries)
                {
                    // Cheap X and Z extent checks reject most entries before the exact polygon or
                    // ribbon test runs.
                    if (!entry.ContainsX(groundPoint.x) || !entry.ContainsZ(groundPoint.z))
                    {
                        continue;
                    }
                    // 2D probe: does (x,z) lie inside this surface's footprint?
                    var probe = new Float3(groundPoint.x, 0f, groundPoint.z);
                    bool inside;
                    if (entry.Kind == PlanKind.Lake)
                    {
                        // Lakes test the (x, z) point against the entry's 2D polygon, with Z
                        // passed as the polygon's second coordinate.
                        inside = LakePolygon.Contains(new Float2(probe.X, probe.Z), entry.Polygon);
                    }
                    else
                    {
                        // Rivers and every other kind go through the ribbon test using the entry's
                        // centre samples, half-widths and closed flag.
                        inside = RiverRibbon.Contains(probe, entry.Samples, entry.HalfWidths, entry.Closed);
                    }
                    if (!inside)
                    {
                        continue;
                    }
                    // The first entry whose footprint contains the point wins. If its plan is gone
                    // from the registry, the search moves on to later entries.
                    var doc = PlanNetwork.Registry.Find(entry.PlanId);
                    if (doc != null)
                    {
                        return BuildPlanReport(doc, wasPicked: true);
                    }
                }

                // 3) Knot walk fallback: nearest knot of any committed plan within a generous radius.
                PlanDocument bestDoc = null;
                // Holds a squared distance, so no square root is taken inside the loop.
                var bestDist = float.PositiveInfinity;
                foreach (var doc in PlanNetwork.Registry.Documents)
                {
                    foreach (var knot in doc.Knots)
                    {
                        var dx = knot.Pos.X - groundPoint.x;
                        var dz = knot.Pos.Z - groundPoint.z;
                        // Squared horizontal distance only; knot height is ignored, so a knot far
                        // above or below the hit point can still be chosen.
                        var d2 = dx * dx + dz * dz;
                        if (d2 < bestDist)
                        {
                            bestDist = d2;
                            bestDoc = doc;
                        }
                    }
                }
                // Compares squared values against 50 m squared (2500). A knot 30 m east and 40 m
                // north gives 900 + 1600 = 2500, which is not below the limit and is rejected.
                if (bestDoc != null && bestDist < 50f * 50f)
                {
                    // wasPicked is false because this is a proximity guess, and the appended line
                    // gives the real distance from the square root.
                    return BuildPlanReport(bestDoc, wasPicked: false)
                        + $"\n[riversandlakes] picked nearest knot {Math.Sqrt(bestDist):0.###} m from crosshair ground hit ({groundPoint.x:0.##},{groundPoint.z:0.##})";
                }
            }

            return "[riversandlakes] no plan under crosshair — aim at a river/lake (knot or surface) and retry, or use 'riversandlakes_dump all' / 'riversandlakes_dump draft'";
        }

        private static string BuildPlanReport(PlanDocument doc, bool wasPicked)
        {
            // Uses the world's water level when the zone system exists and 30 otherwise, so
            // reports can still be built outside a loaded world.
            var ocean = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            var sb = new StringBuilder();
            sb.AppendLine(wasPicked
                ? $"[riversandlakes] PICKED {doc.PlanId:N} ({doc.Kind})"
                : $"[riversandlakes] {doc.PlanId:N} ({doc.Kind})");
            sb.AppendLine($"  revision={doc.Revision} halfWidth={doc.HalfWidth:0.###} isClosed={doc.IsClosed} reachCount={doc.ReachCount} ocean={ocean:0.###}");
            // The snap decision is recomputed from the primary level and the ocean value above,
            // not read from the document.
            sb.AppendLine($"  Levels: {(doc.Levels.Count == 0 ? "(empty)" : string.Join(", ", doc.Levels.ConvertAll(l => l.ToString("0.###"))))} primary={doc.PrimaryLevel:0.###} snapsToOcean={OceanMergePolicy.ShouldSnapToOcean(doc.PrimaryLevel, ocean)}");

            // Knots.
            sb.AppendLine($"  Knots ({doc.Knots.Count}):");
            for (var i = 0; i < doc.Knots.Count; i++)
            {
                var k = doc.Knots[i];
                // A null knot width prints 'inherit' and a null tension prints 'default'.
                sb.AppendLine($"    {i}: pos=({k.Pos.X:0.###},{k.Pos.Y:0.###},{k.Pos.Z:0.###}) width={k.Width?.ToString("0.###") ?? "inherit"} tension={k.Tension?.ToString("0.###") ?? "default"}");
            }

            // Falls.
            if (doc.Falls.Count > 0)
            {
                sb.AppendLine("  Falls (segments): " + string.Join(", ", doc.Falls));
            }
            else
            {
                sb.AppendLine("  Falls: (none)");
            }

            // Connections.
            if (doc.Connections.Count > 0)
            {
                sb.AppendLine($"  Connections ({doc.Connections.Count}):");
                foreach (var c in doc.Connections)
                {
                    sb.AppendLine($"    -> {c.OtherPlanId:N} kind={c.Kind} local=({c.LocalPoint.X:0.###},{c.LocalPoint.Y:0.###},{c.LocalPoint.Z:0.###}) remote=({c.RemotePoint.X:0.###},{c.RemotePoint.Y:0.###},{c.RemotePoint.Z:0.###})");
                }
            }
            else
            {
                sb.AppendLine("  Connections: (none)");
            }

            // Derived volumes.
            try
            {
                var derived = PlanVolumes.Derive(doc, ocean);
                sb.AppendLine($"  Derivation: boxes={derived.Boxes.Count} surfacePatches={derived.Surfaces.Count}");
                for (var i = 0; i < derived.Boxes.Count; i++)
                {
                    var b = derived.Boxes[i];
                    sb.AppendLine($"    box {i}: zone={b.Zone.X},{b.Zone.Z} center=({b.Center.X:0.###},{b.Center.Y:0.###},{b.Center.Z:0.###}) yaw={b.YawRadians:0.###} W={b.Width:0.###} L={b.Length:0.###} headroom={b.TopHeadroom:0.###}");
                }
                int totalVerts = 0, totalTris = 0;
                for (var i = 0; i < derived.Surfaces.Count; i++)
                {
                    var p = derived.Surfaces[i];
                    totalVerts += p.Vertices.Count;
                    // Triangles is a flat index list with three entries per triangle, so 36
                    // indices count as 12 triangles.
                    totalTris += p.Triangles.Count / 3;
                    sb.AppendLine($"    patch {i}: zone={p.Zone.X},{p.Zone.Z} verts={p.Vertices.Count} tris={p.Triangles.Count / 3}");
                    // At most 8 vertices per patch are printed, followed by a count of the rest,
                    // to keep the console readable; the full mesh goes to the OBJ file.
                    for (var j = 0; j < Math.Min(p.Vertices.Count, 8); j++)
                    {
                        sb.AppendLine($"      v{j}: ({p.Vertices[j].X:0.###},{p.Vertices[j].Y:0.###},{p.Vertices[j].Z:0.###})");
                    }
                    if (p.Vertices.Count > 8) sb.AppendLine($"      ... +{p.Vertices.Count - 8} more verts");
                }
                sb.AppendLine($"    totals: {totalVerts} verts, {totalTris} tris");

                // Also show lake polygon triangulation if this is a lake.
                if (doc.Kind == PlanKind.Lake)
                {
                    // The rim is rebuilt from the knots and triangulated again here, so the lake
                    // line shows what the triangulator makes of the current knots.
                    var rim = LakePolygon.Rim(doc.Knots);
                    sb.AppendLine($"  lake: knots={doc.Knots.Count} rim={rim.Count} triangulated={LakePolygon.Triangulate(rim).Count / 3} tris");
                    for (var i = 0; i < Math.Min(rim.Count, 12); i++)
                    {
                        sb.AppendLine($"    poly{i}: ({rim[i].X:0.###},{rim[i].Y:0.###})");
                    }
                }
                else
                {
                    var knots = RiverShape.KnotPositions(doc.Knots);
                    var shape = RiverShape.FromDocument(doc);
                    var samples = shape.Samples;
                    var halfWidths = shape.InterpolatedHalfWidths;
                    // SampleSegments reports for each sample the knot segment it belongs to and,
                    // through ts, the parameter within that segment; SampleLevels then uses both
                    // to give each sample its water level.
                    var segments = LevelProfile.SampleSegments(knots, doc.IsClosed, samples, out var ts);
                    var levels = LevelProfile.SampleLevels(doc, samples, segments, ts, ocean);
                    sb.AppendLine($"  river: samples={samples.Count} segs={segments.Length}");
                    for (var i = 0; i < Math.Min(samples.Count, 12); i++)
                    {
                        // 'width' is the interpolated half-width and 'fit' is the shape's
                        // per-sample half-width. A sample is marked locked when its section-right
                        // vector is non-zero.
                        sb.AppendLine($"    s{i}: center=({samples[i].X:0.###},{samples[i].Y:0.###},{samples[i].Z:0.###}) width={halfWidths[i]:0.###} fit={shape.HalfWidths[i]:0.###} lvl={levels[i]:0.###} seg={segments[i]} t={ts[i]:0.###}{(shape.SectionRights != null && !shape.SectionRights[i].Equals(Float3.Zero) ? " locked" : "")}");
                    }
                    // Only the first 12 samples are listed, in step with the 12-point cap on the
                    // lake rim.
                    if (samples.Count > 12) sb.AppendLine($"    ... +{samples.Count - 12} more samples");
                    if (shape.FallHeadings != null)
                    {
                        for (var s = 0; s < shape.FallHeadings.Length; s++)
                        {
                            var heading = shape.FallHeadings[s];
                            // A zero heading means the segment has no fixed sheet direction; only
                            // non-zero ones are listed.
                            if (!heading.Equals(Float3.Zero))
                                sb.AppendLine($"    short fall seg {s}: sheet heading=({heading.X:0.###},{heading.Z:0.###}) (straight run, locked sections)");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("  [derivation failed: " + ex.GetType().Name + ": " + ex.Message + "]");
            }

            // Trimmed before writing, so the file and the console show the same text.
            var result = sb.ToString().TrimEnd();
            TryWriteFile(doc.PlanId, result);
            // Written after the text file; the OBJ writer derives the volumes a second time from
            // the same document and ocean level.
            TryWriteObj(doc, ocean);
            return result;
        }

        /// <summary>
        /// Write a Wavefront OBJ of the plan's derived surface patches so the mesh can be
        /// inspected in MeshLab/Blender to find the exact gap quad. One object per
        /// patch, vertices are world-space (not local).
        /// </summary>
        private static void TryWriteObj(PlanDocument doc, float ocean)
        {
            // Everything, including the gap report, is inside one try, so any failure is logged as
            // a single warning and never reaches the console command.
            try
            {
                var derived = PlanVolumes.Derive(doc, ocean);
                // With no surface patches the method returns before creating a file, and no gap
                // report is made either.
                if (derived.Surfaces.Count == 0)
                {
                    return;
                }
                var dir = Path.Combine(UnityEngine.Application.persistentDataPath, "RiversAndLakesDumps");
                Directory.CreateDirectory(dir);
                var name = $"riversandlakes_{doc.PlanId:N}_{DateTime.Now:yyyyMMdd_HHmmss}.obj";
                var path = Path.Combine(dir, name);
                using (var w = new StreamWriter(path, false, Encoding.UTF8))
                {
                    w.WriteLine($"# RiversAndLakes OBJ dump {doc.PlanId:N} kind={doc.Kind} rev={doc.Revision}");
                    w.WriteLine($"# ocean={ocean:0.###} levels={string.Join(",", doc.Levels.ConvertAll(l => l.ToString("0.###")))}");
                    // OBJ face indices are 1-based and count every vertex written so far in the
                    // file, so each patch's local indices are shifted. A first patch with 4
                    // vertices maps local index 0 to 1, and the second patch's index 0 becomes 5.
                    int baseIdx = 1;
                    foreach (var patch in derived.Surfaces)
                    {
                        w.WriteLine($"o patch_{patch.Zone.X}_{patch.Zone.Z}");
                        foreach (var v in patch.Vertices)
                        {
                            // Six decimals here against three in the text report, so nearby
                            // vertices stay distinct when the mesh is inspected.
                            w.WriteLine($"v {v.X:0.######} {v.Y:0.######} {v.Z:0.######}");
                        }
                        for (var i = 0; i < patch.Triangles.Count; i += 3)
                        {
                            w.WriteLine($"f {patch.Triangles[i] + baseIdx} {patch.Triangles[i + 1] + baseIdx} {patch.Triangles[i + 2] + baseIdx}");
                        }
                        // Advanced only after the faces are written, so each patch's faces point
                        // at its own vertices.
                        baseIdx += patch.Vertices.Count;
                    }
                }
                Plugin.Log.LogInfo($"[RiversAndLakes] OBJ written to {path}");

                // Additionally detect zone seams: ribbon quads whose neighbouring level midpoints
                // fall in different zones are listed in a separate gap report.
                var gaps = new StringBuilder();
                var boundaryEdges = 0;
                // Only rivers are checked for zone seams; lakes produce the OBJ alone.
                if (doc.Kind != PlanKind.Lake)
                {
                    var knots = RiverShape.KnotPositions(doc.Knots);
                    var shape = RiverShape.FromDocument(doc);
                    var samples = shape.Samples;
                    var halfWidths = shape.InterpolatedHalfWidths;
                    var segments = LevelProfile.SampleSegments(knots, doc.IsClosed, samples, out var ts);
                    var sampleLevels = LevelProfile.SampleLevels(doc, samples, segments, ts, ocean);
                    // Rebuilds the centerline with each sample's Y replaced by its water level,
                    // giving the surface the ribbon is swept along.
                    var levels = new List<Float3>(samples.Count);
                    for (var i = 0; i < samples.Count; i++)
                    {
                        levels.Add(new Float3(samples[i].X, sampleLevels[i], samples[i].Z));
                    }
                    var ribbon = RiverRibbon.Sweep(levels, halfWidths, doc.IsClosed, shape.SectionRights);
                    var reaches = LevelProfile.SnappedReaches(doc, ocean);
                    // An open river has one quad fewer than it has samples; a closed one adds the
                    // quad from the last sample back to the first, which the modulo on next
                    // covers.
                    var sampleCount = doc.IsClosed ? samples.Count : samples.Count - 1;
                    for (var i = 0; i < sampleCount; i++)
                    {
                        var next = (i + 1) % samples.Count;
                        var reachA = LevelProfile.ReachOfSegment(doc, segments[i % segments.Length]);
                        var reachB = LevelProfile.ReachOfSegment(doc, segments[next % segments.Length]);
                        // Quads whose reaches are both ocean-snapped are skipped.
                        if (reaches[Math.Min(reachA, reaches.Length - 1)] && reaches[Math.Min(reachB, reaches.Length - 1)])
                        {
                            continue;
                        }
                        // The ribbon vertices are read in pairs per sample, with the left edge at
                        // index 2i and the right edge at 2i + 1.
                        var l0 = ribbon.Vertices[i * 2];
                        var r0 = ribbon.Vertices[i * 2 + 1];
                        var l1 = ribbon.Vertices[next * 2];
                        var r1 = ribbon.Vertices[next * 2 + 1];
                        var mid0 = Float3.Lerp(levels[i], levels[next], 0.5f);
                        var mid1 = Float3.Lerp(levels[next], levels[(next + 1) % samples.Count], 0.5f);
                        // The two midpoints straddle sample next. When they fall in different
                        // zones the quad crosses a zone boundary, and the far edge l1 to r1 is
                        // recorded as the seam.
                        var z0 = ZoneKeys.ZoneAt(mid0.X, mid0.Z);
                        var z1 = ZoneKeys.ZoneAt(mid1.X, mid1.Z);
                        if (!z0.Equals(z1))
                        {
                            gaps.AppendLine($"  zone-boundary quad {i}->{next} zone {z0.X},{z0.Z} -> {z1.X},{z1.Z} edge ({l1.X:0.###},{l1.Y:0.###},{l1.Z:0.###})–({r1.X:0.###},{r1.Y:0.###},{r1.Z:0.###})");
                            boundaryEdges++;
                        }
                    }
                }
                // The gap file is written only when at least one boundary quad was found, so a
                // plan inside one zone leaves just the OBJ.
                if (boundaryEdges > 0)
                {
                    var gapPath = Path.Combine(dir, $"riversandlakes_{doc.PlanId:N}_{DateTime.Now:yyyyMMdd_HHmmss}_gaps.txt");
                    System.IO.File.WriteAllText(gapPath, gaps.ToString(), Encoding.UTF8);
                    Plugin.Log.LogInfo($"[RiversAndLakes] gap report ({boundaryEdges} zone boundaries) written to {gapPath}");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] OBJ/gap write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one labelled line with a mesh's vertex and triangle counts, or '(empty)' when the
        /// mesh reports itself empty.
        /// </summary>
        private static void AppendMeshInfo(StringBuilder sb, string label, RibbonMeshData mesh)
        {
            if (mesh.IsEmpty)
            {
                sb.AppendLine($"{label}: (empty)");
                return;
            }
            sb.AppendLine($"{label}: verts={mesh.Vertices.Count} tris={mesh.Triangles.Count / 3}");
        }

        /// <summary>
        /// Writes a report into the shared dump folder, naming it by plan id and local time to the
        /// second, or putting the suffix first when one is given.
        /// </summary>
        private static void TryWriteFile(Guid id, string content, string suffix = null)
        {
            try
            {
                var dir = Path.Combine(UnityEngine.Application.persistentDataPath, "RiversAndLakesDumps");
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every dump is harmless.
                Directory.CreateDirectory(dir);
                var name = suffix != null
                    ? $"riversandlakes_{suffix}_{DateTime.Now:yyyyMMdd_HHmmss}_{id:N}.txt"
                    : $"riversandlakes_{id:N}_{DateTime.Now:yyyyMMdd_HHmmss}.txt";
                var path = Path.Combine(dir, name);
                // Two writes for the same id within the same second resolve to the same path, and
                // the second replaces the first.
                System.IO.File.WriteAllText(path, content, Encoding.UTF8);
                Plugin.Log.LogInfo($"[RiversAndLakes] dump written to {path}");
            }
            catch (Exception ex)
            {
                // Failures only produce a warning, so the caller still returns its report text to
                // the console.
                Plugin.Log.LogWarning("[RiversAndLakes] dump write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the camera on the game's camera object and falls back to Camera.main; it returns
        /// null when neither exists, which DumpUnderCrosshair reports as not being in game.
        /// </summary>
        private static Camera GetCamera()
        {
            if (GameCamera.instance != null)
            {
                var cam = GameCamera.instance.GetComponent<Camera>();
                if (cam != null)
                {
                    return cam;
                }
            }
            return Camera.main;
        }
    }
}
