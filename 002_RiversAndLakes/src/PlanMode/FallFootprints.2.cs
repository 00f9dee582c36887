using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Rendering;
using BodyKey = System.ValueTuple<System.Guid, bool, int>;

namespace RiversAndLakes.PlanMode
{
    /// <summary>The falls' run-out curtains, traced once per fall geometry and shared
    /// by every caller asking for the same fall.
    /// Lazy and time-sliced: a fall whose curtain nothing asks for is never traced,
    /// and at most one entry is traced per frame, once its key has been quiet for
    /// <see cref="SettleSeconds"/>.
    /// <para>When <see cref="RiversAndLakes.Rendering.FallGrounds"/> reports new
    /// ground, a footprint whose ground checksum no longer matches is marked stale and
    /// re-traced. A footprint traced without ground is re-traced after
    /// <see cref="NoGroundRetrySeconds"/>.</para>
    /// <para>Bounded: once more than a budget of entries is kept, entries not asked for
    /// in 30 seconds are dropped.</para></summary>
    internal static class FallFootprints
    {
        public sealed class Footprint
        {
            public readonly List<Float3> Landed = new List<Float3>();
            public readonly List<Float3> Missed = new List<Float3>();

            /// <summary>Share of the columns that found no landing.</summary>
            public float MissedShare;
        }

        /// <summary>How long a fall's key must stay unchanged before it is traced.</summary>
        public const float SettleSeconds = 0.30f;
        /// <summary>
        /// Only a soft limit: over it, only entries not asked for in 30 seconds are dropped, so
        /// more than 64 may stay.
        /// </summary>
        private const int MaxKept = 64;
        private const float NoGroundRetrySeconds = 5f;

        private sealed class Entry
        {
            public PlanVolumes.FallEmitter Fall;
            public Liquid Liquid;
            public ulong Key;
            public Footprint Footprint;
            // The checksum of the ground this footprint was traced on; 0 when there
            // was none.
            public ulong Ground;
            // Set when the ground under the fall changed; the next settled Tick
            // re-traces it while the old curtain stands.
            public bool Stale;
            public float TracedAt;
            public float Since;
            public float LastAsked;
        }

        /// <summary>Last ground version the entries were checked against; -1 before
        /// the first check.</summary>
        private static int s_groundsVersion = -1;

        private static readonly Dictionary<BodyKey, Entry> s_entries
            = new Dictionary<BodyKey, Entry>();

        private static readonly List<BodyKey> s_scratch = new List<BodyKey>();
        private static bool s_changed;

        public static Footprint Get(Guid plan, bool draft, int index,
            PlanVolumes.FallEmitter fall, Liquid liquid = Liquid.Water)
        {
            // While fall grounds are inactive nothing is recorded, so no trace is queued.
            if (fall == null || !FallGrounds.Active)
                return null;

            ulong key = KeyOf(fall, liquid);
            float now = UnityEngine.Time.unscaledTime;
            var id = new BodyKey(plan, draft, index);
            // A changed key replaces the entry with a fresh one whose footprint is null, and the
            // settle timer starts again from now.
            if (!s_entries.TryGetValue(id, out var entry) || entry.Key != key)
            {
                entry = new Entry { Fall = fall, Liquid = liquid, Key = key, Since = now };
                s_entries[id] = entry;
            }
            entry.LastAsked = now;
            return entry.Footprint;
        }

