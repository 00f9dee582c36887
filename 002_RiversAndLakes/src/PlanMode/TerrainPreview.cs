using System;
using System.Globalization;
using RiversAndLakes.Terrain;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Lets the terrain preview follow an edit without doing work on the draw
    /// path: a quiet period after the last recorded action before re-solving,
    /// and a hold-off while a drag or a terrain operation owns the lattice.
    /// Recorded time rather than a timer callback, so a lost request can never
    /// leave the preview stale on its own.
    /// </summary>
    internal static class TerrainPreview
    {
        const float StatusSeconds = 0.25f;
        static readonly Core.ShorePreviewSchedule s_schedule =
            new Core.ShorePreviewSchedule();
        static readonly System.Collections.Generic.List<BodyEntry> s_open =
            new System.Collections.Generic.List<BodyEntry>();
        static string s_status = "";
        /// <summary>Highlight markers update only when the version they
        /// were published for changes.</summary>
        static int s_markedVersion = -1;
        static float s_nextStatus;

        /// <summary>One line for the panel, or "" when nothing is
        /// printed: the preview is off, or the game's land code has changed
        /// shape.</summary>
        public static string Status => s_status;

        /// <summary>True while a drag or a terrain operation holds the preview
        /// off: speculative rasterization beside a real one is wasted on the
        /// worker pool, and its answer would be discarded as out of date.</summary>
        public static bool Dragging =>
            BuildMode.CameraLookSuppressed || PlanUi.PointerCaptured;

        /// <summary>Forgets the standing preview: leaving edit mode must take
        /// the painted overlays down with it, not leave the last frame drawn.</summary>
        public static void Reset()
        {
            s_schedule.Reset();
            s_status = "";
            s_nextStatus = 0f;
            s_markedVersion = -1;
            // The state above is reset before this call, so a failing clear still leaves the
            // schedule forgotten.
            try { ShoreTerrain.ClearPreview(); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] terrain preview clear failed: " + e.Message);
            }
        }

        public static void Tick()
        {
            bool available = ShoreTerrain.PreviewAvailable;
            if (!available)
            {
                // Only enabled-but-broken earns a line; when off the terrain
                // is exactly what it always was.
                s_status = ShoreTerrain.Enabled
                    ? "Terrain preview unavailable (a game method changed); Apply still carves."
                    : "";
                return;
            }
            var registry = WorkspaceFold.Registry;
            // Nothing counts as planned when no entry has changed or the fold registry is empty.
            // Either case clears the preview instead of publishing it.
            bool nothingPlanned = Workspace.ChangedCount == 0 || registry.Count == 0;
            // The schedule's mark changes with the folded document and with
            // whether anything is planned at all.
            int mark = (WorkspaceFold.Version << 1) | (nothingPlanned ? 1 : 0);
            // An apply in flight always holds the schedule. Otherwise a stale or deriving fold
            // holds it only when something is planned, so an empty plan clears without waiting.
            bool deriving = Workspace.ApplyInFlight
                            || (!nothingPlanned && (!WorkspaceFold.IsCurrent || WorkspaceFold.Deriving));
            if (s_schedule.Update(UnityEngine.Time.realtimeSinceStartupAsDouble,
                                  mark, Dragging, deriving, nothingPlanned))
            {
                // A failing terrain call is logged rather than thrown, so the tick still goes on
                // to refresh the status and highlight.
                try
                {
                    if (nothingPlanned)
                        ShoreTerrain.ClearPreview();
                    else
                        ShoreTerrain.PublishPreview(registry, KnownLattices());
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] terrain preview failed: " + e.Message);
                }
                // A published revision refreshes the status on the next tick.
                s_nextStatus = 0f;
            }
            // This uses unscaled time, so a game time scale cannot stall the readout. With
            // StatusSeconds at 0.25 it refreshes at most four times a second.
            if (UnityEngine.Time.unscaledTime >= s_nextStatus)
            {
                s_nextStatus = UnityEngine.Time.unscaledTime + StatusSeconds;
                // Overlays and the readout catch up on an explicit, free beat,
                // never on the draw path.
                try { ShoreTerrain.ScheduleOverlays(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] terrain preview overlay scan failed: " + e.Message);
                }
                try { ShoreTerrain.RefreshNatureHighlight(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] nature highlight failed: " + e.Message);
                }
                s_status = Describe();
            }
            // The highlight is pushed only when its version moves, not every tick.
            if (ShoreTerrain.NatureHighlightVersion != s_markedVersion)
            {
                s_markedVersion = ShoreTerrain.NatureHighlightVersion;
                ToolOverlay.SetHighlight(ShoreTerrain.NatureHighlight);
            }
        }

        /// <summary>Every body entry's freshly derived lattice by plan id, for
        /// the preview to look up.</summary>
        static System.Func<System.Guid, Core.SurfaceLattice> KnownLattices()
        {
            var known = new System.Collections.Generic.Dictionary<System.Guid, Core.SurfaceLattice>();
            Workspace.Entries(s_open);
            foreach (BodyEntry entry in s_open)
            {
                var lattice = entry.Joint?.Derivation?.Lattice;
                if (lattice == null)
                    continue;
                // If a plan id appears in several lattices, the last entry visited wins.
                foreach (var doc in lattice.Plans)
                    known[doc.PlanId] = lattice;
            }
            // An id without a derived lattice looks up as null.
            return id => known.TryGetValue(id, out var l) ? l : null;
        }

        static string Describe()
        {
            if (s_schedule.HeldByDrag)
                return "Terrain preview: follows when you let go.";
            if (s_schedule.Pending || Workspace.ApplyInFlight)
                return "Terrain preview: updating…";
            ShoreTerrain.PreviewSummary(out int zones, out int total,
                                        out int ready, out double dug,
                                        out double raised);
            if (zones == 0)
                return "Terrain: up to date.";
            if (ready < total)
                return $"Terrain preview: updating… ({ready} of {total} zones)";
            // Every figure is on the loaded area.
            string text = string.Format(CultureInfo.InvariantCulture,
                "Terrain preview: digs {0:0} m³, raises {1:0} m³; " +
                "Apply removes {2} trees/plants in the water or on new cliffs " +
                "(marked red), moves {3} trees/rocks/plants with the ground (loaded area).",
                dug, raised, ShoreTerrain.NatureHighlightCount, ShoreTerrain.NatureHighlightMoved);
            // For example, 5 zones with 3 loaded appends "2 more zone(s) not loaded."
            return zones > total ? text + $" {zones - total} more zone(s) not loaded." : text;
        }
    }
}
