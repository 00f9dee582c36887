using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core;

/// <summary>One extracted river: an ordered course from its source to its end.
/// Index 0 is the end the water came from (the source), the last index is the water's
/// destination (the river's end). <see cref="Level"/> always descends in space; <see cref="Width"/>
/// grows downstream and <see cref="Discharge"/> is the accumulated area in plan space (world*world)
/// of all upstream drainage, including any upstream lakes. A head-traced closed river (a pond ring)
/// is the one exception: its circuit repeats the point where it rejoined, so its last point equals
/// its first and the level descent runs across that single shared point.
///
/// The source end may dissolve on ground that has fallen below it (a puddle, a shoreline): the
/// ribbon then begins where the descent meets that ground, and <see cref="Points"/>[0] is the first
/// point still above it, not the channel cell the extraction began from. A river that ends there
/// touches no other water; the ocean carries it down to its level.</summary>
public sealed class NetworkRiver
{
    /// <summary>Stable id; index into <see cref="RiverNetworkResult.Rivers"/>.</summary>
    public int Id { get; internal set; }

    /// <summary>Points ordered from the source to the end, world metres (x, z), segment by segment
    /// through the chamfered cell centres. Consecutive points are distinct.</summary>
    public Float2[] Points { get; internal set; }

    /// <summary>Water-surface level per point (metres); never increases downstream. Parallel to
    /// <see cref="Points"/>.</summary>
    public float[] Level { get; internal set; }

    /// <summary>Bank-top (the ground that keeps the floor dry) per point (metres). Parallel to
    /// <see cref="Points"/>.</summary>
    public float[] Ground { get; internal set; }

    /// <summary>Surface width per point (metres). Parallel to <see cref="Points"/>.</summary>
    public float[] Width { get; internal set; }

    /// <summary>Accumulated drainage per point (world*world, plan space, including raw source and
    /// lake area). Parallel to <see cref="Points"/>.</summary>
    public float[] Discharge { get; internal set; }

    /// <summary>Bank plane per point: the ribbon's top edge, a joined plane interpolated along the
    /// course. Parallel to <see cref="Points"/>.</summary>
    public float[] Cut { get; internal set; }

    /// <summary>Resolved confluence order per point (heads 0, +1 at each equal-order join). Parallel
    /// to <see cref="Points"/>.</summary>
    public byte[] Order { get; internal set; }

    /// <summary>The reaches this course passes through, in order; the lookup a per-reach river width
    /// reads and bends. Never empty; at least one reach begins at point 0 and one ends at the last
    /// point.</summary>
    public NetworkReach[] Reach { get; internal set; }

    /// <summary>The distinct base-resolution cell indices (y * WidthPx + x), in order, the course
    /// occupies; empty for a merged branch.</summary>
    public int[] Cells { get; internal set; }

    /// <summary>Index of the lake whose level anchors the end Level[0], or -1 for a plain source.</summary>
    public int SourceLake { get; internal set; } = -1;

    /// <summary>Index of the other network river whose course the source end branches off: the
    /// river that fed the distributary lake, or the mother channel a bifurcating minor branch
    /// forked from. -1 for every other kind of source.</summary>
    public int SourceRiver { get; internal set; } = -1;

    /// <summary>Index of the point on <see cref="SourceRiver"/>'s course this river's source came
    /// from: the tap of a lake's inlet, or the fork node of a minor branch. -1 for every other kind
    /// of source (plain, squeezed, hilltop, headwater, ...). Lets a downstream consumer (ancillary
    /// placement's bridge pass, say) bridge a minor branch over the mother channel where they
    /// overlap, exactly as the extractor bridged the cells themselves; a tap instead gets the
    /// tributary treatment on the mother channel's side.</summary>
    public int SourcePoint { get; internal set; } = -1;

    /// <summary>Index of the lake whose level anchors the end Level[^1], or -1 for a plain mouth.</summary>
    public int EndLake { get; internal set; } = -1;

    /// <summary>Index of the other network river whose course this river's own course rejoins: the
    /// mother channel a terminal tributary's mouth returns to, the river that
    /// feeds the depression lake it flows into, or the mother a second outlet splits off. -1 for
    /// every other kind of end (lake outlet, sea, headwater pond, cut off by a higher-order tie, a
    /// still spring, ...).</summary>
    public int EndRiver { get; internal set; } = -1;

