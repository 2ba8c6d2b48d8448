/*
 * GENERATED CODE
 *
 *     DO NOT EDIT
 */
#pragma warning disable CS1591, CS0612, CS3021, CS8981
namespace vim
{

    // Filters/Utils/Presets.proto
    /// <summary>
    /// / Marker filter preset file
    /// </summary>
    public class MarkerFilterPresetsFile
    {
        #region Properties

        /// <summary>
        /// / File signature/identifier
        /// </summary>
        public string? Ident { get; set; }

        /// <summary>
        /// / Version major
        /// </summary>
        public int VersionMajor { get; set; }

        /// <summary>
        /// / Version minor
        /// </summary>
        public int VersionMinor { get; set; }

        /// <summary>
        /// / List of presets
        /// </summary>
        public global::System.Collections.Generic.List<MarkerFilterPreset> Presets { get; set; }

        /// <summary>
        /// / Order of the presets
        /// </summary>
        public MarkerFilterPresetsOrder? PresetsOrder { get; set; }

        #endregion

        #region Constructors

        public static MarkerFilterPresetsFile Deserialize(global::System.IO.Stream stream)
        {
            MarkerFilterPresetsFile instance = new MarkerFilterPresetsFile();
            Deserialize(stream, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MarkerFilterPresetsFile instance = new MarkerFilterPresetsFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MarkerFilterPresetsFile instance = new MarkerFilterPresetsFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile Deserialize(byte[] buffer)
        {
            MarkerFilterPresetsFile instance = new MarkerFilterPresetsFile();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile Deserialize(byte[] buffer, MarkerFilterPresetsFile instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerFilterPresetsFile Deserialize(global::System.IO.Stream stream, MarkerFilterPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new global::System.Collections.Generic.List<MarkerFilterPreset>();
            while (true)
            {
                int keyByte = stream.ReadByte();

                if (keyByte == -1)
                {
                    break;
                }

                switch (keyByte)
                {
                    case 10:// Ident
                        instance.Ident = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        break;
                    case 16:// VersionMajor
                        instance.VersionMajor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 24:// VersionMinor
                        instance.VersionMinor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        break;
                    case 34:// Presets
                            instance.Presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                        break;
                    case 42:// PresetsOrder
                        if (instance.PresetsOrder == null)
                            instance.PresetsOrder = MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream);
                        else
                            MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream, instance.PresetsOrder);
                        break;
                    default:
                        var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }

            return instance;
        }

        public static MarkerFilterPresetsFile DeserializeLengthDelimited(global::System.IO.Stream stream, MarkerFilterPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new global::System.Collections.Generic.List<MarkerFilterPreset>();
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:// Ident
                            instance.Ident = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 16:// VersionMajor
                            instance.VersionMajor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 24:// VersionMinor
                            instance.VersionMinor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 34:// Presets
                                instance.Presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                            break;
                        case 42:// PresetsOrder
                            if (instance.PresetsOrder == null)
                                instance.PresetsOrder = MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream);
                            else
                                MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream, instance.PresetsOrder);
                            break;
                        default:
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                    continue;
                }

                if (stream.Position == limit)
                    break;

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        public static MarkerFilterPresetsFile DeserializeLength(global::System.IO.Stream stream, int length, MarkerFilterPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new global::System.Collections.Generic.List<MarkerFilterPreset>();
            long limit = stream.Position + length;
            while (true)
            {
                if (stream.Position < limit)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new global::System.IO.EndOfStreamException();

                    switch (keyByte)
                    {
                        case 10:// Ident
                            instance.Ident = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            break;
                        case 16:// VersionMajor
                            instance.VersionMajor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 24:// VersionMinor
                            instance.VersionMinor = (int)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            break;
                        case 34:// Presets
                                instance.Presets.Add(MarkerFilterPreset.DeserializeLengthDelimited(stream));
                            break;
                        case 42:// PresetsOrder
                            if (instance.PresetsOrder == null)
                                instance.PresetsOrder = MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream);
                            else
                                MarkerFilterPresetsOrder.DeserializeLengthDelimited(stream, instance.PresetsOrder);
                            break;
                        default:
                            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                    continue;
                }

                if (stream.Position == limit)
                    break;

                throw new global::System.InvalidOperationException("Read past max limit");
            }

            return instance;
        }

        public static void Serialize(global::System.IO.Stream stream, MarkerFilterPresetsFile instance)
        {
            if (instance.Ident != null)
            {
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.Ident);
            }
            stream.WriteByte(16);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);

            stream.WriteByte(24);
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
            if (instance.Presets != null)
            {
                foreach (var presetsItem in instance.Presets)
                {
                    stream.WriteByte(34);
                    using (var msArray2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MarkerFilterPreset.Serialize(msArray2, presetsItem);
                        global::System.UInt32 sizePresets = (uint)msArray2.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizePresets);
                        msArray2.WriteTo(stream);
                    }
                }
            }

            {
                MarkerFilterPresetsOrder? valuePresetsOrder = instance.PresetsOrder;
                if (valuePresetsOrder != null)
                {
                    stream.WriteByte(42);
                    using (var msArray2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MarkerFilterPresetsOrder.Serialize(msArray2, valuePresetsOrder);
                        global::System.UInt32 sizePresetsOrder = (uint)msArray2.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizePresetsOrder);
                        msArray2.WriteTo(stream);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(MarkerFilterPresetsFile instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        #endregion
    }

}
