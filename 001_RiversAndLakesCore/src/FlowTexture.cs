using System;
using System.Collections.Generic;
using RiversAndLakes.Core.Waves;

namespace RiversAndLakes.Core {
    /// <summary>
    /// The flow raster: velocity, foam, shear, and the four hydraulic layers,
    /// one row per plan texel.
    /// </summary>
    /// <remarks>
    /// Textures of rows: <c>RGBA32F</c> flow (vx, vz, foam, shear);
    /// <c>RGBA32F</c> hydraulics (turbulence, plunge, depth, lateral);
    /// <c>RGBA32F</c> the rest-surface field (τ arclength, d distance from
    /// shore, shore normal x, shore normal z) and the standing-wave field
    /// (depth H, lake scale, slope τ', distance to the open water's lip); two
    /// RG channels of the solver's phase (ψ and the seam weight); one level,
    /// one rest height and one setup texel per slice. Texels without water
    /// carry a NaN level and rest height.
    /// </remarks>
    public sealed class FlowTexture {
        /// <summary>Channels in the velocity/foam/shear texture rows (RGBA).</summary>
        public const int FlowChannels = 4;

        /// <summary>Channels in the hydraulics texture rows (RGBA).</summary>
        public const int AuxChannels = 4;

        /// <summary>Channels in the rest-geometry texture rows (RGBA).</summary>
        public const int ShoreChannels = 4;

        /// <summary>Channels in the standing-wave texture rows (RGBA).</summary>
        public const int SwellChannels = 4;

        /// <summary>Channels in the phase texture rows (RG).</summary>
        public const int PhaseChannels = 2;

        /// <summary>The depth, in metres, the normalized depth layer saturates at.</summary>
        public const float MaxDepth = 8f;

        /// <summary>Rings a dry fill reaches past the known texels.</summary>
        public const int LevelFillRings = 4;

        /// <summary>Rings over which the setup fades out beside an empty texel.</summary>
        public const int FillRings = 4;

        /// <summary>The default border, in texels, a zone's crop rectangle extends past the zone.</summary>
        public const int CropBorder = 2;

        /// <summary>The rest-height sentinel for texels with no water.</summary>
        public const float HeightEmpty = -1e9f;

        /// <summary>Channels of the per-slice level texture: ψ, the seam weight, the rest height, and the setup.</summary>
        public const int PhaseHeightChannels = 4;

        public const int SetUpEdgeNone = 2;

        public const int SetUpEdgeFull = 4;

        /// <summary>No water at the texel.</summary>
        public const byte KindNone = 0;

        /// <summary>River water at the texel.</summary>
        public const byte KindRiver = 1;

        /// <summary>Lake water at the texel.</summary>
        public const byte KindLake = 2;

        /// <summary>The look layer that carries the spray.</summary>
        public const int LookSprayLayer = 2;

        /// <summary>The channel of the spray layer that carries the spray.</summary>
        public const int LookSprayChannel = 3;

        private const int LookLayers = 4;
        private const int LookChannels = 4;
        private const int LavaLayers = 3;
        private const int LavaChannels = 4;

        private SurfaceField heightField;
        private SurfaceField setUpField;

        /// <summary>Texels a window extends past its crop on each side.</summary>
        internal const int CropReach = 12;

        private int hasSpray = -1;

        // Upload data packed for the GPU, kept until ForgetUpload.
        private float[] uploadPhase;
        private Dictionary<float[], ushort[]> uploadBits;

        public FlowTexture(int originI, int originJ, int width, int height, int slices = 1) {
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (slices <= 0) throw new ArgumentOutOfRangeException(nameof(slices));
            OriginI = originI;
            OriginJ = originJ;
            Width = width;
            Height = height;
            SliceCount = slices;
            // width × height × slices is computed in int, so very large footprints can overflow
            // before any allocation happens.
            int texels = width * height * slices;
            Flow = new float[texels * FlowChannels];
            Aux = new float[texels * AuxChannels];
            Shore = new float[texels * ShoreChannels];
            Swell = new float[texels * SwellChannels];
            Phase = new float[texels * PhaseChannels];
            Level = new float[texels];
            RestHeight = new float[texels];
            SetUp = new float[texels];
            LakeKind = new byte[texels];
            // The extra slices are laid out one after another. Level and RestHeight start as NaN,
            // meaning no water, and the lip distance starts at 1.5, as it does in FillSlice.
            for (int k = 0; k < texels; k++) {
                Level[k] = float.NaN;
                RestHeight[k] = float.NaN;
                Swell[k * SwellChannels + 3] = 1.5f;
            }
        }