    /// <summary>Index of the point on <see cref="EndRiver"/>'s course this river's end joins: the
    /// tap of a terminal tributary's come-back, or the fork node of a second outlet. -1 for every
    /// other kind of end. Lets a downstream consumer bridge a rejoining branch over the mother
    /// channel where they overlap, exactly as it bridges a branching source; a depression lake's
    /// feeder instead gets the tributary treatment on the mother channel's side.</summary>
    public int EndPoint { get; internal set; } = -1;

    /// <summary>Index of the existing water this river's source end touches unchanged, for every kind
    /// of source that mutuates neither the mother channel nor the water body it touches: a
    /// distributary rejoining its mother, an island arm rejoining it, either branch of a bifurcation
    /// rejoining the channel one of them forked from, a terminal tributary rejoining it, or a
    /// depression feeder rejoining it. -1 for every other kind of source.</summary>
    public int SourceExisting { get; internal set; } = -1;

    /// <summary>Index of the existing water this river's end touches unchanged, for every kind of end
    /// that carves, merges or overflows into a water body the course merely reaches instead: the
    /// still reach it would have widened, the outlet it would have carved out of, the sea or other
    /// ocean it merges with, or the lake or pond it overflows into. -1 for every other kind of end.</summary>
    public int EndExisting { get; internal set; } = -1;

    /// <summary>What kind of source the course begins at.</summary>
    public NetworkSource Source { get; internal set; }

    /// <summary>What kind of end the course reaches.</summary>
    public NetworkEnd End { get; internal set; }

    /// <summary>Index of the drainage basin the river belongs to.</summary>
    public int Basin { get; internal set; }

    /// <summary>Length of the course (metres).</summary>
    public float Length { get; internal set; }

    /// <summary>True for a major river.</summary>
    public bool Major { get; internal set; }

    /// <summary>The river began as a hill fall: a seed that found no climb ground and fell to the
    /// gradient.</summary>
    public bool HillFall { get; internal set; }

    /// <summary>A distributary whose end rejoins the same river its source branched off.</summary>
    public bool IsIslandArm
        => Source == NetworkSource.Distributary && SourceRiver >= 0 && EndRiver == SourceRiver;

    /// <summary>
    /// Number of course points, which the per-point arrays (Level, Ground, Width, Discharge, Cut,
    /// Order) are documented to share. Reading it before Points is assigned throws
    /// NullReferenceException. For a closed pond ring the rejoined point appears at both ends, so
    /// Count is one more than the number of distinct points.
    /// </summary>
    public int Count => Points.Length;
}

/// <summary>One lake of the network: its rim, its water level and the rivers that feed and drain
/// it.</summary>
public sealed class NetworkLake
{
    /// <summary>Stable id; index into the network's lakes.</summary>
    public int Id { get; internal set; }

    /// <summary>What kind of body the lake is.</summary>
    public NetworkLakeKind Kind { get; internal set; }

    /// <summary>The lake's outline, world metres (x, z).</summary>
    public Float2[] Rim { get; internal set; }

    /// <summary>Water-surface level (metres).</summary>
    public float Level { get; internal set; }

    /// <summary>Depth of the lake (metres).</summary>
    public float Depth { get; internal set; }

    /// <summary>Plan area the lake covers (world*world).</summary>
    public float Area { get; internal set; }

    /// <summary>The point where the lake spills over.</summary>
    public Float2 Spill { get; internal set; }

    /// <summary>Index of the drainage basin the lake belongs to.</summary>
    public int Basin { get; internal set; }

    /// <summary>True for a headwater lake.</summary>
    public bool Headwater { get; internal set; }

    /// <summary>Grid cells of the basin the lake fills.</summary>
    internal int[] BasinCells { get; set; }

    /// <summary>Grid cells of the land left standing inside that basin.</summary>
    internal int[] BasinIslandCells { get; set; }

    /// <summary>Index of the depression the lake fills, or -1.</summary>
    public int Depression { get; internal set; } = -1;

    /// <summary>Index of the river that drains the lake, or -1.</summary>
    public int Outlet { get; internal set; } = -1;

    /// <summary>Indices of the rivers that flow into the lake.</summary>
    public List<int> Inlets { get; } = new List<int>();

