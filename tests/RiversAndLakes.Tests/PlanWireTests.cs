/*
 * Checks the plan wire format round trip: fields written by PlanWireWriter with rising field
 * numbers come back in order through PlanWireReader's Next and typed reads, and a reader refuses
 * any field numbered lower than one it has already passed.
 */
using System;
using RiversAndLakes.Core;
using Xunit;

namespace RiversAndLakes.Tests
{
    public class PlanWireTests
    {
        [Fact]
        public void FieldsWrittenInOrderReadBackAndOutOfOrderFieldsAreRefused()
        {
            var writer = new PlanWireWriter();
            writer.WriteSIntIfNot(1, -2, 0);
            writer.WriteFloat(2, 1.5f);
            writer.WriteBool(3, true);
            byte[] bytes = writer.ToArray();

            var reader = new PlanWireReader(bytes);
            Assert.True(reader.Next());
            Assert.Equal(-2, reader.ReadSInt());
            Assert.True(reader.Next());
            Assert.Equal(1.5f, reader.ReadFloat());
            Assert.True(reader.Next());
            Assert.True(reader.ReadBool());
            Assert.False(reader.Next());

            var backwards = new PlanWireWriter();
            backwards.WriteBool(3, true);
            byte[] late = backwards.ToArray();
            // Field 3 is placed before fields 1 to 3, so after skipping it the next field,
            // numbered 1, goes backwards and Next throws.
            byte[] swapped = new byte[late.Length + bytes.Length];
            late.CopyTo(swapped, 0);
            bytes.CopyTo(swapped, late.Length);
            var damaged = new PlanWireReader(swapped);
            Assert.True(damaged.Next());
            damaged.Skip();
            Assert.Throws<InvalidOperationException>(() => damaged.Next());
        }
    }
}