        public int OriginI { get; }
        public int OriginJ { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>Water slices — one per distinct water level the footprint holds.</summary>
        public int SliceCount { get; }

        // All row-major, RGBA: [slice][j][i][channel].
        public float[] Flow { get; }
        public float[] Aux { get; }
        public float[] Shore { get; }
        public float[] Swell { get; }
        public float[] Phase { get; }
        /// <summary>The level texture, one height per slice; NaN at texels with no water.</summary>
        public float[] Level { get; }
        /// <summary>One height per slice: the surface at rest; NaN where the texel is empty.</summary>
        public float[] RestHeight { get; }
        /// <summary>One height per slice: the rise above the water's calm level.</summary>
        public float[] SetUp { get; }

        /// <summary>
        /// The look layers, four channels each, laid out [slice][layer][j][i][channel];
        /// null where no look is carried.
        /// </summary>
        public float[] Look { get; private set; }

        /// <summary>The liquid byte per texel; null where only water is carried.</summary>
        public byte[] LiquidLayer { get; private set; }

        /// <summary>
        /// The lava field, three layers of four channels laid out
        /// [slice][layer][j][i][channel]. Null where the texture carries no lava.
        /// </summary>
        public float[] Lava { get; private set; }

        /// <summary>
        /// The offset of layer <paramref name="layer"/> at texel <paramref name="i"/>, <paramref name="j"/> of
        /// <paramref name="slice"/> in the lava field.
        /// </summary>
        public int LavaOffset(int slice, int layer, int i, int j) {
            // Layers of one slice are stacked after each other, so each layer is a full Width ×
            // Height plane.
            return (((slice * LavaLayers + layer) * Height + j) * Width + i) * LavaChannels;
        }

        /// <summary>The liquid at a texel; Water where no liquid layer is carried.</summary>
        public Liquid LiquidAt(int slice, int i, int j) {
            if (LiquidLayer == null) return Liquid.Water;
            return (Liquid)LiquidLayer[Texel(slice, i, j)];
        }

        /// <summary>The offset of look layer <paramref name="layer"/> at texel <paramref name="i"/>, <paramref name="j"/> of <paramref name="slice"/>.</summary>
        public int LookOffset(int slice, int layer, int i, int j) {
            // Same layout as the lava field: each slice holds LookLayers full planes of
            // LookChannels floats per texel.
            return (((slice * LookLayers + layer) * Height + j) * Width + i) * LookChannels;
        }

        /// <summary>Allocates the look texture on demand and returns it.</summary>
        public float[] EnsureLook() => Look = Look ?? new float[Level.Length * LookLayers * LookChannels];

        /// <summary>
        /// The strongest spray any slice carries at a texel, or zero where no
        /// look is present or the texel lies outside the footprint.
        /// </summary>
        public float SprayAt(int i, int j) {
            if (Look == null || i < 0 || j < 0 || i >= Width || j >= Height) return 0f;
            float spray = 0f;
            for (int s = 0; s < SliceCount; s++) {
                spray = System.Math.Max(spray, Look[LookOffset(s, LookSprayLayer, i, j) + LookSprayChannel]);
            }
            return spray;
        }

        /// <summary>The spray one slice carries at a texel.</summary>
        public float SprayAt(int slice, int i, int j) {
            return Look == null ? 0f : Look[LookOffset(slice, LookSprayLayer, i, j) + LookSprayChannel];
        }

        /// <summary>The spray under a world (XZ) position, or zero outside the footprint.</summary>
        public float SprayAt(float x, float z) {
            // The position is floored before subtracting the origin, so x = OriginI − 0.2 maps to
            // i = −1 and reads as outside the footprint.
            int i = (int)System.Math.Floor(x) - OriginI;
            int j = (int)System.Math.Floor(z) - OriginJ;
            return SprayAt(i, j);
        }

        /// <summary>Whether any texel carries spray; computed once and cached.</summary>
        public bool HasSpray {
            get {
                if (hasSpray < 0) {
                    hasSpray = 0;
                    // The inner loop's break ends only the texel scan, and the hasSpray == 0 test
                    // then stops the slice loop.
                    for (int s = 0; Look != null && s < SliceCount && hasSpray == 0; s++) {
                        int offset = LookOffset(s, LookSprayLayer, 0, 0) + LookSprayChannel;
                        // Texels of one slice's layer are contiguous with a stride of
                        // LookChannels, so a single offset walks the whole layer.
                        for (int t = 0; t < Width * Height; t++) {
                            if (Look[offset + t * LookChannels] > 0f) {
                                hasSpray = 1;
                                break;
                            }
                        }
                    }
                }
                return hasSpray == 1;
            }
        }

        /// <summary>Whether any texel carries a nonzero value in the mouth channel.</summary>
        public bool HasMouth {
            get {
                for (int s = 0; Look != null && s < SliceCount; s++) {
                    // Look layer 3, channel 0, holds the mouth value.
                    int offset = LookOffset(s, 3, 0, 0);
                    for (int t = 0; t < Width * Height; t++) {
                        if (Look[offset + t * LookChannels] > 0f) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>Whether any texel carries rapids.</summary>
        public bool HasRapids {
            get {
                for (int s = 0; Look != null && s < SliceCount; s++) {
                    int offset = LookOffset(s, 3, 0, 0);
                    for (int t = 0; t < Width * Height; t++) {
                        // Rapids count in layer 3 when channel 2 is positive or channel 3 is
                        // nonzero, and negative values in channel 3 count too.
                        if (Look[offset + t * LookChannels + 2] > 0f || Look[offset + t * LookChannels + 3] != 0f) {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>The slice-to-chart assignment the input was built from; null where none was given.</summary>
        public SliceAssignment.ChartSlices ChartSlices { get; internal set; }

        /// <summary>The slice for a chart under the slice assignment, else the positional fallback.</summary>
        public int ChartSlice(SurfaceLattice lattice, int chart, float x, float y, float z) {
            // A slice index outside 0..SliceCount−1, including −1 for no assignment, falls back to
            // the positional search.
            int slice = ChartSlices != null ? ChartSlices.SliceOf(lattice, chart) : -1;
            return slice >= 0 && slice < SliceCount ? slice : SliceAt(x, y, z);
        }

        /// <summary>
        /// The rest-height field of every slice, built once on demand and cached.
        /// </summary>
        public SurfaceField HeightField {
            // Built from RestHeight as it stands on first use. Later writes to RestHeight do not
            // reach the cached field.
            get {
                var cached = heightField;
                if (cached == null) {
                    int texels = Width * Height;
                    var slices = new float[SliceCount][];
                    for (int s = 0; s < SliceCount; s++) {
                        slices[s] = new float[texels];
                        Array.Copy(RestHeight, s * texels, slices[s], 0, texels);
                    }
                    cached = SurfaceField.FromTexels(OriginI, OriginJ, Width, Height, slices);
                    heightField = cached;
                }
                return cached;
            }
        }

        /// <summary>
        /// Samples a slice's rest height and its gradient at a plan position.
        /// </summary>
        public bool SampleHeight(int slice, float x, float z,
                                 out float height, out Float2 gradient) {
            return HeightField.Sample(slice, x, z, out height, out gradient);
        }

        /// <summary>
        /// Samples a slice's setup and its gradient at a plan position; the
        /// field is built on demand and cached.
        /// </summary>
        public bool SampleSetUp(int slice, float x, float z,
                                out float setUp, out Float2 gradient) {
            // The field is cached on first use in the same way as HeightField, so SetUp should be
            // final before the first sample.
            var field = setUpField;
            if (field == null) {
                int texels = Width * Height;
                var slices = new float[SliceCount][];
                for (int s = 0; s < SliceCount; s++) {
                    slices[s] = new float[texels];
                    Array.Copy(SetUp, s * texels, slices[s], 0, texels);
                }
                field = SurfaceField.FromTexels(OriginI, OriginJ, Width, Height, slices);
                setUpField = field;
            }
            return field.Sample(slice, x, z, out setUp, out gradient);
        }

        /// <summary>The per-slice level texture: ψ, the seam weight, the rest height (the sentinel where empty) and the setup, four floats per texel.</summary>
        public float[] PhaseHeightTexels() {
            int texels = Level.Length;
            var data = new float[texels * PhaseHeightChannels];
            for (int k = 0; k < texels; k++) {
                int p = k * PhaseHeightChannels;
                data[p + 0] = Phase[k * PhaseChannels + 0];
                data[p + 1] = Phase[k * PhaseChannels + 1];
                // The sentinel replaces NaN so the GPU texture holds a finite value that marks
                // empty texels.
                data[p + 2] = float.IsNaN(RestHeight[k]) ? HeightEmpty : RestHeight[k];
                data[p + 3] = SetUp[k];
            }
            return data;
        }

        /// <summary>
        /// The phase texels as the GPU upload takes them (see PhaseHeightTexels), packed once and
        /// kept until ForgetUpload.
        /// </summary>
        public float[] UploadPhaseTexels() => uploadPhase = uploadPhase ?? PhaseHeightTexels();

        /// <summary>
        /// One of this texture's layers as half-float bits for the GPU upload (see HalfBits),
        /// encoded once per layer and kept until ForgetUpload.
        /// </summary>
        public ushort[] UploadBits(float[] layer) {
            if (layer == null) throw new ArgumentNullException(nameof(layer));
            uploadBits = uploadBits ?? new Dictionary<float[], ushort[]>();
            if (!uploadBits.TryGetValue(layer, out ushort[] bits)) {
                bits = HalfBits(layer);
                uploadBits.Add(layer, bits);
            }
            return bits;
        }

        /// <summary>Drops the packed upload data once the texture is on the GPU.</summary>
        public void ForgetUpload() {
            uploadPhase = null;
            uploadBits = null;
        }

        /// <summary>One kind byte per texel: none, river, or lake.</summary>
        public byte[] LakeKind { get; }

        /// <summary>
        /// Offset of a texel within the one-value-per-texel arrays. Multiply by a layer's channel
        /// count to index the packed RGBA arrays.
        /// </summary>
        public int Texel(int slice, int i, int j) => (slice * Height + j) * Width + i;

        /// <summary>Each texel rounded to the half-float grid and carried back as its bit pattern, for RHalf encodings.</summary>
        public static ushort[] HalfBits(float[] layer) {
            var bits = new ushort[layer.Length];
            for (int k = 0; k < layer.Length; k++) {
                bits[k] = HalfFloat.ToBits(layer[k]);
            }
            return bits;
        }

        /// <summary>
        /// Bilinear sample of slice <paramref name="slice"/> at a plan position. Texel centres sit at
        /// OriginIJ + (i + 0.5, j + 0.5); positions clamp to the footprint at the edges.
        /// </summary>
        public RasterSample Sample(int slice, float x, float z) {
            if (slice < 0 || slice >= SliceCount) throw new ArgumentOutOfRangeException(nameof(slice));
            Weights(slice, x, z, out int k00, out int k10, out int k01, out int k11,
                    out float fx, out float fz);
            return new RasterSample {
                VelocityX = Lerp(Flow, FlowChannels, 0, k00, k10, k01, k11, fx, fz),
                VelocityZ = Lerp(Flow, FlowChannels, 1, k00, k10, k01, k11, fx, fz),
                Foam = Lerp(Flow, FlowChannels, 2, k00, k10, k01, k11, fx, fz),
                Shear = Lerp(Flow, FlowChannels, 3, k00, k10, k01, k11, fx, fz),
                Turbulence = Lerp(Aux, AuxChannels, 0, k00, k10, k01, k11, fx, fz),
                Plunge = Lerp(Aux, AuxChannels, 1, k00, k10, k01, k11, fx, fz),
                Depth01 = Lerp(Aux, AuxChannels, 2, k00, k10, k01, k11, fx, fz),
                Lateral = Lerp(Aux, AuxChannels, 3, k00, k10, k01, k11, fx, fz),
                Tau = Lerp(Shore, ShoreChannels, 0, k00, k10, k01, k11, fx, fz),
                D = Lerp(Shore, ShoreChannels, 1, k00, k10, k01, k11, fx, fz),
                NX = Lerp(Shore, ShoreChannels, 2, k00, k10, k01, k11, fx, fz),
                NZ = Lerp(Shore, ShoreChannels, 3, k00, k10, k01, k11, fx, fz),
                H = Lerp(Swell, SwellChannels, 0, k00, k10, k01, k11, fx, fz),
                LakeScale = Lerp(Swell, SwellChannels, 1, k00, k10, k01, k11, fx, fz),
                TauSlope = Lerp(Swell, SwellChannels, 2, k00, k10, k01, k11, fx, fz),
                LipDistance = Lerp(Swell, SwellChannels, 3, k00, k10, k01, k11, fx, fz),
                Psi = Lerp(Phase, PhaseChannels, 0, k00, k10, k01, k11, fx, fz),
                SeamW = Lerp(Phase, PhaseChannels, 1, k00, k10, k01, k11, fx, fz)
            };
        }

        /// <summary>Bilinear flow sample at a plan position, slice 0 (the single-slice path).</summary>
        public void SampleFlow(float x, float z, out float velocityX, out float velocityZ,
                               out float foam01, out float shear) {
            RasterSample s = Sample(0, x, z);
            velocityX = s.VelocityX;
            velocityZ = s.VelocityZ;
            foam01 = s.Foam;
            shear = s.Shear;
        }

        /// <summary>Bilinear hydraulics sample at a plan position, slice 0 (the single-slice path).</summary>
        public void SampleAux(float x, float z, out float turbulence01, out float plunge01) {
            SampleAux(x, z, out turbulence01, out plunge01, out _);
        }

        /// <summary>Bilinear hydraulics sample at a plan position, slice 0 (the single-slice path).</summary>
        public void SampleAux(float x, float z, out float turbulence01,
                              out float plunge01, out float depth01) {
            RasterSample s = Sample(0, x, z);
            turbulence01 = s.Turbulence;
            plunge01 = s.Plunge;
            depth01 = s.Depth01;
        }

        /// <summary>
        /// Picks the slice whose level at any of the four bilinear texels lies nearest y. Texels
        /// with no water count as infinitely far. If every slice is dry there, slice 0 is returned.
        /// </summary>
        public int SliceAt(float x, float y, float z) {
            if (SliceCount == 1) return 0;
            // The slice whose level at the four surrounding texels lies nearest y.
            int best = 0;
            float bestGap = float.PositiveInfinity;
            for (int slice = 0; slice < SliceCount; slice++) {
                Weights(slice, x, z, out int k00, out int k10, out int k01, out int k11,
                        out float fxS, out float fzS);
                float gap = System.Math.Min(System.Math.Min(LevelDistance(k00, y),
                                                            LevelDistance(k10, y)),
                                            System.Math.Min(LevelDistance(k01, y),
                                                            LevelDistance(k11, y)));
                if (gap < bestGap) {
                    bestGap = gap;
                    best = slice;
                }
            }
            return best;
        }

        private float LevelDistance(int texel, float y) {
            float v = Level[texel];
            return float.IsNaN(v) ? float.PositiveInfinity : System.Math.Abs(v - y);
        }

        /// <summary>
        /// Fills one slice's texels from its input, its shore field and the
        /// water bodies. The input's window must match this texture's
        /// footprint. Returns the number of texels a body answered.
        /// </summary>
        internal int FillSlice(int slice, SliceInput sliceInput, WaterBodySet bodies) {
            ShoreFieldInput input = sliceInput.Input;
            ShoreField field = sliceInput.Field;
            int w = input.Width;
            int h = input.Height;
            int n = w * h;
            if (w != Width || h != Height
                || input.OriginI != OriginI || input.OriginJ != OriginJ)
                throw new ArgumentException("every slice input must cover the texture's window");
            var wet = new bool[n];
            var sampled = new bool[n];
            var velocityX = new float[n];
            var velocityZ = new float[n];
            var foam = new float[n];
            var shear = new float[n];
            var turbulence = new float[n];
            var plunge = new float[n];
            var psi = new float[n];
            var seamW = new float[n];
            var lipDistance = new float[n];
            var lateral = new float[n];
            var setUp = new float[n];
            var divergence = new float[n];
            var age = new float[n];
            var label = new float[n];
            bool hasBodies = bodies != null && bodies.Bodies.Count > 0;
            int found = 0;
            int origin = Texel(slice, 0, 0);
            for (int j = 0; j < h; j++) {
                float cz = input.CellCenterZ(j);
                for (int i = 0; i < w; i++) {
                    int k = j * w + i;
                    // 1.5 is the same default lip distance the constructor writes into empty
                    // texels.
                    lipDistance[k] = 1.5f;
                    float level = TexelLevel(input, k, out byte kind);
                    if (kind != KindNone) {
                        wet[k] = true;
                        LakeKind[origin + k] = kind;
                        Level[origin + k] = level;
                        if (input.Phase != null) {
                            psi[k] = input.Phase[k];
                            seamW[k] = input.SeamW[k];
                            lipDistance[k] = FlowField.LipDistanceFromCalm(input.LipCalm[k]);
                            lateral[k] = input.Lateral[k];
                        }
                        if (hasBodies) {
                            FlowSample sample = bodies.Sample(input.CellCenterX(i), level, cz);
                            if (sample.Found) {
                                sampled[k] = true;
                                velocityX[k] = sample.VelocityX;
                                velocityZ[k] = sample.VelocityZ;
                                foam[k] = sample.Foam;
                                shear[k] = sample.Shear;
                                // A river keeps the stronger of its own and the body's diagnostics.
                                turbulence[k] = kind == KindRiver && input.Turbulence != null
                                    ? System.Math.Max(input.Turbulence[k], sample.Turbulence) : sample.Turbulence;
                                plunge[k] = kind == KindRiver && input.Plunge != null
                                    ? System.Math.Max(input.Plunge[k], sample.Plunge) : sample.Plunge;
                                setUp[k] = sample.SetUp;
                                divergence[k] = sample.Divergence;
                                age[k] = sample.Age;
                                label[k] = sample.Label;
                                found++;
                            }
                        }
                    }
                }
            }
            // Flow, foam and hydraulics are filled outwards only from texels a body answered,
            // while phase and lip distance fill from every wet texel. Bilinear samples near a
            // shore then blend towards nearby water values instead of towards zero.
            FillDry(sampled, w, h, velocityX, velocityZ);
            FillDry(sampled, w, h, foam, shear);
            FillDry(sampled, w, h, turbulence, plunge);
            FillDry(wet, w, h, psi, seamW);
            FillDry(wet, w, h, lipDistance, lateral);
            // The second array is scratch space, because FillDry always fills a pair.
            FillDry(sampled, w, h, setUp, new float[n]);
            float[] lavaVelocityX = null;
            float[] lavaVelocityZ = null;
            bool[] lavaSampled = null;
            if (input.LiquidLayer != null) {
                // Lava gets copies of the velocity taken before still liquids are zeroed below, so
                // lava keeps the flow that the water channels drop.
                lavaVelocityX = (float[])velocityX.Clone();
                lavaVelocityZ = (float[])velocityZ.Clone();
                // Coverage starts at 1 on answered texels. It is filled alongside divergence so
                // that lavaSampled also marks the rings the fill reached.
                var coverage = new float[n];
                for (int k = 0; k < n; k++) {
                    coverage[k] = sampled[k] ? 1f : 0f;
                }
                FillDry(sampled, w, h, age, label);
                FillDry(sampled, w, h, divergence, coverage);
                lavaSampled = new bool[n];
                for (int k = 0; k < n; k++) {
                    lavaSampled[k] = coverage[k] > 0f;
                }
            }
            bool[] still = null;
            if (input.LiquidLayer != null) {
                LiquidLayer = LiquidLayer ?? new byte[Level.Length];
                Array.Copy(input.LiquidLayer, 0, LiquidLayer, origin, n);
                for (int k = 0; k < n; k++) {
                    // A liquid without waves carries no flow and no hydraulics.
                    if (!LiquidFlow.Of((Liquid)input.LiquidLayer[k]).Waves) {
                        still = still ?? new bool[n];
                        still[k] = true;
                        velocityX[k] = 0f;
                        velocityZ[k] = 0f;
                        turbulence[k] = 0f;
                        plunge[k] = 0f;
                    }
                }
            }
            // The depth is computed from the input on its own, not from the wet mask, so it also
            // covers the filled rings beyond the water.
            float[] depth = DepthLayer(input);
            float[] lava = LavaRaster.Slice(input.LiquidLayer, lavaVelocityX, lavaVelocityZ, foam,
                divergence, shear, lipDistance, lavaSampled, field != null ? field.Distance : null,
                depth, age, label, k => input.CellCenterX(k % w), input.Quench);
            if (lava != null) {
                Lava = Lava ?? new float[Level.Length * LavaLayers * LavaChannels];
                Array.Copy(lava, 0, Lava, LavaOffset(slice, 0, 0, 0), n * LavaLayers * LavaChannels);
            }
            for (int k = 0; k < n; k++) {
                int texel = origin + k;
                SetHalf(Flow, FlowChannels, texel, velocityX[k], velocityZ[k],
                        Clamp01(foam[k]), System.Math.Max(0f, shear[k]));
                SetHalf(Aux, AuxChannels, texel, Clamp01(turbulence[k]), Clamp01(plunge[k]),
                        depth[k], System.Math.Max(lateral[k], 0f));
                if (field != null) {
                    SetHalf(Shore, ShoreChannels, texel,
                            field.Tau[k], field.Distance[k], field.NormalX[k], field.NormalZ[k]);
                    SetHalf(Swell, SwellChannels, texel, field.Depth[k],
                            still != null && still[k] ? 0f : field.LakeScale[k],
                            field.TauSlope[k], lipDistance[k]);
                } else {
                    SetHalf(Swell, SwellChannels, texel, 0f, 0f, 0f, lipDistance[k]);
                }
                Phase[texel * PhaseChannels] = psi[k];
                Phase[texel * PhaseChannels + 1] = Clamp01(seamW[k]);
            }
            // Rest height and setup are copied only when the input carries rest heights. Otherwise
            // the slice keeps its NaN rest height and zero setup.
            if (input.RestHeight != null) {
                Array.Copy(input.RestHeight, 0, RestHeight, origin, n);
                // The setup is faded near empty rest texels before it is stored, so the sampled
                // setup field goes to zero towards dry ground.
                FadeSetUpAtEmpty(input.RestHeight, setUp, w, h);
                Array.Copy(setUp, 0, SetUp, origin, n);
            }
            if (input.Look != null) {
                Look = Look ?? new float[Level.Length * LookLayers * LookChannels];
                Array.Copy(input.Look, 0, Look, LookOffset(slice, 0, 0, 0), n * LookLayers * LookChannels);
            }
            return found;
        }

        /// <summary>
        /// The water level of a source-texture texel: a river's or lake's
        /// level channel where it owns the texel, else the lake level an
        /// unowned texel carries.
        /// </summary>
        internal static float TexelLevel(ShoreFieldInput input, int k, out byte kind) {
            // An owner of 1 is river and 2 is lake, but only when their own level is present. An
            // owned texel with a NaN level never falls back to the lake level, because that
            // fallback requires owner 0.
            if (input.Owner[k] == 1 && !float.IsNaN(input.WaterLevel[k])) {
                kind = KindRiver;
                return input.WaterLevel[k];
            }
            if (input.Owner[k] == 2 && !float.IsNaN(input.WaterLevel[k])) {
                kind = KindLake;
                return input.WaterLevel[k];
            }
            if (input.LakeLevel != null && input.Owner[k] == 0 && !float.IsNaN(input.LakeLevel[k])) {
                kind = KindLake;
                return input.LakeLevel[k];
            }
            kind = KindNone;
            return float.NaN;
        }

        /// <summary>
        /// Crops the source slices to the crop rectangle plus CropReach on
        /// each side. Returns false where a slice carries a liquid layer, or
        /// where the window is degenerate or not worth cropping.
        /// </summary>
        internal static bool Window(IReadOnlyList<SliceInput> slices, Rect crop,
                                    out List<SliceInput> windowed) {
            windowed = null;
            var first = slices[0].Input;
            foreach (var entry in slices)
                if (entry.Input.LiquidLayer != null) return false;
            // The window is the crop grown by CropReach on each side, clipped to the first slice's
            // input. All slices are assumed to share that window.
            int i0 = System.Math.Max(crop.OriginI - CropReach - first.OriginI, 0);
            int j0 = System.Math.Max(crop.OriginJ - CropReach - first.OriginJ, 0);
            int i1 = System.Math.Min(crop.OriginI + crop.Width + CropReach - first.OriginI, first.Width);
            int j1 = System.Math.Min(crop.OriginJ + crop.Height + CropReach - first.OriginJ, first.Height);
            // Cropping is refused when the window is under 2 texels on a side, or when it keeps
            // more than three quarters of the texels. For example, a 100 × 100 input with an 88 ×
            // 88 window has 7744 × 4 = 30976 > 30000, so it is refused.
            if (i1 - i0 < 2 || j1 - j0 < 2
                || (long)(i1 - i0) * (j1 - j0) * 4L > (long)first.Width * first.Height * 3L)
                return false;
            windowed = new List<SliceInput>(slices.Count);
            foreach (var entry in slices) {
                var sliceInput = entry.Input.Window(i0, j0, i1 - i0, j1 - j0);
                windowed.Add(new SliceInput(sliceInput,
                    entry.Field != null ? entry.Field.Window(i0, j0, i1 - i0, j1 - j0) : null));
            }
            return true;
        }

        /// <summary>
        /// Validates the footprint's stack ordering: at every texel the
        /// slices' levels ascend strictly with the slice index. Returns
        /// whether any texel holds water.
        /// </summary>
        internal static bool CheckInputs(IReadOnlyList<SliceInput> slices) {
            var first = slices[0].Input;
            int n = first.Width * first.Height;
            bool any = false;
            for (int s = 0; s < slices.Count; s++) {
                var input = slices[s].Input;
                for (int k = 0; k < n; k++) {
                    float level = TexelLevel(input, k, out byte kind);
                    if (float.IsNaN(level)) continue;
                    any = true;
                    // Only the slice directly below is compared, so the levels are strictly
                    // ascending only where neighbouring slices are both wet.
                    float below = s > 0 ? TexelLevel(slices[s - 1].Input, k, out _) : float.NaN;
                    // Uses !(level > below) so that equal levels also fail. A NaN below skips the
                    // check, so a slice may hold water where the slice under it is dry.
                    if (!float.IsNaN(below) && !(level > below))
                        throw new ArgumentException(string.Format(
                            "slice {0} is not above slice {1} at texel ({2}, {3}): {4} vs {5}",
                            s, s - 1, k % first.Width, k / first.Width, level, below));
                }
            }
            return any;
        }

        internal bool AnyWater() {
            for (int k = 0; k < Level.Length; k++) if (!float.IsNaN(Level[k])) return true;
            return false;
        }

        internal void CheckSliceOrder() {
            int n = Width * Height;
            for (int s = 1; s < SliceCount; s++) {
                for (int k = 0; k < n; k++) {
                    float below = Level[(s - 1) * n + k], above = Level[s * n + k];
                    if (!float.IsNaN(below) && !float.IsNaN(above) && !(above > below))
                        throw new ArgumentException(string.Format(
                            "slice {0} is not above slice {1} at texel ({2}, {3}): {4} vs {5}",
                            s, s - 1, k % Width, k / Width, above, below));
                }
            }
        }

        /// <summary>
        /// Copies the rectangle of texels (clipped to this texture) out as a
        /// new texture of the same slices, positioned where it lies; null
        /// when the rectangle holds none.
        /// </summary>
        internal FlowTexture Crop(Rect rect) {
            int i0 = System.Math.Max(rect.OriginI, OriginI);
            int j0 = System.Math.Max(rect.OriginJ, OriginJ);
            int i1 = System.Math.Min(rect.OriginI + rect.Width, OriginI + Width);
            int j1 = System.Math.Min(rect.OriginJ + rect.Height, OriginJ + Height);
            // Returns null when the rectangle misses the footprint or only touches its edge.
            if (i1 <= i0 || j1 <= j0) return null;
            var crop = new FlowTexture(i0, j0, i1 - i0, j1 - j0, SliceCount)
                { ChartSlices = ChartSlices };
            for (int s = 0; s < SliceCount; s++) {
                for (int j = 0; j < crop.Height; j++) {
                    int src = Texel(s, i0 - OriginI, j0 - OriginJ + j);
                    int dst = crop.Texel(s, 0, j);
                    int len = crop.Width;
                    Array.Copy(Flow, src * FlowChannels, crop.Flow, dst * FlowChannels, len * FlowChannels);
                    Array.Copy(Aux, src * AuxChannels, crop.Aux, dst * AuxChannels, len * AuxChannels);
                    Array.Copy(Shore, src * ShoreChannels, crop.Shore, dst * ShoreChannels, len * ShoreChannels);
                    Array.Copy(Swell, src * SwellChannels, crop.Swell, dst * SwellChannels, len * SwellChannels);
                    Array.Copy(Phase, src * PhaseChannels, crop.Phase, dst * PhaseChannels, len * PhaseChannels);
                    Array.Copy(Level, src, crop.Level, dst, len);
                    Array.Copy(RestHeight, src, crop.RestHeight, dst, len);
                    Array.Copy(SetUp, src, crop.SetUp, dst, len);
                    Array.Copy(LakeKind, src, crop.LakeKind, dst, len);
                    if (LiquidLayer != null) {
                        crop.LiquidLayer = crop.LiquidLayer ?? new byte[crop.Level.Length];
                        Array.Copy(LiquidLayer, src, crop.LiquidLayer, dst, len);
                    }
                    for (int layer = 0; Look != null && layer < LookLayers; layer++) {
                        crop.Look = crop.Look ?? new float[crop.Level.Length * LookLayers * LookChannels];
                        Array.Copy(Look, LookOffset(s, layer, i0 - OriginI, j0 - OriginJ + j),
                                   crop.Look, crop.LookOffset(s, layer, 0, j), len * LookChannels);
                    }
                    for (int row = 0; Lava != null && row < LavaLayers; row++) {
                        crop.Lava = crop.Lava ?? new float[crop.Level.Length * LavaLayers * LavaChannels];
                        Array.Copy(Lava, LavaOffset(s, row, i0 - OriginI, j0 - OriginJ + j),
                                   crop.Lava, crop.LavaOffset(s, row, 0, j), len * LavaChannels);
                    }
                }
            }
            // Look and liquid layers that are entirely zero are dropped. Without a liquid layer,
            // lava is dropped too, even if its lava values were nonzero.
            if (crop.Look != null && System.Array.TrueForAll(crop.Look, v => v == 0f))
                crop.Look = null;
            if (crop.LiquidLayer != null && Array.TrueForAll(crop.LiquidLayer, v => v == 0))
                crop.LiquidLayer = null;
            if (crop.LiquidLayer == null) crop.Lava = null;
            return crop;
        }

        /// <summary>
        /// Fades the setup out with a smoothstep over the texels within
        /// three texels of an empty rest-height texel.
        /// </summary>
        public static void FadeSetUpAtEmpty(float[] rest, float[] setUp, int w, int h) {
            for (int j = 0; j < h; j++) {
                for (int i = 0; i < w; i++) {
                    int k = j * w + i;
                    if (setUp[k] == 0) continue;
                    // c starts at FillRings, which means no empty texel lies within three texels,
                    // and the setup is then left whole. Chebyshev distance is used, so diagonal
                    // neighbours count as one ring away.
                    int c = FillRings;
                    for (int dj = -(FillRings - 1); dj <= FillRings - 1 && c > 0; dj++) {
                        int jj = j + dj;
                        if (jj < 0 || jj >= h) continue;
                        for (int di = -(FillRings - 1); di <= FillRings - 1; di++) {
                            int ii = i + di;
                            if (ii < 0 || ii >= w || !float.IsNaN(rest[jj * w + ii])) continue;
                            c = System.Math.Min(c, System.Math.Max(System.Math.Abs(di), System.Math.Abs(dj)));
                        }
                    }
                    if (c < FillRings) {
                        // Ring distances 0 to 3 give u of 0, 0, 0 and 0.5, so the setup is zeroed
                        // within two texels of an empty texel and halved at three. A smoothstep at
                        // u = 0.5 gives 0.5 × 0.5 × (3 − 1) = 0.5.
                        float u = Clamp01((c - 2) / 2f);
                        setUp[k] *= u * u * (3f - 2f * u);
                    }
                }
            }
        }

        private static void SetHalf(float[] layer, int channels, int texel,
                                    float a, float b, float c, float d) {
            int o = texel * channels;
            // Every stored channel is rounded to half precision, so CPU samples match the
            // half-float textures.
            layer[o] = HalfFloat.Round(a);
            layer[o + 1] = HalfFloat.Round(b);
            layer[o + 2] = HalfFloat.Round(c);
            layer[o + 3] = HalfFloat.Round(d);
        }

        /// <summary>
        /// Averages the four-neighbour values of a and b into dry texels, one ring at a time, for
        /// up to LevelFillRings rings. Texels that are still unreached keep whatever they held. The
        /// wet mask is cloned, so the caller's mask never changes. Both arrays are filled from the
        /// same neighbours, so b has to be passed even when only a matters.
        /// </summary>
        internal static void FillDry(bool[] wet, int w, int h, float[] a, float[] b) {
            int n = w * h;
            var frontier = (bool[])wet.Clone();
            var next = new bool[n];
            // Stops early once a ring fills nothing, which happens when there are no wet texels or
            // the whole raster is reached.
            for (int ring = 0; ring < LevelFillRings; ring++) {
                Array.Copy(frontier, next, n);
                bool filled = false;
                for (int j = 0; j < h; j++) {
                    for (int i = 0; i < w; i++) {
                        int k = j * w + i;
                        if (frontier[k]) continue;
                        int count = 0;
                        float sumA = 0f, sumB = 0f;
                        if (i > 0 && frontier[k - 1]) { sumA += a[k - 1]; sumB += b[k - 1]; count++; }
                        if (i < w - 1 && frontier[k + 1]) { sumA += a[k + 1]; sumB += b[k + 1]; count++; }
                        if (j > 0 && frontier[k - w]) { sumA += a[k - w]; sumB += b[k - w]; count++; }
                        if (j < h - 1 && frontier[k + w]) { sumA += a[k + w]; sumB += b[k + w]; count++; }
                        if (count > 0) {
                            a[k] = sumA / count;
                            b[k] = sumB / count;
                            next[k] = true;
                            filled = true;
                        }
                    }
                }
                // The next ring's frontier includes this ring's fills, so filled values spread
                // outwards by one texel per pass.
                if (!filled) break;
                Array.Copy(next, frontier, n);
            }
        }

        /// <summary>
        /// The water depth over the ground (or cave floor), normalized by
        /// <see cref="MaxDepth"/>, with the levels filled a few rings past the water.
        /// </summary>
        internal static float[] DepthLayer(ShoreFieldInput input) {
            int w = input.Width;
            int h = input.Height;
            int n = w * h;
            var level = new float[n];
            var known = new bool[n];
            if (input.LakeLevel != null) {
                for (int k = 0; k < n; k++) {
                    if (!float.IsNaN(input.LakeLevel[k])) {
                        level[k] = input.LakeLevel[k];
                        known[k] = true;
                    }
                }
                // Lake levels are filled outwards first, and only then do river levels claim
                // texels that are still unknown. Where both reach, the lake's filled level wins.
                known = FillLevel(level, known, w, h);
            }
            for (int k = 0; k < n; k++) {
                if (!known[k] && !float.IsNaN(input.WaterLevel[k])) {
                    level[k] = input.WaterLevel[k];
                    known[k] = true;
                }
            }
            bool[] reached = FillLevel(level, known, w, h);
            var depth = new float[n];
            var set = new bool[n];
            for (int k = 0; k < n; k++) {
                // Texels no level reaches count as set with depth zero. Texels with a level but no
                // floor are left unset, so the final fill can give them their neighbours' depth.
                if (!reached[k]) {
                    set[k] = true;
                } else {
                    float floor = input.CaveFloor != null && !float.IsNaN(input.CaveFloor[k])
                        ? input.CaveFloor[k] : input.Ground[k];
                    if (!float.IsNaN(floor)) {
                        float d = level[k] - floor;
                        // For example, a level 2 m above the floor gives 2 / 8 = 0.25. Depths of 8
                        // m or more saturate at 1, and water below the floor reads as 0.
                        depth[k] = d > 0f ? Clamp01(d / MaxDepth) : 0f;
                        set[k] = true;
                    }
                }
            }
            var unused = new float[n];
            FillDry(set, w, h, depth, unused);
            return depth;
        }

        /// <summary>
        /// Works like FillDry for one array, but returns the final frontier so callers can tell
        /// which texels ended up with a level. Texels more than LevelFillRings away stay unknown.
        /// </summary>
        private static bool[] FillLevel(float[] level, bool[] known, int w, int h) {
            int n = w * h;
            var frontier = (bool[])known.Clone();
            var next = new bool[n];
            for (int ring = 0; ring < LevelFillRings; ring++) {
                Array.Copy(frontier, next, n);
                bool filled = false;
                for (int j = 0; j < h; j++) {
                    for (int i = 0; i < w; i++) {
                        int k = j * w + i;
                        if (frontier[k]) continue;
                        float sum = 0f;
                        int count = 0;
                        if (i > 0 && frontier[k - 1]) { sum += level[k - 1]; count++; }
                        if (i < w - 1 && frontier[k + 1]) { sum += level[k + 1]; count++; }
                        if (j > 0 && frontier[k - w]) { sum += level[k - w]; count++; }
                        if (j < h - 1 && frontier[k + w]) { sum += level[k + w]; count++; }
                        if (count > 0) {
                            level[k] = sum / count;
                            next[k] = true;
                            filled = true;
                        }
                    }
                }
                if (!filled) break;
                Array.Copy(next, frontier, n);
            }
            return frontier;
        }

        private void Weights(int slice, float x, float z, out int k00, out int k10,
                             out int k01, out int k11, out float fx, out float fz) {
            // The 0.5 offset puts texel centres at whole u and v. For example, x = OriginI + 1.25
            // gives u = 0.75, which blends texels 0 and 1 with fx = 0.75.
            double u = x - OriginI - 0.5;
            double v = z - OriginJ - 0.5;
            double u0 = System.Math.Floor(u);
            double v0 = System.Math.Floor(v);
            fx = (float)(u - u0);
            fz = (float)(v - v0);
            // Indices are clamped but fx and fz are not, so beyond the footprint both corners are
            // the edge texel and the sample is held flat at the edge value.
            int i0 = ClampIndex((int)u0, Width);
            int i1 = ClampIndex((int)u0 + 1, Width);
            int j0 = ClampIndex((int)v0, Height);
            int j1 = ClampIndex((int)v0 + 1, Height);
            k00 = Texel(slice, i0, j0);
            k10 = Texel(slice, i1, j0);
            k01 = Texel(slice, i0, j1);
            k11 = Texel(slice, i1, j1);
        }

        private static float Lerp(float[] data, int stride, int channel, int k00, int k10,
                                  int k01, int k11, float fx, float fz) {
            float top = data[k00 * stride + channel]
                        + (data[k10 * stride + channel] - data[k00 * stride + channel]) * fx;
            float bottom = data[k01 * stride + channel]
                           + (data[k11 * stride + channel] - data[k01 * stride + channel]) * fx;
            return top + (bottom - top) * fz;
        }

        private static int ClampIndex(int i, int count) {
            if (i < 0) return 0;
            return i < count ? i : count - 1;
        }

        private static float Clamp01(float value) {
            if (value < 0f) return 0f;
            return value > 1f ? 1f : value;
        }

        /// <summary>A rectangle of plan texels.</summary>
        public readonly struct Rect {
            public Rect(int originI, int originJ, int width, int height) {
                OriginI = originI;
                OriginJ = originJ;
                Width = width;
                Height = height;
            }

            public int OriginI { get; }
            public int OriginJ { get; }
            public int Width { get; }
            public int Height { get; }

            /// <summary>The rectangle of a 64-texel zone, grown by a border on every side.</summary>
            public static Rect ForZone(PlanChunks.ZoneKey zone, int border = CropBorder) {
                // Zones are 64 texels on a side. With the default border of 2, zone (1, 0) covers
                // i from 62 to 129 and j from −2 to 65, which is 68 texels each way.
                return new Rect(zone.X * 64 - border, zone.Z * 64 - border,
                                64 + 2 * border, 64 + 2 * border);
            }
        }

        /// <summary>One slice's source input and its optional shore field over the same window.</summary>
        public readonly struct SliceInput {
            public SliceInput(ShoreFieldInput input, ShoreField field) {
                Input = input ?? throw new ArgumentNullException(nameof(input));
                if (field != null
                    && (field.OriginI != input.OriginI || field.OriginJ != input.OriginJ
                        || field.Width != input.Width || field.Height != input.Height))
                    throw new ArgumentException("the shore field must cover exactly the input's window", nameof(field));
                Field = field;
            }

            public ShoreFieldInput Input { get; }
            public ShoreField Field { get; }
        }

        /// <summary>A bilinear sample of every channel at one plan position.</summary>
        public struct RasterSample {
            public float VelocityX;
            public float VelocityZ;
            public float Foam;
            public float Shear;
            public float Turbulence;
            public float Plunge;
            public float Depth01;
            public float Lateral;
            public float Tau;
            public float D;
            public float NX;
            public float NZ;
            public float H;
            public float LakeScale;
            public float TauSlope;
            public float LipDistance;
            public float Psi;
            public float SeamW;
        }
    }
}
