using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using Xunit;

namespace RiversAndLakes.Tests
{
    public class ShoreTests
    {
        [Fact]
        public void ALakeCarvesItsBedBelowTheWaterAndBlendsIntoTheGroundBeside()
        {
            // A lake at level 10 round the zone's centre, on flat ground at 12.
            var lake = new PlanDocument { PlanId = Guid.NewGuid(), Kind = PlanKind.Lake, HalfWidth = 3f };
            foreach (Float2 corner in new[] { new Float2(-16f, -16f), new Float2(16f, -16f), new Float2(16f, 16f), new Float2(-16f, 16f) })
                lake.Knots.Add(new PlanKnot(new Float3(corner.X, 10f, corner.Y), null));
            lake.Levels.Add(10f);
            var documents = new List<PlanDocument> { lake };
            SurfaceLattice lattice = SurfaceLattice.Build(documents, -100f, null, null);
            ShoreWorld world = ShoreWorld.Build(documents, id => lattice, -100f, new ShoreCache());
            ShoreZone zone = ShoreZone.Of(0f, 0f);
            float[] raw = new float[65 * 65];
            for (int i = 0; i < raw.Length; i++) raw[i] = 12f;

            float[] delta = world.CarveZone(zone, raw, out _);

            Assert.Empty(world.Failures);
            Assert.Contains(zone, world.Zones);
            // The middle of the lake is dug below its water level; the zone's corner, 16 m past
            // the shore, keeps its ground.
            Assert.True(raw[32 * 65 + 32] + delta[32 * 65 + 32] < 10f - 1f);
            Assert.Equal(0f, delta[0]);
            // The bank is blended: nothing is raised and no step between neighbours makes a cliff.
            float step = 0f;
            for (int a = 0; a < 65; a++)
                for (int b = 0; b < 64; b++)
                {
                    step = Math.Max(step, Math.Abs(delta[a * 65 + b + 1] - delta[a * 65 + b]));
                    step = Math.Max(step, Math.Abs(delta[(b + 1) * 65 + a] - delta[b * 65 + a]));
                }
            Assert.True(step < 1f, "steepest step " + step);
            Assert.All(delta, d => Assert.True(d <= 0f));
        }

        [Fact]
        public void AWaveVertexBuiltFromAShoreSampleKeepsItsSpacing()
        {
            var shore = new ShoreSample { TauSlope = 0.5f };
            WaveVertex vertex = WaveVertex.FromSample(new Float3(1f, 2f, 3f), 1f, in shore, 0f, 0f, 0f, 0f, 0f, 0f, 2f, 0f, 0f);

            Assert.Equal(2f, vertex.Spacing);
            Assert.Equal(1f, vertex.TauStep);
        }
    }
}