    /// <summary>The islands standing inside the lake.</summary>
    public IReadOnlyList<BasinIsland> Islands { get; internal set; } = Array.Empty<BasinIsland>();
}

/// <summary>One waterfall or rapids flight along a <see cref="NetworkRiver"/>'s course.</summary>
public readonly struct NetworkFall
{
    /// <summary>Index of the river this flight descends.</summary>
    public readonly int River;

    /// <summary>Index, within <see cref="NetworkRiver.Points"/>, of the flight's upper end.</summary>
    public readonly int From;

    /// <summary>Index, within <see cref="NetworkRiver.Points"/>, of the flight's lower end.</summary>
    public readonly int To;

    /// <summary>How much the water falls along it (metres, positive).</summary>
    public readonly float Drop;

    /// <summary>Drop per metre of channel (at least the rapids description's Slope): the steepness
    /// the drawn waterfall keeps exactly.</summary>
    public readonly float Slope;

    /// <summary>
    /// The fields are readonly, so the constructor is the only place a flight gets its values. It
    /// stores them exactly as given. Keeping From above To on the course, a positive Drop and a
    /// Slope of at least the rapids slope is up to the caller. default(NetworkFall) reads as river
    /// 0, points 0 to 0, with no drop.
    /// </summary>
    public NetworkFall(int river, int from, int to, float drop, float slope)
    {
        // River indexes the network's river list, and From and To index that river's Points. The
        // indices only make sense together with the river they were taken from.
        River = river;
        From = from;
        To = to;
        Drop = drop;
        Slope = slope;
    }
}

/// <summary>One split visible where the network bifurcates and two drawn waters part ways, as a
/// base grid index (index = y * WidthPx + x).</summary>
public readonly struct NetworkFork
{
    /// <summary>Index of the river owning this split.</summary>
    public readonly int River;

    /// <summary>Grid index of the side not followed to the extracted continuation.</summary>
    public readonly int From;

    /// <summary>Grid index of the followed continuation: a river (when <see cref="River"/> is at
    /// least zero) or a lake (when it is -1).</summary>
    public readonly int To;

    /// <summary>True across an island, where the two ways meet again.</summary>
    public readonly bool Braid;

    /// <summary>
    /// Stores the split as given, with no checks. To's meaning depends on River: it names a river
    /// cell when River is zero or more, and a lake when River is -1. The two must therefore be set
    /// together.
    /// </summary>
    public NetworkFork(int river, int from, int to, bool braid)
    {
        // From and To are base-grid indices (y * WidthPx + x). Turning them back into coordinates
        // needs the same WidthPx the grid was built with.
        River = river;
        From = from;
        To = to;
        Braid = braid;
    }
}

/// <summary>The assembler's tallies, for validation.</summary>
public sealed class NetworkStats
{
    /// <summary>Cells drawn as channel after the bifurcation guard.</summary>
    public int ChannelCells;

    /// <summary>Rivers produced before the pruning.</summary>
    public int RiversExtracted;

    /// <summary>Rivers of two cells or fewer kept as local puddles.</summary>
    public int RiversPruned;

    /// <summary>Equal-order meetings dissolved clean by their order so the smaller tributary yielded
    /// its waiting position to the one the channel followed (the connected-dissolve fix); scales
    /// with the resolution ratio while the pruning threshold stays fixed in metres.</summary>
    public int TributariesThinned;

    /// <summary>Tributary head candidates that met their mother outside the junction range (bridges
    /// over incidental crossings are not junctions).</summary>
    public int EarlyJoins;

    /// <summary>Early-ended tributaries that dead-ended without reaching anywhere (they become
    /// terminal outlets).</summary>
    public int LakeEarlyEnds;

    /// <summary>Gathered lake courses the extraction assigned to a different body than their stored
    /// one at the first cell (the merge-run clamp that plans consent still violates): their head
    /// band is cut where the continuation begins, so no level lies under the bank; every consent
    /// check still counts them under their stored body's tallies.</summary>
    public int CutBeforeHigher;

    /// <summary>Terminal outlets (mouths, lake falls).</summary>
    public int TerminalEnds;

    /// <summary>Outlets with nothing lower reachable, made depression lakes at the free level.</summary>
    public int TerminalPonds;

    /// <summary>Flat sources with no natural water body, made spring lakes at their level.</summary>
    public int SpringPonds;

