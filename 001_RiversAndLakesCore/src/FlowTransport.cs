using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core;

/// <summary>
/// Carries foam, turbulence and plunge along the flow field with an upwind scheme on the flow
/// graph. Each cell follows the water back upstream and takes the weighted values of the cells
/// it came from, adds its source and loses its decay. For liquids that form a crust, it also
/// traces the surface's age and a label of the stream line it came down.
/// </summary>
/// <remarks>
/// Cells are swept in four fixed orders (the four reflections of i, j). Each sweep updates in
/// place, so the four together carry values across the whole graph. The sweeps run until a whole
/// sweep moves no value by more than a tolerance, and at least once in each order.
/// </remarks>
public static class FlowTransport
{
    /// <summary>Decay time constant of the foam coverage.</summary>
    public const float TimeConstant = 6f;
    /// <summary>Source where flow runs against a wall.</summary>
    public const float WallRate = 0.8f;
    /// <summary>Speed at which wall impact reaches full strength, m/s.</summary>
    public const float ImpactFullSpeed = 1.5f;
    /// <summary>Foam source per unit turbulence.</summary>
    public const float TurbulenceRate = 0.13f;
    /// <summary>Foam source per unit plunge.</summary>
    public const float PlungeRate = 0.35f;
    /// <summary>Source per unit of bed breaking.</summary>
    public const float BedRate = 1f;
    /// <summary>No bed source at and beyond this water depth, m.</summary>
    public const float BedDeep = 0.6f;
    /// <summary>Full bed source at and below this water depth, m.</summary>
    public const float BedShallow = 0.1f;
    /// <summary>Speed at which the bed source starts, m/s.</summary>
    public const float BedSpeedStart = 0.8f;
    /// <summary>Bed source full at and above this speed, m/s.</summary>
    public const float BedSpeedFull = 3f;
    /// <summary>Prominence above the surroundings that counts as an obstruction, m.</summary>
    public const float BedRelief = 0.25f;
    /// <summary>Share of the bed source that a flat bed gets.</summary>
    public const float BedFlatShare = 0.05f;
    /// <summary>Even diffusion of what has not been advected, the across-flow spread of a sheet.</summary>
    public const float Diffusion = 0.03f;
    /// <summary>Smoothing passes over shear and divergence.</summary>
    public const int SmoothPasses = 2;
    /// <summary>Upper bound on the shear.</summary>
    public const float MaxShear = 8f;
    /// <summary>
    /// Bound on the size of the divergence, which is clamped to plus or minus this value.
    /// </summary>
    public const float MaxDivergence = 1f;
    public const float MinDecayShare = 0.5f;
    /// <summary>Turbulence source per unit of wall and bed breaking.</summary>
    public const float AerationPerBreaking = 0.3f;

    /// <summary>
    /// Face kind of a wall, where flow against it makes impact foam.
    /// </summary>
    private const int FaceLand = 1;
    /// <summary>
    /// Face kind of an inlet, which makes a vent for the crust.
    /// </summary>
    private const int FaceInlet = 3;

    private static float BedSource(FlowGraph graph, IReadOnlyList<float> ux, IReadOnlyList<float> uz, int c)
    {
            float depth = graph.Depth[c];
            // Depth 0.35 m and speed 1.9 m/s each give 0.5. On a flat bed that is 1 * 0.5 * 0.5 *
            // 0.05 = 0.0125, and on a full obstruction 0.25.
            float deep = SmoothStep(BedDeep, BedShallow, depth);      // how shallow the water is
            if (deep <= 0f) return 0f;

            float speed = (float)Math.Sqrt((ux[c] * ux[c]) + (uz[c] * uz[c]));
            float fast = SmoothStep(BedSpeedStart, BedSpeedFull, speed); // how fast the water is
            if (fast <= 0f) return 0f;

            float level = graph.Level[c];
            float relief = level - depth;
            float floor = 0f;
            int count = 0;
            int i = graph.CellI[c];
            int j = graph.CellJ[c];
            // The bed height is compared with the 5x5 block around it at this level. All 25
            // entries count in the average, including the ones that have no cell.
            for (int dj = -2; dj <= 2; dj++)
            for (int di = -2; di <= 2; di++)
            {
                int n = graph.CellAt(i + di, j + dj, level, LayerTolerance);
                floor += n >= 0 ? graph.Level[n] - graph.Depth[n] : level;
                count++;
            }
            float standingOn = Clamp01((relief - (floor / count)) / BedRelief);   // prominence above the surroundings, 0 where level, 1 where an obstruction

            // An obstruction is full strength, flat bed takes what is left.
            return BedRate * deep * fast * (BedFlatShare + (1f - BedFlatShare) * standingOn);
    }

    /// <summary>Decay time of the carried turbulence.</summary>
    public const float TurbulenceTime = 3f;
    /// <summary>Decay time of the carried plunge.</summary>
    public const float PlungeTime = 4f;

    /// <summary>Turbulence, plunge and foam source at the cells where falls land.</summary>
    public const float LandingTurbulence = 1f;
    /// <summary>
    /// The plunge floor at landing cells.
    /// </summary>
    public const float LandingPlunge = 0.3f;
    /// <summary>
    /// Foam source added at landing cells.
    /// </summary>
    public const float LandingFoamRate = 2f;

    /// <summary>Largest back-trace step, in cells.</summary>
    public const float MaxStep = 1f;

    /// <summary>
    /// Upper bound on sweeps for the carried fields and for the age tracer.
    /// </summary>
    public const int MaxSweeps = 200;
    /// <summary>
    /// A sweep that changes no value by more than this counts as settled.
    /// </summary>
    public const float Tolerance = 0.0001f;

    /// <summary>Vertical tolerance when looking a cell up by position.</summary>
    public const float LayerTolerance = 1.5f;

