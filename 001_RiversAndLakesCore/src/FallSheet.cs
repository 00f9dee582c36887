/*
 * Turns a fall emitter's drape strip into the mesh of a falling sheet of water or lava and the
 * apron on the water where it lands. BuildLanes cuts the drape into trace columns (StripLane) and
 * throws each from the lip along a precomputed brink and parabola (LanePath). FollowSegment then
 * steps each column through slides down slopes, ledge joints, ground contact and tunnelling,
 * recording samples in a LaneRun; past the strip's foot, CrossFoot and ScanRun choose the run of
 * water it lands on, and CourseOf turns the result into a Lane. OrderLandings re-traces, through
 * the same tracing closure, any column whose landing falls out of lip order. All columns are then
 * sampled at shared row times, retimed, lifted and trimmed; WriteLaneSheet writes the core and
 * veil layers, landing and splash sites, WriteLaneApron writes the grid on the water, and FillLip
 * adds per-vertex lip data, in that order.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core.Waves;
namespace RiversAndLakes.Core
{
    /// <summary>
    /// Stateless apart from the two shared Settings instances: every build works on its own arrays
    /// and returns a new Result.
    /// </summary>
    public static class FallSheet
    {
        /// <summary>
        /// Shared tolerance: the least gravity accepted before the 9.81 fallback, the shortest
        /// segment Walk steps along, and the slack around run bounds and row-time comparisons.
        /// </summary>
        const float Epsilon = 0.0001f;
        /// <summary>
        /// Upper bound on lead-in rows placed upstream of the lip; BuildLanes keeps at least one
        /// whenever LeadIn exceeds Epsilon.
        /// </summary>
        const int MaxLeadRows = 16;
        /// <summary>
        /// Lower bound on the half-angle tangent at which MakeBrink may end the brink, so every
        /// brink turns at least this far before rows switch to plain time spacing.
        /// </summary>
        const float MinBrinkHalfTan = 0.2679492f;
        /// <summary>
        /// Upper end of the bracket MakeBrink bisects when it searches for the half-angle tangent
        /// at which the parabola's curvature becomes gentle enough.
        /// </summary>
        const float MaxBrinkHalfTan = 0.83909965f;
        /// <summary>
        /// Cap on brink rows; it is applied after MinBrinkRows, so that setting cannot raise the
        /// count past it.
        /// </summary>
        const int MaxBrinkRows = 16;
        /// <summary>
        /// Samples per brink row in LanePath: row times come from every BrinkSubSteps-th sample,
        /// and the samples in between only refine timing and interpolation.
        /// </summary>
        const int BrinkSubSteps = 16;
        /// <summary>
        /// Halvings in MakeBrink's curvature bisection; 32 steps shrink the bracket far below float
        /// resolution.
        /// </summary>
        const int BisectionSteps = 32;
        /// <summary>
        /// Apron row budget: the behind rows, the rows below the landing and the landing row itself
        /// stay within it together.
        /// </summary>
        const int MaxApronRows = 24;
        /// <summary>
        /// Longest time between generated rows after the brink, and the step used when no column
        /// moves faster than Epsilon.
        /// </summary>
        const float MaxExtraRowTime = 0.15f;
        /// <summary>
        /// MaxImpacts and ImpactSpacing bound the splash sites WriteLaneSheet keeps: at most six,
        /// each at least 1.5 from every stronger site already kept.
        /// </summary>
        const int MaxImpacts = 6;
        const float ImpactSpacing = 1.5f;
        /// <summary>
        /// Fraction of the apron's side extent held at full mound height before the feather starts;
        /// 0.35 of a 2 m side leaves 0.7 m flat.
        /// </summary>
        const float MoundPlateau = 0.35f;
        /// <summary>
        /// ScanRun probes the course every LaneScanStep, with at most MaxLaneScan probes (100 m)
        /// however large Reach is.
        /// </summary>
        const float LaneScanStep = 0.25f;
        const int MaxLaneScan = 400;
        const float MinLaneAlong = 0.5f;
        public const float WetJump = 0.5f;
        /// <summary>
        /// How far along the course ScanRun keeps looking for water to begin before it gives up,
        /// unless hidden water widens that window.
        /// </summary>
        const float MaxRunPad = 1.5f;
        const float LandingMargin = 0.25f;
        /// <summary>
        /// Half the baseline of FaceSlope's central difference, and the height slack allowed when a
        /// column arrives over a joint.
        /// </summary>
        const float LedgeReach = 0.05f;
        const float WallDrag = 0.25f;
        const int BankCells = 3;
        const float VisibleDepth = 0.05f;
        /// <summary>
        /// Radius around the last joint's strip point inside which hidden water counts for a
        /// grounded column; also the most extra scan window hidden water can add.
        /// </summary>
        const float HiddenRunPad = 1.42f;
        /// <summary>
        /// LaneRise and LaneRiseSlope bound how much a traced column may climb in one step before
        /// it tunnels: 0.002 plus 0.2 times the step's horizontal travel, so 0.006 for a 0.02 step.
        /// </summary>
        const float LaneRise = 0.002f;
        const float LaneRiseSlope = 0.2f;
        /// <summary>
        /// An airborne row is lifted onto the ground only when it lies no more than this far below
        /// ground plus clearance; rows deeper than that keep their traced height.
        /// </summary>
        const float MaxGroundLift = 1.5f;
        /// <summary>
        /// Bisection steps FitThrow takes between MinThrowSpeed and the wanted speed.
        /// </summary>
        const int ThrowFitSteps = 12;
        /// <summary>
        /// Trace time limit per column, shared by all its segments; with the default TraceStep of
        /// 0.01 this allows 3000 steps.
        /// </summary>
        const float MaxLaneTime = 30f;
        /// <summary>
        /// Slowest sink speed used to time the drop from the landing level to the submerged end, so
        /// a slow landing still sinks in finite time.
        /// </summary>
        const float MinSinkSpeed = 1f;
        /// <summary>
        /// Column modes: LaneFollow rides the precomputed LanePath; LaneBuried and LaneTunnel
        /// integrate freely and collide with the strip alone; LaneTrace integrates freely and
        /// collides with both the real ground and the strip.
        /// </summary>
        const byte LaneFollow = 0;
        const byte LaneBuried = 1;
        const byte LaneTrace = 2;
        const byte LaneTunnel = 3;
        /// <summary>
        /// Bisection steps ScanRun uses to place where a run of water begins or ends between two
        /// probes.
        /// </summary>
        const int RunEdgeSteps = 12;
        /// <summary>
        /// Hard cap on candidate row times before they are thinned to the row budget.
        /// </summary>
        const int MaxNaturalRows = 8192;
        /// <summary>
        /// A straight-on run shorter than this sends CrossFoot on to try the foot's end, with the
        /// short run kept as a spare.
        /// </summary>
        const float MinRun = 0.5f;
        /// <summary>
        /// Inset trimmed from each end of a run in ScanRun, and the distance BendTo stops short of
        /// a target.
        /// </summary>
        const float RunInset = 0.1f;
        /// <summary>
        /// SnapWet probes SnapSteps times at SnapStep intervals on each side, so it reaches 0.5
        /// either way.
        /// </summary>
        const float SnapStep = 0.02f;
        const int SnapSteps = 25;
        /// <summary>
        /// Slack on the across-order bounds in OrderLandings; a landing within it of its bounds is
        /// left alone.
        /// </summary>
        const float OrderTolerance = 0.05f;
        /// <summary>
        /// A re-trace in OrderLandings is kept unless it dips at least this much deeper into dry
        /// ground than the trace it replaces.
        /// </summary>
        const float BuriedTolerance = 0.05f;
        /// <summary>
        /// ApronLineSteps sets the search resolution along the line between two apron neighbours;
        /// ApronLineChecks sets how many samples, ends included, ApronLineWet tests on a line.
        /// </summary>
        const int ApronLineSteps = 64;
        const int ApronLineChecks = 8;
        /// <summary>
        /// These instances are handed out by SettingsFor and used whenever no settings are passed,
        /// so they are shared across calls; Copy gives an instance that can be changed without
        /// touching them.
        /// </summary>
        static readonly Settings DefaultSettings = new Settings();
        static readonly Settings LavaSettings = Settings.Lava();
        /// <summary>
        /// Tunable parameters. Most are range-checked or replaced with a fallback where they are
        /// read, so non-finite values do not reach the trace. The apron mound fields default to
        /// zero, which leaves the default apron flat.
        /// </summary>
        public sealed class Settings
        {
            public float Gravity = 9.81f;
            public float MinLipSpeed = 0.8f;
            public float MaxLipSpeed = 4f;
            public float ThrowScale = 1f;
            public float MinThrowSpeed = 0.3f;
            public float BrinkScale = 1.5f;
            public float MinBrinkRadius = 0.3f;
            public float MaxBrinkRadius = 0.8f;
            public float BrinkRowTurn = 12f;
            public int MinBrinkRows = 4;
            public float LeadIn = 0.6f;
            public float LeadInLift = 0.02f;
            public float RowSpacing = 0.35f;
            public int MaxRows = 80;
            public int MaxColumnSegments = 48;
            public float SubmergeDepth = 0.4f;
            public float TrailingTrim = 0.95f;
            public float VeilOffsetStart = 0.06f;
            public float VeilOffsetEnd = 0.3f;
            public float SlopeClearance = 0.15f;
            public bool LandWhereShown = true;
            public float SlopeLift = 0.05f;
            public float ApronLift = 0.02f;
            public float ApronBehind = 0.5f;
            public float ApronBaseLength = 1.5f;
            public float ApronLengthPerDrop = 0.25f;
            public float MinApronLength = 2f;
            public float MaxApronLength = 5f;
            public float ApronRowSpacing = 0.5f;
            public float ApronDriftBase = 0.5f;
            public float ApronDriftPerDrop = 0.07f;
            public float MinApronDrift = 0.6f;
            public float MaxApronDrift = 1.2f;
            public float ApronMoundBase;
            public float ApronMoundPerDrop;
            public float ApronMoundMax;
            public float ApronSink;
            public float TraceColumnSpacing = 0.6f;
            public float TraceStep = 0.01f;
            public float GroundClearance = 0.12f;
            public float ContactDrag = 0.14f;
            public float CarrySpeed = 1f;
            public float ImpactCarry = 0.25f;
            public float ContactFoamDecay = 0.45f;
            public float MaxClimb = 1f;
            public float ClimbTolerance = 0.05f;
            public float ShoreReach = 0.25f;
            public int MaxTraceRows = 128;
            public int LagSmoothing = 4;
            public float RockThroughDepth = 0.5f;
            public float ImpactSpeed = 1.5f;
            /// <summary>
            /// Lava variant: slower and shorter throws, much heavier contact drag, water never
            /// hidden under ground, shorter and narrower aprons, and a raised mound with a sink.
            /// </summary>
            public static Settings Lava()
            {
                return new Settings
                {
                    MinLipSpeed = LaneRiseSlope,
                    MaxLipSpeed = 2.5f,
                    MinThrowSpeed = MaxExtraRowTime,
                    MinBrinkRadius = 0.5f,
                    LeadIn = 0.3f,
                    LeadInLift = 0.01f,
                    SlopeClearance = LaneRiseSlope,
                    LandWhereShown = false,
                    ContactDrag = 3f,
                    CarrySpeed = 0.4f,
                    ImpactCarry = RunInset,
                    TrailingTrim = 0.5f,
                    ApronBaseLength = 1f,
                    ApronLengthPerDrop = MaxExtraRowTime,
                    MinApronLength = 1.5f,
                    MaxApronLength = 3.5f,
                    ApronDriftBase = 0.3f,
                    ApronDriftPerDrop = 0.03f,
                    MinApronDrift = 0.25f,
                    MaxApronDrift = 0.6f,
                    ApronMoundBase = 0.12f,
                    ApronMoundPerDrop = 0.025f,
                    ApronMoundMax = 0.35f,
                    ApronSink = 0.06f
                };
            }
            /// <summary>
            /// Shallow copy; every field is a value type, so the copy is fully independent.
            /// </summary>
            public Settings Copy() { return (Settings)MemberwiseClone(); }
        }
        /// <summary>
        /// Output of Build: vertex streams for two sheet layers of Rows×Columns vertices followed
        /// by the apron grid from ApronStart, index lists per part, per-row summaries, and landing
        /// data. An empty result has no vertices and Rows 0.
        /// </summary>
        public sealed class Result
        {
            public List<Float3> Positions { get; }
            public List<Float3> Normals { get; }
            public List<Float4> Tangents { get; }
            public List<Float4> Uv0 { get; }
            public List<Float4> Uv1 { get; }
            public List<Float4> Uv2 { get; }
            public List<Float4> Uv3 { get; }
            public List<Float4> Uv4 { get; }
            public List<int> CoreIndices { get; }
            public List<int> VeilIndices { get; }
            public List<int> ApronIndices { get; }
            /// <summary>
            /// One entry per sheet row: the midpoint of the row's first and last column, its time,
            /// its drop below the lip and the middle column's normal.
            /// </summary>
            public List<Float3> RowCentres { get; }
            public List<float> RowTimes { get; }
            public List<float> RowDrops { get; }
            public List<Float3> RowNormals { get; }
            public int Rows { get; internal set; }
            public int LipRow { get; internal set; }
            public int BrinkEndRow { get; internal set; }
            public int Columns { get; internal set; }
            /// <summary>
            /// Vertices per sheet layer; the veil layer starts at this offset, and the apron at
            /// ApronStart, twice this.
            /// </summary>
            public int LayerVertexCount { get { return Rows * Columns; } }
            public int ApronStart { get; internal set; }
            public int ApronRows { get; internal set; }
            public int ApronColumns { get; internal set; }
            public float ApronLength { get; internal set; }
            public float ApronBehind { get; internal set; }
            public float BrinkRadius { get; internal set; }
            public float BrinkSetback { get; internal set; }
            public float BrinkTime { get; internal set; }
            public Float3 Landing { get; internal set; }
            public float LandingHalfWidth { get; internal set; }
            public float LandingShift { get; internal set; }
            public float LandingDistance { get; internal set; }
            public float LandingTime { get; internal set; }
            public float TotalTime { get; internal set; }
            public float LipSpeed { get; internal set; }
            public Float3 Direction { get; internal set; }
            public Float3 Across { get; internal set; }
            public float TotalDrop { get; internal set; }
            public bool Traced { get; internal set; }
            public float ColumnSpacing { get; internal set; }
            /// <summary>
            /// Each column's landing in plan at its landing water level; the Landing fields are
            /// means and spreads of these.
            /// </summary>
            public Float3[] ColumnLandings { get; internal set; }
            public int ClampedColumns { get; internal set; }
            public int FallbackColumns { get; internal set; }
            public bool SpannedByChain { get; internal set; }
            /// <summary>
            /// Splash sites: x, y, z of the impact and its downward or contact speed in w,
            /// strongest first.
            /// </summary>
            public List<Float4> Impacts { get; }
            /// <summary>
            /// Capacities are sizing hints only; the lists grow past them.
            /// </summary>
            internal Result(int vertexCapacity, int indexCapacity, int rows)
            {
                Positions = new List<Float3>(vertexCapacity);
                Normals = new List<Float3>(vertexCapacity);
                Tangents = new List<Float4>(vertexCapacity);
                Uv0 = new List<Float4>(vertexCapacity);
                Uv1 = new List<Float4>(vertexCapacity);
                Uv2 = new List<Float4>(vertexCapacity);
                Uv3 = new List<Float4>(vertexCapacity);
                Uv4 = new List<Float4>();
                Impacts = new List<Float4>();
                CoreIndices = new List<int>(indexCapacity);
                VeilIndices = new List<int>(indexCapacity);
                ApronIndices = new List<int>();
                RowCentres = new List<Float3>(rows);
                RowTimes = new List<float>(rows);
                RowDrops = new List<float>(rows);
                RowNormals = new List<Float3>(rows);
            }
        }
        /// <summary>
        /// The lip's brink: a circular arc of Radius joined to the throw parabola x = Setback +
        /// Rho0·slope, drop = ½·Rho0·slope², where Rho0 is v0²/g. JoinHalfTan, JoinSlope and
        /// JoinDrop give the half-angle tangent, slope and drop where arc meets parabola;
        /// EndHalfTan and EndSlope give the point where brink rows stop; Rows is how many sheet
        /// rows the brink spans.
        /// </summary>
        readonly struct Brink
        {
            public readonly float Radius, Rho0, Setback, JoinHalfTan, JoinSlope, JoinDrop,
                EndHalfTan, EndSlope;
            public readonly int Rows;
            public Brink(float radius, float rho0, float setback, float joinHalfTan, float joinSlope,
                float joinDrop, float endHalfTan, float endSlope, int rows)
            {
                Radius = radius; Rho0 = rho0; Setback = setback; JoinHalfTan = joinHalfTan;
                JoinSlope = joinSlope; JoinDrop = joinDrop; EndHalfTan = endHalfTan;
                EndSlope = endSlope; Rows = rows;
            }
        }
        /// <summary>
        /// One trace column laid down the drape. It holds per-row plan points X, Z, heights H, row
        /// normals NX, NZ, downstream directions LX, LZ, and a slope flag per segment. Positions
        /// along it are given as rho, a fractional row index. CX, CZ, TX, TZ are the strip's centre
        /// line and across directions, the same arrays for every column.
        /// </summary>
        sealed class StripLane
        {
            public Float3 Top, Bottom;
            public float[] X, Z, H, NX, NZ, LX, LZ;
            /// <summary>
            /// Cache for the nearest-water search CrossFoot makes past the foot; it lives on the
            /// strip, so it survives re-traces of the same column.
            /// </summary>
            public bool NearestSearched, HasNearest;
            public float NearestX, NearestZ;
            public bool[] Slope;
            /// <summary>
            /// Extra height over the strip's first row only: OnStrip ramps it from 0 at rho 0 to
            /// Lift at rho 1 and holds it beyond.
            /// </summary>
            public float Lift;
            public float[] CX, CZ, TX, TZ;
            public int[] Joints = Array.Empty<int>();
            /// <summary>
            /// Index of the foot row, the strip's last.
            /// </summary>
            public int Last { get { return X.Length - 1; } }
            public float FootY { get { return Bottom.Y; } }
            /// <summary>
            /// False at and past the foot; a negative rho reads the first segment's flag.
            /// </summary>
            public bool SlopeAt(float rho)
            {
                return rho < Last && Slope[Math.Max(0, (int)rho)];
            }
            public float OnStrip(float rho)
            {
                return Height(rho) + Lift * Clamp(rho, 0f, 1f);
            }
            public void Point(float rho, out float px, out float pz)
            {
                int cell = Math.Max(0, Math.Min(Last - 1, (int)rho));
                float f = Clamp(rho - cell, 0f, 1f);
                px = X[cell] + (X[cell + 1] - X[cell]) * f;
                pz = Z[cell] + (Z[cell + 1] - Z[cell]) * f;
            }
            /// <summary>
            /// The point at rho lying across metres from the strip's centre line along the
            /// interpolated across direction; airborne columns use this to keep their own offset
            /// instead of following their polyline. A vanishing interpolated tangent falls back to
            /// the cell's first tangent.
            /// </summary>
            public void Free(float rho, float across, out float px, out float pz)
            {
                int cell = Math.Max(0, Math.Min(Last - 1, (int)rho));
                float f = Clamp(rho - cell, 0f, 1f);
                float tx = TX[cell] + (TX[cell + 1] - TX[cell]) * f;
                float tz = TZ[cell] + (TZ[cell + 1] - TZ[cell]) * f;
                float length = (float)Math.Sqrt(tx * tx + tz * tz);
                tx = length > 1e-6f ? tx / length : TX[cell];
                tz = length > 1e-6f ? tz / length : TZ[cell];
                px = CX[cell] + (CX[cell + 1] - CX[cell]) * f + tx * across;
                pz = CZ[cell] + (CZ[cell + 1] - CZ[cell]) * f + tz * across;
            }
            /// <summary>
            /// Inverse of Free: the signed offset of (px, pz) from the centre line at rho along the
            /// normalised across direction, or 0 when that direction vanishes.
            /// </summary>
            public float AcrossOf(float rho, float px, float pz)
            {
                Free(rho, 0f, out float cx, out float cz);
                int cell = Math.Max(0, Math.Min(Last - 1, (int)rho));
                float f = Clamp(rho - cell, 0f, 1f);
                float tx = TX[cell] + (TX[cell + 1] - TX[cell]) * f;
                float tz = TZ[cell] + (TZ[cell + 1] - TZ[cell]) * f;
                float length = (float)Math.Sqrt(tx * tx + tz * tz);
                if (!(length > 1e-6f)) return 0f;
                return ((px - cx) * tx + (pz - cz) * tz) / length;
            }
            /// <summary>
            /// Signed distance of a plan point past row r's line, measured along that row's normal:
            /// negative upstream, positive downstream.
            /// </summary>
            public float Past(int r, float px, float pz)
            {
                return (px - X[r]) * NX[r] + (pz - Z[r]) * NZ[r];
            }
            /// <summary>
            /// Fractional row of a plan point, starting from hint: it steps back while the point is
            /// upstream of row r and forward while it is past row r+1, then interpolates between
            /// the two signed distances. Example: 0.3 past row 4 and 0.1 short of row 5 gives 4 +
            /// 0.3/0.4 = 4.75. Points at or past the foot return Last.
            /// </summary>
            public float Row(float px, float pz, float hint)
            {
                int r = Math.Max(0, Math.Min(Last, (int)hint));
                while (r > 0 && Past(r, px, pz) < 0f) r--;
                while (r < Last && Past(r + 1, px, pz) >= 0f) r++;
                if (r >= Last) return Last;
                float before = Past(r, px, pz);
                // A point lying on row r, or not past it after the backward walk stopped at row 0,
                // returns r itself.
                if (!(before > 0f)) return r;
                float after = Past(r + 1, px, pz);
                return r + Clamp(before / (before - after), 0f, 1f);
            }
            public float Height(float rho)
            {
                int cell = Math.Max(0, Math.Min(Last - 1, (int)rho));
                float f = Clamp(rho - cell, 0f, 1f);
                return H[cell] + (H[cell + 1] - H[cell]) * f;
            }
            /// <summary>
            /// Walks distance in plan down the polyline from rho, stepping over segments no longer
            /// than Epsilon; distance left over after the foot continues straight along the foot's
            /// downstream direction. reached is the fractional row, capped at Last, and (dx, dz) is
            /// the unit direction of the segment walked.
            /// </summary>
            public void Walk(float rho, float distance, out float reached, out float px, out float pz,
                out float dx, out float dz)
            {
                int cell = Math.Max(0, Math.Min(Last, (int)rho));
                float f = cell < Last ? Clamp(rho - cell, 0f, 1f) : 0f;
                float left = Math.Max(0f, distance);
                while (cell < Last)
                {
                    float ex = X[cell + 1] - X[cell];
                    float ez = Z[cell + 1] - Z[cell];
                    float length = (float)Math.Sqrt(ex * ex + ez * ez);
                    // Distance left in the current cell, from the fractional start f to the cell's
                    // end.
                    float remaining = length * (1f - f);
                    if (length <= Epsilon || left >= remaining)
                    {
                        left -= length > Epsilon ? remaining : 0f;
                        cell++;
                        f = 0f;
                    }
                    else
                    {
                        f += left / length;
                        reached = cell + f;
                        px = X[cell] + ex * f;
                        pz = Z[cell] + ez * f;
                        dx = ex / length;
                        dz = ez / length;
                        return;
                    }
                }
                reached = Last;
                dx = LX[Last];
                dz = LZ[Last];
                px = X[Last] + dx * left;
                pz = Z[Last] + dz * left;
            }
            public void Direction(float rho, out float dx, out float dz)
            {
                int r = Math.Max(0, Math.Min(Last, (int)rho));
                dx = LX[r];
                dz = LZ[r];
            }
        }
        /// <summary>
        /// A column's final course, parameterised by x, the distance travelled along it: S holds
        /// each course point's x, PX and PZ its plan position, PR its strip row. The run fields
        /// copy the water run found past the foot. Aproned marks a column that found its water
        /// without bending toward a target or falling back.
        /// </summary>
        sealed class Lane
        {
            public Float3 Top;
            public StripLane Strip;
            public float[] PX, PZ, PR, S;
            public float FootX;
            public float[] Run, RunX;
            public float RunStart, RunEnd, GapEnd, LandLimit;
            public bool Fallback, Bent;
            public bool Aproned { get { return !Fallback && !Bent; } }
            /// <summary>
            /// Strip surface height under the course at x: the height at the interpolated strip row
            /// before the foot, the foot's height from the foot up to GapEnd, and NaN beyond, which
            /// WriteLaneSheet reads as not riding a face. A NaN x also gives NaN.
            /// </summary>
            public float Drape(float x)
            {
                if (!(x <= FootX)) return !(x <= GapEnd) ? float.NaN : Strip.FootY;
                int i = Segment(x);
                float span = S[i + 1] - S[i];
                float f = span > 1e-9f ? Clamp((x - S[i]) / span, 0f, 1f) : 1f;
                return Strip.Height(PR[i] + (PR[i + 1] - PR[i]) * f);
            }
            /// <summary>
            /// Binary search for the course segment holding x; x before the first point uses
            /// segment 0, and x at or past the last uses the final segment, so Locate extrapolates
            /// along it.
            /// </summary>
            int Segment(float x)
            {
                int last = S.Length - 1;
                if (x >= S[last]) return last - 1;
                if (!(x > S[0])) return 0;
                int lo = 0, hi = last;
                while (hi - lo > 1)
                {
                    int mid = (lo + hi) / 2;
                    if (S[mid] <= x) lo = mid; else hi = mid;
                }
                return lo;
            }
            public Float3 At(float x, float y)
            {
                Locate(x, out float px, out float pz, out _, out _);
                return new Float3(px, y, pz);
            }
            /// <summary>
            /// Plan point and unit direction at x; f is not clamped, so x past the last course
            /// point continues along the final segment.
            /// </summary>
            public void Locate(float x, out float px, out float pz, out float dx, out float dz)
            {
                int i = Segment(x);
                float span = S[i + 1] - S[i];
                float ex = PX[i + 1] - PX[i], ez = PZ[i + 1] - PZ[i];
                float length = (float)Math.Sqrt(ex * ex + ez * ez);
                dx = length > 1e-9f ? ex / length : 0f;
                dz = length > 1e-9f ? ez / length : 0f;
                float f = span > 1e-9f ? (x - S[i]) / span : 0f;
                px = PX[i] + ex * f;
                pz = PZ[i] + ez * f;
            }
            /// <summary>
            /// Water level at x: the live sample at the course point, else the run's recorded
            /// level; NaN off the run.
            /// </summary>
            public float Water(float x, LaneTuning tuning)
            {
                Locate(x, out float px, out float pz, out _, out _);
                return RunWater(tuning, RunX, Run, x, px, pz);
            }
            /// <summary>
            /// Like Water but without the recorded fallback: only water actually present at the
            /// course point counts, and only on the run with Epsilon slack.
            /// </summary>
            public float DrawnWater(float x, LaneTuning tuning)
            {
                if (Run == null || !(x >= RunStart - Epsilon) || x > RunEnd + Epsilon) return float.NaN;
                Locate(x, out float px, out float pz, out _, out _);
                return tuning.WaterAt(px, pz);
            }
        }
        /// <summary>
        /// Precomputed brink and throw for one lip speed. The brink is sampled Rows×BrinkSubSteps
        /// times in half-angle tangent, with time accumulated from each chord over the mean of its
        /// end speeds; after BrinkTime the path carries on as the plain parabola.
        /// </summary>
        sealed class LanePath
        {
            public readonly float Speed0;
            public readonly Brink Shape;
            public readonly float[] X, Drop, Time;
            public readonly float BrinkTime, TauStart;
            readonly float g;
            public LanePath(float v, float gravity, Settings s, float rowSpacing)
            {
                Speed0 = v;
                g = gravity;
                Shape = MakeBrink(v, gravity, s, rowSpacing, true);
                int samples = Shape.Rows * BrinkSubSteps;
                X = new float[samples + 1];
                Drop = new float[samples + 1];
                Time = new float[samples + 1];
                float time = 0f;
                float lastSpeed = Speed(v, 0f, gravity);
                for (int i = 1; i <= samples; i++)
                {
                    // The last sample uses EndHalfTan exactly, so BrinkTime ends on the brink's
                    // end point.
                    float u = i == samples ? Shape.EndHalfTan : Shape.EndHalfTan * ((float)i / samples);
                    BrinkPoint(in Shape, u, out float x, out float dy, out _, out _);
                    float length = Length(x - X[i - 1], dy - Drop[i - 1]);
                    float speed = Speed(v, dy, gravity);
                    // Trapezoid timing: each sample's duration is its chord length over the
                    // average of the speeds at both ends, each speed being sqrt(v² + 2g·drop) from
                    // Speed.
                    time += length / (0.5f * (lastSpeed + speed));
                    X[i] = x;
                    Drop[i] = dy;
                    Time[i] = time;
                    lastSpeed = speed;
                }
                BrinkTime = time;
                // Projectile time at which the parabola's slope g·τ/v reaches EndSlope, so At
                // continues the parabola exactly where the brink stops.
                TauStart = v * Shape.EndSlope / gravity;
            }
            /// <summary>
            /// Position and velocity at time t after the lip: within the brink, interpolated
            /// between samples; after it, x = Setback + v·τ and drop = ½·g·τ² with τ = TauStart +
            /// (t − BrinkTime). Negative t clamps to the lip.
            /// </summary>
            public void At(float t, out float x, out float drop, out float vx, out float vy)
            {
                if (t <= BrinkTime && Time.Length > 1)
                {
                    int lo = 0, hi = Time.Length - 1;
                    while (hi - lo > 1)
                    {
                        int mid = (lo + hi) / 2;
                        if (Time[mid] <= t) lo = mid; else hi = mid;
                    }
                    float span = Time[hi] - Time[lo];
                    float f = span > 1e-9f ? Clamp((t - Time[lo]) / span, 0f, 1f) : 1f;
                    x = X[lo] + (X[hi] - X[lo]) * f;
                    drop = Drop[lo] + (Drop[hi] - Drop[lo]) * f;
                    // Velocity is the chord slope of the sample span; vy is negative while
                    // dropping.
                    vx = span > 1e-9f ? (X[hi] - X[lo]) / span : Speed0;
                    vy = span > 1e-9f ? -(Drop[hi] - Drop[lo]) / span : 0f;
                    return;
                }
                float tau = TauStart + (t - BrinkTime);
                x = Shape.Setback + Speed0 * tau;
                drop = 0.5f * g * tau * tau;
                vx = Speed0;
                vy = -g * tau;
            }
        }
        /// <summary>
        /// A column's recorded trace: sample i of X, Y, Speed, Foam, PX, PZ and R is taken at time
        /// i·Step, which At depends on. After the samples come the landing at LandTime and a
        /// straight sink to EndY by EndTime.
        /// </summary>
        sealed class LaneRun
        {
            public float Step;
            /// <summary>
            /// MetY is the height at which the column met the water, LandLevel the water level
            /// there, and LandY is MetY held between that level and the submerged floor.
            /// </summary>
            public float LandX, LandY, MetY, LandLevel, LandTime, LandSpeed;
            public float EndY, EndTime, EndX;
            public bool Deviated, Clamped;
            public readonly List<float> X = new List<float>();
            public readonly List<float> Y = new List<float>();
            public readonly List<float> Speed = new List<float>();
            public readonly List<float> Foam = new List<float>();
            public readonly List<float> PX = new List<float>();
            public readonly List<float> PZ = new List<float>();
            public readonly List<float> R = new List<float>();
            public readonly List<Float4> Impacts = new List<Float4>();
            public float FootTime = float.PositiveInfinity;
            /// <summary>
            /// Samples the run at time t: linearly between recorded samples, then toward the
            /// landing between the last sample and LandTime, then along a straight sink from
            /// (LandX, LandY) to (EndX, EndY), then held at the end. Once landed, foam is 0 and
            /// speed stays LandSpeed.
            /// </summary>
            public void At(float t, out float x, out float y, out float speed, out float foam)
            {
                int last = X.Count - 1;
                if (t >= EndTime)
                {
                    x = EndX; y = EndY; speed = LandSpeed; foam = 0f;
                    return;
                }
                if (t >= LandTime)
                {
                    // Example: LandTime 1.0, EndTime 1.1 and t = 1.05 give sink 0.5, halfway
                    // between the landing and end heights.
                    float sink = EndTime > LandTime ? Clamp((t - LandTime) / (EndTime - LandTime), 0f, 1f) : 1f;
                    x = LandX + (EndX - LandX) * sink;
                    y = LandY + (EndY - LandY) * sink;
                    speed = LandSpeed;
                    foam = 0f;
                    return;
                }
                float sample = t > 0f ? t / Step : 0f;
                int i = Math.Max(0, Math.Min(last, (int)Math.Floor(sample)));
                if (i >= last)
                {
                    float lastTime = last * Step;
                    float f = LandTime > lastTime ? Clamp((t - lastTime) / (LandTime - lastTime), 0f, 1f) : 1f;
                    x = X[last] + (LandX - X[last]) * f;
                    y = Y[last] + (LandY - Y[last]) * f;
                    speed = Speed[last] + (LandSpeed - Speed[last]) * f;
                    foam = Foam[last];
                    return;
                }
                float along = Clamp(sample - i, 0f, 1f);
                x = X[i] + (X[i + 1] - X[i]) * along;
                y = Y[i] + (Y[i + 1] - Y[i]) * along;
                speed = Speed[i] + (Speed[i + 1] - Speed[i]) * along;
                foam = Foam[i] + (Foam[i + 1] - Foam[i]) * along;
            }
        }
        /// <summary>
        /// Settings resolved once per build, with fallbacks put in for bad values, plus the ground,
        /// lower water, heading D and Reach used by every column's trace.
        /// </summary>
        sealed class LaneTuning
        {
            public float G, Step, Clearance, SlopeClearance, Drag, CarrySpeed, Carry, Decay;
            public float Climb, ClimbTolerance, Submerge, ImpactSpeed, ShoreReach;
            public FallGround Ground;
            public bool Shown;
            public Float3 D;
            public FallWater Water;
            public float Reach;
            public float WaterAt(float x, float z)
            {
                return Water == null ? float.NaN : Water.Sample(x, z);
            }
            // The water that reads open: where the ground stands within VisibleDepth of the
            // surface the water is hidden under it.
            public float OpenWaterAt(float x, float z, out bool hidden)
            {
                float water = WaterAt(x, z);
                hidden = false;
                // Without ground, or with LandWhereShown off, every water sample counts as open;
                // where ground is given but does not cover the point, nothing does.
                if (float.IsNaN(water) || Ground == null || !Shown) return water;
                if (!Ground.Covers(x, z)) return float.NaN;
                float ground = Ground.Sample(x, z);
                hidden = ground > water - VisibleDepth;
                return !hidden ? water : float.NaN;
            }
        }
        /// <summary>
        /// Mutable state of one column's trace: step index K, distance X along the course, plan
        /// point (PX, PZ), strip row R, heading (UX, UZ), height, velocity, mode and flags. T0, X0,
        /// R0, Y0 and A fix where the current segment's throw began; the Foot, Bend and Run fields
        /// describe the course and the water found past the strip's foot. Clone lets FitThrow try
        /// throws without disturbing the real state.
        /// </summary>
        sealed class ColumnState
        {
            public int K;
            public float X, PX, PZ, R, UX, UZ, Y, Vx, Vy, Foam;
            public byte Mode;
            public bool OnGround;
            public float LastSlope;
            public bool Deviated, Clamped, InBank, OnStrip;
            public float StripGap, StripAt, LedgeImpact;
            public int Joint;
            public float T0, X0, R0, Y0, A;
            public bool PastFoot;
            public float FootX, FootPX, FootPZ, FUX, FUZ, BendX, OnPX, OnPZ;
            public float[] Run, RunX;
            public float RunStart, RunEnd, GapEnd, LandLimit;
            public bool Fallback, Bent, HasTarget;
            public float TargetX, TargetZ;
            public float FootAt = float.NaN;
            public ColumnState Clone() { return (ColumnState)MemberwiseClone(); }
            /// <summary>
            /// Water level at course distance x, preferring the live sample and falling back to the
            /// recorded run; NaN off the run.
            /// </summary>
            public float Water(float x, LaneTuning tuning)
            {
                if (Run == null || !(x >= RunStart - Epsilon) || x > RunEnd + Epsilon) return float.NaN;
                OnCourse(x, out float px, out float pz);
                return RunWater(tuning, RunX, Run, x, px, pz);
            }
            /// <summary>
            /// Plan point at course distance x past the foot: a straight blend from the foot point
            /// to the bend point over [FootX, BendX], then straight on along (FUX, FUZ) from the
            /// bend point.
            /// </summary>
            public void OnCourse(float x, out float px, out float pz)
            {
                if (x <= BendX && BendX > FootX)
                {
                    float f = Clamp((x - FootX) / (BendX - FootX), 0f, 1f);
                    px = FootPX + (OnPX - FootPX) * f;
                    pz = FootPZ + (OnPZ - FootPZ) * f;
                    return;
                }
                px = OnPX + FUX * (x - BendX);
                pz = OnPZ + FUZ * (x - BendX);
            }
        }
        /// <summary>
        /// Returns one of the shared instances, not a copy.
        /// </summary>
        public static Settings SettingsFor(Liquid liquid)
        {
            return liquid == Liquid.Lava ? LavaSettings : DefaultSettings;
        }
        public static bool HasSheet(PlanVolumes.FallEmitter fall)
        {
            return fall != null && fall.HasDrape && fall.LowerWater != null;
        }
        // The emitter whose sheet is traced: a merged emitter stands in for the fall it holds.
        public static PlanVolumes.FallEmitter SheetOf(PlanVolumes.FallEmitter fall)
        {
            return fall == null || fall.Merged == null || !HasSheet(fall) ? fall : fall.Merged;
        }
        /// <summary>
        /// A fall absorbed into a chain that would otherwise have a sheet; Build gives it an empty
        /// result flagged SpannedByChain.
        /// </summary>
        public static bool IsSpannedByChain(PlanVolumes.FallEmitter fall)
        {
            return fall != null && fall.Absorbed && HasSheet(fall);
        }
        // Re-reads the lip and landing levels from the generation raster into uv3.z: the
        // sheet's vertices take the lip's slice, the apron's the pool's.
        public static void SetRasterSlices(Result sheet, FlowTexture raster, PlanVolumes.FallEmitter emitter)
        {
            // Without a raster, both slices read 0.
            if (sheet == null || emitter == null) return;
            float lip = raster != null ? raster.SliceAt(emitter.Lip.X, emitter.Lip.Y, emitter.Lip.Z) : 0f;
            float pool = raster != null
                ? raster.SliceAt(sheet.Landing.X, emitter.PoolLevel, sheet.Landing.Z) : 0f;
            for (int i = 0; i < sheet.Uv3.Count; i++)
            {
                Float4 w = sheet.Uv3[i];
                // Only z is replaced, so the foam in x is kept. The split depends on ApronStart
                // from WriteLaneApron, which needs a built result; with no apron ApronStart equals
                // the vertex count and every vertex takes the lip's slice.
                sheet.Uv3[i] = new Float4(w.X, w.Y, i >= sheet.ApronStart ? pool : lip, w.W);
            }
        }
        public static Result Build(PlanVolumes.FallEmitter emitter, Settings settings = null)
        {
            return Build(emitter, null, settings);
        }
        /// <summary>
        /// A null emitter throws, but other unusable input (no drape or lower water, an absorbed
        /// fall, or a non-finite pool level, approach speed, direction or drape joint) yields an
        /// empty result. Shape data are read from the merged emitter when there is one.
        /// </summary>
        public static Result Build(PlanVolumes.FallEmitter emitter, FallGround ground,
            Settings settings = null)
        {
            if (emitter == null) throw new ArgumentNullException("emitter");
            if (!HasSheet(emitter)) return new Result(0, 0, 0);
            // A fall absorbed into a chain has no sheet of its own.
            if (emitter.Absorbed) return new Result(0, 0, 0) { SpannedByChain = true };
            PlanVolumes.FallEmitter shape = SheetOf(emitter);
            if (!IsFinite(shape.PoolLevel) || !IsFinite(shape.ApproachSpeed) || !IsFinite(shape.Direction))
                return new Result(0, 0, 0);
            foreach (Float3 joint in shape.Drape)
                if (!IsFinite(joint)) return new Result(0, 0, 0);
            return BuildLanes(shape, ground, settings ?? DefaultSettings);
        }
        // The longest a lane may land downstream of the lip: the throw speed is at most
        // MaxLipSpeed times the throw scale, plus the largest brink radius.
        public static float MaxReach(float drop, Settings settings = null)
        {
            // Example with defaults: drop 3 gives h = 3.4 and a fall time of sqrt(2·3.4/9.81) ≈
            // 0.833 s; with vMax 4 the reach is about 0.8 + 3.33 = 4.13.
            Settings s = settings ?? DefaultSettings;
            float g = s.Gravity > Epsilon ? s.Gravity : 9.81f;
            float h = Math.Max(0f, drop) + Math.Max(0f, s.SubmergeDepth);
            float vMax = Math.Max(Math.Max(0f, s.MaxLipSpeed * s.ThrowScale),
                Math.Max(0.01f, s.MinThrowSpeed));
            float brink = IsFinite(s.MaxBrinkRadius) ? Math.Max(0f, Math.Max(s.MaxBrinkRadius, s.MinBrinkRadius)) : 0.8f;
            return brink + vMax * (float)Math.Sqrt((double)(2f * h / g));
        }
        /// <summary>
        /// Builds the brink for lip speed v0. a = v0²/g is the parabola's parameter, and the arc
        /// radius is BrinkScale·a clamped to [MinBrinkRadius, MaxBrinkRadius]. Only a radius larger
        /// than a gets an arc; otherwise the brink is pure parabola with zero setback. With withEnd
        /// false, only the join is returned, with no end or rows.
        /// </summary>
        static Brink MakeBrink(float v0, float g, Settings s, float rowSpacing, bool withEnd)
        {
            float a = v0 * v0 / g;
            float rMin = IsFinite(s.MinBrinkRadius) ? Math.Max(0.01f, s.MinBrinkRadius) : 0.3f;
            float rMax = IsFinite(s.MaxBrinkRadius)
                ? Math.Max(rMin, s.MaxBrinkRadius)
                : Math.Max(rMin, 0.8f);
            float radius = Clamp((IsFinite(s.BrinkScale) ? Math.Max(0f, s.BrinkScale) : 0f) * a, rMin, rMax);
            float v = 0f, cosPhi = 0f, sinPhi = 0f, h0 = 0f;
            // The join is where arc and parabola share slope and drop: with c the cosine of the
            // turn there, ½·a·tan² = R(1 − c) reduces to 2R·c² − a·c − a = 0, whose positive root
            // is taken. Example: v0 = 2 gives a ≈ 0.408, R = 0.612, c ≈ 0.768, join slope ≈ 0.835
            // and half-angle tangent ≈ 0.363.
            if (radius > a * 1.0001f)
            {
                float real = (a + (float)Math.Sqrt(a * a + 8f * radius * a)) / (4f * radius);
                real = Clamp(real, Epsilon, 1f);
                float cosJoin = (float)Math.Sqrt(Math.Max(0f, 1f - real * real));
                sinPhi = cosJoin / real;
                cosPhi = cosJoin / (1f + real);
                // Setback shifts the parabola so its x matches the arc's R·sinθ at the join; h0 is
                // the arc's drop R(1 − cosθ) there.
                v = radius * cosJoin - a * sinPhi;
                h0 = radius * cosJoin * cosPhi;
            }
            if (!withEnd) return new Brink(radius, a, v, cosPhi, sinPhi, h0, cosPhi, sinPhi, 0);
            // Target turn per row: BrinkRowTurn degrees, clamped to 1..45 and converted to
            // radians. radiusTheta is the curvature radius at which one RowSpacing of arc turns by
            // that much, 0.35 / 0.2094 ≈ 1.67 with defaults.
            float turn = (IsFinite(s.BrinkRowTurn) ? Clamp(s.BrinkRowTurn, 1f, 45f) : 12f) * 0.017453292f;
            float radiusTheta = rowSpacing / turn;
            float lipReal = 0f;
            // The parabola's curvature radius a·(1 + s²)^1.5 grows with slope s; the bisection
            // finds the half-angle tangent where it first reaches radiusTheta, past which rows
            // spaced by time turn no faster than the target. A parabola already that gentle at the
            // lip skips the search.
            if (a < radiusTheta)
            {
                float lo = 0f;
                float hi = MaxBrinkHalfTan;
                for (int i = 0; i < BisectionSteps; i++)
                {
                    float mid = 0.5f * (lo + hi);
                    float ratio = 2f * mid / (1f - mid * mid);
                    float curvature = 1f + ratio * ratio;
                    if (a * curvature * (float)Math.Sqrt(curvature) >= radiusTheta) hi = mid; else lo = mid;
                }
                lipReal = hi;
            }
            // The brink ends at the latest of the join, MinBrinkHalfTan and the curvature point.
            // Rows approximates the turn 2·atan(u) by 2u: endReal 0.4 at 12 degrees gives ceil(0.8
            // / 0.2094) = 4 rows.
            float endReal = Math.Max(cosPhi, Math.Max(MinBrinkHalfTan, lipReal));
            float endSlope = endReal <= cosPhi ? sinPhi : 2f * endReal / (1f - endReal * endReal);
            int rows = (int)Math.Ceiling(2f * endReal / turn);
            rows = Math.Max(Math.Max(1, s.MinBrinkRows), Math.Min(MaxBrinkRows, rows));
            rows = Math.Min(rows, MaxBrinkRows);
            return new Brink(radius, a, v, cosPhi, sinPhi, h0, endReal, endSlope, rows);
        }
        /// <summary>
        /// Point on the brink at half-angle tangent u. On the arc, x = R·sinθ and drop = R(1 −
        /// cosθ), written in u = tan(θ/2); past the join, the shifted parabola, with the slope held
        /// at EndSlope from EndHalfTan on. cosTurn and sinTurn are the turn's cosine and sine.
        /// </summary>
        static void BrinkPoint(in Brink brink, float u, out float x, out float dy,
            out float cosTurn, out float sinTurn)
        {
            float u2 = u * u;
            float denominator = 1f / (1f + u2);
            cosTurn = (1f - u2) * denominator;
            sinTurn = 2f * u * denominator;
            if (u <= brink.JoinHalfTan)
            {
                x = brink.Radius * sinTurn;
                dy = brink.Radius * (2f * u2 * denominator);
            }
            else
            {
                float slope = u >= brink.EndHalfTan ? brink.EndSlope : 2f * u / (1f - u2);
                x = brink.Setback + brink.Rho0 * slope;
                dy = 0.5f * brink.Rho0 * slope * slope;
            }
        }
        /// <summary>
        /// Gives every vertex, sheet and apron alike, a Uv2 of the lip centre's x, z and half
        /// width, and pads Uv3 with zeros for the apron vertices, which WriteLaneApron leaves
        /// without one; it must run after both writers.
        /// </summary>
        static void FillLip(Result result, Float3 lipCentre, float lipHalfWidth)
        {
            Float4 lip = new Float4(lipCentre.X, lipCentre.Z, lipHalfWidth, 0f);
            for (int i = 0; i < result.Positions.Count; i++) result.Uv2.Add(lip);
            while (result.Uv3.Count < result.Positions.Count) result.Uv3.Add(new Float4(0f, 0f, 0f, 0f));
        }
        // Traced columns are retimed so that each row's clock along the sheet is smoothed
        // across neighbouring columns; positions and speeds are resampled at the smoothed clock.
        static void Retime(Float3[] positions, float[] speeds, int rows, int columns,
            int lipRow, int[] endRow, bool[] traced, int passes)
        {
            // Nothing changes unless some column was traced, smoothing is on, and there are at
            // least three columns and two rows past the lip.
            bool anyTraced = false;
            for (int c = 0; c < columns; c++) anyTraced |= traced[c];
            if (!anyTraced || passes <= 0 || columns < 3 || rows - lipRow < 2) return;
            // clock holds each column's cumulative path length from the lip row; the lip and
            // lead-in rows stay at 0.
            float[] clock = new float[rows * columns];
            for (int r = lipRow + 1; r < rows; r++)
                for (int c = 0; c < columns; c++)
                {
                    int i = r * columns + c;
                    clock[i] = clock[i - columns] + Float3.Distance(positions[i - columns], positions[i]);
                }
            // Interpolation reads the original positions and speeds and writes into copies, so a
            // row already moved does not feed the rows after it.
            Float3[] positionSource = (Float3[])positions.Clone();
            float[] speedSource = (float[])speeds.Clone();
            float[] span = new float[columns];
            float[] row = new float[columns];
            float[] levelled = new float[columns];
            for (int r = lipRow + 1; r < rows; r++)
            {
                // span receives the row's clock smoothed across the columns that have not ended.
                SmoothRow(clock, span, row, r, columns, endRow, null, passes);
                for (int c = 0; c < columns; c++)
                {
                    if (!traced[c] || endRow[c] <= r) continue;
                    // The target length along the column never falls from one row to the next and
                    // never exceeds the column's total, so resampled rows keep their order.
                    // Example: raw clocks 2.0, 2.6, 2.0 on three joined columns smooth the middle
                    // one to (5.2 + 4.0)/4 = 2.3.
                    float level = Math.Max(levelled[c], Clamp(span[c], 0f, clock[(rows - 1) * columns + c]));
                    levelled[c] = level;
                    int high = r;
                    while (high > lipRow + 1 && clock[(high - 1) * columns + c] > level) high--;
                    int low;
                    for (low = high; low < rows - 1 && clock[low * columns + c] < level; low++) { }
                    int lo = (low - 1) * columns + c, hi = low * columns + c;
                    float span0 = clock[hi] - clock[lo];
                    float along = span0 > Epsilon ? Clamp((level - clock[lo]) / span0, 0f, 1f) : 1f;
                    int landing = r * columns + c;
                    positionSource[landing] = Float3.Lerp(positions[lo], positions[hi], along);
                    speedSource[landing] = speeds[lo] + (speeds[hi] - speeds[lo]) * along;
                }
            }
            Array.Copy(positionSource, positions, positions.Length);
            for (int r = lipRow + 1; r < rows; r++)
            {
                // Speeds are smoothed only among traced columns, then written back for every
                // column; untraced columns keep their own values, because SmoothRow leaves
                // non-joining entries as they are.
                SmoothRow(speedSource, span, row, r, columns, endRow, traced, passes);
                for (int c = 0; c < columns; c++) speeds[r * columns + c] = span[c];
            }
        }
        /// <summary>
        /// Runs passes of a 2:1:1 blend over row r into row, with next as scratch. Only columns
        /// whose endRow is past r, and that are flagged in only when it is given, take part, both
        /// as targets and as neighbours. Example: 0, 4, 0 all taking part become 1.33, 2, 1.33
        /// after one pass.
        /// </summary>
        static void SmoothRow(float[] source, float[] row, float[] next, int r, int columns, int[] endRow, bool[] only, int passes)
        {
            bool Joins(int g) { return endRow[g] > r && (only == null || only[g]); }
            for (int c = 0; c < columns; c++) row[c] = source[r * columns + c];
            for (int p = 0; p < passes; p++)
            {
                for (int c = 0; c < columns; c++)
                {
                    next[c] = row[c];
                    if (!Joins(c)) continue;
                    float sum = 2f * row[c];
                    float weight = 2f;
                    if (c > 0 && Joins(c - 1)) { sum += row[c - 1]; weight += 1f; }
                    if (c < columns - 1 && Joins(c + 1)) { sum += row[c + 1]; weight += 1f; }
                    next[c] = sum / weight;
                }
                Array.Copy(next, row, columns);
            }
        }
        // Height and slopes of the apron's mound: a quartic ramp along the lane ahead of
        // and behind the landing, feathered across beyond a flat plateau.
        static void MoundAt(float y, float offset, float behind, float ahead, float side, float height,
            out float rise, out float slopeAlong, out float slopeAcross)
        {
            // y is the distance along the lane from the landing, negative behind it. The ramp
            // falls as (1 − r²)² with r = |y|/scale, e.g. 0.5625 at half the reach, and the slopes
            // are its analytic derivative, −4r(1 − r²)/scale.
            float scale = y >= 0f ? ahead : behind;
            float ramp = scale > Epsilon ? Clamp(Math.Abs(y) / scale, 0f, 1f) : 1f;
            float rampSign = y >= 0f ? 1f : -1f;
            float plateau = side * MoundPlateau;
            float edge = side - plateau;
            // Across, full height holds out to MoundPlateau of side, then the same quartic falls
            // to 0 at side.
            float feather = edge > Epsilon ? Clamp((Math.Abs(offset) - plateau) / edge, 0f, 1f) : 1f;
            float featherSign = offset >= 0f ? 1f : -1f;
            float rampHeight = (1f - ramp * ramp) * (1f - ramp * ramp);
            float feathered = (1f - feather * feather) * (1f - feather * feather);
            float hPrime = scale > Epsilon && ramp < 1f ? -4f * ramp * (1f - ramp * ramp) * rampSign / scale : 0f;
            float gPrime = edge > Epsilon && feather > 0f && feather < 1f
                ? -4f * feather * (1f - feather * feather) * featherSign / edge : 0f;
            rise = height * rampHeight * feathered;
            slopeAlong = height * hPrime * feathered;
            slopeAcross = height * rampHeight * gPrime;
        }
        /// <summary>
        /// Energy conservation: the speed after dropping dy from v0; rises are ignored.
        /// </summary>
        static float Speed(float v0, float dy, float g)
        {
            return (float)Math.Sqrt(v0 * v0 + 2f * g * Math.Max(0f, dy));
        }
        static float Length(float dx, float dy)
        {
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        /// <summary>
        /// NaN clamps to min, because the first test fails for NaN.
        /// </summary>
        static float Clamp(float value, float min, float max)
        {
            return !(value >= min) ? min : (value > max ? max : value);
        }
        static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        static bool IsFinite(Float3 value)
        {
            return IsFinite(value.X) && IsFinite(value.Y) && IsFinite(value.Z);
        }
        // The lane's recorded water level at x, NaN off the recorded run.
        static float RunLevel(float[] xs, float[] run, float x)
        {
            if (run == null || xs == null || run.Length == 0 || !(x >= xs[0] - Epsilon) || x > xs[xs.Length - 1] + Epsilon)
                return float.NaN;
            if (run.Length == 1 || x <= xs[0]) return run[0];
            int i = 0, j = xs.Length - 1;
            while (j - i > 1)
            {
                int mid = (i + j) / 2;
                if (xs[mid] <= x) i = mid; else j = mid;
            }
            float span = xs[j] - xs[i];
            float f = span > 1e-9f ? Clamp((x - xs[i]) / span, 0f, 1f) : 1f;
            return run[i] + (run[j] - run[i]) * f;
        }
        /// <summary>
        /// Prefers the live water sample at the course point over the recorded level, but only
        /// within the recorded run.
        /// </summary>
        static float RunWater(LaneTuning tuning, float[] xs, float[] run, float x, float px, float pz)
        {
            if (run == null || xs == null || run.Length == 0 || !(x >= xs[0] - Epsilon) || x > xs[xs.Length - 1] + Epsilon)
                return float.NaN;
            float wet = tuning.WaterAt(px, pz);
            return !float.IsNaN(wet) ? wet : RunLevel(xs, run, x);
        }
        /// <summary>
        /// Main build: splits the drape into trace columns, traces each, orders their landings,
        /// samples all columns at common row times, smooths and corrects the grid, then writes the
        /// sheet, apron and lip data.
        /// </summary>
        static Result BuildLanes(PlanVolumes.FallEmitter emitter, FallGround ground, Settings s)
        {
            int stripColumns = emitter.DrapeColumns;
            int stripRows = emitter.DrapeRows;
            IReadOnlyList<Float3> drape = emitter.Drape;
            float g = s.Gravity > Epsilon ? s.Gravity : 9.81f;
            // Row 0 of the drape is the lip; its first and last joints fix the across direction in
            // plan.
            Float3 firstJoint = drape[0];
            Float3 lastJoint = drape[stripColumns - 1];
            Float3 across = new Float3(lastJoint.X - firstJoint.X, 0f, lastJoint.Z - firstJoint.Z).Normalized();
            Float3 heading = new Float3(emitter.Direction.X, 0f, emitter.Direction.Z).Normalized();
            if (heading.Equals(Float3.Zero)) heading = Float3.UnitX;
            if (across.Equals(Float3.Zero)) across = new Float3(heading.Z, 0f, -heading.X);
            // d is across turned a quarter in plan; it is flipped together with across when it
            // points against the heading, so d never points against it.
            Float3 d = new Float3(-across.Z, 0f, across.X);
            bool flipped = Float3.Dot(d, heading) < 0f;
            if (flipped) { across = -across; d = -d; }
            // For a unit horizontal across, up comes out as +Y.
            Float3 up = Float3.Cross(d, across).Normalized();
            // left and right follow the flip, so column 0 sits on the same side relative to d
            // however the drape was ordered.
            Float3 left = flipped ? lastJoint : firstJoint;
            Float3 right = flipped ? firstJoint : lastJoint;
            Float3 lipCentre = Float3.Lerp(left, right, 0.5f);
            float lipHalfWidth = 0.5f * Float3.Distance(left, right);
            // Drop from the lip centre to the pool, never negative.
            float drop = Math.Max(0f, lipCentre.Y - emitter.PoolLevel);
            // Example: 5 strip columns over a 4 m lip give 1 m per segment; with
            // TraceColumnSpacing 0.6 each is cut in 2, so there are 4·2 + 1 = 9 columns.
            int subdivision = ColumnSubdivision(stripColumns, lipHalfWidth, s);
            int columns = (stripColumns - 1) * subdivision + 1;
            // Each setting is resolved once with a fallback for non-finite values; Reach adds 2 to
            // MaxReach and bounds the water scans and course extensions.
            LaneTuning tuning = new LaneTuning
            {
                G = g,
                Step = IsFinite(s.TraceStep) ? Math.Max(0.001f, s.TraceStep) : 0.01f,
                Clearance = IsFinite(s.GroundClearance) ? Math.Max(0f, s.GroundClearance) : 0.12f,
                SlopeClearance = IsFinite(s.SlopeClearance) ? Math.Max(0f, s.SlopeClearance) : 0.15f,
                Drag = IsFinite(s.ContactDrag) ? Math.Max(0f, s.ContactDrag) : 0.14f,
                CarrySpeed = IsFinite(s.CarrySpeed) ? Math.Max(0f, s.CarrySpeed) : 1f,
                Carry = IsFinite(s.ImpactCarry) ? Clamp(s.ImpactCarry, 0f, 1f) : 0.25f,
                Decay = IsFinite(s.ContactFoamDecay) ? Math.Max(0.001f, s.ContactFoamDecay) : 0.45f,
                Climb = IsFinite(s.MaxClimb) ? Math.Max(0f, s.MaxClimb) : 1f,
                ClimbTolerance = IsFinite(s.ClimbTolerance) ? Math.Max(0f, s.ClimbTolerance) : 0.05f,
                Submerge = Math.Max(0f, s.SubmergeDepth),
                ImpactSpeed = IsFinite(s.ImpactSpeed) ? s.ImpactSpeed : 1.5f,
                ShoreReach = IsFinite(s.ShoreReach) ? Math.Max(0f, s.ShoreReach) : 0.25f,
                Ground = ground,
                Shown = s.LandWhereShown,
                D = d,
                Water = emitter.LowerWater,
                Reach = MaxReach(drop, s) + 2f,
            };
            // Only interior rows are kept as joints, and only in strictly rising order; the lip
            // and foot rows never count.
            List<int> joints = new List<int>();
            foreach (int joint in emitter.ChainJoints)
                if (joint > 0 && joint < stripRows - 1 && (joints.Count == 0 || joint > joints[joints.Count - 1]))
                    joints.Add(joint);
            // The strip's centre line and its across direction per row.
            float[] centreX = new float[stripRows], centreZ = new float[stripRows];
            float[] tangentX = new float[stripRows], tangentZ = new float[stripRows];
            // near and far follow the flip so the row direction runs the same way as across.
            for (int r = 0; r < stripRows; r++)
            {
                Float3 near = drape[r * stripColumns + (flipped ? stripColumns - 1 : 0)];
                Float3 far = drape[r * stripColumns + (flipped ? 0 : stripColumns - 1)];
                Float3 rowDirection = new Float3(far.X - near.X, 0f, far.Z - near.Z).Normalized();
                if (rowDirection.Equals(Float3.Zero)) rowDirection = across;
                centreX[r] = 0.5f * (near.X + far.X);
                centreZ[r] = 0.5f * (near.Z + far.Z);
                tangentX[r] = rowDirection.X;
                tangentZ[r] = rowDirection.Z;
            }
            StripLane[] stripLanes = new StripLane[columns];
            Float3[] column = new Float3[stripRows];
            Float3[] rowAcross = new Float3[stripRows];
            // Column k lies in drape segment k / subdivision at fraction part / subdivision; e.g.
            // with subdivision 2, k = 3 is halfway between drape columns 1 and 2. The last column
            // has part 0, and segment stays in range so from and to remain valid.
            for (int k = 0; k < columns; k++)
            {
                int joint = k / subdivision, part = k % subdivision;
                int segment = Math.Min(joint, stripColumns - 2);
                for (int r = 0; r < stripRows; r++)
                {
                    Float3 at = drape[r * stripColumns + (flipped ? stripColumns - 1 - joint : joint)];
                    Float3 from = drape[r * stripColumns + (flipped ? stripColumns - 1 - segment : segment)];
                    Float3 to = drape[r * stripColumns + (flipped ? stripColumns - 2 - segment : segment + 1)];
                    rowAcross[r] = new Float3(to.X - from.X, 0f, to.Z - from.Z).Normalized();
                    if (part == 0) column[r] = at;
                    else
                    {
                        Float3 next = drape[r * stripColumns + (flipped ? stripColumns - 2 - joint : joint + 1)];
                        column[r] = Float3.Lerp(at, next, (float)part / subdivision);
                        // On the lip row, a point between two lip-chain links is snapped onto any
                        // chain link within 1 mm in plan, taking that link's height.
                        if (r == 0 && Chained(emitter.LipChain, at) && Chained(emitter.LipChain, next))
                            column[r] = OnLipChain(emitter.LipChain, column[r]);
                    }
                }
                // Every column shares the same centre-line arrays, so Free and AcrossOf measure
                // all columns from one line.
                stripLanes[k] = MakeStripLane(column, rowAcross, joints, d);
                stripLanes[k].Lift = IsFinite(s.SlopeLift) ? Math.Max(0f, s.SlopeLift) : 0.05f;
                stripLanes[k].CX = centreX;
                stripLanes[k].CZ = centreZ;
                stripLanes[k].TX = tangentX;
                stripLanes[k].TZ = tangentZ;
            }
            // A strip segment is a slope for every lane once any lane reads it as one.
            for (int r = 0; r < stripRows - 1; r++)
            {
                bool slope = false;
                for (int k = 0; k < columns && !slope; k++) slope = stripLanes[k].Slope[r];
                for (int k = 0; k < columns; k++) stripLanes[k].Slope[r] = slope;
            }
            // Example: an approach speed of 6 clamps to MaxLipSpeed 4 and is scaled by ThrowScale;
            // a result below MinThrowSpeed, or NaN, is raised to it.
            float v0 = Clamp(emitter.ApproachSpeed, s.MinLipSpeed, s.MaxLipSpeed) * s.ThrowScale;
            float minThrow = Math.Max(0.01f, s.MinThrowSpeed);
            if (!(v0 >= minThrow)) v0 = minThrow;
            // The fastest throw a later segment may use: the lip speed or MaxLipSpeed·ThrowScale,
            // whichever is larger.
            float maxThrow = Math.Max(v0, s.MaxLipSpeed * s.ThrowScale);
            float rowSpacing = Math.Max(0.01f, s.RowSpacing);
            // The lip-speed path is built once and reused for every column's first segment.
            LanePath path0 = new LanePath(v0, g, s, rowSpacing);
            Lane[] lanes = new Lane[columns];
            LaneRun[] runs = new LaneRun[columns];
            bool[] cuts = new bool[columns];
            bool[] fellBack = new bool[columns];
            // Traces one column from the lip, segment by segment between the chain joints.
            void Follow(int c, bool hasTarget, float targetX, float targetZ)
            {
                StripLane strip = stripLanes[c];
                // Each call builds a fresh LaneRun and Lane and overwrites this column's slots,
                // which lets OrderLandings re-trace a column and restore the old objects if it
                // prefers them.
                LaneRun laneRun = new LaneRun { Step = tuning.Step };
                ColumnState state = StartColumn(strip, tuning, v0, hasTarget, targetX, targetZ);
                // FootTime is 0 when the column already starts past the foot.
                laneRun.FootTime = state.PastFoot ? 0f : float.PositiveInfinity;
                laneRun.X.Add(0f);
                laneRun.Y.Add(state.Y);
                laneRun.Speed.Add(v0);
                laneRun.Foam.Add(0f);
                laneRun.PX.Add(state.PX);
                laneRun.PZ.Add(state.PZ);
                laneRun.R.Add(state.R);
                float throwSpeed = v0;
                bool cut = false;
                while (true)
                {
                    // Each segment uses the fastest throw, up to throwSpeed, that is not cut;
                    // path0 is reused while the speed is still v0. cut records whether any segment
                    // had to slow down.
                    LanePath path = FitThrow(strip, state, throwSpeed, throwSpeed == v0 ? path0 : null,
                        minThrow, g, s, rowSpacing, tuning, ref cut);
                    // Read before FollowSegment, which advances Joint on reaching a joint.
                    bool lastSegment = state.Joint >= strip.Joints.Length;
                    FollowSegment(strip, state, path, tuning, true, laneRun);
                    if (lastSegment) break;
                    // Next segment's throw: the largest of the horizontal speed, the carried speed
                    // (CarrySpeed on a slope, else v0) and ImpactCarry of the ledge impact,
                    // clamped. Example: Vx 1.2 on a ledge with v0 2 and a 5 m/s impact gives
                    // max(1.2, 2, 1.25) = 2.
                    float carried = strip.SlopeAt(state.R) ? tuning.CarrySpeed : v0;
                    throwSpeed = Clamp(Math.Max(Math.Max(state.Vx, carried), tuning.Carry * state.LedgeImpact),
                        minThrow, maxThrow);
                    // The new segment's throw starts here: path time restarts at 0 from this step,
                    // this position and this height, and the across offset is re-measured.
                    state.T0 = state.K * tuning.Step;
                    state.X0 = state.X;
                    state.R0 = state.R;
                    state.A = strip.AcrossOf(state.R, state.PX, state.PZ);
                    state.Y0 = state.Y;
                    state.Mode = LaneFollow;
                }
                lanes[c] = CourseOf(strip, state, laneRun, tuning);
                SeatLanding(lanes[c], laneRun, tuning);
                runs[c] = laneRun;
                cuts[c] = laneRun.Clamped | cut;
                fellBack[c] = state.Fallback;
            }
            // Every column is traced once untargeted before any ordering, since Settle reads
            // neighbours' landings.
            for (int c = 0; c < columns; c++) Follow(c, false, 0f, 0f);
            OrderLandings(stripLanes, lanes, runs, cuts, fellBack, tuning, lipCentre, across, Follow);
            int clamped = 0, fallbacks = 0;
            for (int c = 0; c < columns; c++)
            {
                clamped += cuts[c] ? 1 : 0;
                fallbacks += fellBack[c] ? 1 : 0;
            }
            // Example: LeadIn 0.6 over RowSpacing 0.35 gives floor(1.71 + 0.5) = 2 lead rows.
            float leadIn = IsFinite(s.LeadIn) ? Math.Max(0f, s.LeadIn) : 0f;
            float leadLift = IsFinite(s.LeadInLift) ? s.LeadInLift : 0f;
            int leadRows = 0;
            if (leadIn > Epsilon)
            {
                leadRows = (int)Math.Floor(leadIn / rowSpacing + 0.5f);
                leadRows = Math.Max(1, Math.Min(MaxLeadRows, leadRows));
            }
            // Rows run until the last column has finished sinking.
            float endTime = 0f;
            for (int c = 0; c < columns; c++) endTime = Math.Max(endTime, runs[c].EndTime);
            // Row times: the lead-in before the lip, the brink's sub-step samples, then rows
            // spaced by the fastest column still falling.
            List<float> times = new List<float>();
            // Lead rows are timed as if moving at v0 toward the lip: with 2 rows, at −(0.6·2/2)/v0
            // and −(0.6·1/2)/v0.
            for (int r = 0; r < leadRows; r++) times.Add(-(leadIn * ((float)(leadRows - r) / leadRows)) / v0);
            times.Add(0f);
            int brinkRows = 0;
            // Every BrinkSubSteps-th sample ends a brink row; brink rows stop early if the whole
            // sheet has already ended.
            for (int i = BrinkSubSteps; i < path0.Time.Length; i += BrinkSubSteps)
            {
                if (path0.Time[i] >= endTime - Epsilon) break;
                times.Add(path0.Time[i]);
                brinkRows++;
            }
            // Row budget: lead rows plus MaxRows plus MaxTraceRows, 2 + 80 + 128 = 210 with
            // defaults.
            int rowBudget = leadRows + Math.Max(3, s.MaxRows) + Math.Max(0, s.MaxTraceRows);
            float minRowTime = Math.Min(MaxExtraRowTime, Math.Max(0.01f, tuning.Step));
            List<float> natural = new List<float>();
            float clock = times[times.Count - 1];
            // Each step covers RowSpacing at the fastest speed among the columns still moving,
            // clamped to [minRowTime, MaxExtraRowTime]: 7 m/s gives 0.05 s, 1 m/s gives 0.35 s
            // clamped to 0.15 s.
            while (clock < endTime - Epsilon && natural.Count < MaxNaturalRows)
            {
                float fastest = 0f;
                for (int c = 0; c < columns; c++)
                    if (clock < runs[c].EndTime)
                    {
                        runs[c].At(clock, out _, out _, out float columnSpeed, out _);
                        fastest = Math.Max(fastest, columnSpeed);
                    }
                float rowTime = fastest > Epsilon ? Clamp(rowSpacing / fastest, minRowTime, MaxExtraRowTime) : MaxExtraRowTime;
                clock = Math.Min(endTime, clock + rowTime);
                natural.Add(clock);
            }
            // The list always ends at endTime, so the final row shows every column sunk.
            if (natural.Count == 0 || natural[natural.Count - 1] < endTime) natural.Add(endTime);
            // When there are more natural rows than the budget left, evenly spaced ones are
            // picked, and the last pick is always the final one: 406 natural rows for 203 slots
            // take indices 1, 3, …, 405.
            int extraRows = Math.Max(1, rowBudget - times.Count);
            if (natural.Count <= extraRows) times.AddRange(natural);
            else
                for (int i = 1; i <= extraRows; i++)
                    times.Add(natural[(int)((long)i * natural.Count / extraRows) - 1]);
            int rows = times.Count;
            int lipRow = leadRows;
            int count = rows * columns;
            Float3[] positions = new Float3[count];
            float[] speeds = new float[count];
            float[] foams = new float[count];
            float[] faces = new float[count];
            int[] endRow = new int[columns];
            bool[] traced = new bool[columns];
            for (int c = 0; c < columns; c++)
            {
                Lane lane = lanes[c];
                LaneRun run = runs[c];
                endRow[c] = rows - 1;
                traced[c] = run.Deviated;
                for (int r = 0; r < rows; r++)
                {
                    int i = r * columns + c;
                    if (r < lipRow)
                    {
                        // Lead rows step back along d from the lip point by LeadIn in equal parts,
                        // raised by LeadInLift.
                        float back = leadIn * ((float)(lipRow - r) / lipRow);
                        positions[i] = new Float3(lane.Top.X - d.X * back, lane.Top.Y + leadLift, lane.Top.Z - d.Z * back);
                        speeds[i] = run.Speed[0];
                    }
                    else if (r == lipRow)
                    {
                        positions[i] = lane.Top;
                        speeds[i] = run.Speed[0];
                    }
                    else
                    {
                        run.At(times[r], out float x, out float y, out float rowSpeed, out float foam);
                        positions[i] = lane.At(x, y);
                        // Strip height under the course here; NaN past GapEnd marks rows not
                        // riding a face.
                        faces[i] = lane.Drape(x);
                        speeds[i] = rowSpeed;
                        foams[i] = foam;
                        // endRow is the first row at or after the column's EndTime; rows beyond it
                        // draw no quads for the column.
                        if (times[r] >= run.EndTime && endRow[c] == rows - 1) endRow[c] = r;
                    }
                }
            }
            int lag = Math.Max(0, s.LagSmoothing);
            // LagSmoothing is both the retiming passes and, later, the normal smoothing passes.
            Retime(positions, speeds, rows, columns, lipRow, endRow, traced, lag);
            // Landed rows the retiming left outside the water go back to the column's own run.
            for (int c = 0; c < columns; c++)
                for (int r = lipRow + 1; r < rows; r++)
                    if (times[r] >= runs[c].LandTime)
                    {
                        int i = r * columns + c;
                        // Retiming may move a landed row onto another column's path; any such row
                        // left outside the water is put back on its own column's run.
                        if (!Under(tuning, positions[i]))
                        {
                            runs[c].At(times[r], out float x, out float y, out _, out _);
                            positions[i] = lanes[c].At(x, y);
                        }
                    }
            // Airborne rows just under the ground are lifted clear of it, never above the lip.
            if (ground != null)
                for (int c = 0; c < columns; c++)
                {
                    float top = lanes[c].Top.Y;
                    for (int r = lipRow + 1; r < rows; r++)
                    {
                        if (times[r] >= runs[c].LandTime) break;
                        int i = r * columns + c;
                        Float3 p = positions[i];
                        float lifted = ground.Sample(p.X, p.Z) + tuning.Clearance;
                        // Example: with the row 0.3 under the ground and clearance 0.12, the row
                        // rises 0.42 to ground plus clearance, though never above the lip point; a
                        // row more than MaxGroundLift under stays where it is.
                        if (lifted > p.Y && lifted - p.Y <= MaxGroundLift)
                            positions[i] = new Float3(p.X, Math.Max(p.Y, Math.Min(lifted, top)), p.Z);
                    }
                }
            // Trailing rows that lie wholly under the water are trimmed.
            int keptRows = rows;
            // Depth below the landing level at which a row counts as wholly sunk: 0.95·0.4 = 0.38
            // with defaults.
            float deep = Clamp(IsFinite(s.TrailingTrim) ? s.TrailingTrim : 0.95f, 0f, 1f) * tuning.Submerge;
            if (deep > Epsilon && AllUnder(positions, runs, times, rows - 1, columns, deep))
            {
                int last = rows - 1;
                while (last - 1 > lipRow + brinkRows && AllUnder(positions, runs, times, last - 1, columns, deep)) last--;
                keptRows = last + 1;
                for (int c = 0; c < columns; c++) endRow[c] = Math.Min(endRow[c], keptRows - 1);
            }
            Result result = new Result(keptRows * columns * 2 + 64, (keptRows - 1) * (columns - 1) * 6, keptRows)
            {
                Rows = keptRows,
                LipRow = lipRow,
                BrinkEndRow = lipRow + brinkRows,
                Columns = columns,
                LipSpeed = v0,
                Direction = d,
                Across = across,
                TotalDrop = drop,
                BrinkRadius = path0.Shape.Radius,
                BrinkSetback = path0.Shape.Setback,
            };
            // Time of the last brink row, or 0 when the brink got no rows.
            result.BrinkTime = brinkRows > 0 ? times[lipRow + brinkRows] : 0f;
            result.ColumnSpacing = 2f * lipHalfWidth / (columns - 1);
            // Traced reports whether a ground was given, not whether any column deviated.
            result.Traced = ground != null;
            result.ClampedColumns = clamped;
            result.FallbackColumns = fallbacks;
            // Order matters: the sheet's vertices come first, the apron's after them, and FillLip
            // last.
            WriteLaneSheet(result, s, lanes, runs, positions, speeds, foams, faces, endRow, times,
                lipCentre, lipHalfWidth, across, d, up, ground, tuning);
            WriteLaneApron(result, s, lanes, runs, lipCentre, across, up, tuning);
            FillLip(result, lipCentre, lipHalfWidth);
            return result;
        }
        /// <summary>
        /// True only when every column has landed by this row's time and lies at least deep below
        /// its landing level.
        /// </summary>
        static bool AllUnder(Float3[] positions, LaneRun[] runs, List<float> times, int row, int columns, float deep)
        {
            for (int c = 0; c < columns; c++)
                if (times[row] < runs[c].LandTime || !(positions[row * columns + c].Y <= runs[c].LandLevel - deep))
                    return false;
            return true;
        }
        /// <summary>
        /// Exact match on all three coordinates.
        /// </summary>
        static bool Chained(Float3[] chain, Float3 p)
        {
            if (chain != null)
                foreach (Float3 link in chain)
                    if (link.X == p.X && link.Y == p.Y && link.Z == p.Z) return true;
            return false;
        }
        /// <summary>
        /// Nearest link within 1 mm in plan, ignoring height; the link is returned whole, height
        /// included.
        /// </summary>
        static Float3 OnLipChain(Float3[] chain, Float3 p)
        {
            if (chain != null)
                foreach (Float3 link in chain)
                    if (Math.Abs(link.X - p.X) <= 0.001f && Math.Abs(link.Z - p.Z) <= 0.001f) return link;
            return p;
        }
        // Trace columns per strip segment: one per TraceColumnSpacing metres across the lip,
        // capped by MaxColumnSegments.
        internal static int ColumnSubdivision(int stripColumns, float lipHalfWidth, Settings s)
        {
            // Example: 5 strip columns over a 4 m lip give run 1; with spacing 0.6, ceil(1.667 −
            // 0.001) = 2 parts per segment.
            float run = stripColumns > 1 ? 2f * lipHalfWidth / (stripColumns - 1) : 1f;
            float cells = Math.Max(0.05f, IsFinite(s.TraceColumnSpacing) ? s.TraceColumnSpacing : 0.6f);
            int n = Math.Max(1, (int)Math.Ceiling(run / cells - 0.001f));
            // With defaults the cap is 48 segments; n drops until the total fits, but never below
            // 1.
            int cap = Math.Max(Math.Max(2, s.MaxColumnSegments), stripColumns - 1);
            while (n > 1 && (stripColumns - 1) * n > cap) n--;
            return n;
        }
        /// <summary>
        /// Builds one column's strip lane from its per-row points: normals, downstream directions
        /// and slope flags.
        /// </summary>
        static StripLane MakeStripLane(Float3[] column, Float3[] rowAcross, List<int> joints, Float3 d)
        {
            int n = column.Length;
            StripLane lane = new StripLane
            {
                Top = column[0], Bottom = column[n - 1],
                X = new float[n], Z = new float[n], H = new float[n],
                NX = new float[n], NZ = new float[n], LX = new float[n], LZ = new float[n],
                Joints = joints.ToArray(),
                Slope = new bool[n],
            };
            for (int r = 0; r < n; r++)
            {
                lane.X[r] = column[r].X;
                lane.Z[r] = column[r].Z;
                lane.H[r] = column[r].Y;
                Float3 across = rowAcross[r];
                // A row's normal is its across direction turned a quarter in plan, with d as
                // fallback.
                float px = across.Equals(Float3.Zero) ? d.X : -across.Z;
                float pz = across.Equals(Float3.Zero) ? d.Z : across.X;
                float px0 = r > 0 ? lane.NX[r - 1] : d.X;
                float pz0 = r > 0 ? lane.NZ[r - 1] : d.Z;
                // Each normal is flipped if needed to agree with the row before it, the first with
                // d, so normals never reverse down the strip.
                float orient = px * px0 + pz * pz0 < 0f ? -1f : 1f;
                lane.NX[r] = px * orient;
                lane.NZ[r] = pz * orient;
            }
            for (int r = 0; r < n - 1; r++)
            {
                float segX = lane.X[r + 1] - lane.X[r], segZ = lane.Z[r + 1] - lane.Z[r];
                float segLen = (float)Math.Sqrt(segX * segX + segZ * segZ);
                // A segment's downstream direction is its plan direction limited by Downstream
                // against the row normal; segments under 1 mm use the normal.
                if (segLen > 1e-3f) Downstream(segX / segLen, segZ / segLen,
                    lane.NX[r], lane.NZ[r], out lane.LX[r], out lane.LZ[r]);
                else { lane.LX[r] = lane.NX[r]; lane.LZ[r] = lane.NZ[r]; }
            }
            int last = n - 1;
            lane.LX[last] = lane.NX[last];
            lane.LZ[last] = lane.NZ[last];
            // The foot's downstream direction comes from the last segment longer than 1 mm,
            // limited against the foot's normal; with none, it stays the foot's normal.
            for (int r = last - 1; r >= 0; r--)
            {
                float segX = lane.X[r + 1] - lane.X[r], segZ = lane.Z[r + 1] - lane.Z[r];
                float segLen = (float)Math.Sqrt(segX * segX + segZ * segZ);
                if (segLen > 1e-3f)
                {
                    Downstream(segX / segLen, segZ / segLen, lane.NX[last], lane.NZ[last], out lane.LX[last], out lane.LZ[last]);
                    break;
                }
            }
            // Each stretch between joints is a slope unless its face is sheer.
            int from = 0, j = 0;
            while (from < n - 1)
            {
                // Each stretch runs to the next joint, or to the foot after the last; its plan
                // length and height drop decide sheer or slope.
                int to = j < lane.Joints.Length ? lane.Joints[j] : n - 1;
                float seg = (float)Math.Sqrt((lane.X[to] - lane.X[from]) * (lane.X[to] - lane.X[from])
                    + (lane.Z[to] - lane.Z[from]) * (lane.Z[to] - lane.Z[from]));
                bool slope = !SurfaceContribution.SheerFace(seg, lane.H[from] - lane.H[to]);
                for (int r = from; r < to; r++) lane.Slope[r] = slope;
                from = Math.Max(to, from + 1);
                j++;
            }
            return lane;
        }
        // A segment within 60 degrees of the heading is kept; a steeper one leaves at 60 degrees.
        static void Downstream(float x, float z, float nx, float nz, out float ox, out float oz)
        {
            // Example: a segment square to the heading (approach 0) leaves at 0.5·n plus 0.866
            // along its across part.
            float approach = x * nx + z * nz;
            if (approach >= 0.5f) { ox = x; oz = z; return; }
            float across = x - approach * nx, az = z - approach * nz;
            float acrossLength = (float)Math.Sqrt(across * across + az * az);
            float shear = (float)Math.Sqrt(0.75);
            ox = acrossLength > 1e-6f ? 0.5f * nx + shear * across / acrossLength : nx;
            oz = acrossLength > 1e-6f ? 0.5f * nz + shear * az / acrossLength : nz;
        }
        /// <summary>
        /// Starts a column at the lip row with speed v0 along d. On a sloping first segment the
        /// heading follows the strip and R is pinned to 0.
        /// </summary>
        static ColumnState StartColumn(StripLane lane, LaneTuning tuning, float v0, bool hasTarget, float targetX, float targetZ)
        {
            ColumnState s = new ColumnState
            {
                HasTarget = hasTarget, TargetX = targetX, TargetZ = targetZ,
                PX = lane.X[0], PZ = lane.Z[0], UX = tuning.D.X, UZ = tuning.D.Z,
                Y = lane.Top.Y, Vx = v0, Y0 = lane.Top.Y,
                LandLimit = float.PositiveInfinity,
            };
            s.R = lane.Row(s.PX, s.PZ, 0f);
            s.A = lane.AcrossOf(0f, s.PX, s.PZ);
            if (lane.Slope[0]) lane.Direction(0f, out s.UX, out s.UZ);
            s.LastSlope = Math.Min(0f, FaceSlope(lane, s.PX, s.PZ, s.UX, s.UZ, s.R));
            float ground = RealGround(tuning, s.PX, s.PZ);
            s.Mode = LaneFollow;
            // InBank marks a column that starts under the real ground plus clearance; until it
            // clears, its ground checks ignore that ground.
            s.InBank = !float.IsNaN(ground) && s.Y < ground + tuning.Clearance;
            // A strip whose lip point already lies past the foot is handled as crossing the foot
            // at once.
            if (lane.Slope[0]) s.R = 0f; else if (s.R >= lane.Last) CrossFoot(lane, s, tuning, 0f, s.PX, s.PZ);
            return s;
        }
        /// <summary>
        /// Central difference of strip height over ±LedgeReach along (ux, uz); heights 1.00 and
        /// 0.98 give a slope of −0.2.
        /// </summary>
        static float FaceSlope(StripLane lane, float px, float pz, float ux, float uz, float rho)
        {
            float a = lane.Height(lane.Row(px - ux * LedgeReach, pz - uz * LedgeReach, rho));
            float b = lane.Height(lane.Row(px + ux * LedgeReach, pz + uz * LedgeReach, rho));
            return (b - a) / (2f * LedgeReach);
        }
        // The fastest throw up to the given speed whose lane is not cut on the way.
        static LanePath FitThrow(StripLane lane, ColumnState state, float speed, LanePath cached,
            float minThrow, float g, Settings s, float rowSpacing, LaneTuning tuning, ref bool cut)
        {
            // Trial runs go on clones and do not record, so only the chosen throw touches the real
            // state. A trial passes when it reaches the joint, or lands on the last segment,
            // without being clamped, bent or timed out.
            LanePath full = cached ?? new LanePath(speed, g, s, rowSpacing);
            if (FollowSegment(lane, state.Clone(), full, tuning, false, null)) return full;
            // At the minimum speed nothing slower can be tried, so the full path is kept even when
            // it fails.
            if (speed <= minThrow) return full;
            cut = true;
            // If even the minimum throw fails, it is used anyway; cut stays set.
            LanePath low = new LanePath(minThrow, g, s, rowSpacing);
            if (!FollowSegment(lane, state.Clone(), low, tuning, false, null)) return low;
            float bad = minThrow, good = speed;
            full = low;
            // bad holds the fastest speed known to pass and good the slowest known to fail; twelve
            // halvings narrow the gap by 4096, and the fastest passing path found is returned.
            for (int i = 0; i < ThrowFitSteps; i++)
            {
                float mid = 0.5f * (bad + good);
                LanePath trial = new LanePath(mid, g, s, rowSpacing);
                if (FollowSegment(lane, state.Clone(), trial, tuning, false, null)) { bad = mid; full = trial; }
                else good = mid;
            }
            return full;
        }
        // The column passes the strip's foot: find the run of water it lands on, first toward
        // its target, then straight on, then from the foot's end, then toward the nearest water.
        static void CrossFoot(StripLane lane, ColumnState state, LaneTuning tuning, float px, float ppx, float ppz)
        {
            // Places the foot crossing at the fraction of this step where the column passed the
            // foot row's line, else at the step's start.
            int last = lane.Last;
            float pastBefore = lane.Past(last, ppx, ppz), pastAfter = lane.Past(last, state.PX, state.PZ);
            float fraction = pastBefore < 0f && pastAfter > pastBefore
                ? Clamp(pastBefore / (pastBefore - pastAfter), 0f, 1f) : 0f;
            state.PastFoot = true;
            state.FootX = px + (state.X - px) * fraction;
            state.FootPX = ppx + (state.PX - ppx) * fraction;
            state.FootPZ = ppz + (state.PZ - ppz) * fraction;
            // When the walk this step found where it met the foot, that distance is used, at the
            // strip's foot point, or at the column's own across offset from the centre line when
            // airborne.
            if (!float.IsNaN(state.FootAt))
            {
                state.FootX = Clamp(state.FootAt, px, state.X);
                state.FootPX = lane.X[last];
                state.FootPZ = lane.Z[last];
                if (!state.OnStrip) lane.Free(last, state.A, out state.FootPX, out state.FootPZ);
            }
            state.BendX = state.FootX;
            state.OnPX = state.FootPX;
            state.OnPZ = state.FootPZ;
            // A grounded column leaves along the strip's foot direction, an airborne one along its
            // own heading.
            state.FUX = state.OnGround ? lane.LX[last] : state.UX;
            state.FUZ = state.OnGround ? lane.LZ[last] : state.UZ;
            // A targeted column first tries to bend toward its target; if that finds no run, the
            // straight-on course is restored.
            if (state.HasTarget)
            {
                float keepX = state.FUX, keepZ = state.FUZ;
                if (BendTo(lane, state, tuning, state.TargetX, state.TargetZ, RunInset)) return;
                state.BendX = state.FootX;
                state.OnPX = state.FootPX;
                state.OnPZ = state.FootPZ;
                state.FUX = keepX;
                state.FUZ = keepZ;
            }
            bool foundStraight = ScanRun(lane, state, tuning, lane.FootY);
            if (foundStraight && state.RunEnd - state.RunStart >= MinRun) return;
            // A short run is kept in case the search from the foot's end finds nothing longer.
            ColumnState straightRun = foundStraight ? state.Clone() : null;
            // Second try: bend from the crossing point to the strip's own foot point, then carry
            // on along the foot's downstream direction.
            float dx = lane.X[last] - state.FootPX, dz = lane.Z[last] - state.FootPZ;
            state.BendX = state.FootX + (float)Math.Sqrt(dx * dx + dz * dz);
            state.OnPX = lane.X[last];
            state.OnPZ = lane.Z[last];
            state.FUX = lane.LX[last];
            state.FUZ = lane.LZ[last];
            if (ScanRun(lane, state, tuning, lane.FootY))
            {
                // Between two runs found, the longer is kept.
                if (straightRun != null && straightRun.RunEnd - straightRun.RunStart > state.RunEnd - state.RunStart)
                    TakeRun(state, straightRun);
                return;
            }
            if (straightRun != null) { TakeRun(state, straightRun); return; }
            // The nearest open water no higher than the foot plus 0.5, within 2·Reach + 8 of the
            // foot point, is searched once per strip and cached.
            if (!lane.NearestSearched)
            {
                lane.NearestSearched = true;
                float reach = 2f * tuning.Reach + 8f, roof = lane.FootY + 0.5f;
                lane.HasNearest = tuning.Water != null && tuning.Water.Nearest(
                    lane.X[last], lane.Z[last], reach,
                    (x, z, y) => y <= roof && !float.IsNaN(tuning.OpenWaterAt(x, z, out bool h)),
                    out lane.NearestX, out lane.NearestZ);
            }
            if (lane.HasNearest && BendTo(lane, state, tuning, lane.NearestX, lane.NearestZ, 0f)) return;
            // With no water found, the column falls back to a zero-length run at the foot's level,
            // where it lands and sinks.
            state.Fallback = true;
            state.BendX = state.FootX + (float)Math.Sqrt(dx * dx + dz * dz);
            state.OnPX = lane.X[last];
            state.OnPZ = lane.Z[last];
            state.FUX = lane.LX[last];
            state.FUZ = lane.LZ[last];
            state.Run = new float[] { lane.FootY };
            state.RunX = new float[] { state.BendX };
            state.RunStart = state.BendX;
            state.RunEnd = state.BendX;
            state.GapEnd = state.BendX;
            state.LandLimit = state.BendX;
        }
        // Bends the course toward (nx, nz), stopping shortBy metres short, and scans for a
        // run from there.
        static bool BendTo(StripLane lane, ColumnState state, LaneTuning tuning, float nx, float nz, float shortBy)
        {
            // Example: a target 3 m from the foot point with shortBy 0.1 gives a bend point 2.9 m
            // along, BendX = FootX + 2.9.
            float dx = nx - state.FootPX, dz = nz - state.FootPZ;
            float span = (float)Math.Sqrt(dx * dx + dz * dz);
            float wet = tuning.WaterAt(nx, nz);
            if (span > 1e-3f)
            {
                state.FUX = dx / span;
                state.FUZ = dz / span;
                float back = Math.Min(shortBy, span);
                span -= back;
                nx -= state.FUX * back;
                nz -= state.FUZ * back;
            }
            state.BendX = state.FootX + span;
            state.OnPX = nx;
            state.OnPZ = nz;
            if (!ScanRun(lane, state, tuning, wet)) return false;
            // A bent column must land at the start of its run, so LandLimit is pulled back to
            // RunStart.
            state.Bent = true;
            state.LandLimit = state.RunStart;
            return true;
        }
        // Whether a point lies in the water: at or below its surface, and above the midpoint
        // to any water stacked below it.
        static bool Under(LaneTuning tuning, Float3 p)
        {
            // Example: water at 5 stacked over water at 2 counts points between 3.5 and 5 as in
            // the upper water.
            float w = tuning.WaterAt(p.X, p.Z);
            if (float.IsNaN(w) || p.Y > w + 1e-3f) return false;
            float stacked = tuning.Water.Below(p.X, p.Z, w);
            return float.IsNaN(stacked) || p.Y > 0.5f * (w + stacked) + 1e-3f;
        }
        /// <summary>
        /// Copies only the course and run fields; trace state and flags stay as they are.
        /// </summary>
        static void TakeRun(ColumnState to, ColumnState from)
        {
            to.BendX = from.BendX;
            to.OnPX = from.OnPX;
            to.OnPZ = from.OnPZ;
            to.FUX = from.FUX;
            to.FUZ = from.FUZ;
            to.Run = from.Run;
            to.RunX = from.RunX;
            to.RunStart = from.RunStart;
            to.RunEnd = from.RunEnd;
            to.GapEnd = from.GapEnd;
            to.LandLimit = from.LandLimit;
        }
        // Scans along the course for a continuous run of open water near the reference level.
        static bool ScanRun(StripLane lane, ColumnState state, LaneTuning tuning, float reference)
        {
            if (float.IsNaN(reference)) return false;
            // Probe count: Reach / 0.25 + 1, at most MaxLaneScan.
            int lanes = Math.Min(MaxLaneScan, (int)Math.Ceiling(tuning.Reach / LaneScanStep) + 1);
            List<float> xs = new List<float>();
            List<float> runLevels = new List<float>();
            // The last joint's strip point, around which hidden water counts for a grounded
            // column.
            int joint = lane.Joints.Length != 0 ? lane.Joints[lane.Joints.Length - 1] : 0;
            float rampX = lane.X[joint], rampZ = lane.Z[joint];
            float Water(float along, out bool hidden) { return tuning.OpenWaterAt(
                state.OnPX + state.FUX * along, state.OnPZ + state.FUZ * along, out hidden); }
            bool Feature(float along) { float fx = state.OnPX + state.FUX * along - rampX,
                fz = state.OnPZ + state.FUZ * along - rampZ; return fx * fx + fz * fz <= HiddenRunPad * HiddenRunPad; }
            // A run ends where the water runs out or its level jumps by more than levelJump;
            // the edge is refined by bisection.
            const float levelJump = 0.5f;
            // Water must begin within this distance along the course; hidden water can stretch the
            // window to at most MaxRunPad + HiddenRunPad.
            float farthest = MaxRunPad;
            for (int i = 0; i < lanes; i++)
            {
                float along = i * LaneScanStep;
                bool hidden;
                float level = Water(along, out hidden);
                if (xs.Count == 0)
                {
                    if (float.IsNaN(level))
                    {
                        // Water hidden under ground keeps the search going a little further, up to
                        // 1.5 past the hidden probe, for an airborne column or near the last
                        // joint.
                        if (hidden && along <= farthest && (!state.OnGround || Feature(along)))
                            farthest = Math.Max(farthest, Math.Min(MaxRunPad + HiddenRunPad, along + 1.5f));
                        if (along > farthest) break;
                        continue;
                    }
                    // A run beginning too far out, or at a level more than levelJump from the
                    // reference, ends the scan with no run.
                    if (along > farthest || Math.Abs(level - reference) > levelJump) break;
                    // The run's start is refined between the dry probe before and this one, and
                    // added when it lies before this probe.
                    if (i > 0)
                    {
                        float lo = along - LaneScanStep, hi = along, kept = level;
                        for (int j = 0; j < RunEdgeSteps; j++)
                        {
                            float mid = 0.5f * (lo + hi);
                            float m = Water(mid, out _);
                            if (!float.IsNaN(m) && Math.Abs(m - reference) <= levelJump) { hi = mid; kept = m; }
                            else lo = mid;
                        }
                        if (hi < along) { xs.Add(hi); runLevels.Add(kept); }
                    }
                    xs.Add(along);
                    runLevels.Add(level);
                    continue;
                }
                // Once the run has begun, a dry probe or a level jump ends it; the end is refined
                // between the last wet point and this probe and added if it moved.
                float previous = runLevels[runLevels.Count - 1];
                if (float.IsNaN(level) || Math.Abs(level - previous) > levelJump)
                {
                    float lo = xs[xs.Count - 1], hi = along, kept = previous;
                    for (int j = 0; j < RunEdgeSteps; j++)
                    {
                        float mid = 0.5f * (lo + hi);
                        float m = Water(mid, out _);
                        if (!float.IsNaN(m) && Math.Abs(m - kept) <= levelJump) { lo = mid; kept = m; }
                        else hi = mid;
                    }
                    if (lo <= xs[xs.Count - 1]) break;
                    xs.Add(lo);
                    runLevels.Add(kept);
                    break;
                }
                xs.Add(along);
                runLevels.Add(level);
            }
            if (xs.Count == 0) return false;
            // Ends are pulled in by RunInset or a quarter of the run, whichever is smaller: a 0..2
            // run becomes 0.1..1.9, a 0..0.2 run becomes 0.05..0.15.
            float pad = Math.Min(RunInset, 0.25f * (xs[xs.Count - 1] - xs[0]));
            float runLo = xs[0] + pad, runHi = xs[xs.Count - 1] - pad;
            for (int i = 0; i < xs.Count; i++) xs[i] = Clamp(xs[i], runLo, runHi);
            float[] arc = new float[xs.Count];
            for (int i = 0; i < arc.Length; i++) arc[i] = state.BendX + xs[i];
            state.Run = runLevels.ToArray();
            state.RunX = arc;
            state.RunStart = arc[0];
            state.RunEnd = arc[arc.Length - 1];
            state.GapEnd = state.RunStart;
            // The landing must lie before RunEnd less 0.25, or half the run if shorter: a run from
            // 1 to 3 gives 2.75.
            state.LandLimit = state.RunEnd - Math.Min(0.25f, 0.5f * (state.RunEnd - state.RunStart));
            return true;
        }
        // The ground under a column: the real ground or the strip's surface, whichever is
        // higher, with the outward slope along (ux, uz).
        static float LaneGround(StripLane lane, ColumnState state, LaneTuning tuning,
            float px, float pz, float rho, float x, float ux, float uz, bool real, out float slope)
        {
            // The strip surface is lowered by SlopeClearance plus Clearance so callers, which add
            // Clearance back, compare against the strip less SlopeClearance.
            slope = 0f;
            float stand = float.NaN;
            if (real && tuning.Ground != null)
            {
                stand = tuning.Ground.Sample(px, pz, out float gx, out float gz);
                slope = gx * ux + gz * uz;
            }
            float ledge = 0f;
            float strip;
            if (rho < lane.Last) { strip = lane.Height(rho); ledge = Math.Min(0f, FaceSlope(lane, px, pz, ux, uz, rho)); }
            else if (!state.PastFoot) strip = lane.FootY;
            else strip = x < state.GapEnd ? Math.Min(lane.FootY, state.Run[0] + 0.5f) : float.NaN;
            strip -= tuning.SlopeClearance + tuning.Clearance;
            // When the real ground is absent or NaN the strip wins, since the comparison fails for
            // NaN; the ledge slope, never positive, goes with it.
            if (!float.IsNaN(strip) && !(strip <= stand)) { stand = strip; slope = ledge; }
            return stand;
        }
        /// <summary>
        /// NaN when no ground was given.
        /// </summary>
        static float RealGround(LaneTuning tuning, float px, float pz)
        {
            return tuning.Ground == null ? float.NaN : tuning.Ground.Sample(px, pz);
        }
        // One segment of a column's trace, from its state to the next joint or, on the last
        // segment, to its landing in the water. Records samples when record is set.
        static bool FollowSegment(StripLane lane, ColumnState state, LanePath path, LaneTuning tuning, bool record, LaneRun run)
        {
            // Steps the column in fixed time steps from K; K keeps counting across segments, so
            // MaxLaneTime bounds the whole trace.
            ColumnState s = state;
            float step = tuning.Step, clear = tuning.Clearance;
            // On the last segment there is no joint ahead; the trace ends at a landing instead.
            bool nearSide = s.Joint >= lane.Joints.Length;
            int maxK = (int)(MaxLaneTime / step);
            while (s.K < maxK)
            {
                int k = s.K + 1;
                float t = k * step;
                float fromX = s.X, fromY = s.Y, fromPX = s.PX, fromPZ = s.PZ;
                float air = 0f;
                bool foaming = false, onGround = false;
                s.FootAt = float.NaN;
                // A column on a sloping strip segment, before the foot, slides down the face
                // instead of flying.
                s.OnStrip = !s.PastFoot && lane.SlopeAt(s.R);
                if (s.OnStrip) { StripStep(lane, s, path, tuning); onGround = true; foaming = true; }
                else if (s.Mode == LaneFollow)
                {
                    // Follow mode samples the throw at the time since this segment's start, offset
                    // from the segment's start distance and height.
                    path.At(t - s.T0, out float dx, out float drop, out float vx, out float vy);
                    float x = s.X0 + dx, y = s.Y0 - drop;
                    float px, pz, rho;
                    // Before the foot the plan point comes from walking the strip by the throw's
                    // horizontal distance, then placing it at the column's across offset; FootAt
                    // records where that walk met the foot.
                    if (s.PastFoot) Advance(lane, s, x, 0f, 0f, out px, out pz, out rho);
                    else
                    {
                        float overhang = WalkOn(lane, s.R0, dx, out rho, out px, out pz, out s.UX, out s.UZ);
                        InTheAir(lane, s, rho, ref px, ref pz, ref s.UX, ref s.UZ);
                        s.FootAt = s.X0 + overhang;
                    }
                    // InBank ends for good once the column rises clear of the real ground.
                    if (s.InBank)
                    {
                        float bankGround = RealGround(tuning, px, pz);
                        s.InBank = !float.IsNaN(bankGround) && y < bankGround + clear;
                    }
                    // While in the bank, the real ground is ignored and only the strip is checked.
                    float checkedGround = LaneGround(lane, s, tuning, px, pz, rho, x, s.UX, s.UZ, !s.InBank, out _);
                    if (!float.IsNaN(checkedGround) && y < checkedGround + clear)
                    {
                        // Contact: the path's previous velocity is taken up by the traced mode.
                        path.At(Math.Max(0f, t - step - s.T0), out _, out _, out s.Vx, out s.Vy);
                        // On contact the column switches to free integration from the previous
                        // step's velocity without moving this step; the block below then
                        // integrates it from the last good position in this same step.
                        s.Mode = s.InBank ? LaneBuried : LaneTrace;
                        s.Deviated = true;
                        s.FootAt = float.NaN;
                    }
                    else
                    {
                        s.X = x; s.PX = px; s.PZ = pz; s.R = rho; s.Y = y; s.Vx = vx; s.Vy = vy;
                    }
                }
                // Free integration is semi-implicit Euler: gravity updates the velocity first,
                // then the velocity moves the column.
                if (!s.OnStrip && s.Mode != LaneFollow)
                {
                    s.Vy -= tuning.G * step;
                    float x = s.X + s.Vx * step;
                    float wantedY = s.Y + s.Vy * step;
                    float px, pz, rho;
                    float ux = s.UX, uz = s.UZ;
                    // Before the foot the column walks the strip forward by its horizontal travel;
                    // it never walks backward.
                    if (!s.PastFoot)
                    {
                        float overhang = WalkOn(lane, s.R, Math.Max(0f, s.Vx * step), out rho, out px, out pz,
                            out ux, out uz);
                        InTheAir(lane, s, rho, ref px, ref pz, ref ux, ref uz);
                        s.FootAt = s.X + overhang; s.UX = ux; s.UZ = uz;
                    }
                    else { Advance(lane, s, x, 0f, 0f, out px, out pz, out rho);
                        CourseDirection(s, x, out ux, out uz); }
                    // Tunnel and buried columns return to traced mode once above the real ground
                    // plus clearance, or where there is none.
                    if (s.Mode == LaneTunnel || s.Mode == LaneBuried)
                    {
                        float above = RealGround(tuning, px, pz);
                        if (float.IsNaN(above) || wantedY >= above + clear) s.Mode = LaneTrace;
                    }
                    float slopeAt;
                    // Only traced mode collides with the real ground; the other free modes collide
                    // with the strip alone.
                    float ground = LaneGround(lane, s, tuning, px, pz, rho, x, ux, uz, s.Mode == LaneTrace, out slopeAt);
                    if (!float.IsNaN(ground) && wantedY < ground + clear)
                    {
                        // A rise too steep to climb puts the column into tunnel mode under it.
                        if (s.Mode == LaneTrace && ground + clear - s.Y > LaneRise + Math.Abs(x - s.X) * LaneRiseSlope)
                        {
                            // The tunnelling column records its forward speed as impact strength
                            // and re-reads the ground without the real ground.
                            air = Math.Max(0f, s.Vx);
                            s.Mode = LaneTunnel;
                            ground = LaneGround(lane, s, tuning, px, pz, rho, x, ux, uz, false, out slopeAt);
                        }
                        if (wantedY < ground + clear)
                        {
                            wantedY = ground + clear;
                            // (nx, ny) is the unit normal of a surface with slope slopeAt; into,
                            // the velocity component along it, is negative when moving into the
                            // surface and is removed.
                            float len = 1f / (float)Math.Sqrt(1f + slopeAt * slopeAt);
                            float nx = -slopeAt * len, ny = len;
                            float into = s.Vx * nx + s.Vy * ny;
                            if (into < 0f)
                            {
                                s.Vx -= nx * into;
                                s.Vy -= ny * into;
                                // The removed speed is the impact strength for splash sites,
                                // except when buried.
                                air = s.Mode == LaneBuried ? 0f : Math.Max(air, -into);
                                float rising = (float)Math.Sqrt(s.Vx * s.Vx + s.Vy * s.Vy);
                                // At least ImpactCarry of the impact speed is carried on.
                                float flick = tuning.Carry * -into;
                                if (rising < flick)
                                {
                                    // When the column has almost stopped, the carried speed goes
                                    // along the surface instead of its velocity direction.
                                    float rx = rising > 1e-3f ? s.Vx / rising : len;
                                    float ry = rising > 1e-3f ? s.Vy / rising : slopeAt * len;
                                    s.Vx = rx * flick;
                                    s.Vy = ry * flick;
                                }
                            }
                            foaming = s.Mode != LaneBuried;
                            onGround = true;
                            s.LastSlope = slopeAt;
                            s.Deviated = true;
                            // Contact drag, stronger on flatter ground.
                            float contact = (float)Math.Sqrt(s.Vx * s.Vx + s.Vy * s.Vy);
                            if (contact > tuning.CarrySpeed)
                            {
                                // Implicit drag v/(1 + k·v·dt) cannot overshoot; example: on flat
                                // ground k = 0.14, so 5 m/s over 0.01 s becomes 5/1.007 ≈ 4.965.
                                float drag = tuning.Drag * (0.25f + 0.75f * len * len);
                                float faster = Math.Max(tuning.CarrySpeed, contact / (1f + drag * contact * step)) / contact;
                                s.Vx *= faster;
                                s.Vy *= faster;
                            }
                            // The column carries on at no less than CarrySpeed along the ground.
                            float walkX = len, walkY = slopeAt * len;
                            float alongWalk = s.Vx * walkX + s.Vy * walkY;
                            if (alongWalk < tuning.CarrySpeed)
                            {
                                s.Vx += walkX * (tuning.CarrySpeed - alongWalk);
                                s.Vy += walkY * (tuning.CarrySpeed - alongWalk);
                            }
                        }
                    }
                    // The column takes its new position, with height held at least at ground plus
                    // clearance.
                    s.X = x; s.PX = px; s.PZ = pz; s.R = rho; s.Y = wantedY;
                }
                s.OnGround = onGround;
                // The first step at or past the foot row fixes the foot crossing and the water
                // run; a dry run on the last segment fails if that crossing had to bend toward
                // water.
                if (!s.PastFoot && s.R >= lane.Last)
                {
                    CrossFoot(lane, s, tuning, fromX, fromPX, fromPZ);
                    if (record) run.FootTime = t;
                    else if (nearSide && s.Bent) return false;
                }
                bool joined = false;
                if (!nearSide)
                {
                    int node = lane.Joints[s.Joint];
                    if (s.R >= node)
                    {
                        // Fraction of this step at which the column crossed the joint row's line;
                        // with no sign change it counts as crossing at the step's end.
                        float pastBefore = lane.Past(node, fromPX, fromPZ), pastAfter = lane.Past(node, s.PX, s.PZ);
                        float fraction = pastBefore < 0f && pastAfter > pastBefore
                            ? Clamp(pastBefore / (pastBefore - pastAfter), 0f, 1f) : 1f;
                        float atNode = fromY + (s.Y - fromY) * fraction;
                        // The column lands on the ledge if, at the joint line, it is no more than
                        // LedgeReach above the joint's height less SlopeClearance, or if it is on
                        // the ground this step.
                        float reached = lane.H[node] - tuning.SlopeClearance;
                        if (atNode <= reached + LedgeReach || onGround)
                        {
                            // The column reaches the joint: it is placed on the joint line and the
                            // segment ends.
                            float lineX = lane.NZ[node], lineZ = -lane.NX[node];
                            float offset = (s.PX - lane.X[node]) * lineX + (s.PZ - lane.Z[node]) * lineZ;
                            s.PX -= lineX * offset;
                            s.PZ -= lineZ * offset;
                            s.K = k;
                            s.Y = Math.Max(s.Y, reached);
                            s.Deviated = true;
                            s.Foam = 1f;
                            // The downward speed at the joint feeds the next throw through
                            // ImpactCarry.
                            s.LedgeImpact = Math.Max(0f, -s.Vy);
                            if (record)
                            {
                                // A ledge landing from the air, hard enough, becomes a splash
                                // site.
                                if (!s.OnStrip && -s.Vy >= tuning.ImpactSpeed)
                                    run.Impacts.Add(new Float4(s.PX, s.Y, s.PZ, -s.Vy));
                                Record(run, s);
                            }
                            // The next segment starts heading along the strip's downstream
                            // direction at this row.
                            lane.Direction(s.R, out s.UX, out s.UZ);
                            s.Joint++;
                            return true;
                        }
                        // Passing a joint too high fails a dry run, which makes FitThrow try a
                        // slower throw.
                        if (!record) return false;
                        // Too high over the joint: the column is clamped to it and drops.
                        s.X = fromX + (s.X - fromX) * fraction;
                        s.PX = fromPX + (s.PX - fromPX) * fraction;
                        s.PZ = fromPZ + (s.PZ - fromPZ) * fraction;
                        s.R = node;
                        s.Vx = 0f;
                        s.Mode = s.Mode == LaneFollow ? LaneTrace : s.Mode;
                        s.Clamped = true;
                        s.Deviated = true;
                    }
                }
                else if (s.PastFoot && s.X > s.LandLimit && !(s.Y <= s.Water(s.LandLimit, tuning)))
                {
                    if (!record) return false;
                    s.X = s.LandLimit;
                    s.OnCourse(s.X, out s.PX, out s.PZ);
                    s.Vx = 0f;
                    if (s.Mode == LaneFollow) s.Mode = LaneTrace;
                    s.Clamped = true;
                    s.Deviated = true;
                    joined = onGround;
                }
                s.K = k;
                // Foam is 1 while foaming, then decays linearly: with Decay 0.45, it falls from 1
                // to 0 in 0.45 s.
                s.Foam = foaming ? 1f : Math.Max(0f, s.Foam - step / tuning.Decay);
                // Water level under the column, read no further than LandLimit; only on the last
                // segment past the foot, NaN otherwise.
                float levelAt = nearSide && s.PastFoot ? s.Water(Math.Min(s.X, s.LandLimit), tuning) : float.NaN;
                // Ground impacts above the water become splash sites; impacts under the water
                // level do not.
                if (record && air >= tuning.ImpactSpeed && !(s.Y <= levelAt))
                    run.Impacts.Add(new Float4(s.PX, s.Y, s.PZ, air));
                // A grounded column seats within ShoreReach of the water beside it.
                bool seats = onGround && s.PastFoot && !float.IsNaN(levelAt) &&
                    s.Y - clear <= levelAt + tuning.ShoreReach;
                // The trace also ends on its last step, or when a grounded column was stopped at
                // LandLimit.
                bool timedOut = nearSide && (k == maxK || joined);
                // Tracing goes on until the last segment reaches the water, seats beside it, or
                // times out.
                if (!nearSide || !(s.Y <= levelAt) && !seats && !timedOut)
                {
                    if (record) Record(run, s);
                    continue;
                }
                // A dry run that reaches the water or seats passes; one that timed out fails.
                if (!record) return !timedOut;
                // The landing: where the column is cut it lands where it stands; otherwise
                // where its height crosses the water level within the last step.
                float landX, metY, landTime;
                // A seated or timed-out column lands where it stands, clamped into [RunStart,
                // LandLimit].
                if (timedOut || !(s.Y <= levelAt))
                {
                    landX = Clamp(s.X, s.RunStart, s.LandLimit);
                    metY = s.Y;
                    landTime = t;
                }
                else
                {
                    // Otherwise the landing is where the column's height above the water crossed
                    // zero within the last step. Example: 0.2 above before and 0.1 below now gives
                    // f = 0.2/0.3 ≈ 0.667, and landTime is a third of a step before t.
                    float previous = s.Water(Math.Min(fromX, s.LandLimit), tuning);
                    float film = float.IsNaN(previous) ? 0f : fromY - previous;
                    float cross = film - (s.Y - levelAt);
                    float f = film > 0f && cross > 0f ? Clamp(film / cross, 0f, 1f) : 1f;
                    landX = Math.Min(s.LandLimit, fromX + (s.X - fromX) * f);
                    metY = fromY + (s.Y - fromY) * f;
                    landTime = t - step * (1f - f);
                }
                float levelUsed = s.Water(landX, tuning);
                if (float.IsNaN(levelUsed)) levelUsed = levelAt;
                if (float.IsNaN(levelUsed)) levelUsed = lane.FootY;
                // Sinks at its downward speed, never slower than MinSinkSpeed.
                float impact = Math.Max(MinSinkSpeed, -s.Vy);
                float floor = levelUsed - tuning.Submerge;
                run.LandX = landX;
                run.LandLevel = levelUsed;
                run.MetY = metY;
                // Example: level 2, Submerge 0.4 and meeting at 2 give LandY 2 and EndY 1.6; at 4
                // m/s the sink takes 0.1 s.
                run.LandY = Math.Max(floor, Math.Min(levelUsed, metY));
                run.LandTime = landTime;
                run.LandSpeed = (float)Math.Sqrt(s.Vx * s.Vx + s.Vy * s.Vy);
                run.EndY = Math.Min(floor, metY);
                run.EndTime = landTime + (run.LandY - run.EndY) / impact;
                run.EndX = landX;
                run.Deviated = s.Deviated;
                run.Clamped = s.Clamped;
                return true;
            }
            // Out of time before the joint: when recording, Joint advances so the caller moves on.
            if (!nearSide)
            {
                s.Joint += record ? 1 : 0;
                return false;
            }
            if (record)
            {
                // Reached only on the last segment when the step budget was spent before it began:
                // the column is put past the foot if needed and sunk at once where it stands.
                if (!s.PastFoot) { CrossFoot(lane, s, tuning, s.X, s.PX, s.PZ); run.FootTime = s.K * step; }
                float landX = Clamp(s.X, s.RunStart, s.LandLimit);
                float level = s.Water(landX, tuning);
                float levelUsed = float.IsNaN(level) ? lane.FootY : level;
                run.LandX = landX;
                run.LandLevel = levelUsed;
                run.MetY = levelUsed - tuning.Submerge;
                run.LandY = levelUsed - tuning.Submerge;
                run.LandTime = s.K * step;
                run.LandSpeed = 0f;
                run.EndY = run.LandY;
                run.EndTime = run.LandTime;
                run.EndX = landX;
                run.Deviated = true;
                run.Clamped = true;
            }
            return false;
        }
        // A step down a strip slope: the column slides along the strip's own face, accelerated
        // by gravity along it and held back by contact drag down to CarrySpeed.
        static void StripStep(StripLane lane, ColumnState s, LanePath path, LaneTuning tuning)
        {
            float step = tuning.Step;
            int onRho = Math.Max(0, Math.Min(lane.Last - 1, (int)s.R));
            float ex = lane.X[onRho + 1] - lane.X[onRho], ez = lane.Z[onRho + 1] - lane.Z[onRho];
            float planeLength = (float)Math.Sqrt(ex * ex + ez * ez);
            float drop = lane.H[onRho] - lane.H[onRho + 1];
            float length = (float)Math.Sqrt(planeLength * planeLength + drop * drop);
            float downhill = length > 1e-6f ? planeLength / length : 1f;
            float downhillVy = length > 1e-6f ? drop / length : 0f;
            float along = s.Mode == LaneFollow ? path.Speed0
                : (float)Math.Sqrt(s.Vx * s.Vx + s.Vy * s.Vy);
            // Entering from a throw, the gap between the column and the strip face is recorded; it
            // fades over the next row of strip so the column settles onto the face.
            if (s.Mode == LaneFollow) { s.StripGap = s.Y - lane.OnStrip(s.R); s.StripAt = s.R; }
            // Gravity along the face adds g·sinθ·dt: on a 45° face, 0.069 m/s per 0.01 s step.
            along += tuning.G * downhillVy * step;
            if (along > tuning.CarrySpeed)
            {
                float drag = tuning.Drag * (0.25f + 0.75f * downhill * downhill);
                along = Math.Max(tuning.CarrySpeed, along / (1f + drag * along * step));
            }
            else along = tuning.CarrySpeed;
            float travel = along * step * downhill;
            s.FootAt = s.X + WalkOn(lane, s.R, travel, out float rho, out float px, out float pz, out float ux, out float uz);
            s.Mode = LaneTrace;
            s.Deviated = true;
            s.InBank = false;
            s.X += travel;
            s.PX = px;
            s.PZ = pz;
            s.R = rho;
            // Example: a gap of 0.1 recorded at rho 2.3 is 0.05 at rho 2.8 and gone by rho 3.3.
            s.Y = lane.OnStrip(rho) + s.StripGap * Clamp(1f - (rho - s.StripAt), 0f, 1f);
            s.UX = ux;
            s.UZ = uz;
            s.Vx = along * downhill;
            s.Vy = -along * downhillVy;
            // Leaving the face in traced mode, the column keeps the slide's velocity and falls
            // from there.
            s.LastSlope = downhill > 1e-6f ? -downhillVy / downhill : 0f;
        }
        // Walks distance down the strip from rho; returns how far the walk overhangs the foot,
        // NaN while it stays on the strip.
        static float WalkOn(StripLane lane, float rho, float distance, out float reached,
            out float px, out float pz, out float ux, out float uz)
        {
            // The return value is the distance walked before the foot: with 0.5 to walk and the
            // foot 0.2 ahead, the walk ends 0.3 past the foot and 0.2 is returned, which callers
            // add to the start x to get FootAt.
            lane.Walk(rho, distance, out reached, out px, out pz, out ux, out uz);
            if (!(reached >= lane.Last)) return float.NaN;
            float px0 = px - lane.X[lane.Last], pz0 = pz - lane.Z[lane.Last];
            return Math.Max(0f, distance - (float)Math.Sqrt(px0 * px0 + pz0 * pz0));
        }
        // The direction along the course: blended across the bend, then the heading.
        private static void CourseDirection(ColumnState s, float x, out float ux, out float uz)
        {
            if (x < s.BendX && s.BendX > s.FootX)
            {
                float span = s.BendX - s.FootX;
                ux = (s.OnPX - s.FootPX) / span;
                uz = (s.OnPZ - s.FootPZ) / span;
                return;
            }
            ux = s.FUX;
            uz = s.FUZ;
        }
        // An airborne column follows the strip's centre line at its own across offset; past
        // the foot it carries on along its direction.
        private static void InTheAir(StripLane lane, ColumnState s, float rho, ref float px, ref float pz,
            ref float ux, ref float uz)
        {
            // The heading follows the centre line's segment direction, limited by Downstream
            // against the row normal.
            int cell = Math.Max(0, Math.Min(lane.Last - 1, (int)rho));
            float segX = lane.CX[cell + 1] - lane.CX[cell], segZ = lane.CZ[cell + 1] - lane.CZ[cell];
            float length = (float)Math.Sqrt(segX * segX + segZ * segZ);
            if (length > 1e-3f) Downstream(segX / length, segZ / length,
                lane.NX[cell], lane.NZ[cell], out ux, out uz);
            // Past the foot the column is placed at its across offset on the foot row, then
            // carried on along the heading by however far the walk went past the foot point.
            if (rho >= lane.Last)
            {
                float dx = px - lane.X[lane.Last], dz = pz - lane.Z[lane.Last];
                float reach = (float)Math.Sqrt(dx * dx + dz * dz);
                lane.Free(lane.Last, s.A, out px, out pz);
                px += ux * reach;
                pz += uz * reach;
                return;
            }
            lane.Free(rho, s.A, out px, out pz);
        }
        private static void Advance(StripLane lane, ColumnState s, float x, float tx, float tz,
            out float px, out float pz, out float rho)
        {
            // Past the foot the course gives the plan point, and rho is pinned to the foot row.
            if (s.PastFoot)
            {
                s.OnCourse(x, out px, out pz);
                rho = lane.Last;
            }
            else { px = tx; pz = tz; rho = lane.Row(px, pz, s.R); }
        }
        /// <summary>
        /// One sample per step, in step order, so sample i stays at time i·Step.
        /// </summary>
        private static void Record(LaneRun run, ColumnState s)
        {
            run.X.Add(s.X); run.Y.Add(s.Y); run.Speed.Add((float)Math.Sqrt(s.Vx * s.Vx + s.Vy * s.Vy)); run.Foam.Add(s.Foam);
            run.PX.Add(s.PX); run.PZ.Add(s.PZ); run.R.Add(s.R);
        }
        // A column's course as a lane: the recorded samples over the strip, the foot, the
        // bend, and one more point along the heading past the run.
        private static Lane CourseOf(StripLane strip, ColumnState state, LaneRun run, LaneTuning tuning)
        {
            // Recorded samples before the foot, with x strictly rising by more than 1 mm, become
            // course points.
            List<float> xs = new List<float>(), px = new List<float>(), pz = new List<float>(), pr = new List<float>();
            for (int i = 0; i < run.X.Count; i++)
            {
                float x = run.X[i];
                if (x >= state.FootX - 1e-3f) break;
                if (xs.Count == 0 || x > xs[xs.Count - 1] + 1e-3f)
                { xs.Add(x); px.Add(run.PX[i]); pz.Add(run.PZ[i]); pr.Add(run.R[i]); }
            }
            int last = strip.Last;
            if (xs.Count == 0 || state.FootX > xs[xs.Count - 1] + Epsilon)
            { xs.Add(state.FootX); px.Add(state.FootPX); pz.Add(state.FootPZ); pr.Add(last); }
            if (state.BendX > xs[xs.Count - 1] + Epsilon)
            { xs.Add(state.BendX); px.Add(state.OnPX); pz.Add(state.OnPZ); pr.Add(last); }
            // The final point lies Reach past the run end, or 1 if that is more, so the course
            // covers the run and beyond.
            float reach = Math.Max(1f, state.RunEnd - state.BendX + tuning.Reach);
            xs.Add(state.BendX + reach);
            px.Add(state.OnPX + state.FUX * reach);
            pz.Add(state.OnPZ + state.FUZ * reach);
            pr.Add(last);
            return new Lane
            {
                Top = strip.Top, Strip = strip,
                PX = px.ToArray(), PZ = pz.ToArray(), PR = pr.ToArray(), S = xs.ToArray(),
                FootX = state.FootX, Run = state.Run, RunX = state.RunX,
                RunStart = state.RunStart, RunEnd = state.RunEnd,
                GapEnd = state.GapEnd, LandLimit = state.LandLimit,
                Fallback = state.Fallback, Bent = state.Bent,
            };
        }
        // Keeps the landings in lip order: columns that bent or fell back are re-traced toward
        // water between their kept neighbours' landings, and the new trace is kept unless it
        // buries the lane deeper in the ground.
        static void OrderLandings(StripLane[] strips, Lane[] lanes, LaneRun[] runs, bool[] cuts,
            bool[] fellBack, LaneTuning tuning, Float3 lipCentre, Float3 across,
            Action<int, bool, float, float> follow)
        {
            // A landing's offset across the lip from the lip centre.
            float LipAcross(int c)
            {
                Float3 land = lanes[c].At(runs[c].LandX, 0f);
                return (land.X - lipCentre.X) * across.X + (land.Z - lipCentre.Z) * across.Z;
            }
            int count = lanes.Length;
            bool[] kept = new bool[count];
            bool anyWet = false, anyCut = false;
            // Columns that found their water without bending or falling back keep their landings
            // and set the bounds for the others.
            for (int c = 0; c < count; c++)
            {
                kept[c] = !lanes[c].Bent && !lanes[c].Fallback;
                anyWet |= !kept[c];
                anyCut |= kept[c];
            }
            // With nothing to settle, or a single column, the order stands.
            if (!anyWet || count < 2) return;
            // If no column qualifies, the middle one is kept as the anchor.
            if (!anyCut) kept[count / 2] = true;
            int first = 0;
            for (; !kept[first]; first++) { }
            int last = count - 1;
            for (; !kept[last]; last--) { }
            // Columns between kept ones are settled from left to right between their left
            // neighbour, possibly settled just before, and the next kept column to the right.
            for (int c = first + 1; c < last; c++)
                if (!kept[c])
                {
                    int outer = c + 1;
                    for (; !kept[outer]; outer++) { }
                    Settle(c, LipAcross(c - 1), LipAcross(outer), c - 1);
                }
            // Columns outside the kept span are settled outward, each bounded only by its inner
            // neighbour.
            for (int c = first - 1; c >= 0; c--)
                Settle(c, float.NegativeInfinity, LipAcross(c + 1), c + 1);
            for (int c = last + 1; c < count; c++)
                Settle(c, LipAcross(c - 1), float.PositiveInfinity, c - 1);

            // Re-traces column c if its landing falls outside [lo, hi] beyond OrderTolerance,
            // aiming at the nearest open water within the bounds that is no higher than the foot
            // plus 0.5 and no farther from the foot than the inner neighbour's landing; otherwise
            // it aims at that landing.
            void Settle(int c, float lo, float hi, int inner)
            {
                float at = LipAcross(c);
                if (at >= lo - OrderTolerance && at <= hi + OrderTolerance) return;
                StripLane strip = strips[c];
                int foot = strip.Last;
                float level = strip.FootY + 0.5f;
                float reach = 2f * tuning.Reach + 8f;
                Float3 plan = lanes[inner].At(runs[inner].LandX, 0f);
                float overX = strip.X[foot], overZ = strip.Z[foot];
                float span = (plan.X - overX) * (plan.X - overX) + (plan.Z - overZ) * (plan.Z - overZ);
                if (tuning.Water == null || !tuning.Water.Nearest(overX, overZ, reach,
                    (x, z, y) => y <= level && !float.IsNaN(tuning.OpenWaterAt(x, z, out _)) &&
                        (across.X * (x - lipCentre.X) + across.Z * (z - lipCentre.Z)) is var turn &&
                        turn >= lo && turn <= hi,
                    out float nearX, out float nearZ) || (nearX - overX) * (nearX - overX) + (nearZ - overZ) * (nearZ - overZ) > span)
                { nearX = plan.X; nearZ = plan.Z; }
                Lane lane = lanes[c];
                LaneRun run = runs[c];
                bool wasCut = cuts[c];
                bool wasFallback = fellBack[c];
                // If the targeted re-trace still lands out of bounds, a second one aims straight
                // at the inner neighbour's landing.
                follow(c, true, nearX, nearZ);
                at = LipAcross(c);
                if ((at < lo - OrderTolerance || at > hi + OrderTolerance) && (nearX != plan.X || nearZ != plan.Z))
                    follow(c, true, plan.X, plan.Z);
                // A re-trace that dips more than BuriedTolerance deeper into dry ground than the
                // old trace is undone by restoring the old objects.
                if (Buried(lanes[c], runs[c], tuning) > Buried(lane, run, tuning) + BuriedTolerance)
                {
                    lanes[c] = lane;
                    runs[c] = run;
                    cuts[c] = wasCut;
                    fellBack[c] = wasFallback;
                }
            }
        }
        // How far below the covered ground this run dips past its foot, over its dry samples.
        private static float Buried(Lane lane, LaneRun run, LaneTuning tuning)
        {
            // Without ground, nothing counts as buried.
            float dip = 0f;
            if (tuning.Ground == null) return dip;
            for (int i = 0; i < run.X.Count; i++)
            {
                float x = run.PX[i], z = run.PZ[i];
                if (run.X[i] < lane.FootX || !tuning.Ground.Covers(x, z) ||
                    !float.IsNaN(tuning.OpenWaterAt(x, z, out _))) continue;
                dip = Math.Max(dip, tuning.Ground.Sample(x, z) - run.Y[i]);
            }
            return dip;
        }
        // Moves the landing onto the nearest drawn water of the run and re-seats its sink,
        // keeping clear of any water stacked below.
        private static void SeatLanding(Lane lane, LaneRun run, LaneTuning tuning)
        {
            // Fallback columns and columns without a run keep their landing.
            if (lane.Fallback || lane.Run == null) return;
            float x = run.LandX;
            if (!SnapWet(lane, tuning, ref x, lane.RunStart, lane.RunEnd)) return;
            float level = lane.DrawnWater(x, tuning);
            lane.Locate(x, out float px, out float pz, out _, out _);
            // The earlier sink speed is kept, with MinSinkSpeed as a floor.
            float impact = run.EndTime > run.LandTime
                ? Math.Max(MinSinkSpeed, (run.LandY - run.EndY) / (run.EndTime - run.LandTime)) : MinSinkSpeed;
            float depth = tuning.Submerge, stacked = float.NegativeInfinity;
            float below = tuning.Water != null ? tuning.Water.Below(px, pz, level) : float.NaN;
            if (!float.IsNaN(below))
            {
                // The sink stays 0.01 above the midpoint to any water stacked below: level 5 over
                // 4 allows the full 0.4, level 5 over 4.8 only 0.09.
                stacked = 0.5f * (level + below) + 0.01f;
                depth = Math.Max(0f, Math.Min(depth, level - stacked));
            }
            float floor = level - depth;
            run.LandX = x;
            run.EndX = x;
            run.LandLevel = level;
            // LandY stays between the level and the floor, and EndY between the stacked limit and
            // LandY.
            run.LandY = Math.Max(floor, Math.Min(level, run.MetY));
            run.EndY = Math.Max(stacked, Math.Min(floor, run.MetY));
            run.EndY = Math.Min(run.EndY, run.LandY);
            run.EndTime = run.LandTime + (run.LandY - run.EndY) / impact;
        }
        private static bool SnapWet(Lane lane, LaneTuning tuning, ref float x, float lo, float hi)
        {
            // Nearer probes come first, the backward one before the forward one at each distance.
            x = Clamp(x, lo, hi);
            if (!float.IsNaN(lane.DrawnWater(x, tuning))) return true;
            // Nearest wet point in either direction, then the nearest wet run sample.
            for (int step = 1; step <= SnapSteps; step++)
                foreach (float d in new[] { -SnapStep, SnapStep })
                {
                    float t = x + d * step;
                    if (t < lo || t > hi) continue;
                    if (!float.IsNaN(lane.DrawnWater(t, tuning))) { x = t; return true; }
                }
            // Failing that, the recorded run point on drawn water nearest x.
            float bestX = float.NaN;
            foreach (float t in lane.RunX ?? Array.Empty<float>())
                if (t >= lo && t <= hi && !float.IsNaN(lane.DrawnWater(t, tuning)) &&
                    (float.IsNaN(bestX) || Math.Abs(t - x) < Math.Abs(bestX - x))) bestX = t;
            if (float.IsNaN(bestX)) return false;
            x = bestX;
            return true;
        }
        // Whether the straight line between two apron points is wet throughout.
        private static bool ApronLineWet(LaneTuning tuning, Float3 a, Float3 b)
        {
            // Checks ApronLineChecks + 1 evenly spaced points, both ends included.
            for (int i = 0; i <= ApronLineChecks; i++)
            {
                Float3 p = Float3.Lerp(a, b, i / (float)ApronLineChecks);
                if (float.IsNaN(tuning.WaterAt(p.X, p.Z))) return false;
            }
            return true;
        }
        // Whether either column of a quad has landed by the row below it.
        static bool Landed(LaneRun[] runs, List<float> times, int r, int c)
        {
            return times[r + 1] >= runs[c].LandTime || times[r + 1] >= runs[c + 1].LandTime;
        }
        // Whether any of a quad's four corners rides a strip face.
        static bool OverStrip(float[] faces, int columns, int r, int c)
        {
            int i = r * columns + c, below = i + columns;
            return !float.IsNaN(faces[i]) || !float.IsNaN(faces[i + 1]) ||
                !float.IsNaN(faces[below]) || !float.IsNaN(faces[below + 1]);
        }
        private static void WriteLaneSheet(Result result, Settings s, Lane[] lanes, LaneRun[] runs,
            Float3[] positions, float[] speeds, float[] foams, float[] faces, int[] endRow, List<float> times,
            Float3 lipCentre, float lipHalfWidth, Float3 across, Float3 d, Float3 up,
            FallGround ground, LaneTuning tuning)
        {
            // Writes the sheet's two vertex layers, their indices, the per-row summaries, the
            // landing data and the splash sites.
            int rows = result.Rows, columns = result.Columns, lip = result.LipRow;
            int layer = rows * columns;
            float totalTime = times[times.Count - 1];
            float stretch = totalTime > 0f ? totalTime : 1f;
            result.TotalTime = totalTime;
            // Normals: up to the lip, then from each column's course down the sheet and the
            // row across it, oriented to face along the heading.
            Float3[] normals = new Float3[layer];
            // Normals come from central differences down the column and across the row; the lip
            // and lead rows use up.
            for (int c = 0; c < columns; c++)
            {
                Float3 carry = up;
                for (int r = 0; r < rows; r++)
                {
                    int i = r * columns + c;
                    if (r <= lip) { normals[i] = up; continue; }
                    Float3 down = positions[Math.Min(rows - 1, r + 1) * columns + c]
                        - positions[Math.Max(lip, r - 1) * columns + c];
                    Float3 courseAcross = positions[r * columns + Math.Min(columns - 1, c + 1)]
                        - positions[r * columns + Math.Max(0, c - 1)];
                    Float3 unit = down.Normalized();
                    // The across vector is made square to the down direction before the cross
                    // product.
                    courseAcross -= unit * Float3.Dot(courseAcross, unit);
                    Float3 normal = Float3.Cross(down, courseAcross).Normalized();
                    Float3 towards = Float3.Cross(down, across).Normalized();
                    // A degenerate normal takes the previous row's in the same column; otherwise
                    // it is flipped to agree with down × across.
                    if (normal.Equals(Float3.Zero) || towards.Equals(Float3.Zero)) { normal = carry; }
                    else if (Float3.Dot(normal, towards) < 0f) normal = -normal;
                    normals[i] = normal;
                    carry = normal;
                }
            }
            // Rows from a column's landing on hold the normal of the row before it landed.
            for (int c = 0; c < columns; c++)
            {
                // From the first row at or after the landing, the column keeps the normal of the
                // row before it, so sinking rows do not tilt.
                int landed = -1;
                for (int r = lip + 1; r < rows && landed < 0; r++)
                    landed = times[r] >= runs[c].LandTime ? r : -1;
                for (int r = Math.Max(lip + 1, landed); landed > lip + 1 && r < rows; r++)
                    normals[r * columns + c] = normals[(landed - 1) * columns + c];
            }
            // Normals are smoothed across each row.
            int lag = Math.Max(0, s.LagSmoothing);
            Float3[] blended = new Float3[columns];
            for (int r = lip + 1; r < rows; r++)
                for (int pass = 0; pass < lag; pass++)
                {
                    for (int c = 0; c < columns; c++)
                    {
                        int i = r * columns + c;
                        Float3 sum = normals[i] * 2f;
                        if (c > 0) sum = sum + normals[i - 1];
                        if (c < columns - 1) sum = sum + normals[i + 1];
                        Float3 unit = sum.Normalized();
                        blended[c] = unit.Equals(Float3.Zero) ? normals[i] : unit;
                    }
                    // Each pass uses the previous pass's result for the whole row, so the blend
                    // stays symmetric.
                    Array.Copy(blended, 0, normals, r * columns, columns);
                }
            // How deep inside dry ground a quad's centre may sit before the quad is hidden.
            float bodyDepth = IsFinite(s.RockThroughDepth) ? Math.Max(0f, s.RockThroughDepth) : 0.5f;
            bool[] drawn = new bool[(rows - 1) * (columns - 1)];
            // Example with 9 columns: column 0 gets 1, column 4 gets 0 and column 6 gets 0.5.
            float[] edge = new float[layer];
            // Each column's normalized distance from the sheet's centre: 1 at the edges.
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    edge[r * columns + c] = Math.Abs(2f * c / (columns - 1) - 1f);
            for (int r = 0; r < rows - 1; r++)
            {
                for (int c = 0; c < columns - 1; c++)
                {
                    int i = r * columns + c, below = i + columns;
                    // A quad is dropped once both of its columns have ended.
                    bool buried = endRow[c] <= r && !(endRow[c + 1] > r);
                    // A quad whose centre lies deeper than RockThroughDepth inside dry ground
                    // is hidden, unless a corner rides a strip face.
                    bool hidden = false;
                    // Only airborne quads after the lip, where neither column has landed by the
                    // next row, can be hidden.
                    if (ground != null && r > lip && !Landed(runs, times, r, c))
                    {
                        Float3 center = (positions[i] + positions[i + 1] + positions[below]
                            + positions[below + 1]) * .25f;
                        float wet = tuning.WaterAt(center.X, center.Z);
                        // A centre at or under the water is never hidden; above it, the ground
                        // decides.
                        float above = center.Y <= wet ? float.NaN : ground.Sample(center.X, center.Z);
                        hidden = !float.IsNaN(above) && center.Y < above - bodyDepth;
                        foreach (int corner in new[] { i, i + 1, below, below + 1 })
                            hidden &= float.IsNaN(faces[corner]);
                    }
                    drawn[r * (columns - 1) + c] = !buried && !hidden;
                    // Hidden quads mark their corners as edges.
                    if (hidden)
                    {
                        edge[i] = 1f; edge[i + 1] = 1f; edge[below] = 1f; edge[below + 1] = 1f;
                    }
                }
                // Within three quads of either end, a hidden quad hides the quads outside it.
                for (int end = 0; end < 2 && columns > 2; end++)
                    for (int j = 0; j < Math.Min(3, columns - 1); j++)
                    {
                        // Example: if quad 2 from an end is hidden while both its columns still
                        // run, quads 0 and 1 at that end are hidden too, unless landed or riding a
                        // face.
                        int c = end == 0 ? j : columns - 2 - j;
                        int q = r * (columns - 1) + c;
                        if (drawn[q] || endRow[c] <= r || endRow[c + 1] <= r) continue;
                        for (int k = 0; k < j; k++)
                        {
                            int f = end == 0 ? k : columns - 2 - k;
                            if (Landed(runs, times, r, f) || OverStrip(faces, columns, r, f)) continue;
                            drawn[r * (columns - 1) + f] = false;
                            int i = r * columns + f;
                            edge[i] = edge[i + 1] = edge[i + columns] = edge[i + columns + 1] = 1f;
                        }
                    }
            }
            for (int r = 0; r < rows; r++)
            {
                Float3 span = Float3.Lerp(positions[r * columns], positions[r * columns + columns - 1], 0.5f);
                result.RowCentres.Add(span);
                result.RowTimes.Add(times[r]);
                result.RowDrops.Add(lipCentre.Y - span.Y);
                // The middle column's normal stands for the row.
                result.RowNormals.Add(normals[r * columns + columns / 2]);
            }
            float totalDrop = Math.Max(Epsilon, result.TotalDrop);
            Float4 tangent = new Float4(across.X, across.Y, across.Z, 1f);
            // Two layers: the core sheet and the veil, offset along the normal with the drop.
            for (int g = 0; g < 2; g++)
            {
                for (int r = 0; r < rows; r++)
                {
                    float time = times[r];
                    // Lead rows run from −1 up toward 0, later rows take their time over the
                    // total, and the final time row is pinned to 1.
                    float lipT = r < lip ? -(float)(lip - r) / lip
                        : (r == times.Count - 1 ? 1f : Clamp(time / stretch, 0f, 1f));
                    for (int c = 0; c < columns; c++)
                    {
                        int i = r * columns + c;
                        Float3 position = positions[i];
                        Float3 normal = normals[i];
                        if (g == 1)
                        {
                            // The veil sits further out along the normal the lower the vertex is:
                            // halfway down, 0.06 + 0.24·0.5 = 0.18 with defaults.
                            float off = Clamp((lipCentre.Y - position.Y) / totalDrop, 0f, 1f);
                            float offset = s.VeilOffsetStart + (s.VeilOffsetEnd - s.VeilOffsetStart) * off;
                            position += normal * offset;
                        }
                        float drawnLevel = runs[c].LandLevel;
                        result.Positions.Add(position);
                        result.Normals.Add(normal);
                        result.Tangents.Add(tangent);
                        // x is measured from the core position, so both layers share it; w is the
                        // layer, 0 core and 1 veil.
                        result.Uv0.Add(new Float4(Float3.Dot(positions[i] - lipCentre, across), time, lipT, g));
                        // Speed, edge weight, the drop from the lip to the column's landing level,
                        // and that level.
                        result.Uv1.Add(new Float4(speeds[i], edge[i], Math.Max(0f, lipCentre.Y - drawnLevel), drawnLevel));
                        result.Uv3.Add(new Float4(foams[i], 0f, 0f, 0f));
                    }
                }
            }
            for (int g = 0; g < 2; g++)
            {
                List<int> target = g == 0 ? result.CoreIndices : result.VeilIndices;
                int vertexOffset = g * layer;
                for (int r = 0; r < rows - 1; r++)
                    for (int c = 0; c < columns - 1; c++)
                        if (drawn[r * (columns - 1) + c])
                        {
                            // Two triangles per drawn quad: (a, b, b+1) and (a, b+1, a+1), with b
                            // the vertex one row below a.
                            int a = vertexOffset + r * columns + c, b = a + columns;
                            target.Add(a); target.Add(b); target.Add(b + 1);
                            target.Add(a); target.Add(b + 1); target.Add(a + 1);
                        }
            }
            // Each column's landing; their means place the sheet's landing.
            result.ColumnLandings = new Float3[columns];
            float awayness = 0f, reach = 0f, arrival = 0f, surface = 0f;
            // Landing summary: means of the columns' across offsets, distances along d, times and
            // levels.
            for (int c = 0; c < columns; c++)
            {
                Float3 land = lanes[c].At(runs[c].LandX, runs[c].LandLevel);
                result.ColumnLandings[c] = land;
                awayness += Float3.Dot(land - lipCentre, across);
                reach += Float3.Dot(land - lipCentre, d);
                arrival += runs[c].LandTime;
                surface += runs[c].LandLevel;
            }
            // LandingHalfWidth is the largest deviation of any column's across offset from the
            // mean.
            float shift = awayness / columns, spread = 0f;
            for (int c = 0; c < columns; c++)
                spread = Math.Max(spread, Math.Abs(Float3.Dot(result.ColumnLandings[c] - lipCentre, across) - shift));
            result.LandingShift = shift;
            result.LandingDistance = reach / columns;
            result.LandingHalfWidth = spread;
            result.LandingTime = arrival / columns;
            result.Landing = new Float3(lipCentre.X + d.X * result.LandingDistance + across.X * shift,
                surface / columns, lipCentre.Z + d.Z * result.LandingDistance + across.Z * shift);
            // The splash sites: the strongest impacts first, kept ImpactSpacing apart.
            List<Float4> impacts = new List<Float4>();
            for (int c = 0; c < columns; c++) impacts.AddRange(runs[c].Impacts);
            int[] order = new int[impacts.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Strongest first; equal strengths keep their original order.
            Array.Sort(order, (x, y) =>
            {
                int cmp = impacts[y].W.CompareTo(impacts[x].W);
                return cmp != 0 ? cmp : x.CompareTo(y);
            });
            // Greedy pick: a site is kept only if it is ImpactSpacing or more from every site
            // already kept.
            foreach (int o in order)
            {
                if (result.Impacts.Count >= MaxImpacts) break;
                Float4 candidate = impacts[o];
                bool apart = true;
                foreach (Float4 kept in result.Impacts)
                {
                    float dx = kept.X - candidate.X, dy = kept.Y - candidate.Y, dz = kept.Z - candidate.Z;
                    apart &= dx * dx + dy * dy + dz * dz >= ImpactSpacing * ImpactSpacing;
                }
                if (apart) result.Impacts.Add(candidate);
            }
        }
        // The apron: a grid on the water around the landings, from behind each lane's landing
        // to below it, optionally raised into a mound, and pulled in where its lines leave
        // the water.
        private static void WriteLaneApron(Result result, Settings s, Lane[] lanes, LaneRun[] runs,
            Float3 lipCentre, Float3 across, Float3 up, LaneTuning tuning)
        {
            // Example with defaults: drop 4 gives length 1.5 + 0.25·4 = 2.5, within [2, 5]; 1
            // behind row; floor(2.5/0.5 + 0.5) = 5 rows below; 7 rows in all; drift 0.5 + 0.07·4 =
            // 0.78.
            float drop = Math.Max(0f, lipCentre.Y - result.Landing.Y);
            float length = s.ApronBaseLength + s.ApronLengthPerDrop * drop;
            float shortest = IsFinite(s.MinApronLength) ? Math.Max(0.1f, s.MinApronLength) : 2f;
            float longest = IsFinite(s.MaxApronLength) ? Math.Max(shortest, s.MaxApronLength) : Math.Max(shortest, 5f);
            length = IsFinite(length) ? Clamp(length, shortest, longest) : shortest;
            float behind = IsFinite(s.ApronBehind) ? Math.Max(0f, s.ApronBehind) : 0f;
            float spacing = IsFinite(s.ApronRowSpacing) ? Math.Max(0.05f, s.ApronRowSpacing) : .5f;
            // Between 1 and 4 behind rows when ApronBehind is above 0.001, none otherwise.
            int behindRows = behind > .001f ? Math.Min(4, Math.Max(1, (int)Math.Floor(behind / spacing + .5f))) : 0;
            int below = Math.Max(2, (int)Math.Floor(length / spacing + .5f));
            below = Math.Min(below, MaxApronRows - 1 - behindRows);
            int rows = behindRows + below + 1;
            float drift = s.ApronDriftBase + s.ApronDriftPerDrop * drop;
            float lowest = IsFinite(s.MinApronDrift) ? Math.Max(0f, s.MinApronDrift) : 0.6f;
            float highest = IsFinite(s.MaxApronDrift) ? Math.Max(lowest, s.MaxApronDrift) : Math.Max(lowest, 1.2f);
            drift = IsFinite(drift) ? Clamp(drift, lowest, highest) : lowest;
            float lift = IsFinite(s.ApronLift) ? s.ApronLift : 0f;
            float mound = s.ApronMoundBase + s.ApronMoundPerDrop * drop;
            float ceiling = IsFinite(s.ApronMoundMax) ? Math.Max(0f, s.ApronMoundMax) : 0f;
            // The mound stays off unless mound settings are set, as in the Lava variant: drop 4
            // there gives 0.12 + 0.1 = 0.22, under the 0.35 ceiling.
            mound = IsFinite(mound) ? Clamp(mound, 0f, ceiling) : 0f;
            // The sink only applies with a mound.
            float sink = mound > 0f && IsFinite(s.ApronSink) ? Math.Max(0f, s.ApronSink) : 0f;
            // The apron spans the lanes from the first to the last that landed on their own.
            int first = -1, last = -1;
            for (int c = 0; c < lanes.Length; c++)
                if (lanes[c].Aproned) { if (first < 0) first = c; last = c; }
            int start = result.Positions.Count;
            result.ApronStart = start;
            result.ApronLength = length;
            result.ApronBehind = behind;
            // No apron unless at least two columns landed on their own; ApronStart is set anyway.
            if (first < 0 || last <= first) { result.ApronRows = 0; result.ApronColumns = 0; return; }
            int columns = last - first + 1;
            float[] behindByLane = new float[columns], belowByLane = new float[columns], acrossByLane = new float[columns];
            float shift = result.LandingShift;
            float minAcross = 0f, maxAcross = 0f;
            // Per lane, the apron reaches back to the run start or the foot, at most ApronBehind,
            // and forward to the run end, at most the apron length.
            for (int j = 0; j < columns; j++)
            {
                Lane lane = lanes[first + j];
                float landX = runs[first + j].LandX;
                float foot = Math.Max(lane.RunStart, Math.Min(lane.FootX, landX));
                behindByLane[j] = Clamp(landX - foot, 0f, behind);
                belowByLane[j] = Clamp(lane.RunEnd - landX, 0f, length);
                acrossByLane[j] = Float3.Dot(lane.At(landX, runs[first + j].LandLevel) - lipCentre, across) - shift;
                // minAcross and maxAcross are the landings' extents on each side of LandingShift,
                // both positive.
                minAcross = Math.Max(minAcross, -acrossByLane[j]);
                maxAcross = Math.Max(maxAcross, acrossByLane[j]);
            }
            // Neighbouring lanes' reaches differ by at most one row spacing, from either side.
            float reachStep = spacing;
            // Passes from both ends limit each aproned lane's reaches to its previous aproned
            // neighbour's plus one spacing: 0.3 next to 2.5 cuts the 2.5 to 0.8.
            for (int end = 0; end < 2; end++)
            {
                int previous = -1;
                for (int k = 0; k < columns; k++)
                {
                    int j = end == 0 ? k : columns - 1 - k;
                    if (!lanes[first + j].Aproned) continue;
                    if (previous >= 0)
                    {
                        belowByLane[j] = Math.Min(belowByLane[j], belowByLane[previous] + reachStep);
                        behindByLane[j] = Math.Min(behindByLane[j], behindByLane[previous] + reachStep);
                    }
                    previous = j;
                }
            }
            Float4 tangent = new Float4(across.X, across.Y, across.Z, 1f);
            Float3[] positions = new Float3[rows * columns];
            Float3[] normals = new Float3[rows * columns];
            float[] levels = new float[rows * columns];
            float[] alongs = new float[rows * columns];
            for (int r = 0; r < rows; r++)
            {
                for (int j = 0; j < columns; j++)
                {
                    int c = first + j;
                    Lane lane = lanes[c];
                    if (!lane.Aproned) continue;
                    // Behind rows space out the behind reach, the landing row is 0, and rows below
                    // space out the forward reach: with 5 rows below and a 2.5 reach, row 3 of
                    // them is 1.5 along.
                    float along = r < behindRows
                        ? -behindByLane[j] * ((float)(behindRows - r) / behindRows)
                        : belowByLane[j] * ((float)(r - behindRows) / below);
                    float x = runs[c].LandX + along;
                    // The point is snapped to drawn water on the run, else it collapses onto the
                    // landing itself.
                    float level = SnapWet(lane, tuning, ref x, lane.RunStart, lane.RunEnd) ? lane.DrawnWater(x, tuning) : float.NaN;
                    if (float.IsNaN(level))
                    {
                        x = runs[c].LandX;
                        level = runs[c].LandLevel;
                    }
                    along = x - runs[c].LandX;
                    float height = level + lift;
                    Float3 normal = up;
                    if (mound > 0f)
                    {
                        // The mound's side extent is taken from the side of the lip centre the
                        // lane lands on.
                        float side = acrossByLane[j] >= 0f ? maxAcross : minAcross;
                        MoundAt(along, acrossByLane[j], behindByLane[j], belowByLane[j], side, mound + sink,
                            out float rise, out float slopeAlong, out float slopeAcross);
                        // At the centre the surface rises mound above the water; at the feathered
                        // edge it sinks to sink below it.
                        height = height + rise - sink;
                        lane.Locate(x, out _, out _, out float dx, out float dz);
                        Float3 forward = new Float3(dx, 0f, dz);
                        normal = (up - forward * slopeAlong - across * slopeAcross).Normalized();
                    }
                    int i = r * columns + j;
                    positions[i] = lane.At(x, height);
                    normals[i] = normal;
                    levels[i] = level;
                    alongs[i] = along;
                }
                // Lanes that did not land on their own are interpolated between their neighbours,
                // moved along that line to the nearest wet point.
                for (int j = 1; j < columns - 1; j++)
                {
                    // Lanes without their own landing are interpolated between the nearest aproned
                    // lanes, which exist on both sides since the span starts and ends on one.
                    if (lanes[first + j].Aproned) continue;
                    int lo = j - 1;
                    for (; !lanes[first + lo].Aproned; lo--) { }
                    int hi = j + 1;
                    for (; !lanes[first + hi].Aproned; hi++) { }
                    float blend = (float)(j - lo) / (hi - lo);
                    int i = r * columns + j, a = r * columns + lo, b = r * columns + hi;
                    positions[i] = Float3.Lerp(positions[a], positions[b], blend);
                    normals[i] = Float3.Lerp(normals[a], normals[b], blend).Normalized();
                    levels[i] = levels[a] + (levels[b] - levels[a]) * blend;
                    // Searches outward from the blend point in 1/64 steps, backward before
                    // forward, for the first wet point on the line, keeping the point's rise above
                    // its level.
                    for (int step = 0; step <= ApronLineSteps; step++)
                    {
                        float found = -1f;
                        float back = blend - step / (float)ApronLineSteps;
                        float forth = blend + step / (float)ApronLineSteps;
                        float wet = float.NaN;
                        foreach (float t in new[] { back, forth })
                        {
                            if (found < 0f && t >= 0f && t <= 1f)
                            {
                                Float3 p = Float3.Lerp(positions[a], positions[b], t);
                                wet = tuning.WaterAt(p.X, p.Z);
                                found = float.IsNaN(wet) ? -1f : t;
                            }
                        }
                        if (found >= 0f)
                        {
                            Float3 p = Float3.Lerp(positions[a], positions[b], found);
                            float rise = positions[i].Y - (levels[i] + lift);
                            positions[i] = new Float3(p.X, wet + lift + rise, p.Z);
                            levels[i] = wet;
                            break;
                        }
                    }
                    alongs[i] = alongs[a] + (alongs[b] - alongs[a]) * blend;
                    acrossByLane[j] = acrossByLane[lo] + (acrossByLane[hi] - acrossByLane[lo]) * blend;
                }
                // From the middle outward, a point whose line to the wet point inside it leaves
                // the water is pulled back to where the line is still wet.
                for (int side = 0; side < 2; side++)
                {
                    // Working outward from the middle, each point is checked against its inner
                    // neighbour, so a point moved here is the inner point for the next check.
                    int j = columns / 2;
                    while (side == 0 ? j > 0 : j < columns - 1)
                    {
                        int i = r * columns + j;
                        int o = i + (side == 0 ? -1 : 1);
                        // When the line from a wet point to its outer neighbour leaves the water,
                        // twelve halvings find the farthest wet fraction, and the neighbour moves
                        // there with its rise kept.
                        if (!float.IsNaN(tuning.WaterAt(positions[i].X, positions[i].Z)) && !ApronLineWet(tuning, positions[i], positions[o]))
                        {
                            float wetEnd = 0f, dryEnd = 1f;
                            for (int k = 0; k < 12; k++)
                            {
                                float mid = 0.5f * (wetEnd + dryEnd);
                                if (ApronLineWet(tuning, positions[i], Float3.Lerp(positions[i], positions[o], mid))) wetEnd = mid;
                                else dryEnd = mid;
                            }
                            Float3 p = Float3.Lerp(positions[i], positions[o], wetEnd);
                            float level = tuning.WaterAt(p.X, p.Z);
                            float rise = positions[o].Y - (levels[o] + lift);
                            positions[o] = new Float3(p.X, level + lift + rise, p.Z);
                            levels[o] = level;
                        }
                        j += side == 0 ? -1 : 1;
                    }
                }
            }
            for (int r = 0; r < rows; r++)
            {
                // Behind rows run from −1 toward 0, the landing row is 0 and the last row 1.
                float lipT = r < behindRows ? -(float)(behindRows - r) / behindRows : (float)(r - behindRows) / below;
                for (int j = 0; j < columns; j++)
                {
                    int i = r * columns + j;
                    result.Positions.Add(positions[i]);
                    result.Normals.Add(normals[i]);
                    result.Tangents.Add(tangent);
                    // Across offset, distance along the lane from the landing, lipT, and 2 marking
                    // apron vertices.
                    result.Uv0.Add(new Float4(acrossByLane[j], alongs[i], lipT, 2f));
                    // Drift, distance from the apron's centre column (1 at its edges), drop from
                    // the lip and water level.
                    result.Uv1.Add(new Float4(drift, Math.Abs(2f * j / (columns - 1) - 1f),
                        Math.Max(0f, lipCentre.Y - levels[i]), levels[i]));
                }
            }
            for (int r = 0; r < rows - 1; r++)
                for (int j = 0; j < columns - 1; j++)
                {
                    // Every apron quad is drawn, with indices offset by ApronStart.
                    int a = start + r * columns + j, b = a + columns;
                    result.ApronIndices.Add(a); result.ApronIndices.Add(b); result.ApronIndices.Add(b + 1);
                    result.ApronIndices.Add(a); result.ApronIndices.Add(b + 1); result.ApronIndices.Add(a + 1);
                }
            result.ApronRows = rows;
            result.ApronColumns = columns;
        }
    }
}
