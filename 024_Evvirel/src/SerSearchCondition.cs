using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;
using Autodesk.Navisworks.Api;

namespace Evvirel
{
    // Written for the build: one search condition of a saved selection set (SerSelectionSet), kept as
    // its category and property, whether they are display names, the comparison, the value (display
    // string) and the options. Fields: category=1, property=2, by_display_name=3, comparison=4,
    // value=5, options=6 (the same SilentOrbit wire layout as SerSelectionSet).
    public class SerSearchCondition
    {
        public string m_category { get; set; }
        public string m_property { get; set; }
        public bool m_by_display_name { get; set; }
        public int m_comparison { get; set; }
        public string m_value { get; set; }
        public int m_options { get; set; }

        public SerSearchCondition() { }

        public SerSearchCondition(SearchCondition condition)
        {
            m_category = condition.CategoryName;
            m_property = condition.PropertyName;
            m_by_display_name = condition.ByDisplayName;
            m_comparison = (int)condition.Comparison;
            m_value = condition.Value?.ToDisplayString();
            m_options = (int)condition.Options;
        }

        public SearchCondition ToSearchCondition()
        {
            if (string.IsNullOrEmpty(m_category))
                throw new InvalidOperationException("search condition without a category");
            return SearchCondition.Create(m_category, m_property, m_by_display_name, (SearchConditionComparison)m_comparison,
                m_value == null ? null : VariantData.FromDisplayString(m_value), (SearchConditionOptions)m_options);
        }

        public static void Serialize(Stream stream, SerSearchCondition instance)
        {
            if (instance.m_category != null) { stream.WriteByte(10); ProtocolParser.WriteString(stream, instance.m_category); }
            if (instance.m_property != null) { stream.WriteByte(18); ProtocolParser.WriteString(stream, instance.m_property); }
            stream.WriteByte(24); ProtocolParser.WriteBool(stream, instance.m_by_display_name);
            stream.WriteByte(32); ProtocolParser.WriteUInt64(stream, (ulong)instance.m_comparison);
            if (instance.m_value != null) { stream.WriteByte(42); ProtocolParser.WriteString(stream, instance.m_value); }
            stream.WriteByte(48); ProtocolParser.WriteUInt64(stream, (ulong)instance.m_options);
        }

        public static SerSearchCondition DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SerSearchCondition();
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1) throw new EndOfStreamException();
                switch (keyByte)
                {
                    case 10: instance.m_category = ProtocolParser.ReadString(stream); continue;
                    case 18: instance.m_property = ProtocolParser.ReadString(stream); continue;
                    case 24: instance.m_by_display_name = ProtocolParser.ReadBool(stream); continue;
                    case 32: instance.m_comparison = (int)ProtocolParser.ReadUInt64(stream); continue;
                    case 42: instance.m_value = ProtocolParser.ReadString(stream); continue;
                    case 48: instance.m_options = (int)ProtocolParser.ReadUInt64(stream); continue;
                }
                var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                ProtocolParser.SkipKey(stream, key);
            }
            if (stream.Position != limit) throw new InvalidOperationException("Read past max limit");
            return instance;
        }
    }
}
