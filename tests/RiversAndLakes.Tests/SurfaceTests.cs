/*
 * Checks how plans become water. PlanVolumes.Derive and DeriveAll turn lake and river documents
 * into surface lattices, patches and fall emitters. LiquidContacts.Find reports where a river
 * meets a lake of another liquid, and ZoneFingerprint hashes the derived water. Lake, River and
 * Falling build the documents, and NoSea passes a sea level far below every water level used here.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using Xunit;

namespace RiversAndLakes.Tests
{
    public class SurfaceTests
    {
        private const float NoSea = -100f;

        /// <summary>
        /// Eight knots at 45° steps round (x, z), all at level, make an octagon. Its flat sides lie
        /// at radius·cos 22.5°, about 18.5 m for radius 20.
        /// </summary>
        private static PlanDocument Lake(float level, float x, float z, float radius, Liquid liquid = Liquid.Water)
        {
            var document = new PlanDocument { PlanId = Guid.NewGuid(), Kind = PlanKind.Lake, HalfWidth = 4f, Liquid = liquid };
            for (int k = 0; k < 8; k++)
            {
                double a = k * Math.PI / 4;
                document.Knots.Add(new PlanKnot(new Float3(x + radius * (float)Math.Cos(a), level, z + radius * (float)Math.Sin(a)), null));
            }
            document.Levels.Add(level);
            return document;
        }

        private static PlanDocument River(float[] levels, params Float3[] knots)
        {
            var document = new PlanDocument { PlanId = Guid.NewGuid(), Kind = PlanKind.River, HalfWidth = 3f };
            foreach (Float3 knot in knots)
                document.Knots.Add(new PlanKnot(knot, null));
            document.Levels.AddRange(levels);
            return document;
        }

        /// A river over a 6 m fall between its second and third knots.
        private static PlanDocument Falling(float upper, float lower)
        {
            // Upper runs from x 0 to x 20 and lower from x 21 to x 45. Calling Falling(14, 20)
            // reverses the drop, so the water runs toward the first knot.
            var river = River(new[] { upper, lower }, new Float3(0f, upper, 0f), new Float3(20f, upper, 0f),
                new Float3(21f, lower, 0f), new Float3(45f, lower, 0f));
            river.Falls.Add(1);
            return river;
        }

        [Fact]
        public void LakeAndRiverBecomeWaterAtTheirLevels()
        {
            PlanDocument lake = Lake(10f, 0f, 0f, 20f);
            PlanDocument river = River(new[] { 20f }, new Float3(100f, 20f, 0f), new Float3(130f, 20f, 5f), new Float3(160f, 20f, 0f));
            // DeriveAll keys each result by PlanId. The lake at the origin and the river 100 m
            // away do not meet, so each gets its own lattice.
            Dictionary<Guid, PlanVolumes.Derivation> derived = PlanVolumes.DeriveAll(new List<PlanDocument> { lake, river }, NoSea);

            SurfaceLattice lakeWater = derived[lake.PlanId].Lattice;
            // Query takes x, a height near the surface and z. The centre hits at 10, while x 25
            // lies beyond the octagon's rim of about 18.5 to 20 m.
            Assert.True(lakeWater.Query(0f, 10f, 0f, out SurfaceHit hit));
            Assert.Equal(10f, hit.Height, 3);
            Assert.True((hit.Flags & SurfaceLattice.CellFlags.Lake) != 0);
            Assert.False(lakeWater.Query(25f, 10f, 0f, out _));
            Assert.NotEmpty(derived[lake.PlanId].Surfaces);
            // Every vertex of every lake patch sits at the level, so the lake surface is flat.
            foreach (PlanVolumes.SurfacePatch patch in derived[lake.PlanId].Surfaces)
                foreach (Float3 vertex in patch.Vertices)
                    Assert.Equal(10f, vertex.Y, 3);

            SurfaceLattice riverWater = derived[river.PlanId].Lattice;
            Assert.NotSame(lakeWater, riverWater);
            // At x 130 the river's middle knot is at z 5, so z 4 is within the half width of 3 and
            // z 15 is not.
            Assert.True(riverWater.Query(130f, 20f, 4f, out hit));
            Assert.Equal(20f, hit.Height, 3);
            Assert.False(riverWater.Query(130f, 20f, 15f, out _));
            Assert.All(derived[river.PlanId].RiverLevels, level => Assert.Equal(20f, level, 3));
        }

        [Fact]
        public void FallFindsItsLipAndLandingWhicheverWayTheWaterRuns()
        {
            PlanVolumes.Derivation down = PlanVolumes.Derive(Falling(20f, 14f), NoSea);
            // Breaks holds the fall frames. Assert.Single fails if the fall produced none, or more
            // than one.
            SurfaceLattice.FallFrame frame = Assert.Single(down.Lattice.Breaks);
            Assert.False(frame.Uphill);
            Assert.Equal(20f, frame.Lip.Y, 3);
            Assert.Equal(14f, frame.Foot.Y, 3);
            // Past is positive on the foot's side of the lip line, and Down points along +x, the
            // way this river runs.
            Assert.True(frame.Past(frame.Foot.X, frame.Foot.Z) > 0f);
            Assert.Equal(1f, frame.Down.X, 3);
            // The upper surface stops on the lip line; only the drape (chart -1) goes past it.
            foreach (PlanVolumes.SurfacePatch patch in down.Surfaces)
                for (int v = 0; v < patch.Vertices.Count; v++)
                    if (patch.Charts[v] >= 0 && patch.Vertices[v].Y > 17f)
                        Assert.True(frame.Past(patch.Vertices[v].X, patch.Vertices[v].Z) <= 1e-3f);

            PlanVolumes.FallEmitter fall = Assert.Single(down.Falls);
            Assert.True(fall.HasDrape);
            Assert.NotNull(fall.LowerWater);
            // The landing centre sits at the lower level, 14, and is no nearer the lip than the
            // foot, allowing 0.5 m of tolerance.
            FallLanding landing = FallLanding.Of(fall);
            Assert.NotNull(landing);
            Assert.Equal(14f, landing.Centre.Y, 1);
            Assert.True(frame.Past(landing.Centre.X, landing.Centre.Z) >= frame.Past(frame.Foot.X, frame.Foot.Z) - 0.5f);

            // The same drop with the water running toward the first knot: the lip is at the far side.
            SurfaceLattice.FallFrame up = Assert.Single(PlanVolumes.Derive(Falling(14f, 20f), NoSea).Lattice.Breaks);
            // With the levels swapped, the higher water is at the third and fourth knots. So
            // Uphill is set, the lip has a larger x than the foot, and Down points along -x.
            Assert.True(up.Uphill);
            Assert.Equal(20f, up.Lip.Y, 3);
            Assert.True(up.Lip.X > up.Foot.X);
            Assert.Equal(-1f, up.Down.X, 3);
        }

        [Fact]
        public void ContactIsFoundWhereARiverEntersLakeOfAnotherLiquid()
        {
            // A lava lake of radius 15 centred at x 60 has a knot at x 45 on its west side. The
            // river heading east along z 0 crosses the rim there and ends inside at x 55.
            PlanDocument lava = Lake(10f, 60f, 0f, 15f, Liquid.Lava);
            PlanDocument river = River(new[] { 11f }, new Float3(0f, 11f, 0f), new Float3(30f, 11f, 0f), new Float3(55f, 11f, 0f));
            LiquidContact contact = Assert.Single(LiquidContacts.Find(new List<PlanDocument> { lava, river }, NoSea));
            Assert.Equal(river.PlanId, contact.Entering);
            Assert.Equal(lava.PlanId, contact.Receiver);
            // The river's end, not its start, lies in the lake. The receiver is lava and the
            // entering river is water, hence Hot and not LavaEnters.
            Assert.False(contact.AtStart);
            Assert.True(contact.Hot);
            Assert.False(contact.LavaEnters);
            // The crossing lies on the rim, with the river heading on into the lake.
            Assert.Equal(45f, contact.Point.X, 1);
            Assert.Equal(1f, contact.Direction.X, 3);
            // The stored Hash must equal a fresh ComputeHash over the contact's fields.
            Assert.Equal(contact.ComputeHash(), contact.Hash);

            // The same river into water joins the lake instead: one sheet, easing down to its level.
            PlanDocument water = Lake(10f, 60f, 0f, 15f);
            // This river ends at x 50, past the rim at 45, with its level 0.5 m above the lake.
            PlanDocument joining = River(new[] { 10.5f }, new Float3(0f, 10.5f, 0f), new Float3(30f, 10.5f, 0f), new Float3(50f, 10.5f, 0f));
            Assert.Empty(LiquidContacts.Find(new List<PlanDocument> { water, joining }, NoSea));
            Dictionary<Guid, PlanVolumes.Derivation> joined = PlanVolumes.DeriveAll(new List<PlanDocument> { water, joining }, NoSea);
            SurfaceLattice sheet = joined[joining.PlanId].Lattice;
            // Both plans must share one lattice object. Upstream at x 20 it keeps the river's
            // 10.5, while at x 44, just short of the rim, it has already eased to between 10 and
            // 10.4.
            Assert.Same(sheet, joined[water.PlanId].Lattice);
            Assert.True(sheet.Query(20f, 10.5f, 0f, out SurfaceHit upstream));
            Assert.True(sheet.Query(44f, 10.5f, 0f, out SurfaceHit mouth));
            Assert.Equal(10.5f, upstream.Height, 2);
            Assert.InRange(mouth.Height, 10f, 10.4f);
        }

        [Fact]
        public void ZoneFingerprintChangesWithTheWaterOnly()
        {
            PlanDocument plan = Falling(20f, 14f);
            // Derives a single plan and hashes only its boxes, surfaces and falls, so fields such
            // as Name that never reach those cannot move the result.
            ulong Fingerprint(PlanDocument document)
            {
                PlanVolumes.Derivation d = PlanVolumes.Derive(document, NoSea);
                return ZoneFingerprint.Compute(d.Boxes, d.Surfaces, d.Falls);
            }

            ulong first = Fingerprint(plan);
            // A clone hashes the same, so the fingerprint follows content, not object identity.
            Assert.Equal(first, Fingerprint(plan.Clone()));
            PlanDocument renamed = plan.Clone();
            renamed.Name = "Mill race";
            Assert.Equal(first, Fingerprint(renamed));

            PlanDocument lowered = plan.Clone();
            // Lowering the lower level by 1 m, or moving the last knot 6 m in z, changes the
            // water, so each must change the fingerprint.
            lowered.Levels[1] = 13f;
            Assert.NotEqual(first, Fingerprint(lowered));
            PlanDocument moved = plan.Clone();
            moved.Knots[3] = new PlanKnot(new Float3(45f, 14f, 6f), null);
            Assert.NotEqual(first, Fingerprint(moved));
        }
    }
}
