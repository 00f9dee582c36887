using System.Collections.Generic;
using RiversAndLakes.Core;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// One open body's share of the workspace fold (<see cref="WorkspaceFold"/>): the fold's
    /// verdict for the body, and for an admitted body the document the composite holds for it
    /// with its derivation (committed, or derived off-thread for its connected component and
    /// pending until that lands). A body the fold did not admit gets the composite without
    /// itself, to preview against.
    /// </summary>
    internal sealed class JointSource
    {
        /// <summary>The fold's verdict for the body; null when the body was not folded.</summary>
        public CommitResult Verdict;

        /// <summary>The admitted document; null when the body was not admitted.</summary>
        public PlanDocument Document;

        /// <summary>The admitted document's derivation; null while none has landed.</summary>
        public PlanVolumes.Derivation Derivation;

        /// <summary>Whether a derivation of the body's component is still being computed.</summary>
        public bool Pending;

        /// <summary>For a body the fold did not admit: every other document of the composite.</summary>
        public IReadOnlyList<PlanDocument> Others;
    }
}
