using Waves = RiversAndLakes.Core.Waves;
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The flow direction texture built over the shore field's slices, and
    /// the water bodies that answer point samples of the current.
    /// </summary>
    public sealed class RiverFlowField
    {
        private RiverFlowField(WaterBodySet bodies)
        {
            Bodies = bodies;
        }

        /// <summary>The water bodies that answer point samples.</summary>
        public WaterBodySet Bodies { get; }

        /// <summary>The flow direction texture, or null when it was not
        /// kept.</summary>
        public FlowTexture Texture { get; private set; }

        /// <summary>The number of cells the slices filled.</summary>
        public int WetCells { get; private set; }

        /// <summary>Builds the field from a single shore field input.</summary>
        public static RiverFlowField Build(
            Waves.ShoreFieldInput input, WaterBodySet bodies,
            Waves.ShoreField field = null,
            FlowTexture.Rect? crop = null)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            return Build(
                new FlowTexture.SliceInput[]
                {
                    new FlowTexture.SliceInput(input, field),
                },
                bodies, crop);
        }

        /// <summary>Builds the field from every slice, optionally cropped to a
        /// rectangle.</summary>
        public static RiverFlowField Build(
            IReadOnlyList<FlowTexture.SliceInput> slices,
            WaterBodySet bodies,
            FlowTexture.Rect? crop = null)
        {
            if (slices == null)
            {
                throw new ArgumentNullException("slices");
            }

            if (slices.Count == 0)
            {
                throw new ArgumentException("at least one slice", "slices");
            }

            // A null body set becomes WaterBodySet.Empty, so Sample never dereferences null.
            RiverFlowField field = new RiverFlowField(bodies ?? WaterBodySet.Empty);
            List<FlowTexture.SliceInput> croppedSlices = null;
            // When the crop window succeeds, only the windowed slices are filled. Otherwise all
            // slices are used.
            bool cropWanted = crop.HasValue && FlowTexture.Window(slices, crop.Value, out croppedSlices);
            bool cropped = cropWanted && FlowTexture.CheckInputs(croppedSlices);
            IReadOnlyList<FlowTexture.SliceInput> taken =
                cropWanted ? (IReadOnlyList<FlowTexture.SliceInput>)croppedSlices : slices;
            // The texture's origin, size and chart slices come from the first slice taken, so
            // every slice must share that grid.
            Waves.ShoreFieldInput input = taken[0].Input;
            FlowTexture texture = new FlowTexture(
                input.OriginI, input.OriginJ, input.Width, input.Height,
                taken.Count)
            { ChartSlices = input.ChartSlices };
            int cells = 0;
            for (int i = 0; i < taken.Count; i++)
            {
                cells += texture.FillSlice(i, taken[i], field.Bodies);
            }
            // The order is checked only after every slice is filled.
            texture.CheckSliceOrder();
            field.WetCells = cells;
            // A cropped texture is kept only when its inputs pass the check. An uncropped one is
            // kept only when it holds any water. In every other case Texture stays null, while
            // WetCells is still reported.
            if (cropWanted ? cropped : texture.AnyWater())
            {
                field.Texture = crop.HasValue
                    ? texture.Crop(crop.Value) : texture;
            }
            return field;
        }

        /// <summary>The current at a point, from the water bodies.</summary>
        public FlowSample Sample(float x, float y, float z)
        {
            return Bodies.Sample(x, y, z);
        }

    }
}