    /// <summary>Share of the bed breaking removed in fully calm water.</summary>
    public const float CalmBreakingCut = 0.85f;

    /// <summary>Share of the wall impact removed in fully calm water.</summary>
    public const float CalmImpactCut = 0.75f;

    /// <summary>Extra foam decay rate in fully calm water.</summary>
    public const float CalmFoamRate = 1.8f;

    /// <summary>Extra turbulence and plunge decay rate in fully calm water.</summary>
    public const float CalmAerationRate = 0.8f;

    /// <summary>Extra decay rate at vents, where the crust is cleared.</summary>
    public const float VentClearRate = 1.5f;

    /// <summary>Floor under the speed the age tracer advects with, m/s.</summary>
    public const float AgeMinSpeed = 0.1f;

    /// <summary>Passes that spread the highest nearby speed before the age is traced.</summary>
    public const int PlugReach = 5;

    /// <summary>Saturation for the age tracer.</summary>
    public const float AgeMax = 1800f;

    /// <summary>
    /// Returns per-cell foam, turbulence, plunge, shear and divergence for the graph. All per-cell
    /// inputs must have exactly CellCount entries; turbulence and plunge are clamped to [0, 1] and
    /// act as floors the carried values never drop below.
    /// </summary>
    public static Result Build(FlowGraph graph, IReadOnlyList<float> velocityX, IReadOnlyList<float> velocityZ, IReadOnlyList<float> turbulence = null, IReadOnlyList<float> plunge = null, IReadOnlyList<float> calm = null)
    {
        if (graph == null) throw new ArgumentNullException(nameof(graph));
        if (velocityX == null) throw new ArgumentNullException(nameof(velocityX));
        if (velocityZ == null) throw new ArgumentNullException(nameof(velocityZ));

        int cellCount = graph.CellCount;
        if (velocityX.Count != cellCount || velocityZ.Count != cellCount || turbulence != null && turbulence.Count != cellCount || plunge != null && plunge.Count != cellCount || calm != null && calm.Count != cellCount) throw new ArgumentException("per-cell inputs must match the graph's cell count");

        Result result = new Result(graph);
        // An empty graph has nothing to sweep, so it counts as converged after zero sweeps.
        if (cellCount == 0)
        {
            result.Converged = true;
            return result;
        }

        // ---- Sources and the quantities advected with the water -------------------
        bool[] landing = new bool[cellCount];
        // Landing cells are marked once up front, because the sources, the floors and the vents
        // all read the same flags.
        for (int f = 0; f < graph.Falls.Count; f++)
        {
            List<int> cells = graph.Falls[f].LandingCells;
            for (int i = 0; i < cells.Count; i++) landing[cells[i]] = true;
        }

        float[] impact = WallImpact(graph, velocityX, velocityZ);

        float[] foamSource = result.Source;
        // Liquids with a crust trace its age; liquids that do not aerate carry no turbulence or plunge.
        LiquidFlow rule = LiquidFlow.Of(graph.Liquid);
        bool aerates = rule.Aerates;
        bool hasCrust = rule.CrustTime > 0f;

        float[] turbulenceFloor = new float[cellCount];
        float[] plungeFloor = new float[cellCount];
        float[] bed = new float[cellCount];
        for (int c = 0; c < cellCount; c++)
        {
            float t = turbulence != null ? Clamp01(turbulence[c]) : 0f;
            float p = plunge != null ? Clamp01(plunge[c]) : 0f;
            // A landing cell always gets at least full turbulence and 0.3 plunge, whatever the
            // input says.
            if (landing[c])
            {
                t = Math.Max(t, LandingTurbulence);
                p = Math.Max(p, LandingPlunge);
            }

            // turbulenceFloor and plungeFloor are the floors for the carried turbulence and plunge,
            // so the transport can raise these values but never lower them.
            turbulenceFloor[c] = t;
            plungeFloor[c] = p;
            // Without aeration there is no turbulence or plunge to carry.
            if (!aerates)
            {
                turbulenceFloor[c] = 0f;
                plungeFloor[c] = 0f;
                t = 0f;
                p = 0f;
            }
            float beds = BedSource(graph, velocityX, velocityZ, c);

            if (calm != null && calm[c] > 0f)
            {
                // Calm reduces the wall and bed sources before transport.
                float stillness01 = Clamp01(calm[c]);
                // Calm is squared, so its effect comes in gently: calm 0.5 gives quietness 0.25,
                // which keeps 1 - 0.75 * 0.25 = 0.8125 of the wall impact and 1 - 0.85 * 0.25 =
                // 0.7875 of the bed breaking.
                float quietness = stillness01 * stillness01;
                bed[c] = (impact[c] * (1f - (CalmImpactCut * quietness))) + (beds * (1f - (CalmBreakingCut * quietness)));
            }
            else
            {
                bed[c] = impact[c] + beds;
            }

            // The foam source uses the full wall and bed breaking. The turbulence source on the
            // next line takes only AerationPerBreaking of it, so this foam source has to be
            // computed before bed is scaled.
            foamSource[c] = bed[c] + (TurbulenceRate * t) + (PlungeRate * p) + (landing[c] ? LandingFoamRate : 0f);

            // From here on, bed is the turbulence source, not the breaking itself.
            bed[c] = aerates ? bed[c] * AerationPerBreaking : 0f;
        }

        float[] divergence = result.Divergence;
        DivergenceOf(graph, velocityX, velocityZ, divergence);

        // Without a crust the foam decay is tied to the divergence, so spreading water loses foam
        // faster and converging water keeps it. Carry keeps the rate at least half the base rate.
        float[] hold = divergence;
        float decayTime = TimeConstant;
        bool[] vent = null;

        // With a crust, CrustSources overwrites the foam source computed above, and the crust time
        // takes the place of the foam time constant.
        if (hasCrust)
        {
            // The crust forms everywhere but at the vents, where it is cleared.
            vent = Vents(graph, landing);
            hold = CrustSources(vent, divergence, rule.CrustTime, foamSource);
            decayTime = rule.CrustTime;
        }

        float[] spread = null;
        // Calm only changes the decay of aerating liquids without a crust. Foam decay grows by
        // CalmFoamRate times calm squared, and the carried turbulence and plunge both get 0.8
        // times calm squared.
        if (calm != null && aerates && !hasCrust)
        {
            // Calm water decays foam faster and damps the carried turbulence and plunge.
            float[] settleHold = new float[cellCount];
            spread = new float[cellCount];
            bool any = false;
            for (int c = 0; c < cellCount; c++)
            {
                float q = Clamp01(calm[c]);
                any |= q > 0f;
                float m = q * q;
                settleHold[c] = hold[c] + (CalmFoamRate * m);
                spread[c] = 0.8f * m;
            }
            // With no calm cell at all, the plain decay stays in place and the extra decay arrays
            // are dropped.
            if (any) hold = settleHold;
            else spread = null;
        }

        // ---- Transport -------------------------------------------------------------
        int[] nb = new int[cellCount * 4];
        // Four neighbour slots per cell, -1 where there is none; Carry, BackTrace and the age
        // tracer all read this flat layout.
        for (int c = 0; c < cellCount; c++)
            for (int s = 0; s < 4; s++)
                nb[(c * 4) + s] = graph.Neighbour(c, s);

        Steps step = new Steps(cellCount);
        for (int c = 0; c < cellCount; c++)
            BackTrace(nb, c, velocityX[c], velocityZ[c], step);

        int[][] orders = SweepOrders(graph);

        float[] turb = new float[cellCount];
        float[] plu = new float[cellCount];
        float[] plungeSource = new float[cellCount];

        int[] sweeps = new int[3];
        bool[] converged = new bool[3];
        // The three fields are foam, turbulence and plunge. Turbulence is fed by the breaking and
        // plunge by plungeSource, which is all zero, so plunge holds only what its floor gives it.
        // The extra decay is shared by turbulence and plunge.
        Carry(nb, step, orders, new float[][] { foamSource, bed, plungeSource }, new float[] { decayTime, TurbulenceTime, PlungeTime }, new float[][] { hold, spread, spread }, new float[][] { null, turbulenceFloor, plungeFloor }, new float[][] { result.Coverage, turb, plu }, sweeps, converged);
        // Sweeps and Converged report only the foam field; the turbulence and plunge counts are
        // not returned.
        result.Sweeps = sweeps[0];
        result.Converged = converged[0];

        for (int c = 0; c < cellCount; c++)
        {
            // Without a crust the coverage is eased up so thin foam still shows.
            float f = result.Coverage[c];
            // Without a crust, coverage is eased up as 1 - (1 - f)^2, so 0.5 shows as 0.75 and 0.1
            // as 0.19. With a crust, the coverage is used as it is.
            result.Foam[c] = hasCrust? f: 1f - ((1f - f) * (1f - f));
            result.Turbulence[c] = Clamp01(turb[c]);
            result.Plunge[c] = Clamp01(plu[c]);
        }

        ShearOf(graph, velocityX, velocityZ, result.Shear);

        // Age and Label stay null unless the liquid forms a crust.
        if (hasCrust)
        {
            result.Age = new float[cellCount];
            result.Label = new float[cellCount];
            AgeAndLabel(graph, nb, orders, velocityX, velocityZ, vent, result.Age, result.Label);
        }

        return result;
    }

