using System;
using System.Collections.Generic;
using System.IO;
using Scheduler.Proto;
using vim.SearchProto;
using Xunit;

namespace Program.Tests.Core
{
    /// <summary>The search and scheduler protos serialise and parse back equal.</summary>
    public class ProtoMessageTests
    {
        [Fact]
        public void SearchPropertyConditionRoundTrips()
        {
            var c = new PropertyCondition
            {
                flags = (int)PropertyCondition.FlagsEnum.IgnoreStringValueCase,
                category = new PropertyCondition.NameType { Internal = "Element", Value = "Element" },
                property = new PropertyCondition.NameType { Internal = "Category", Value = "Category" },
                value = new PropertyCondition.DataType
                {
                    type = (int)PropertyCondition.DataType.TypeEnum.DisplayString,
                    string_items = new List<string> { "Walls", "Doors" },
                    long_items = new List<long>(), double_items = new List<double>(),
                },
                test = (int)PropertyCondition.TestEnum.attrib,
            };
            var back = PropertyCondition.Deserialize(PropertyCondition.SerializeToBytes(c));
            Assert.Equal(c.flags, back.flags);
            Assert.Equal("Category", back.property.Value);
            Assert.Equal("Element", back.category.Internal);
            Assert.Equal(new[] { "Walls", "Doors" }, back.value.string_items);
            Assert.Equal(c.value.type, back.value.type);
            Assert.Equal(c.test, back.test);
        }

        [Fact]
        public void SchedulerTaskRunMessageRoundTripsEqual()
        {
            var m = TaskRunMessage.Warning(Guid.NewGuid().ToString(), "Model not found", "C:/models/a.rvt");
            m.When = new DateTime(2026, 3, 4, 5, 6, 7, 890, DateTimeKind.Utc);
            var back = TaskRunMessage.Deserialize(TaskRunMessage.SerializeToBytes(m));
            Assert.Equal(m, back);
            Assert.Equal(ralveto.MessageLevel.Warning, back.Level);
        }

        [Fact]
        public void TaskRunMessageWithoutLevelReadsAsDebugAndRejectsFieldZero()
        {
            // only field 5 (Message): the level defaults to Debug
            var ms = new MemoryStream();
            ms.WriteByte(42); SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(ms, "hi");
            var m = TaskRunMessage.Deserialize(ms.ToArray());
            Assert.Equal(ralveto.MessageLevel.Debug, m.Level);
            Assert.Equal("hi", m.Message);
            // a key with field number 0 means the stream is out of step
            Assert.Throws<IOException>(() => TaskRunMessage.Deserialize(new byte[] { 0, 0 }));
        }
    }
}