    /// <summary>Springs moved downstream to reach a surface-distance worth bridging.</summary>
    public int SpringsMoved;

    /// <summary>Distributaries leaving lakes at a breaking crest.</summary>
    public int Distributaries;

    /// <summary>Non-mouth outlets rejoining their mother lower downstream.</summary>
    public int IslandArms;

    /// <summary>Unconstrained outlets becoming second mouths of their mother.</summary>
    public int SecondOutlets;

    /// <summary>Anything meeting an existing channel carving into that ground.</summary>
    public int ExistingMerges;

    /// <summary>Existing channel ends carrying a drawn course downhill.</summary>
    public int ExistingOutlets;

    /// <summary>Existing natural depressions deepened into drawn lakes.</summary>
    public int DepressionLakes;

    /// <summary>New bodies drawn where the water flows (a fall's mouth, a squeeze's sides).</summary>
    public int OnChannelLakes;

    /// <summary>Bodies whose water falls to a strictly lower sill a descent drew.</summary>
    public int LoweredLakes;

    /// <summary>Downhill basins discovered with no channel, matching the port's singleton components.</summary>
    public int SinkDepressions;

    /// <summary>Natural depressions refusing every outlet that were filled so water flows over them.</summary>
    public int BlockedDepressions;

    /// <summary>Obstacles cleared for a lake's body on channel so water can reach it.</summary>
    public int ClearedLakes;

    /// <summary>Existing waters too close to another lake to get an outlet of their own.</summary>
    public int LakesTooClose;

    /// <summary>Outlets skipped because they would cross their own upstream river.</summary>
    public int SelfOverlaps;

    /// <summary>Outlets skipped because another river already owns the same surface cell.</summary>
    public int MouthConflicts;

    /// <summary>Total arc length cut across land (a deliverable).</summary>
    public float CutLength;

    /// <summary>Deepest single cut.</summary>
    public float MaxCut;

    /// <summary>Cell deltas carved into the base after the topology pass.</summary>
    public double CutVolume;

    /// <summary>Cascade steps threaded along carved, water-filled runs.</summary>
    public int CascadeFalls;

    /// <summary>Longest run threaded with cascade steps (plan metres).</summary>
    public float LongestCut;

    /// <summary>River-to-river diversions (real captures plus structural absorptions).</summary>
    public int Captures;

    /// <summary>Untouchable local setups the river crossed by widening its band.</summary>
    public int WidthCut;

    /// <summary>Systems after combining rivers and lakes through their links.</summary>
    public int RiverSystems;

    /// <summary>Outlets made into a pool at the nearest larger hollow instead of an infinite fall.</summary>
    public int HeadwaterHollows;

    public int HeadwaterPonds;

    /// <summary>Shore-less sources dropped (no land rise, a shore rise that
    /// recorded no height, or no contiguous islet in the global map either).</summary>
    public int SourcelessDropped;

    /// <summary>Shore-less sources whose islet turned out partly or mostly ocean, trimmed to their
    /// dry half with the source moved to its new peak.</summary>
    public int SourcelessTrimmed;

    /// <summary>Seeds past the hilltop rule that found no climb ground and fell to the gradient
    /// instead of the ocean; "hill falls". Counts land and shore-less seeds both.</summary>
    public int HillFalls;

    /// <summary>Flat no-water tops seen during a pass, whether or not they could become a hill fall.</summary>
    public int HillCandidates;

    /// <summary>Hill fall seeds dropped because nothing above them sits within the good-river
    /// range, or no course of nothing but good rivers could be found.</summary>
    public int HillFallsDropped;

    /// <summary>Deep enclosed depressions that regulated lakes at their own natural level.</summary>
    public int BasinLakes;

    /// <summary>Land cells entombed inside those basins.</summary>
    public int BasinIslands;

    /// <summary>Total plan area those lakes cover (world*world).</summary>
    public float BasinArea;

    /// <summary>Basins discarded provisionally (a preserved system's link or a just-joined river's
    /// course may pass through one) or removed after the iteration's reassembly joined a river to a
    /// different one that fed it; the ported removal's counterpart under the port's single-iteration
    /// assembly is always zero. <see cref="DepressionLakes"/> includes the connecting cuts.</summary>
    public int BasinsDropped;
}