    // ---- Sampling between the graph's points ---------------------------------------

    /// <summary>
    /// Bilinear sample of a per-cell field at a point. Where none of the four corners has a
    /// cell, the nearest cell on rings up to three cells out is taken, else the fallback.
    /// </summary>
    public static float SampleCells(FlowGraph graph, IReadOnlyList<float> values, float x, float y, float z, float fallback = 0f)
    {
        // Cell centres sit at i + 0.5, so the half is taken off before flooring to find the
        // lower-left corner of the four surrounding centres.
        double u = x - 0.5;
        double v = z - 0.5;
        double u0 = Math.Floor(u);
        double v0 = Math.Floor(v);
        float fu = (float)(u - u0);
        float fv = (float)(v - v0);
        int i = (int)u0;
        int j = (int)v0;
        float sum = 0f;
        float weight = 0f;
        // Corners without a cell at this height drop out, and their weight with them, so the sum
        // is divided by the weight that remains.
        AddCorner(graph, values, i, j, y, (1f - fu) * (1f - fv), ref sum, ref weight);
        AddCorner(graph, values, i + 1, j, y, fu * (1f - fv), ref sum, ref weight);
        AddCorner(graph, values, i, j + 1, y, (1f - fu) * fv, ref sum, ref weight);
        AddCorner(graph, values, i + 1, j + 1, y, fu * fv, ref sum, ref weight);
        // The small threshold treats a point that falls only on missing corners as having no cells
        // around it.
        if (weight > 1e-6f) return sum / weight;

        int ci = (int)Math.Floor((double)x);
        int cj = (int)Math.Floor((double)z);
        for (int ring = 1; ring <= 3; ring++)
        {
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int dj = -ring; dj <= ring; dj++)
                for (int di = -ring; di <= ring; di++)
                {
                    // Only the cells on the ring's border are looked at, so each ring adds just
                    // the next square of cells out.
                    if (Math.Max(Math.Abs(di), Math.Abs(dj)) != ring) continue;
                    int n = graph.CellAt(ci + di, cj + dj, y, LayerTolerance);
                    if (n < 0) continue;
                    float dx = ci + di + 0.5f - x;
                    float dz = cj + dj + 0.5f - z;
                    float distance = (dx * dx) + (dz * dz);
                    if (distance < bestDistance)
                    {
                        best = n;
                        bestDistance = distance;
                    }
                }
            // The nearest cell on the innermost ring that has any cell wins, even where an outer
            // ring has a closer one.
            if (best >= 0) return values[best];
        }
        return fallback;
    }

    private static void AddCorner(FlowGraph graph, IReadOnlyList<float> values, int i, int j, float y, float w, ref float sum, ref float weight)
    {
        if (w <= 0f) return;
        int c = graph.CellAt(i, j, y, LayerTolerance);
        if (c < 0) return;
        sum += values[c] * w;
        weight += w;
    }

    /// <summary>
    /// The cells whose flow reaches this cell, and the weights to carry along. Still water is
    /// its own upstream.
    /// </summary>
    private static void BackTrace(int[] nbr, int c, float ux, float uz, Steps s)
    {
        // Where the flow comes from, in index units, scaled so it crosses at most one cell.
        float scale = Math.Max(Math.Abs(ux), Math.Abs(uz));
        // Flow faster than one cell per unit time shortens the step, so the trace never goes past
        // the next cell. For ux = 3, uz = 1, dt = 1/3, the trace reaches one cell back in u and a
        // third of a cell back in v, and the weights come out w1 = 2/3, w3 = 1/3.
        float dt = (scale * MaxStep) > 1f ? 1f / scale : 1f;
        float fu = -ux * dt;
        float fv = -uz * dt;
        // The trace points against the flow. Slots 0 and 1 are the two u neighbours and 2 and 3
        // the two v neighbours.
        int sideU = fu >= 0f ? 0 : 1;
        int sideV = fv >= 0f ? 2 : 3;
        float au = Math.Abs(fu);
        float av = Math.Abs(fv);

        // Neighbours, -1 where there is none to carry from.
        int n1 = au > 0f ? nbr[(c * 4) + sideU] : -1;
        int n2 = av > 0f ? nbr[(c * 4) + sideV] : -1;
        int n3 = -1;
        if (au > 0f && av > 0f)
        {
            // The diagonal is reached through whichever side neighbour exists, so it is found even
            // where one of the two sides is missing.
            n3 = n1 >= 0 ? nbr[(n1 * 4) + sideV] : -1;
            if (n3 < 0 && n2 >= 0) n3 = nbr[(n2 * 4) + sideU];
        }

        // Bilinear weights of the corners that exist; renormalising keeps the total weight at
        // one at a boundary, where a corner has none.
        float w0 = (1f - au) * (1f - av);
        float w1 = n1 >= 0 ? au * (1f - av) : 0f;
        float w2 = n2 >= 0 ? (1f - au) * av : 0f;
        float w3 = n3 >= 0 ? au * av : 0f;
        float sum = w0 + w1 + w2 + w3;
        if (sum > 1e-6f)
        {
            float inv = 1f / sum;
            w0 *= inv;
            w1 *= inv;
            w2 *= inv;
            w3 *= inv;
        }
        else
        { // nothing to carry from: the cell keeps its own value
            w0 = 1f;
        }

        s.C0[c] = c;
        s.C1[c] = n1;
        s.C2[c] = n2;
        s.C3[c] = n3;
        s.W0[c] = w0;
        s.W1[c] = w1;
        s.W2[c] = w2;
        s.W3[c] = w3;
        s.Dt[c] = dt;
    }

    /// <summary>
    /// Sweeps the fields to a steady state. Each cell takes the weighted upstream value, mixed a
    /// little with its neighbours' average, damped by its decay and fed by its source; a field
    /// with a floor never drops below it and no value exceeds one. Each field stops on its own
    /// once a sweep moves it by no more than Tolerance.
    /// </summary>
    private static void Carry(int[] nbr, Steps step, int[][] orders, float[][] rate, float[] tau, float[][] extra, float[][] floor, float[][] value, int[] sweeps, bool[] converged)
    {
        int fieldCount = value.Length;
        int n = value[0].Length;

        float[][] cRate = new float[fieldCount][];
        float[][] cLocal = new float[fieldCount][];
        float[] dt = step.Dt;
        for (int f = 0; f < fieldCount; f++)
        {
            cRate[f] = new float[n];
            cLocal[f] = new float[n];
            for (int c = 0; c < n; c++)
            {
                // The implicit-explicit factor (1 - w) / (1 + w) with w = dt / (2 tau). For tau =
                // 6 and dt = 1, w = 1/12 and the factor is 11/13, about 0.846. Where extra decay
                // is given, the rate never falls below half of 1/tau, so negative divergence
                // cannot turn decay into growth.
                float w = extra[f] != null ? 0.5f * dt[c] * Math.Max(0.5f / tau[f], (1f / tau[f]) + extra[f][c]) : dt[c] / (2f * tau[f]);
                // Capping w at one keeps the factor at zero or above.
                w = (w > 1f ? 1f : w);
                cLocal[f][c] = (1f - w) / (1f + w);
                // The source is scaled by the cell's own step, to match the shortened step of fast
                // cells.
                cRate[f][c] = rate[f][c] * dt[c];
                // A field with a floor starts from it; the others start at zero.
                if (floor[f] != null) value[f][c] = floor[f][c]; // start from the floor
            }
            sweeps[f] = 0;
            converged[f] = false;
        }

        int[] f1 = step.C1;
        int[] f2 = step.C2;
        int[] f3 = step.C3;
        float[] w0 = step.W0;
        float[] w1 = step.W1;
        float[] w2 = step.W2;
        float[] w3 = step.W3;

        bool[] open = new bool[fieldCount];
        float[] moved = new float[fieldCount];
        for (int f = 0; f < fieldCount; f++) open[f] = true;
        int sweep = 0;
        int remaining = fieldCount;
        while (sweep < MaxSweeps && remaining > 0)
        {
            // The four orders cycle, so each direction of flow gets a sweep that visits its
            // upstream cells first.
            int[] order = orders[sweep & 3];
            for (int f = 0; f < fieldCount; f++) moved[f] = 0f;

            for (int q = 0; q < order.Length; q++)
            {
                int c = order[q];
                int u1 = f1[c];
                int u2 = f2[c];
                int u3 = f3[c];
                float wa = w0[c];
                float wb = w1[c];
                float wc = w2[c];
                float wd = w3[c];
                int nbase = c * 4;
                int n0 = nbr[nbase];
                int n1 = nbr[nbase + 1];
                int n2 = nbr[nbase + 2];
                int n3 = nbr[nbase + 3];
                for (int f = 0; f < fieldCount; f++)
                {
                    if (!open[f]) continue;
                    float[] arr = value[f];

                    float upstream = wa * arr[c];
                    if (u1 >= 0) upstream += wb * arr[u1];
                    if (u2 >= 0) upstream += wc * arr[u2];
                    if (u3 >= 0) upstream += wd * arr[u3];

                    float surrounding = 0f;
                    int count = 0;
                    if (n0 >= 0)
                    {
                        surrounding += arr[n0];
                        count++;
                    }
                    if (n1 >= 0)
                    {
                        surrounding += arr[n1];
                        count++;
                    }
                    if (n2 >= 0)
                    {
                        surrounding += arr[n2];
                        count++;
                    }
                    if (n3 >= 0)
                    {
                        surrounding += arr[n3];
                        count++;
                    }
                    // A cell with no neighbours mixes with its own upstream value, which leaves it
                    // unchanged.
                    float surround = count > 0 ? surrounding / count : upstream;

                    // Diffusion pulls 3 % of the way toward the neighbours' average before the
                    // decay is applied, and the source is then added.
                    float next = cRate[f][c] + (cLocal[f][c] * (upstream + (Diffusion * (surround - upstream))));
                    float[] fl = floor[f];
                    if (fl != null && next < fl[c]) next = fl[c];
                    // Values are clamped into the range up to 1 each time they are written, so
                    // nothing ever goes above 1.
                    next = Math.Min(next,1f);
                    float mov = next - arr[c];
                    mov = mov < 0f ? -mov : mov;
                    moved[f] = mov > moved[f] ? mov : moved[f];
                    arr[c] = next;
                }
            }

            sweep++;
            for (int f = 0; f < fieldCount; f++)
            {
                if (!open[f]) continue;
                sweeps[f] = sweep;
                // at least one sweep in each of the four orders
                if (moved[f] <= Tolerance && sweep >= 4)
                {
                    converged[f] = true;
                    open[f] = false;
                    remaining--;
                }
            }
        }
    }

    // ---- Fields with no memory of anything else -------------------------------------

    /// <summary>
    /// The crust source is 1 / crustTime everywhere but at the vents, where it is zero and the
    /// crust decays faster. Returns the decay field.
    /// </summary>
    private static float[] CrustSources(bool[] vents, float[] divergence, float crustTime, float[] source)
    {
        int cellCount = vents.Length;
        float[] to = new float[cellCount];
        for (int c = 0; c < cellCount; c++)
        {
            // With a crust, the source is 1 / crustTime and the decay time is crustTime, so far
            // from vents with no divergence the coverage settles near one.
            source[c] = vents[c] ? 0f : (1f / crustTime);
            to[c] = divergence[c] + (vents[c] ? VentClearRate : 0f);
        }
        return to;
    }

    /// <summary>Cells where the surface that carries the tracer is made or discarded.</summary>
    private static bool[] Vents(FlowGraph graph, bool[] landing)
    {
        int cellCount = graph.CellCount;
        bool[] vent = new bool[cellCount];
        for (int c = 0; c < cellCount; c++)
        {
            // A vent is a landing cell, a cell with a source above zero, or a cell with a face of
            // the inlet kind.
            bool plug = landing[c] || graph.Source[c] > 0f;
            for (int s = 0; s < 4 && !plug; s++) plug = graph.CellFaces[(c * 4) + s] >= 0 && graph.FaceKind[graph.CellFaces[(c * 4) + s]] == FaceInlet;
            vent[c] = plug;
        }
        return vent;
    }

    /// <summary>
    /// Age, the travel time back upstream to a vent, and label, the stream line the water came
    /// down, carried upstream-only from the vents. Still water keeps its own label and the full age.
    /// </summary>
    private static void AgeAndLabel(FlowGraph graph, int[] nbr, int[][] orders, IReadOnlyList<float> vx, IReadOnlyList<float> vz, bool[] vents, float[] age, float[] label)
    {
        int cellCount = graph.CellCount;
        Steps s = new Steps(cellCount);
        float[] carry = new float[cellCount];
        bool[] known = new bool[cellCount];
        float[] speed = new float[cellCount];
        // Speed is spread out first, while the age itself uses the raw velocity's direction.
        for (int c = 0; c < cellCount; c++) speed[c] = (float)Math.Sqrt((vx[c] * vx[c]) + (vz[c] * vz[c]));

        // Spread the highest nearby speed over a few cells, so slow water beside a current is
        // traced at the current's pace.
        float[] reach = new float[cellCount];
        // Each pass reaches one neighbour further. After five passes a cell holds the highest
        // speed within five steps, and reach is a separate buffer so a pass reads only the
        // previous pass's values.
        for (int pass = 0; pass < PlugReach; pass++)
        {
            for (int c = 0; c < cellCount; c++)
            {
                float m = speed[c];
                for (int k = 0; k < 4; k++)
                {
                    int n = nbr[(c * 4) + k];
                    if (n >= 0 && speed[n] > m) m = speed[n];
                }
                reach[c] = m;
            }
            Array.Copy(reach, speed, cellCount);
        }

        bool[] still = new bool[cellCount];
        for (int c = 0; c < cellCount; c++)
        {
            float ux = vx[c];
            float uz = vz[c];
            float u = (float)Math.Sqrt((ux * ux) + (uz * uz));
            // The label is the cross product of the cell centre and the flow direction, the offset
            // of the straight line through the cell along the flow. It stays the same as it is
            // carried down that line. Still cells take i + 0.5 instead.
            label[c] = u > Tolerance ? (-(graph.CellI[c] + 0.5f) * uz + (graph.CellJ[c] + 0.5f) * ux) / u : graph.CellI[c] + 0.5f;
            age[c] = vents[c] ? 0f : AgeMax;
            // Vents and still cells are fixed; they are never traced or updated.
            known[c] = vents[c] || u <= Tolerance;
            still[c] = !vents[c] && u <= Tolerance;
        }

        for (int c = 0; c < cellCount; c++)
        {
            if (known[c]) continue;
            float ux = vx[c];
            float uz = vz[c];

            // The tracer advects along the real current's direction at the spread speed, with a
            // floor under it, so nearly still cells do not turn into hundreds of seconds of age.
            float mag = (float)Math.Sqrt((ux * ux) + (uz * uz));
            // mag is above zero here, because cells with a speed at or below the tolerance are
            // already known. The floor keeps the tracer speed at AgeMinSpeed or more.
            float over = Math.Max(speed[c], AgeMinSpeed) / mag;
            float tx = ux * over;
            float tz = uz * over;

            // Put the vector on the cell's own scale, where the larger component is one cell,
            // so the pull back is along the flow rather than a cell diagonal.
            float axis = Math.Max(Math.Abs(tx), Math.Abs(tz));
            // With the larger component at one, BackTrace takes a full step of dt = 1, one cell
            // along the main axis.
            BackTrace(nbr, c, tx / axis, tz / axis, s);
            AgeUpstream(nbr, c, tx / axis, tz / axis, still, s);
            // The age grows by the time taken to cross one cell at the tracer's pace along its
            // main axis. At 0.5 m/s along x this is 2 s per cell.
            carry[c] = 1f / axis;
        }

        for (int ring = 0; ring < MaxSweeps; ring++)
        {
            int[] order = orders[ring & 3];
            float moved = 0f;
            for (int q = 0; q < order.Length; q++)
            {
                int c = order[q];
                if (known[c]) continue;
                int u1 = s.C1[c];
                int u2 = s.C2[c];
                int u3 = s.C3[c];
                float wa = s.W0[c];
                float wb = s.W1[c];
                float wc = s.W2[c];
                float wd = s.W3[c];

                float from = wa * age[c];
                float angle = wa * label[c];
                if (u1 >= 0)
                {
                    from += wb * age[u1];
                    angle += wb * label[u1];
                }
                if (u2 >= 0)
                {
                    from += wc * age[u2];
                    angle += wc * label[u2];
                }
                if (u3 >= 0)
                {
                    from += wd * age[u3];
                    angle += wd * label[u3];
                }

                // The age saturates at AgeMax, so loops or cells that never reach a vent settle at
                // 1800 rather than growing without limit.
                float nextAge = Math.Min(AgeMax, carry[c] + from);
                // The stop test adds together the change in age and in label.
                float next = Math.Abs(nextAge - age[c]) + Math.Abs(angle - label[c]);
                moved = next > moved ? next : moved;
                age[c] = nextAge;
                label[c] = angle;
            }
            // Stop once a sweep moves nothing noticeably, after a sweep in each of the four orders.
            if (moved <= 0.001f && ring >= 4) break;
        }
    }

    /// <summary>
    /// Keeps the age from being traced back into still water. Where no moving cell is left
    /// upstream, the cell takes the moving cells along the flow and, failing those, any moving
    /// neighbour; with none at all it keeps its own value.
    /// </summary>
    private static void AgeUpstream(int[] nbr, int c, float tx, float tz, bool[] still, Steps s)
    {
        // Still neighbours are dropped from the upstream weights, so their fixed full age does not
        // leak into moving water.
        float w1 = s.C1[c] >= 0 && !still[s.C1[c]] ? s.W1[c] : 0f;
        float w2 = s.C2[c] >= 0 && !still[s.C2[c]] ? s.W2[c] : 0f;
        float w3 = s.C3[c] >= 0 && !still[s.C3[c]] ? s.W3[c] : 0f;
        float own = s.W0[c];
        if (w1 + w2 + w3 <= 1e-6f)
        {
            int keep1 = s.C1[c] >= 0 && !still[s.C1[c]] ? s.C1[c] : -1;
            int keep2 = s.C2[c] >= 0 && !still[s.C2[c]] ? s.C2[c] : -1;
            s.C1[c] = keep1;
            s.C2[c] = keep2;
            s.C3[c] = -1;
            own = 0f;
            // The fallback weights follow the flow components, so the side that carries more flow
            // counts more.
            w1 = keep1 >= 0 ? Math.Abs(tx) : 0f;
            w2 = keep2 >= 0 ? Math.Abs(tz) : 0f;
            w3 = 0f;
            if (w1 + w2 <= 1e-6f)
            {
                int[] into = { -1, -1, -1 };
                int slots = 0;
                for (int pass = 0; pass < 2 && slots == 0; pass++)
                    for (int face = 0; face < 4 && slots < 3; face++)
                    {
                        int n = nbr[(c * 4) + face];
                        // across is the flow's component out through that face.
                        float across = face switch { 0 => tx, 1 => -tx, 2 => tz, _ => -tz };
                        if (n >= 0 && !still[n])
                        {
                            // First pass: only faces the flow does not leave through.
                            if (pass == 1 || across <= 1e-6f) into[slots++] = n;
                        }
                    }
                // With no moving neighbour at all, the cell keeps its own value.
                if (slots == 0) { s.W0[c] = 1f; s.W1[c] = 0f; s.W2[c] = 0f; s.W3[c] = 0f; return; }
                s.C1[c] = into[0]; s.C2[c] = into[1]; s.C3[c] = into[2];
                w1 = 1f;
                w2 = slots > 1 ? 1f : 0f;
                w3 = slots > 2 ? 1f : 0f;
            }
        }
        // This renormalises to a total weight of one. The sum is above zero here, because every
        // branch that reaches this line has a positive weight.
        float inverse = 1f / (own + w1 + w2 + w3);
        s.W0[c] = own * inverse;
        s.W1[c] = w1 * inverse;
        s.W2[c] = w2 * inverse;
        s.W3[c] = w3 * inverse;
    }

    /// <summary>
    /// Four sweep orders, the reflections of i and j; together a pass carries across the grid.
    /// Cells are sorted by a single key so the order is identical on every machine.
    /// </summary>
    private static int[][] SweepOrders(FlowGraph graph)
    {
        int cellCount = graph.CellCount;
        int[][] orders = new int[4][];
        for (int r = 0; r < 4; r++)
        {
            bool mirrorU = (r & 1) != 0;
            bool mirrorV = (r & 2) != 0;
            long[] key = new long[cellCount];
            int[] indices = new int[cellCount];
            for (int c = 0; c < cellCount; c++)
            {
                long i = mirrorU ? -graph.CellI[c] : graph.CellI[c];
                long j = mirrorV ? -graph.CellJ[c] : graph.CellJ[c];
                // The key sorts by j, then i, then cell index; the index makes every key unique,
                // so the sort gives the same order on every machine. This only holds while |i| and
                // |j| are below 2^20 and the cell count is below 2^21.
                key[c] = ((j + 1048576) << 42) | ((i + 1048576) << 21) | (long)c;
                indices[c] = c;
            }
            Array.Sort(key, indices);
            orders[r] = indices;
        }
        return orders;
    }

    // ---- Measurements of the field itself -------------------------------------------

    /// <summary>
    /// Foaminess from running against a wall: the flow into the wall's averaged normal. The
    /// source is shared evenly over the cell and its neighbours.
    /// </summary>
    private static float[] WallImpact(FlowGraph graph, IReadOnlyList<float> ux, IReadOnlyList<float> uz)
    {
        int cellCount = graph.CellCount;
        float[] wallU = new float[cellCount];
        float[] wallV = new float[cellCount];
        bool[] near = new bool[cellCount];
        for (int c = 0; c < cellCount; c++)
        {
            for (int s = 0; s < 4; s++)
            {
                int f = graph.CellFaces[(c * 4) + s];
                if (f >= 0 && graph.FaceKind[f] == FaceLand)
                {
                    near[c] = true;
                    // The normal is summed from the land faces: slot 0 adds +u, slot 1 adds -u,
                    // slot 2 adds +v and slot 3 adds -v. Cells with walls on opposite sides cancel
                    // out.
                    wallU[c] += s == 0 ? 1f : s == 1 ? -1f : 0f;
                    wallV[c] += s == 2 ? 1f : s == 3 ? -1f : 0f;
                }
            }
        }

        float[] raw = new float[cellCount];
        for (int c = 0; c < cellCount; c++)
        {
            if (!near[c]) continue;
            float nu = 0f;
            float nv = 0f;
            for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    // The normal is averaged over the 3x3 block at the cell's level, so corners
                    // and single notches get a smoothed direction.
                    int n = graph.CellAt(graph.CellI[c] + di, graph.CellJ[c] + dj, graph.Level[c], LayerTolerance);
                    if (n >= 0)
                    {
                        nu += wallU[n];
                        nv += wallV[n];
                    }
                }
            float len = (float)Math.Sqrt((nu * nu) + (nv * nv));
            // Where the averaged normal cancels out, for example between walls on two opposite
            // sides, there is no impact.
            if (len < Tolerance) continue;
            nu /= len;
            nv /= len;

            // This is the neighbour on the water side, away from the wall. Its velocity, or the
            // cell's own where it has none, is the flow arriving at the wall.
            int slot = Math.Abs(nu) >= Math.Abs(nv) ? (nu > 0f ? 1 : 0) : (nv > 0f ? 3 : 2);
            int facing = graph.Neighbour(c, slot);
            int flowFrom = facing >= 0 ? facing : c;
            float into = (ux[flowFrom] * nu) + (uz[flowFrom] * nv);
            if (into <= 0f) continue;
            float flow = (float)Math.Sqrt((ux[flowFrom] * ux[flowFrom]) + (uz[flowFrom] * uz[flowFrom]));
            // For a wall normal of +u and ux = 2 m/s, into = 2 and speed is above 1.5, so raw =
            // 0.8 * 2 = 1.6. With four neighbours, each of the five cells gets 0.32.
            raw[c] = WallRate * into * Math.Min(1f, flow / ImpactFullSpeed);
        }

        float[] impact = new float[cellCount];
        for (int c = 0; c < cellCount; c++)
        {
            if (raw[c] == 0f) continue;
            int covered = 1;
            // Dividing by the cells actually covered keeps the total impact equal to raw, even at
            // an edge.
            for (int s = 0; s < 4; s++) if (graph.Neighbour(c, s) >= 0) covered++;
            float share = raw[c] / covered;
            impact[c] += share;
            for (int s = 0; s < 4; s++)
            {
                int n = graph.Neighbour(c, s);
                if (n >= 0) impact[n] += share;
            }
        }
        return impact;
    }

    /// <summary>Magnitude of the velocity gradient, smoothed and capped at MaxShear.</summary>
    private static void ShearOf(FlowGraph graph, IReadOnlyList<float> ux, IReadOnlyList<float> uz, float[] shear)
    {
        int cellCount = graph.CellCount;
        for (int c = 0; c < cellCount; c++)
        {
            Derivative(graph, ux, uz, c, 1, 0, out float dudx, out float dwdx);
            Derivative(graph, ux, uz, c, 3, 2, out float dudz, out float dwdz);
            // This is the Frobenius norm of the 2x2 velocity gradient, with one cell as the unit
            // of length.
            shear[c] = (float)Math.Sqrt((dudx * dudx) + (dwdx * dwdx) + (dudz * dudz) + (dwdz * dwdz));
        }
        Smooth(graph, shear);
        for (int c = 0; c < cellCount; c++) shear[c] = Math.Min(shear[c], MaxShear);
    }

    /// <summary>Divergence of the velocity, smoothed and clamped to ±MaxDivergence.</summary>
    private static void DivergenceOf(FlowGraph graph, IReadOnlyList<float> ux, IReadOnlyList<float> uz, float[] divergence)
    {
        int cellCount = graph.CellCount;
        for (int c = 0; c < cellCount; c++)
        {
            // Slot 1 is the low neighbour and slot 0 the high one in u; slot 3 and slot 2 are the
            // same in v. This matches the slot signs used for the wall normal.
            Derivative(graph, ux, uz, c, 1, 0, out float dudx, out _);
            Derivative(graph, ux, uz, c, 3, 2, out _, out float dwdz);
            divergence[c] = dudx + dwdz;
        }
        Smooth(graph, divergence);
        for (int c = 0; c < cellCount; c++) divergence[c] = Math.Max(-MaxDivergence, Math.Min(MaxDivergence, divergence[c]));
    }

    /// <summary>Averages each cell with its neighbours, the cell itself counting twice.</summary>
    private static void Smooth(FlowGraph graph, float[] values)
    {
        int cellCount = graph.CellCount;
        float[] next = new float[cellCount];
        for (int pass = 0; pass < SmoothPasses; pass++)
        {
            for (int c = 0; c < cellCount; c++)
            {
                // The cell counts twice, so a cell with four neighbours is divided by 6, and one
                // at an edge by fewer.
                float sum = 2f * values[c];
                float weight = 2f;
                for (int s = 0; s < 4; s++)
                {
                    int n = graph.Neighbour(c, s);
                    if (n >= 0)
                    {
                        sum += values[n];
                        weight++;
                    }
                }
                next[c] = sum / weight;
            }
            // Each pass reads only the previous pass's values, so the result does not depend on
            // the order the cells are visited in.
            Array.Copy(next, values, cellCount);
        }
    }

    /// <summary>
    /// Derivative of both velocity components along one axis: central where both neighbours
    /// exist, one-sided where only one does, zero where neither does.
    /// </summary>
    private static void Derivative(FlowGraph graph, IReadOnlyList<float> ux, IReadOnlyList<float> uz, int c, int lowSlot, int highSlot, out float dx, out float dz)
    {
        int low = graph.Neighbour(c, lowSlot);
        int high = graph.Neighbour(c, highSlot);
        if (low >= 0 && high >= 0)
        {
            // A central difference over two cells, halved so the unit of length is one cell.
            dx = 0.5f * (ux[high] - ux[low]);
            dz = 0.5f * (uz[high] - uz[low]);
            return;
        }
        if (high >= 0)
        {
            dx = ux[high] - ux[c];
            dz = uz[high] - uz[c];
            return;
        }
        if (low >= 0)
        {
            dx = ux[c] - ux[low];
            dz = uz[c] - uz[low];
            return;
        }
        dx = 0f;
        dz = 0f;
    }

    private static float SmoothStep(float edge0, float edge1, float x)
    {
        // With edge0 above edge1 the ramp runs the other way: BedSource gets 0 at 0.6 m depth and
        // 1 at 0.1 m, and 0.5 at 0.35 m.
        float t = Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - (2f * t));
    }

    private static float Clamp01(float value)
    {
        if (value < 0f) return 0f;
        if (value > 1f) return 1f;
        return value;
    }

    public sealed class Result
    {
        internal Result(FlowGraph graph)
        {
            Graph = graph;
            int cellCount = graph.CellCount;
            Coverage = new float[cellCount];
            Foam = new float[cellCount];
            Turbulence = new float[cellCount];
            Plunge = new float[cellCount];
            Shear = new float[cellCount];
            Divergence = new float[cellCount];
            Source = new float[cellCount];
        }

        public FlowGraph Graph { get; }
        public float[] Coverage { get; }
        public float[] Foam { get; }
        public float[] Turbulence { get; }
        public float[] Plunge { get; }
        public float[] Shear { get; }
        public float[] Divergence { get; }
        public float[] Source { get; }
        public float[] Age { get; internal set; }
        public float[] Label { get; internal set; }
        public int Sweeps { get; internal set; }
        public bool Converged { get; internal set; }
    }

    private sealed class Steps
    {
        public readonly int[] C0;
        public readonly int[] C1;
        public readonly int[] C2;
        public readonly int[] C3;
        public readonly float[] W0;
        public readonly float[] W1;
        public readonly float[] W2;
        public readonly float[] W3;
        public readonly float[] Dt;

        public Steps(int n)
        {
            C0 = new int[n];
            C1 = new int[n];
            C2 = new int[n];
            C3 = new int[n];
            W0 = new float[n];
            W1 = new float[n];
            W2 = new float[n];
            W3 = new float[n];
            Dt = new float[n];
        }
    }
}
