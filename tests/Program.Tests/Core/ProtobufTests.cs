using System.IO;
using DorviLin;
using Xunit;

namespace Program.Tests.Core
{
    public class ProtobufTests
    {
        [Fact]
        public void NameValueRoundTripsThroughTheWireFormat()
        {
            var bytes = MsgNameValue.SerializeToBytes(new MsgNameValue { name = "project", value = "Ünïcode ✓" });
            var back = MsgNameValue.Deserialize(bytes);
            Assert.Equal("project", back.name);
            Assert.Equal("Ünïcode ✓", back.value);
        }

        [Fact]
        public void UnknownFieldsAreSkipped()
        {
            var ms = new MemoryStream();
            // field 9, varint 300; field 10, length-delimited "xy"; then the known field 2.
            ms.Write(new byte[] { 9 << 3, 0xAC, 0x02, (10 << 3) | 2, 2, (byte)'x', (byte)'y', 18, 1, (byte)'v' }, 0, 10);
            var back = MsgNameValue.Deserialize(ms.ToArray());
            Assert.Null(back.name);
            Assert.Equal("v", back.value);
        }
    }
}
