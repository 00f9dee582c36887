using System;

namespace RiversAndLakes.Core
{
    public sealed class WaterIntent
    {
        public Guid RequestId { get; set; }
        public IntentKind Kind { get; set; }
        public Guid TargetPlanId { get; set; }
        /// <summary>
        /// The revision the edit was based on.
        /// </summary>
        public int ExpectedRevision { get; set; }
        /// <summary>
        /// The host's store revision the sender last saw, so the host can tell a sender whose
        /// copy of the store has diverged; 0 when the sender makes no claim.
        /// </summary>
        public int ClaimedStoreRevision { get; set; }
        public PlanDraft Draft { get; set; }
    }

    public sealed class CommitResult
    {
        public Guid RequestId { get; set; }
        public CommitStatus Status { get; set; }
        /// <summary>
        /// Only the Accepted status counts as accepted.
        /// </summary>
        public bool Accepted { get { return Status == CommitStatus.Accepted; } }
        public bool Changed { get; set; }
        public PlanDocument Document { get; set; }
        public string Reason { get; set; } = string.Empty;
        public System.Collections.Generic.IReadOnlyList<PlanDocument> NextRegistry { get; set; }

        public static CommitResult Reject(Guid requestId, CommitStatus status, string reason)
        {
            // A null reason is stored as an empty string, so Reason is never null here.
            return new CommitResult { RequestId = requestId, Status = status, Reason = reason ?? string.Empty };
        }
    }
}
