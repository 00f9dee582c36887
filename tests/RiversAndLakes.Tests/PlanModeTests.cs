/*
 * Each test resets the registry, the workspace and the undo history through Start, so that no test
 * sees bodies or undo steps left by another. It then builds bodies by opening a registry document
 * or by drawing knots through the drawing session. It applies, undoes or redoes through the static
 * workspace calls and checks both the workspace entries and the registry. Lake and Draw turn shore
 * and ground painting off, so applying a body touches only the plan registry.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.PlanMode;
using UnityEngine;
using Xunit;

namespace RiversAndLakes.Tests
{
    /// <summary>
    /// The plan-mode workspace: apply-all, undo and redo, and a refused draft. Without a network
    /// the session is its own host, so every apply is judged by the host's rules at once.
    /// </summary>
    [Collection("plug-in statics")]
    public class PlanModeTests
    {
        /// <summary>
        /// Builds a flat square lake 30 units a side at one level, with one knot at each corner and
        /// a single entry in Levels. For example, Lake(0, 40) gives corners (0,40,0), (30,40,0),
        /// (30,40,30) and (0,40,30).
        /// </summary>
        private static PlanDocument Lake(float x, float level)
        {
            var document = new PlanDocument { PlanId = Guid.NewGuid(), Revision = 1, Kind = PlanKind.Lake, HalfWidth = 2f, ShoreEnabled = false, PaintGround = false };
            document.Knots.Add(new PlanKnot(new Float3(x, level, 0f), null));
            document.Knots.Add(new PlanKnot(new Float3(x + 30f, level, 0f), null));
            document.Knots.Add(new PlanKnot(new Float3(x + 30f, level, 30f), null));
            document.Knots.Add(new PlanKnot(new Float3(x, level, 30f), null));
            document.Levels.Add(level);
            return document;
        }

        /// <summary>An empty workspace over a registry holding <paramref name="documents"/>.</summary>
        private static void Start(params PlanDocument[] documents)
        {
            // The log is static and shared by every test, so it is only created when no earlier
            // test has set it.
            Plugin.Log ??= new ManualLogSource("tests");
            // Loading replaces the whole registry, so plans committed by an earlier test are gone.
            PlanNetwork.ApplyFullRegistry(new List<PlanDocument>(documents), "tests", PlanNetwork.RegistryChange.Load);
            // The workspace and undo history are cleared after the registry load, so no open entry
            // or undo step still refers to a plan from an earlier test.
            Workspace.Reset();
            PlanUndo.Clear();
        }

        /// <summary>A new body drawn through the drawing session, with no ground changes.</summary>
        private static BodyEntry Draw(params Vector3[] knots)
        {
            // Closing the body is left to the caller, as the first test does for its lake.
            DraftSession.BeginNewRiver();
            DraftSession.Draft.ShoreEnabled = false;
            DraftSession.Draft.PaintGround = false;
            foreach (Vector3 knot in knots)
            {
                DraftSession.PlaceKnot(knot, false);
            }
            return DraftSession.Entry;
        }

        [Fact]
        public void ApplyAllSendsNewBodiesBeforeTheEditsThatMayEndInThem()
        {
            PlanDocument upper = Lake(0f, 40f);
            Start(upper);
            // The edit is opened first, the new lake drawn after it.
            BodyEntry edit = Workspace.Open(upper);
            // The rename goes to the body just opened, which marks that edit as changed.
            SelectedBody.Change(null, draft => draft.Name = "Upper tarn");
            BodyEntry lower = Draw(new Vector3(200f, 30f, 0f), new Vector3(230f, 30f, 0f), new Vector3(230f, 30f, 30f), new Vector3(200f, 30f, 30f));
            lower.Draft.Closed = true;

            // ApplyOrder fills the given list, and it puts the new lake ahead of the edit even
            // though the lake was drawn second.
            var order = new List<BodyEntry>();
            Workspace.ApplyOrder(order);
            Assert.Equal(new[] { lower, edit }, order);

            // Each commit is seen as the registry's plan count and the edited plan's revision.
            var commits = new List<string>();
            // After the new lake is committed the registry holds 2 plans and the upper lake is
            // still at revision 1, giving "2/1". The edit then lifts that revision to 2, giving
            // "2/2".
            Action record = () => commits.Add(PlanNetwork.Registry.Count + "/" + PlanNetwork.Registry.Find(upper.PlanId).Revision);
            PlanNetwork.RegistryChanged += record;
            bool? allAccepted = null;
            try
            {
                Assert.True(Workspace.ApplyAll(accepted => allAccepted = accepted));
            }
            finally
            {
                // The handler is removed in finally, so a failing assertion cannot leave it
                // attached to the static event for later tests.
                PlanNetwork.RegistryChanged -= record;
            }

            // The callback has already run before ApplyAll returns, because the session is its own
            // host.
            Assert.True(allAccepted);
            Assert.Equal(new[] { "2/1", "2/2" }, commits);
            Assert.Equal("Upper tarn", PlanNetwork.Registry.Find(upper.PlanId).Name);
            // Once every body is accepted, none is counted as changed.
            Assert.Equal(0, Workspace.ChangedCount);
        }

        [Fact]
        public void UndoPutsBackTheBodysSettingsAndRedoPutsTheChangeBackAgain()
        {
            PlanDocument tarn = Lake(0f, 40f);
            Start(tarn);
            BodyEntry entry = Workspace.Open(tarn);
            // The starting flow scale is kept so that undo can be checked against it.
            float flowScale = entry.Draft.FlowScale;

            // The two setters are recorded as two separate undo steps.
            SelectedBody.SetLiquid(Liquid.Lava);
            SelectedBody.SetFlowScale(flowScale + 1f);
            Assert.Equal(Liquid.Lava, entry.Draft.Liquid);
            Assert.True(entry.Changed);

            // One undo takes back the flow scale only; the next one the liquid too.
            Assert.True(PlanUndo.Undo());
            Assert.Equal(flowScale, entry.Draft.FlowScale);
            Assert.Equal(Liquid.Lava, entry.Draft.Liquid);
            Assert.True(PlanUndo.Undo());
            Assert.Equal(Liquid.Water, entry.Draft.Liquid);
            // With both steps taken back the body matches its opened document again, so it no
            // longer counts as changed.
            Assert.False(entry.Changed);
            // With nothing left to undo, Undo returns false.
            Assert.False(PlanUndo.Undo());

            Assert.True(PlanUndo.Redo());
            Assert.True(PlanUndo.Redo());
            Assert.Equal(Liquid.Lava, entry.Draft.Liquid);
            // The expected value goes through ClampFlowScale because the setter may have clamped
            // flowScale + 1.
            Assert.Equal(PlanDocument.ClampFlowScale(flowScale + 1f), entry.Draft.FlowScale);
            Assert.True(entry.Changed);
        }

        [Fact]
        public void ADraftWithTooFewKnotsIsRefusedWithItsReasonAndKeptAsDrawn()
        {
            Start();
            // A single knot is too few for a body.
            BodyEntry draft = Draw(new Vector3(10f, 30f, 10f));

            bool? allAccepted = null;
            // ApplyAll still returns true here; the refusal is reported only through the
            // callback's false.
            Assert.True(Workspace.ApplyAll(accepted => allAccepted = accepted));

            Assert.False(allAccepted);
            Assert.Contains("needs between 2 and", draft.Refusal);
            // The refused draft stays open with its one knot, so it can be finished and applied
            // again.
            Assert.True(Workspace.IsOpen(draft));
            Assert.Single(draft.Draft.Knots);
            Assert.Equal(0, PlanNetwork.Registry.Count);
        }
    }
}
