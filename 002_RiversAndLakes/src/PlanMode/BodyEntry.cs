/*
 * Holds the plan-mode editing state for one water body. That state is a draft spline and its
 * preview, the document being edited (null for a new body), the seed it was loaded from, and the
 * bookkeeping for submitting it. RayHitsWater lazily builds a ray pick over the draft's preview
 * lattice. It rebuilds the pick only when the draft's revision has moved. DropWaterPick forces a
 * rebuild on the next call and also clears the joint.
 */
using System;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    internal sealed class BodyEntry
    {
        public readonly SplineDraft Draft = new SplineDraft();
        public readonly PreviewRenderer Preview = new PreviewRenderer();
        public bool Dirty = true;

        public PlanDocument Target;
        public int ExpectedRevision;
        public AuthoringState Seed;
        public int Generation;

        public JointSource Joint;
        public string Refusal;
        public bool CaveDefaulted;
        public bool SubmitInFlight;
        public Guid LastSubmittedId;
        public Action<CommitResult> OnVerdict;
        public int FocusKnot = -1;

        public bool DeleteArmed;
        public float DeleteArmedTime;

        public bool IsNew => Target == null;
        /// <summary>
        /// A new body has no Target, so it is identified by PreviewId until a document exists.
        /// </summary>
        public Guid PlanId => Target?.PlanId ?? PreviewId;
        public Guid PreviewId = PreviewIds.NewBody;

        private Func<Vector3, float> ground;
        /// <summary>
        /// The closure reads PlanId on every sample, not once, so it follows the body after Target
        /// is assigned.
        /// </summary>
        public Func<Vector3, float> Ground =>
            ground ?? (ground = point => TerrainSampler.SampleNaturalGroundNear(point, PlanId));

        private int waterPickRevision = -1;
        private PlanRayPick waterPick;
        private Predicate<Guid> waterOwn;

        public bool HasBody => Target != null || Draft.HasKnots || Draft.Closed;

        // Unsaved unless something deviates from what the world already holds.
        public bool Changed => Target != null ? Seed == null || !Seed.Matches(Draft) : HasBody;
        public string Name => SelectedBody.NameOr(Draft.Name, Draft.PlanKind);

        public bool RayHitsWater(Float3 origin, Float3 direction, float maxDistance, out float distance)
        {
            distance = float.PositiveInfinity;
            // The -1 sentinel never equals a revision here, so the first call after construction
            // or DropWaterPick always rebuilds.
            if (waterPickRevision != Draft.Revision)
            {
                waterPickRevision = Draft.Revision;

                SurfaceLattice lattice = Draft.PreviewDerivation?.Lattice;
                if (lattice != null && Draft.PreviewDocument is { } own)
                {
                    Guid ownId = own.PlanId;
                    waterPick = new PlanRayPick(new[] { lattice });
                    // Only hits on the draft's own preview document count, identified by the id
                    // captured at rebuild time.
                    waterOwn = id => id == ownId;
                }
                else
                {
                    waterPick = null;
                    waterOwn = null;
                }
            }

            // With no lattice or no preview document this returns false and leaves distance at
            // positive infinity.
            return waterPick != null &&
                   waterPick.TryHit(origin, direction, maxDistance, null, waterOwn, out _, out distance, out _);
        }

        public void DropWaterPick()
        {
            waterPick = null;
            waterOwn = null;
            waterPickRevision = -1;
            Joint = null;
        }
    }
}
