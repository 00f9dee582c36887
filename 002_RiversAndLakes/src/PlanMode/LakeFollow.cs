using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Lake-level follow: while a lake body is selected, the knots of other
    /// plans of the same liquid that sit at the lake (as found by
    /// <see cref="LakeFollowers"/>) move with the lake's level.
    ///
    /// The level change and the follow are pushed to PlanUndo as one edit
    /// over the lake and every follower, so one undo also undoes the follow.
    /// Repeated presses with the same coalescing undo key join that edit
    /// while the arrangement still holds.
    /// </summary>
    internal static class LakeFollow
    {
        /// <summary>Followers found by the last <see cref="Begin"/>.</summary>
        private static readonly List<Rider> s_riders = new List<Rider>();

        /// <summary>
        /// Follower entries, parallel to s_riders; this list is what is handed to PlanUndo, so the
        /// undo covers every follower.
        /// </summary>
        private static readonly List<BodyEntry> s_entries = new List<BodyEntry>();

        /// <summary>Scratch list for the workspace's open entries.</summary>
        private static readonly List<BodyEntry> s_open = new List<BodyEntry>();

        private sealed class Rider
        {
            /// <summary>
            /// The follower plan; it may be one that Begin opened as a parked entry.
            /// </summary>
            public BodyEntry Entry;

            /// <summary>Eligible knots of Entry, ascending.</summary>
            public int[] Knots;

            /// <summary>Their heights when following began; each new height is this
            /// plus the lake's level change.</summary>
            public float[] StartY;
        }

        /// <summary>
        /// The lake the arrangement was built for; Holds compares it by reference.
        /// </summary>
        private static BodyEntry s_lake;

        /// <summary>Edit generation the selection arrangement is valid for.</summary>
        private static int s_lakeGeneration;

        /// <summary>Lake level when following began: the movement arithmetic's base.</summary>
        private static float s_startLevel;

        /// <summary>Undo key of the open coalescing run, if any.</summary>
        private static string s_key;

        /// <summary>Undo mark the run was pushed at; any other mark voids it.</summary>
        private static int s_mark = -1;

        /// <summary>
        /// Leaves s_startLevel and s_lakeGeneration as they are; only Begin sets them, and s_lake
        /// being null makes Holds fail first.
        /// </summary>
        public static void Reset()
        {
            s_riders.Clear();
            s_entries.Clear();
            s_lake = null;
            s_key = null;
            s_mark = -1;
        }

        /// <summary>
        /// Applies a new lake level and follows it. <paramref name="undoKey"/> groups a
        /// continuous run (the level's Page-Up/Down auto-repeat) into one edit;
        /// a press whose predecessor was a different edit kind, a different
        /// selection, or a different rider set starts a fresh one.
        /// </summary>
        public static void SetLevel(string undoKey, float level)
        {
            BodyEntry lake = Workspace.Selected;
            if (lake == null || !lake.HasBody || Workspace.ApplyInFlight
                || SelectedBody.Kind != PlanKind.Lake)
            {
                return;
            }

            // A coalescing run continues only when the key matches and no other undo push has
            // happened since. The arrangement must also still hold, otherwise the riders are
            // recaptured from the current heights.
            if (!PlanUndo.Coalesces(undoKey) || s_key != undoKey || s_mark != PlanUndo.Mark || !Holds(lake))
            {
                Begin(lake);
                s_key = undoKey;
            }

            // The push comes before the mutation, so the snapshot holds the pre-change lake and
            // followers.
            PlanUndo.Push(undoKey, s_entries);
            s_mark = PlanUndo.Mark;
            if (EditSession.Active)
            {
                // The level is set inside the session's mutation when one is active; otherwise the
                // draft changes directly and is marked dirty here.
                EditSession.Mutate(() => { lake.Draft.SetLakeLevel(level); return; });
            }
            else
            {
                lake.Draft.SetLakeLevel(level);
                DraftSession.MarkDirty();
            }
            // Runs after the level change, shifting the riders by the new level minus
            // s_startLevel.
            Follow(level);
        }

        /// <summary>
        /// Starts following for <paramref name="lake"/>: records its current level,
        /// finds the eligible knots of every other plan of the same liquid (open
        /// entries, then synced plans not yet open, which are opened when they
        /// qualify) and returns the follower entries.
        /// </summary>
        public static IReadOnlyList<BodyEntry> Begin(BodyEntry lake)
        {
            Reset();
            s_lake = lake;
            s_lakeGeneration = lake.Generation;
            s_startLevel = lake.Draft.LakeLevel;
            List<UnityEngine.Vector3> lakeKnots = lake.Draft.Knots;
            // Only a closed outline of at least three knots forms a lake area; otherwise there are
            // no followers, but the start state is still recorded.
            if (!lake.Draft.Closed || lakeKnots.Count < 3)
            {
                return s_entries;
            }

            System.Collections.Generic.List<Float3> lakePoints =
                new System.Collections.Generic.List<Float3>(lakeKnots.Count);
            foreach (UnityEngine.Vector3 p in lakeKnots)
            {
                lakePoints.Add(new Float3(p.x, p.y, p.z));
            }

            Liquid lakeLiquid = Liquids.Canonical(lake.Draft.Liquid);
            float radius = PlanModeSession.ConnectRadius;

            // Plans already open in the workspace.
            Workspace.Entries(s_open);
            foreach (BodyEntry entry in s_open)
            {
                // Lakes never follow lakes, and the liquids are compared after canonicalising, so
                // variants of the same liquid match.
                if (ReferenceEquals(entry, lake) || entry.Draft.PlanKind == PlanKind.Lake
                    || Liquids.Canonical(entry.Draft.Liquid) != lakeLiquid)
                {
                    continue;
                }

                Consider(entry, PointsOf(entry.Draft.Knots), lakePoints, radius);
            }

            // Synced plans not open yet: tested on their synced knots and only
            // opened when they have followers.
            foreach (PlanDocument doc in PlanNetwork.Registry.Documents)
            {
                // Plans that are already open were handled above and are skipped, so no plan is
                // considered twice.
                if (doc.Kind == PlanKind.Lake || doc.PlanId == lake.PlanId
                    || Liquids.Canonical(doc.Liquid) != lakeLiquid
                    || Workspace.FindByPlan(doc.PlanId) != null)
                {
                    continue;
                }

                List<Float3> points = new List<Float3>(doc.Knots.Count);
                foreach (PlanKnot knot in doc.Knots)
                {
                    points.Add(knot.Pos);
                }

                // Find also runs again in Consider on the same points; this first call only
                // decides whether the plan is worth opening.
                if (LakeFollowers.Find(lakePoints, points, radius).Count == 0)
                {
                    continue; // cheap reject before opening the plan
                }

                // OpenParked may return null; that plan is then not followed.
                BodyEntry parked = Workspace.OpenParked(doc);
                if (parked != null)
                {
                    // Heights are taken from the opened entry's draft at the indices found on the
                    // synced knots.
                    Consider(parked, points, lakePoints, radius);
                }
            }

            if (s_riders.Count > 0)
            {
                PlanUi.Toast(s_riders.Count == 1
                    ? s_riders[0].Entry.Name + " follows the lake's level"
                    : string.Format("{0} linked rivers follow the lake's level", s_riders.Count));
            }

            return s_entries;
        }

        /// <summary>
        /// Re-applies the recorded rider heights shifted by the level's change
        /// (<paramref name="level"/> - start level) and marks every touched open
        /// entry dirty; no history push (the caller owns it).
        /// </summary>
        public static void Follow(float level)
        {
            float shift = level - s_startLevel;
            foreach (Rider rider in s_riders)
            {
                BodyEntry entry = rider.Entry;
                // A rider whose entry has since been closed is skipped, and the other riders still
                // move.
                if (!Workspace.IsOpen(entry))
                {
                    continue;
                }

                List<UnityEngine.Vector3> knots = entry.Draft.Knots;
                for (int j = 0; j < rider.Knots.Length; j++)
                {
                    int index = rider.Knots[j];
                    // The knot list may have shrunk since Begin; indices past its end are skipped.
                    if (index < knots.Count)
                    {
                        UnityEngine.Vector3 k = knots[index];
                        // Heights are absolute from the start: for example, a start height of 12
                        // with the level raised from 30 to 32.5 gives 14.5, so repeated presses
                        // never accumulate error.
                        k.y = rider.StartY[j] + shift;
                        knots[index] = k;
                    }
                }

                entry.Dirty = true;
            }
        }

        /// <summary>
        /// True while the arrangement still holds: same lake, same edit
        /// generation, and every rider knot still at its recorded height plus
        /// the lake's level change.
        /// </summary>
        private static bool Holds(BodyEntry lake)
        {
            if (!ReferenceEquals(s_lake, lake) || s_lakeGeneration != lake.Generation)
            {
                return false;
            }

            float shift = lake.Draft.LakeLevel - s_startLevel;
            foreach (Rider rider in s_riders)
            {
                List<UnityEngine.Vector3> knots = rider.Entry.Draft.Knots;
                for (int j = 0; j < rider.Knots.Length; j++)
                {
                    int index = rider.Knots[j];
                    // An exact float comparison, which holds only because Follow writes exactly
                    // StartY + shift with the same arithmetic. Any other edit to a rider knot
                    // breaks the run.
                    if (index >= knots.Count || knots[index].y != rider.StartY[j] + shift)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static void Consider(BodyEntry entry, System.Collections.Generic.List<Float3> points,
            System.Collections.Generic.List<Float3> lakePoints, float radius)
        {
            System.Collections.Generic.List<int> found = LakeFollowers.Find(lakePoints, points, radius);
            if (found.Count == 0)
            {
                return;
            }

            // Records each follower knot's height at capture; Follow and Holds are both measured
            // against it.
            Rider rider = new Rider { Entry = entry, Knots = found.ToArray(), StartY = new float[found.Count] };
            for (int j = 0; j < found.Count; j++)
            {
                rider.StartY[j] = entry.Draft.Knots[found[j]].y;
            }

            s_riders.Add(rider);
            s_entries.Add(entry);
        }

        /// <summary>
        /// Converts knot positions to the Float3 form that LakeFollowers.Find takes.
        /// </summary>
        private static System.Collections.Generic.List<Float3> PointsOf(
            System.Collections.Generic.List<UnityEngine.Vector3> knots)
        {
            System.Collections.Generic.List<Float3> points = new System.Collections.Generic.List<Float3>(knots.Count);
            foreach (UnityEngine.Vector3 p in knots)
            {
                points.Add(new Float3(p.x, p.y, p.z));
            }

            return points;
        }
    }
}