        /// <summary>Per frame, from the draw loop: mark footprints whose ground changed as
        /// stale, then trace at most one settled entry — the one with the lowest key —
        /// that has no current footprint, or whose footprint was traced without ground
        /// <see cref="NoGroundRetrySeconds"/> ago.</summary>
        public static void Tick()
        {
            float now = UnityEngine.Time.unscaledTime;

            if (FallGrounds.Version != s_groundsVersion)
            {
                s_groundsVersion = FallGrounds.Version;
                foreach (var entry in s_entries.Values)
                {
                    // Footprints traced without ground are skipped here; they are retried on the
                    // timer instead.
                    if (entry.Footprint == null || entry.Stale || entry.Ground == 0ul)
                        continue;

                    // Peeked, not requested: a checksum match keeps the footprint, so
                    // repeated ground events never re-trace it.
                    entry.Stale = !FallGrounds.TryPeek(entry.Fall, out var ground)
                        || ground.Checksum != entry.Ground;
                }
            }

            Entry pick = null;
            foreach (var entry in s_entries.Values)
            {
                // A current footprint is only re-traced when it was traced without
                // ground and NoGroundRetrySeconds have passed.
                bool kept = entry.Footprint != null && !entry.Stale;
                // An entry is skipped when it is kept and either has ground or is within its retry
                // window, or when its key has not been quiet for SettleSeconds.
                if (kept && (entry.Ground != 0ul || now - entry.TracedAt < NoGroundRetrySeconds)
                    || now - entry.Since < SettleSeconds)
                {
                    continue;
                }
                // Taking the lowest key makes the pick deterministic whatever the dictionary
                // order.
                if (pick == null || entry.Key < pick.Key)
                {
                    // A re-trace waits until the fall's ground area is ready.
                    if (!kept || FallGrounds.AreaReady(entry.Fall))
                        pick = entry;
                }
            }

            if (pick != null)
            {
                bool wasContent = pick.Footprint != null && !pick.Stale;
                // The old footprint stays visible until this call replaces it.
                pick.Footprint = Trace(pick.Fall, pick.Liquid, out pick.Ground);
                pick.Stale = false;
                pick.TracedAt = now;
                // A first trace, a stale re-trace and any trace on ground are
                // reported as changes.
                s_changed |= !wasContent || pick.Ground != 0ul;
            }

            if (s_entries.Count > MaxKept)
            {
                s_scratch.Clear();
                foreach (var kvp in s_entries)
                {
                    // Entries are only removed after the loop, because a dictionary cannot be
                    // changed while it is being enumerated.
                    if (now - kvp.Value.LastAsked > 30f)
                        s_scratch.Add(kvp.Key);
                }
                foreach (var id in s_scratch)
                    s_entries.Remove(id);
            }
        }

        /// <summary>Whether any footprint was traced or replaced since the last
        /// call.</summary>
        public static bool ConsumeChanged()
        {
            bool changed = s_changed;
            s_changed = false;
            return changed;
        }

        /// <summary>Drops every footprint.</summary>
        public static void Clear()
        {
            s_entries.Clear();
            s_changed = false;
        }

        /// <summary>Traces the fall's sheet on its stored ground;
        /// <paramref name="groundChecksum"/> reports which ground, 0 when there was
        /// none.</summary>
        private static Footprint Trace(PlanVolumes.FallEmitter fall, Liquid liquid,
            out ulong groundChecksum)
        {
            var result = new Footprint();
            // The stored ground, or nothing: a fall never reaches the profile fallback.
            var ground = FallGrounds.Get(fall);
            groundChecksum = ground?.Checksum ?? 0ul;
            if (ground == null)
                return result;

            var sheet = FallSheet.Build(fall, ground, FallSheet.SettingsFor(liquid));
            // A sheet with no columns or no landings yields an empty footprint that still records
            // the ground checksum.
            if (sheet.ColumnLandings == null || sheet.Columns == 0)
                return result;

            int bottom = sheet.Rows - 1;
            for (int col = 0; col < sheet.Columns; col++)
            {
                var landing = sheet.ColumnLandings[col];
                if (!float.IsNaN(landing.X))
                    result.Landed.Add(landing);
                else
                    result.Missed.Add(sheet.Positions[bottom * sheet.Columns + col]);
            }

            result.MissedShare = (float)sheet.MissedColumns / sheet.Columns;
            return result;
        }

        /// <summary>FNV-1a over the geometry the traces read — rounded to
        /// the centimetre, so per-frame float noise lands on the same key.</summary>
        private static ulong KeyOf(PlanVolumes.FallEmitter fall, Liquid liquid)
        {
            // The FNV-1a 64-bit offset basis and prime; the liquid is mixed in first so the same
            // fall in two liquids gets two keys.
            ulong key = (0xcbf29ce484222325UL ^ (uint)liquid) * 0x100000001b3UL;
            foreach (float value in new[]
            {
                fall.LipLeft.X, fall.LipLeft.Y, fall.LipLeft.Z,
                fall.LipRight.X, fall.LipRight.Y, fall.LipRight.Z,
                fall.Foot.X, fall.Foot.Z, fall.PoolLevel, fall.PoolLength,
                fall.PoolHalfWidth, fall.ApproachSpeed
            })
            {
                // Scaling by 100 and rounding keeps centimetres: 1.234 and 1.2341 both become 123.
                key = (key ^ (ulong)UnityEngine.Mathf.RoundToInt(value * 100f)) * 0x100000001b3UL;
            }
            return key;
        }
    }
}
