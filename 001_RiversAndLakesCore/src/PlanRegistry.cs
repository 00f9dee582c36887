using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using RiversAndLakes.Core;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Committed plans, keyed by id, with whole-registry snapshots for undo.
    /// </summary>
    public sealed class PlanRegistry
    {
        /// <summary>
        /// Sorted by id, so records reach the batch in the same order whatever the insertion order.
        /// The digest therefore depends on content only.
        /// </summary>
        private readonly SortedDictionary<Guid, PlanDocument> documents = new SortedDictionary<Guid, PlanDocument>();
        // Each committed plan's encoded record, kept across rewrites so commits
        // that leave a plan untouched re-encode nothing. Keyed by the id the
        // record names and dropped the moment a delta writes that plan.
        private readonly Dictionary<Guid, byte[]> records = new Dictionary<Guid, byte[]>();
        /// <summary>
        /// Null means stale; every change to documents or records must clear both fields through
        /// Invalidate.
        /// </summary>
        private byte[] batch;
        private byte[] digest;

        public int Count { get { return documents.Count; } }
        public IEnumerable<PlanDocument> Documents { get { return documents.Values; } }

        public PlanDocument Find(Guid id)
        {
            PlanDocument result;
            return documents.TryGetValue(id, out result) ? result : null;
        }

        /// <summary>
        /// Replaces the committed set wholesale, returns the delta from the old
        /// set to the new one.
        /// </summary>
        public RegistryDelta ReplaceAll(IReadOnlyList<PlanDocument> next)
        {
            if (next == null) throw new ArgumentNullException("next");
            var desired = new SortedDictionary<Guid, PlanDocument>();
            // Add throws on a repeated PlanId, before anything in the registry is touched.
            foreach (var document in next) desired.Add(document.PlanId, document);

            var before = DigestBytes();
            var delta = new RegistryDelta { Before = before };
            foreach (var id in documents.Keys) if (!desired.ContainsKey(id)) delta.Removed.Add(id);
            foreach (var pair in desired)
            {
                PlanDocument previous;
                // New plans and plans with changed content both go to Changed. The clone keeps the
                // delta separate from the caller's objects.
                if (!documents.TryGetValue(pair.Key, out previous) || !SameContent(previous, pair.Value))
                    delta.Changed.Add(pair.Value.Clone());
            }

            foreach (var id in delta.Removed) { documents.Remove(id); records.Remove(id); }
            // A second clone, so the registry and the delta never share an instance.
            foreach (var document in delta.Changed) { documents[document.PlanId] = document.Clone(); records.Remove(document.PlanId); }
            // With nothing changed, the caches survive and After equals Before.
            if (delta.Removed.Count > 0 || delta.Changed.Count > 0) Invalidate();
            delta.After = DigestBytes();
            return delta;
        }

        public enum ApplyOutcome { Applied, Stale, Mismatch }

        /// <summary>
        /// Applies the delta when the registry matches its Before digest. If the
        /// result does not match its After digest, every change is rolled back
        /// and Mismatch is returned.
        /// </summary>
        public ApplyOutcome TryApply(RegistryDelta delta)
        {
            if (delta == null) throw new ArgumentNullException("delta");
            // Stale leaves the registry untouched.
            if (!SameBytes(DigestBytes(), delta.Before)) return ApplyOutcome.Stale;

            var priorDocuments = new List<KeyValuePair<Guid, PlanDocument>>();
            var priorRecords = new List<byte[]>();
            // Becomes false when a removed id is absent; the loop stops, and the partial work is
            // rolled back below.
            bool exact = true;
            foreach (var id in delta.Removed)
            {
                PlanDocument old;
                if (!documents.TryGetValue(id, out old)) { exact = false; break; }
                priorDocuments.Add(new KeyValuePair<Guid, PlanDocument>(id, old));
                byte[] record;
                // A null entry means no cached record; rollback then drops any record encoded
                // since.
                priorRecords.Add(records.TryGetValue(id, out record) ? record : null);
                documents.Remove(id);
                records.Remove(id);
            }
            if (exact)
                foreach (var document in delta.Changed)
                {
                    PlanDocument old;
                    // old stays null for a plan the delta adds, and rollback then removes that
                    // plan.
                    documents.TryGetValue(document.PlanId, out old);
                    priorDocuments.Add(new KeyValuePair<Guid, PlanDocument>(document.PlanId, old));
                    byte[] record;
                    priorRecords.Add(records.TryGetValue(document.PlanId, out record) ? record : null);
                    documents[document.PlanId] = document.Clone();
                    records.Remove(document.PlanId);
                }
            Invalidate();

            // Matching Before alone is not enough; the resulting state must also hash to After.
            if (exact && SameBytes(DigestBytes(), delta.After)) return ApplyOutcome.Applied;

            // Restores in reverse order, so an id both removed and changed ends at the value saved
            // first.
            for (int i = priorDocuments.Count - 1; i >= 0; i--)
            {
                var id = priorDocuments[i].Key;
                if (priorDocuments[i].Value == null) { documents.Remove(id); records.Remove(id); }
                else
                {
                    documents[id] = priorDocuments[i].Value;
                    // Putting the saved record back spares a re-encode.
                    if (priorRecords[i] != null) records[id] = priorRecords[i];
                    else records.Remove(id);
                }
            }
            Invalidate();
            return ApplyOutcome.Mismatch;
        }

        /// <summary>
        /// A copy, so callers cannot alter the cached batch.
        /// </summary>
        public byte[] EncodeBatch() { return (byte[])Batch().Clone(); }
        public string Digest()
        {
            var sb = new System.Text.StringBuilder(64);
            foreach (var b in DigestBytes()) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public byte[] DigestBytes()
        {
            // SHA-256 gives 32 bytes, which Digest writes as 64 hex characters.
            if (digest == null) using (var sha = SHA256.Create()) digest = sha.ComputeHash(Batch());
            return (byte[])digest.Clone();
        }

        private byte[] Batch()
        {
            if (batch != null) return batch;
            // This local list shadows the records field, which is reached through this.records.
            var records = new List<byte[]>(documents.Count);
            foreach (var pair in documents)
            {
                byte[] record;
                if (!this.records.TryGetValue(pair.Key, out record))
                {
                    record = PlanCodec.EncodeDocument(pair.Value);
                    this.records.Add(pair.Key, record);
                }
                records.Add(record);
            }
            batch = PlanCodec.AssembleBatch(records);
            return batch;
        }

        private void Invalidate() { batch = null; digest = null; }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // A null digest never matches, so a delta without one is always Stale.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        // Reference equality first, so identical entries skip the content walk.
        public static bool SameContent(PlanDocument a, PlanDocument b)
        {
            // Two nulls count as equal; a null first argument with a non-null second does not.
            return ReferenceEquals(a, b) || (a != null && a.SameContent(b));
        }

        /// <summary>
        /// The committed set as connection-finder chains. Plans with too few
        /// knots contribute nothing, owners lets a caller map a chain back to
        /// its plan.
        /// </summary>
        public List<ConnectionFinder.Chain> BuildChains(List<Guid> owners = null)
        {
            var chains = new List<ConnectionFinder.Chain>(documents.Count);
            foreach (var document in documents.Values)
            {
                var chain = ChainOf(document);
                if (chain == null) continue;
                chains.Add(chain);
                // owners is appended to, not cleared, and stays index-aligned with the returned
                // chains.
                if (owners != null) owners.Add(document.PlanId);
            }
            return chains;
        }

        /// <summary>
        /// One document's chain: knot order, per-knot levels (the primary level
        /// for lakes), liquid and water. Null when the knots cannot form a chain.
        /// </summary>
        public static ConnectionFinder.Chain ChainOf(PlanDocument document)
        {
            var points = new List<Float3>(document.Knots.Count);
            foreach (var knot in document.Knots) points.Add(knot.Pos);
            // Every kind other than River is treated as closed.
            bool closed = document.Kind != PlanKind.River;
            if (points.Count < (closed ? 3 : 2)) return null;

            var chain = document.Kind == PlanKind.Lake
                ? LakePolygon.RimChain(points)
                : new ConnectionFinder.Chain(points, closed);
            if (chain != null)
            {
                float[] levels = StackRules.KnotLevels(document);
                if (document.Kind == PlanKind.Lake)
                {
                    // Sized to the rim chain's points rather than to the knots, all set to the
                    // primary level.
                    levels = new float[chain.Points.Count];
                    for (int l = 0; l < levels.Length; l++) levels[l] = document.PrimaryLevel;
                }
                chain.Levels = levels;
                chain.Liquid = Liquids.Canonical(document.Liquid);
                chain.Water = ConnectionFinder.RiverWater.Of(document, null);
            }
            return chain;
        }
    }
}
