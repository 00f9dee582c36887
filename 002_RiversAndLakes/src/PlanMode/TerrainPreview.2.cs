/*
 * Each Tick asks a ShorePreviewSchedule whether to push the authored plans into ShoreTerrain's
 * preview or clear it. Every quarter second it then rescans overlays, refreshes the nature
 * highlight and rebuilds the status line. The schedule gets a key from the fold version plus a
 * cleared bit, the drag state, and whether a derivation or Apply is running. Publishing passes a
 * lookup from plan id to the surface lattice of the open body holding it. Reset returns the shared
 * static state to its start and clears the preview.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Live terrain preview: keeps ShoreTerrain's preview in sync with the authored
    /// bodies — behind a short debounce and never while painting or carving.
    /// </summary>
    internal static class TerrainPreview
    {
        /// <summary>
        /// Interval, in unscaled seconds, between overlay scans and status refreshes.
        /// </summary>
        private const float StatusSeconds = 0.25f;
        private static readonly ShorePreviewSchedule s_schedule = new ShorePreviewSchedule();
        private static readonly List<BodyEntry> s_open = new List<BodyEntry>();
        private static string s_status = "";
        private static float s_nextStatus;
        /// <summary>
        /// Last highlight version pushed to ToolOverlay; -1 makes the first Tick push it unless
        /// ShoreTerrain also reports -1.
        /// </summary>
        private static int s_markedVersion = -1;

        public static string Status
        {
            get { return s_status; }
        }

        /// <summary>
        /// Passed to the schedule as the drag state; Describe reports a hold when the schedule says
        /// a drag is delaying the preview.
        /// </summary>
        public static bool Dragging
        {
            get { return BuildMode.CameraLookSuppressed || PlanUi.PointerCaptured; }
        }

        public static void Reset()
        {
            s_schedule.Reset();
            s_status = "";
            s_nextStatus = 0f;
            s_markedVersion = -1;
            // Failures are logged, not thrown, so ShoreTerrain cannot break Reset.
            try
            {
                ShoreTerrain.ClearPreview();
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] terrain preview clear failed: " + error.Message);
            }
        }

        public static void Tick()
        {
            // Without the preview hook only the status is set; no overlay scan or highlight push
            // happens.
            if (!ShoreTerrain.PreviewAvailable)
            {
                s_status = ShoreTerrain.Enabled
                    ? "Terrain preview unavailable (a game method changed); Apply still carves."
                    : "";
                return;
            }
            IReadOnlyList<PlanDocument> plans = WorkspaceFold.Registry;
            // No changes or no plans means the preview is cleared rather than published.
            bool cleared = Workspace.ChangedCount == 0 || plans.Count == 0;
            // Doubling the version and adding the cleared bit changes the key when either changes:
            // version 7 gives 14 when publishing and 15 when clearing.
            int key = WorkspaceFold.Version * 2 + (cleared ? 1 : 0);
            // An Apply always counts as deriving; otherwise derivation only counts when there is
            // something to publish, so a clear is not held back by a stale fold.
            bool deriving = Workspace.ApplyInFlight ||
                            (!cleared && (!WorkspaceFold.IsCurrent || WorkspaceFold.Deriving));
            if (s_schedule.Update(Time.realtimeSinceStartupAsDouble, key, Dragging, deriving, cleared))
            {
                try
                {
                    if (cleared)
                    {
                        ShoreTerrain.ClearPreview();
                    }
                    else
                    {
                        ShoreTerrain.PublishPreview(plans, KnownLattices());
                    }
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] terrain preview failed: " + error.Message);
                }
                // Zeroing the deadline makes the overlay scan and status text run in this same
                // Tick after a publish or clear.
                s_nextStatus = 0f;
            }
            // Unscaled time keeps the refresh going while the game's time scale is zero.
            if (Time.unscaledTime >= s_nextStatus)
            {
                s_nextStatus = Time.unscaledTime + StatusSeconds;
                // Each step has its own try so a failing overlay scan still lets the highlight
                // refresh and the status text run.
                try
                {
                    ShoreTerrain.ScheduleOverlays();
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] terrain preview overlay scan failed: " + error.Message);
                }
                try
                {
                    ShoreTerrain.RefreshNatureHighlight();
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] nature highlight failed: " + error.Message);
                }
                s_status = Describe();
            }
            // Pushes the highlight only when ShoreTerrain reports a new version, not every frame.
            if (ShoreTerrain.NatureHighlightVersion != s_markedVersion)
            {
                s_markedVersion = ShoreTerrain.NatureHighlightVersion;
                ToolOverlay.SetHighlight(ShoreTerrain.NatureHighlight);
            }
        }

        /// <summary>
        /// Maps each plan id to the lattice of the open body whose derivation includes it; bodies
        /// with no derivation or lattice are skipped, and a plan in two lattices keeps the last one
        /// seen. The lookup returns null for unknown ids.
        /// </summary>
        private static Func<Guid, SurfaceLattice> KnownLattices()
        {
            var known = new Dictionary<Guid, SurfaceLattice>();
            Workspace.Entries(s_open);
            foreach (BodyEntry entry in s_open)
            {
                SurfaceLattice lattice = entry.Joint?.Derivation?.Lattice;
                if (lattice == null)
                {
                    continue;
                }
                foreach (PlanDocument member in lattice.Plans)
                {
                    known[member.PlanId] = lattice;
                }
            }
            return id =>
            {
                SurfaceLattice lattice;
                return known.TryGetValue(id, out lattice) ? lattice : null;
            };
        }

        /// <summary>
        /// Precedence is drag hold, then pending work or an Apply, then the summary. With total 5,
        /// bodies 3 and zones 2 it reads "updating… (2 of 3 zones)"; with zones 3 it gives volumes
        /// and appends " 2 more zone(s) not loaded."
        /// </summary>
        private static string Describe()
        {
            if (s_schedule.HeldByDrag)
            {
                return "Terrain preview: follows when you let go.";
            }
            if (s_schedule.Pending || Workspace.ApplyInFlight)
            {
                return "Terrain preview: updating…";
            }
            int total, bodies, zones;
            double cut, fill;
            ShoreTerrain.PreviewSummary(out total, out bodies, out zones, out cut, out fill);
            if (total == 0)
            {
                return "Terrain: up to date.";
            }
            if (zones < bodies)
            {
                // Invariant culture keeps the number format the same under any locale.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Terrain preview: updating… ({0} of {1} zones)", zones, bodies);
            }
            string text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Terrain preview: digs {0:0} m³, raises {1:0} m³; Apply removes {2} trees/plants in the " +
                "water or on new cliffs (marked red), moves {3} trees/rocks/plants with the ground (loaded area).",
                cut, fill, ShoreTerrain.NatureHighlightCount, ShoreTerrain.NatureHighlightMoved);
            if (total > bodies)
            {
                text += string.Format(" {0} more zone(s) not loaded.", total - bodies);
            }
            return text;
        }
    }
}
