/*
 * Defines a settings context for canonicalization with its defaults, an id scheme for preview
 * bodies, and a fold result that records successive registries with their commit verdicts.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed class CanonicalizationContext
    {
        public WaterIntent Intent { get; set; }
        public IReadOnlyList<PlanDocument> Registry { get; set; } = new List<PlanDocument>();
        public float OceanLevel { get; set; }
        public float ConnectRadius { get; set; } = 2.0f;
        public float OverlapRadius { get; set; } = 4.0f;
        public float MaxSpanMeters { get; set; } = PlanCanonicalizer.DefaultMaxSpanMeters;
        public Guid? ProposeId { get; set; }
    }

    public static class PreviewIds
    {
        public static readonly Guid NewBody = new Guid(
            "ffffffff-ffff-ffff-ffff-ffffffffffff");

        /// <summary>
        /// Sets the first twelve bytes to 0xff and stores slot big-endian in the last four, so
        /// IsPreview is true for every slot, and NewBody equals New(-1).
        /// </summary>
        public static Guid New(int slot)
        {
            return new Guid(
                -1, -1, -1, 0xff, 0xff, 0xff, 0xff,
                (byte)((slot >> 24) & 0xff),
                (byte)((slot >> 16) & 0xff),
                (byte)((slot >> 8) & 0xff),
                (byte)(slot & 0xff));
        }

        /// <summary>
        /// Checks only the first twelve bytes, ignoring the slot bytes.
        /// </summary>
        public static bool IsPreview(Guid id)
        {
            var bytes = id.ToByteArray();
            for (int i = 0; i < 12; i++)
            {
                if (bytes[i] != 255) return false;
            }
            return true;
        }
    }

    public sealed class FoldResult
    {
        /// <summary>
        /// The latest recorded state; reading it before any state is added throws.
        /// </summary>
        public IReadOnlyList<PlanDocument> Registry
        {
            get { return States[States.Count - 1]; }
        }

        public List<IReadOnlyList<PlanDocument>> States { get; } =
            new List<IReadOnlyList<PlanDocument>>();

        public List<CommitResult> Verdicts { get; } = new List<CommitResult>();
    }
}
