namespace RiversAndLakes.PlanMode;

using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanVolumes;
using RiversAndLakes.Rendering;
using UnityEngine;

/// <summary>
/// Where a planned fall's sheet lands, for the drawn-plan preview. Each fall is traced lazily and cached per plan, draft
/// flag and fall index. The trace needs the fall's ground chart; without one the footprint stays empty and is retried
/// later. A plain dictionary, not the pool memo: several bodies on screen each keep their fall alive.
/// </summary>
internal static class FallFootprints
{
    /// <summary>The ground charts' version the stale check last ran against.</summary>
    private static int s_groundsVersion = -1;

    /// <summary>
    /// One entry per plan, draft flag and fall index; the entry's Key records which fall inputs its
    /// footprint was traced from.
    /// </summary>
    private static readonly Dictionary<(Guid Plan, bool Draft, int Index), Entry> s_entries
        = new Dictionary<(Guid Plan, bool Draft, int Index), Entry>();

    /// <summary>
    /// Keys to evict are gathered here first, because a Dictionary cannot be changed while it is
    /// being enumerated. The list is reused so the sweep does not allocate.
    /// </summary>
    private static readonly List<(Guid Plan, bool Draft, int Index)> s_scratch = new List<(Guid, bool, int)>();
    /// <summary>
    /// This is not a hard cap. Above it, only entries not asked for in the last 30 s are dropped,
    /// so a table of recently asked falls can keep growing.
    /// </summary>
    private const int MaxKept = 64;

    /// <summary>How long a fall must stay unchanged before it is traced.</summary>
    public const float SettleSeconds = 0.3f;

    /// <summary>How long a footprint traced without a ground chart waits before it is traced again.</summary>
    private const float NoGroundRetrySeconds = 5f;

    /// <summary>The traced footprint, or <c>null</c> while it has not been traced yet.</summary>
    public static Footprint Get(Guid plan, bool draft, int index, FallEmitter fall, Liquid liquid = Liquid.Water)
    {
        if (fall is null || !FallGrounds.Active)
        {
            return null;
        }

        var key = KeyOf(fall, liquid);
        float now = Time.unscaledTime;
        var entryKey = (plan, draft, index);
        // A changed hash replaces the entry. The footprint goes back to null and the settle clock
        // restarts from now.
        if (!s_entries.TryGetValue(entryKey, out Entry entry) || entry.Key != key)
        {
            entry = new Entry { Fall = fall, Liquid = liquid, Key = key, Since = now };
            s_entries[entryKey] = entry;
        }

        entry.LastAsked = now;
        // Stays null until Tick traces this entry. A trace that found no ground still yields an
        // empty, non-null Footprint.
        return entry.Footprint;
    }

    /// <summary>The sweep: traces at most one owed footprint, and bounds the table.</summary>
    public static void Tick()
    {
        float now = Time.unscaledTime;

        // When the ground charts change, a footprint whose chart is gone or has a new checksum is marked stale.
        if (FallGrounds.Version != s_groundsVersion)
        {
            s_groundsVersion = FallGrounds.Version;
            foreach (Entry e in s_entries.Values)
            {
                // Untraced entries have nothing to go stale. Entries traced without ground (Ground
                // 0) are retried on the NoGroundRetrySeconds timer instead.
                if (e.Footprint is not null && !e.Stale && e.Ground != 0)
                {
                    e.Stale = !FallGrounds.TryPeek(e.Fall, out FallGround ground) || ground.Checksum != e.Ground;
                }
            }
        }

        // At most one trace a frame, lowest key first, and only once a fall has settled, so a session built in one
        // sweep does not become a single hitch when the preview is switched on.
        Entry owed = null;
        foreach (Entry e in s_entries.Values)
        {
            bool clean = e.Footprint is not null && !e.Stale;
            // An entry is owed when it is untraced, stale, or a no-ground trace at least 5 s old,
            // and it must have been settled for 0.3 s. The lowest hash wins. The area-ready gate
            // applies only to no-ground retries.
            if ((!clean || (e.Ground == 0 && now - e.TracedAt >= NoGroundRetrySeconds)) && now - e.Since >= SettleSeconds && (owed is null || e.Key < owed.Key) && (!clean || FallGrounds.AreaReady(e.Fall)))
            {
                owed = e;
            }
        }

        if (owed is not null)
        {
            // Read before Trace overwrites Footprint and Stale.
            bool changed = owed.Footprint is null || owed.Stale;
            owed.Footprint = Trace(owed.Fall, owed.Liquid, out owed.Ground);
            owed.Stale = false;
            owed.TracedAt = now;
            // A retry that still finds no ground leaves the flag alone, so the timed retries do
            // not force a rebuild every 5 s. The flag is OR-ed, so several traces before
            // ConsumeChanged give one rebuild.
            s_changed |= changed || owed.Ground != 0;
        }

        if (s_entries.Count > MaxKept)
        {
            s_scratch.Clear();
            foreach (KeyValuePair<(Guid, bool, int), Entry> kv in s_entries)
            {
                if (now - kv.Value.LastAsked > 30f)
                {
                    s_scratch.Add(kv.Key);
                }
            }

            foreach ((Guid, bool, int) k in s_scratch)
            {
                s_entries.Remove(k);
            }
        }
    }

