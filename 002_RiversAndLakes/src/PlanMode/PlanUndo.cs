using System;
using System.Collections.Generic;
using System.Linq;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// A body's authoring, restorable. Names the body it was taken from: a moment
    /// outlives a selection, and one body's work must not land on another's.
    ///
    /// Only what authoring decides — field for field — so two captures meet or they
    /// do not.
    /// </summary>
    internal sealed class AuthoringState
    {
        private Vector3[] knots;
        private float?[] widths;
        private float?[] tensions;
        private bool[] passFlow;
        private SegmentFlow[] segmentFlow;
        private bool[] underground;
        private Whitewater[] whitewater;
        private bool closed;
        private bool ringRiver;
        private float halfWidth;
        private string name;
        private WaterLook look;
        private float flowScale;
        private FlowDirection flowDirection;
        private bool shoreEnabled;
        private ShoreSettings shore;
        private bool hideGrass;
        private bool paintGround;
        private Liquid liquid;
        private bool? fish;

        public static AuthoringState Capture(SplineDraft draft)
        {
            // The lists are copied into arrays, so later edits to the draft cannot change a
            // captured moment.
            return new AuthoringState
            {
                knots = draft.Knots.ToArray(),
                widths = draft.KnotWidths.ToArray(),
                tensions = draft.KnotTensions.ToArray(),
                passFlow = draft.KnotPassFlow.ToArray(),
                segmentFlow = draft.KnotSegmentFlow.ToArray(),
                underground = draft.KnotUnderground.ToArray(),
                whitewater = draft.KnotWhitewater.ToArray(),
                closed = draft.Closed,
                ringRiver = draft.IsRingRiver,
                halfWidth = draft.HalfWidth,
                name = draft.Name ?? string.Empty,
                look = draft.Look,
                flowScale = draft.FlowScale,
                flowDirection = draft.FlowDirection,
                shoreEnabled = draft.ShoreEnabled,
                shore = draft.Shore,
                hideGrass = draft.HideGrass,
                paintGround = draft.PaintGround,
                liquid = draft.Liquid,
                fish = draft.Fish,
            };
        }

        /// <summary>
        /// A fresh copy into the live document — never shared lists, so one body's
        /// knots cannot keep their identity in another's draft.
        /// </summary>
        public void ApplyTo(SplineDraft draft)
        {
            // Each list is cleared and refilled, not replaced, so the draft keeps its own list
            // objects.
            draft.Knots.Clear();
            draft.Knots.AddRange(knots);
            draft.KnotWidths.Clear();
            draft.KnotWidths.AddRange(widths);
            draft.KnotTensions.Clear();
            draft.KnotTensions.AddRange(tensions);
            draft.KnotPassFlow.Clear();
            draft.KnotPassFlow.AddRange(passFlow);
            draft.KnotSegmentFlow.Clear();
            draft.KnotSegmentFlow.AddRange(segmentFlow);
            draft.KnotUnderground.Clear();
            draft.KnotUnderground.AddRange(underground);
            draft.KnotWhitewater.Clear();
            draft.KnotWhitewater.AddRange(whitewater);
            draft.Closed = closed;
            draft.IsRingRiver = ringRiver;
            draft.HalfWidth = halfWidth;
            draft.Name = name;
            draft.Look = look;
            draft.FlowScale = flowScale;
            draft.FlowDirection = flowDirection;
            draft.ShoreEnabled = shoreEnabled;
            draft.Shore = shore;
            draft.HideGrass = hideGrass;
            draft.PaintGround = paintGround;
            draft.Liquid = liquid;
            draft.Fish = fish;
        }

        /// <summary>The same authoring, knot for knot and field for field.</summary>
        public bool Matches(SplineDraft draft)
        {
            // The scalar fields are compared first, and knot counts must be equal, so the per-knot
            // loop below never reads past the end of the draft's lists.
            if (draft.Knots.Count != knots.Length || draft.Closed != closed || draft.IsRingRiver != ringRiver
                || !draft.HalfWidth.Equals(halfWidth) || !string.Equals(draft.Name ?? string.Empty, name, StringComparison.Ordinal)
                || !draft.Look.Equals(look) || !draft.FlowScale.Equals(flowScale) || draft.FlowDirection != flowDirection
                || draft.ShoreEnabled != shoreEnabled || !draft.Shore.Equals(shore)
                || draft.HideGrass != hideGrass || draft.PaintGround != paintGround || draft.Liquid != liquid || draft.Fish != fish)
            {
                return false;
            }
            for (int i = 0; i < knots.Length; i++)
            {
                // The per-knot lists are indexed by knot count, so every list in the draft is
                // expected to be at least as long as Knots.
                if (draft.Knots[i] != knots[i] || !Nullable.Equals(draft.KnotWidths[i], widths[i]) || !Nullable.Equals(draft.KnotTensions[i], tensions[i]) || draft.KnotPassFlow[i] != passFlow[i]
                    || draft.KnotSegmentFlow[i] != segmentFlow[i] || draft.KnotUnderground[i] != underground[i] || draft.KnotWhitewater[i] != whitewater[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Snapshot-based undo, for edits made before commit (duplicate, rescale, bank
    /// shift, bed) and for the deletion and selection focus commit discards.
    ///
    /// State moments by generation, never by identity: a deletion ends the body's
    /// life, and a moment outlives the live object. Undo takes the body back under
    /// the generation it was taken from.
    ///
    /// Riders bind to a stroke's opening moment (#190): a stroke's commits coalesce
    /// into one entry, and the bodies it carried with it are restored alongside, so
    /// one undo restores the linked world rather than one body of it.
    /// </summary>
    internal static class PlanUndo
    {
        private const int Capacity = 64;
        /// <summary>
        /// Pushes with the same key count as one stroke only if each arrives within a second of the
        /// last one.
        /// </summary>
        private const float CoalesceSeconds = 1f;

        private struct Entry
        {
            public int Generation;
            public AuthoringState State;
            public int Knot; // focus on the body at capture; -1 when it was not selected
            public int[] Extra; // the knots picked beside it; null when only one knot was
            public Rider[] Riders; // the bodies a committing stroke carried with it; null for a moment of one body
        }

        /// <summary>A body a stroke carried — who it was, and what it authored then.</summary>
        private struct Rider
        {
            public int Generation;
            public AuthoringState State;
        }

        private static readonly List<Entry> s_undo = new List<Entry>();
        private static readonly List<Entry> s_redo = new List<Entry>();

        private static string s_lastKey;
        private static float s_lastAt;

        /// <summary>Bumps on every change to the stacks, so lenses and views know to refresh.</summary>
        public static int Mark { get; private set; }

        public static void Clear()
        {
            s_undo.Clear();
            s_redo.Clear();
            s_lastKey = null;
            Mark++;
        }

        /// <summary>
        /// Whether this push would coalesce into the stroke already holding — the key
        /// matches, inside the window, and nothing has superseded it. The caller reads
        /// this <em>before</em> committing: coalescing keeps the stroke's <em>opening</em>
        /// moment, so a commit's result — its riders — is seen by no rider push but the
        /// first (#190).
        /// </summary>
        public static bool Coalesces(string coalesceKey)
        {
            BodyEntry selected = Workspace.Selected;
            return selected != null && coalesceKey != null && coalesceKey == s_lastKey
                && Time.unscaledTime - s_lastAt < CoalesceSeconds && s_undo.Count > 0 && s_undo[s_undo.Count - 1].Generation == selected.Generation;
        }

        /// <summary>
        /// Records the selected body's current authoring so the next edit can be
        /// undone. Pushes sharing a key within a second coalesce into one entry —
        /// a slider drag, a run of width scrolls — a stroke's opening moment holds.
        /// </summary>
        /// <param name="coalesceKey">How rapid pushes combine; null pushes individually.</param>
        /// <param name="riders">Bodies the edit carried with the selected one, bound to the
        /// entry. A coalescing push is skipped only while the opening moment already
        /// carries every one of them.</param>
        public static void Push(string coalesceKey = null, IReadOnlyList<BodyEntry> riders = null)
        {
            BodyEntry selected = Workspace.Selected;
            if (selected == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            // A skipped push still refreshes the time, so a continuous drag keeps extending its
            // window.
            if (Coalesces(coalesceKey) && Holds(s_undo[s_undo.Count - 1], riders))
            {
                s_lastAt = now;
                return;
            }

            Entry captured = Capture(selected);
            captured.Riders = CaptureRiders(riders, selected);
            s_lastKey = coalesceKey;
            s_lastAt = now;
            s_undo.Add(captured);
            // The oldest entry is dropped first, so the stack keeps at most the 64 newest moments.
            if (s_undo.Count > Capacity)
            {
                s_undo.RemoveAt(0);
            }
            // Any new push clears redo, since the redo entries were based on a state that no
            // longer exists.
            s_redo.Clear();
            Mark++;
            Workspace.CloseIdle();
        }

        /// <summary>
        /// Whether a stroke's opening moment already carries every body it is handed —
        /// the rider half of a coalescing push's skip.
        /// </summary>
        private static bool Holds(Entry entry, IReadOnlyList<BodyEntry> riders)
        {
            // A push with no riders always fits inside the opening moment.
            if (riders == null)
            {
                return true;
            }
            foreach (BodyEntry body in riders)
            {
                // The entry's own body counts as already held, as does any body that rides in the
                // entry.
                if (body.Generation != entry.Generation && !RidesIn(entry, body.Generation))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Whether the entry treats the generation as a rider.</summary>
        private static bool RidesIn(Entry entry, int generation)
        {
            if (entry.Riders != null)
            {
                foreach (Rider rider in entry.Riders)
                {
                    if (rider.Generation == generation)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the stacks hold anything to put back on a body of this generation,
        /// as its own entry or as a rider.
        /// </summary>
        public static bool References(int generation)
        {
            return Contains(s_undo, generation) || Contains(s_redo, generation);
        }

        private static bool Contains(List<Entry> entries, int generation)
        {
            foreach (Entry entry in entries)
            {
                if (entry.Generation == generation || RidesIn(entry, generation))
                {
                    return true;
                }
            }
            return false;
        }

        public static bool Undo()
        {
            return Step(s_undo, s_redo);
        }

        public static bool Redo()
        {
            return Step(s_redo, s_undo);
        }

        /// <summary>
        /// Walks the stack until an entry still resolves its body — a selection focus
        /// whose deletion was later undone holds a generation nothing wears now — and
        /// the step happens on the body it was taken from: another may be selected, or
        /// none (#95).
        /// </summary>
        private static bool Step(List<Entry> from, List<Entry> to)
        {
            // Stepping breaks any stroke in progress, so the next push always opens a new entry.
            s_lastKey = null;
            Mark++;
            while (from.Count > 0)
            {
                Entry entry = from[from.Count - 1];
                from.RemoveAt(from.Count - 1);
                BodyEntry body = Workspace.FindByGeneration(entry.Generation);
                // An entry whose generation no longer resolves to a body is dropped for good, and
                // the walk moves on to the next one.
                if (body == null)
                {
                    continue;
                }
                // The body is selected before capture, so the inverse records its current knot
                // focus and extra knots.
                Workspace.Select(body, false, true);
                Entry inverse = Capture(body);
                // The inverse must capture the riders before RestoreRiders overwrites them, or the
                // opposite step would have nothing to put back.
                inverse.Riders = Recapture(entry.Riders, body);
                to.Add(inverse);
                RestoreRiders(entry.Riders);
                Restore(body, entry);
                return true;
            }
            return false;
        }

        private static Entry Capture(BodyEntry body)
        {
            return new Entry
            {
                Generation = body.Generation,
                State = AuthoringState.Capture(body.Draft),
                Knot = ReferenceEquals(body, Workspace.Selected) ? SelectedBody.SelectedKnot : -1,
                Extra = ReferenceEquals(body, Workspace.Selected) ? BuildMode.ExtraKnotsSnapshot() : null,
            };
        }

        /// <summary>The open bodies a stroke carries along, the body itself aside (#190).</summary>
        private static Rider[] CaptureRiders(IReadOnlyList<BodyEntry> riders, BodyEntry body)
        {
            if (riders == null || riders.Count == 0)
            {
                return null;
            }
            var captured = new List<Rider>(riders.Count);
            foreach (BodyEntry rider in riders)
            {
                // The body itself and riders that are not open are left out, and if nothing is
                // left the result is null rather than an empty array.
                if (!ReferenceEquals(rider, body) && Workspace.IsOpen(rider))
                {
                    captured.Add(new Rider { Generation = rider.Generation, State = AuthoringState.Capture(rider.Draft) });
                }
            }
            return captured.Count > 0 ? captured.ToArray() : null;
        }

        /// <summary>
        /// The riders' current authoring, taken before the restore so the opposite step
        /// can put it back.
        /// </summary>
        private static Rider[] Recapture(Rider[] riders, BodyEntry body)
        {
            if (riders == null)
            {
                return null;
            }
            var live = new List<BodyEntry>(riders.Length);
            foreach (Rider rider in riders)
            {
                BodyEntry found = Workspace.FindByGeneration(rider.Generation);
                if (found != null)
                {
                    live.Add(found);
                }
            }
            // Riders whose generation no longer resolves are dropped, so the inverse carries only
            // the bodies that still exist.
            return CaptureRiders(live, body);
        }

        private static void RestoreRiders(Rider[] riders)
        {
            if (riders == null)
            {
                return;
            }
            foreach (Rider rider in riders)
            {
                BodyEntry body = Workspace.FindByGeneration(rider.Generation);
                if (body != null)
                {
                    rider.State.ApplyTo(body.Draft);
                    // A rider's draft is overwritten in place and marked dirty; it does not go
                    // through an edit session.
                    body.Dirty = true;
                }
            }
        }

        /// <summary>
        /// An existing body's authoring baseline changes through its edit session; a
        /// new one restores in place and is marked dirty (#95, #99).
        /// </summary>
        private static void Restore(BodyEntry body, Entry entry)
        {
            // What the body's closure must change now, for what the moment left it
            // (#282).
            bool unclose = false;
            bool close = false;
            if (!body.IsNew)
            {
                EditSession.RestoreAuthoring(entry.State);
            }
            else
            {
                SplineDraft draft = body.Draft;
                // A ring river counts as neither closed nor reopened here, so restoring one never
                // triggers a closure change.
                bool wasClosed = draft.Closed && !draft.IsRingRiver;
                bool wasOpen = !draft.Closed;
                entry.State.ApplyTo(draft);
                // Unclosing is reported only when knots remain to reopen.
                unclose = wasClosed && !draft.Closed && draft.HasKnots;
                close = wasOpen && draft.Closed && !draft.IsRingRiver;
                DraftSession.MarkDirty();
            }
            BuildMode.OnAuthoringRestored(entry.Knot, unclose, close, entry.Extra);
        }
    }
}
