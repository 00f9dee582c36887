/*
 * These are data carriers for placing and removing water plans. PlacementSpec describes one
 * request: nullable settings let a request leave any of them out, and it also carries knot lists
 * and carve keep-outs. PlacementVerdict records one request's status, reason and affected plan
 * ids. PlacementResult and PlacementRemoval pair a registry with the verdicts or the removed ids,
 * and report through Changed whether anything happened.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed class PlacementSpec
    {
        public PlanKind Kind { get; set; }

        public float? HalfWidth { get; set; }

        public float? FlowScale { get; set; }

        public FlowDirection? FlowDirection { get; set; }

        public float? Level { get; set; }

        public float? ShoreDepth { get; set; }

        public string Name { get; set; }

        public Liquid? Liquid { get; set; }

        public WaterLookPreset? Look { get; set; }

        public bool? ShoreEnabled { get; set; }

        public bool? PaintGround { get; set; }

        public bool? HideGrass { get; set; }

        public bool? Fish { get; set; }

        /// <summary>
        /// The list properties are get-only and start empty, so callers fill them in place.
        /// </summary>
        public List<Float3> Knots { get; } = new List<Float3>();

        public List<float?> KnotHalfWidths { get; } = new List<float?>();

        public List<Whitewater?> KnotWhitewater { get; } = new List<Whitewater?>();

        public List<float?> KnotGatheredWater { get; } = new List<float?>();

        public List<CarveKeepOut> CarveKeepOuts { get; } = new List<CarveKeepOut>();
    }

    public sealed class PlacementVerdict
    {
        public PlacementVerdict(PlacementStatus status, string reason, IReadOnlyList<Guid> planIds)
        {
            Status = status;
            // A null reason becomes an empty string and null plan ids become an empty array, so
            // neither property is ever null.
            Reason = reason ?? string.Empty;
            PlanIds = planIds ?? Array.Empty<Guid>();
        }

        public PlacementStatus Status { get; }

        public string Reason { get; }

        public IReadOnlyList<Guid> PlanIds { get; }

        public bool Placed
        {
            get { return Status == PlacementStatus.Placed; }
        }
    }

    public sealed class PlacementResult
    {
        public PlacementResult(IReadOnlyList<PlanDocument> registry, IReadOnlyList<PlacementVerdict> verdicts)
        {
            Registry = registry;
            Verdicts = verdicts;
        }

        public IReadOnlyList<PlanDocument> Registry { get; }

        public IReadOnlyList<PlacementVerdict> Verdicts { get; }

        public bool Changed
        {
            get
            {
                // Changed is true as soon as any verdict is Placed. With no verdicts it is false.
                foreach (var verdict in Verdicts)
                {
                    if (verdict.Placed)
                    {
                        return true;
                    }
                }

                return false;
            }
        }
    }

    public sealed class PlacementRemoval
    {
        public PlacementRemoval(IReadOnlyList<PlanDocument> registry, IReadOnlyList<Guid> removed)
        {
            // The registry and removed ids are stored exactly as given; no null substitution is
            // done here.
            Registry = registry;
            Removed = removed;
        }

        public IReadOnlyList<PlanDocument> Registry { get; }

        public IReadOnlyList<Guid> Removed { get; }

        public bool Changed
        {
            // Changed is true when at least one plan id was removed.
            get { return Removed.Count > 0; }
        }
    }
}