    /// <summary>Set when a trace produced a new footprint or one over ground; the caller rebuilds once.</summary>
    private static bool s_changed;

    /// <summary><c>true</c> once per burst of traces.</summary>
    public static bool ConsumeChanged()
    {
        bool c = s_changed;
        s_changed = false;
        return c;
    }

    /// <summary>Everything resets with the session — its footprints describe ground that will not be this ground next time.</summary>
    public static void Clear()
    {
        s_entries.Clear();
        s_changed = false;
    }

    private static Footprint Trace(FallEmitter fall, Liquid liquid, out ulong groundChecksum)
    {
        var result = new Footprint();
        FallGround ground = FallGrounds.Get(fall);
        // 0 stands for "no chart", which is what makes the entry eligible for the timed retry.
        groundChecksum = ground is null ? 0 : ground.Checksum;
        if (ground is null)
        {
            return result;
        }

        FallSheet.Result sheet = FallSheet.Build(fall, ground, FallSheet.SettingsFor(liquid));
        if (sheet.ColumnLandings is null || sheet.Columns == 0)
        {
            return result;
        }

        for (var c = 0; c < sheet.Columns; c++)
        {
            Float3 p = sheet.ColumnLandings[c];
            // A NaN X marks a column with no landing. It is skipped, so Landed can hold fewer
            // points than the sheet has columns.
            if (!float.IsNaN(p.X))
            {
                result.Landed.Add(p);
            }
        }

        return result;
    }

    /// <summary>A hash of everything about the fall that the trace reads.</summary>
    private static ulong KeyOf(FallEmitter fall, Liquid liquid)
    {
        // FNV-1a offset basis and prime, mixing whole 64-bit values rather than bytes.
        ulong h = 14695981039346656037UL;
        h = (h ^ (uint)liquid) * 1099511628211UL;
        Add(fall.LipLeft.X); Add(fall.LipLeft.Y); Add(fall.LipLeft.Z);
        Add(fall.LipRight.X); Add(fall.LipRight.Y); Add(fall.LipRight.Z);
        Add(fall.Foot.X); Add(fall.Foot.Z); Add(fall.PoolLevel); Add(fall.ApproachSpeed);
        if (fall.HasDrape)
        {
            IReadOnlyList<Float3> drape = fall.Drape;
            for (var i = 0; i < drape.Count; i++)
            {
                Add(drape[i].X); Add(drape[i].Y); Add(drape[i].Z);
            }

            // The lower water's checksum only counts when the fall has a drape.
            h = (h ^ (ulong)(fall.LowerWater is null ? 0 : fall.LowerWater.Checksum)) * 1099511628211UL;
        }

        return h;
        // Values are rounded to hundredths: 1.234 becomes 123, so shifts under about 0.005 keep
        // the same key. A negative result such as -50 is sign-extended by the unchecked cast.
        void Add(float v) => h = (h ^ unchecked((ulong)Mathf.RoundToInt(v * 100f))) * 1099511628211UL;
    }

    /// <summary>What the drawn plan says about one body's fall.</summary>
    public sealed class Footprint
    {
        public readonly List<Float3> Landed = new List<Float3>();
    }

    private sealed class Entry
    {
        public FallEmitter Fall;
        public Liquid Liquid;
        public ulong Key;
        public Footprint Footprint;

        /// <summary>The checksum of the ground chart the footprint was traced against; 0 when there was none.</summary>
        public ulong Ground;

        /// <summary>Set when the ground chart moved since the trace: the next trace is owed as soon as the area is ready.</summary>
        public bool Stale;

        public float TracedAt;
        public float Since;
        public float LastAsked;
    }
}
