/*
 * GENERATED CODE
 *
 *     DO NOT EDIT
 */
#pragma warning disable CS1591, CS0612, CS3021, CS8981
namespace vim
{

    // Presets/Presets.proto
    /// <summary>
    /// / vim5 Marker preset file
    /// </summary>
    public class MarkerPresetsFile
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
        public global::System.Collections.Generic.List<MarkerPreset> Presets { get; set; }

        #endregion

        #region Constructors

        public static MarkerPresetsFile Deserialize(global::System.IO.Stream stream)
        {
            MarkerPresetsFile instance = new MarkerPresetsFile();
            Deserialize(stream, instance);
            return instance;
        }

        public static MarkerPresetsFile DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MarkerPresetsFile instance = new MarkerPresetsFile();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MarkerPresetsFile DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MarkerPresetsFile instance = new MarkerPresetsFile();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MarkerPresetsFile Deserialize(byte[] buffer)
        {
            MarkerPresetsFile instance = new MarkerPresetsFile();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerPresetsFile Deserialize(byte[] buffer, MarkerPresetsFile instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerPresetsFile Deserialize(global::System.IO.Stream stream, MarkerPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new global::System.Collections.Generic.List<MarkerPreset>();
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
                            instance.Presets.Add(MarkerPreset.DeserializeLengthDelimited(stream));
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

        public static MarkerPresetsFile DeserializeLengthDelimited(global::System.IO.Stream stream, MarkerPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new global::System.Collections.Generic.List<MarkerPreset>();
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
                                instance.Presets.Add(MarkerPreset.DeserializeLengthDelimited(stream));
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

        public static MarkerPresetsFile DeserializeLength(global::System.IO.Stream stream, int length, MarkerPresetsFile instance)
        {
            if (instance.Presets == null)
                instance.Presets = new global::System.Collections.Generic.List<MarkerPreset>();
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
                                instance.Presets.Add(MarkerPreset.DeserializeLengthDelimited(stream));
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

        public static void Serialize(global::System.IO.Stream stream, MarkerPresetsFile instance)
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
                        MarkerPreset.Serialize(msArray2, presetsItem);
                        global::System.UInt32 sizePresets = (uint)msArray2.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizePresets);
                        msArray2.WriteTo(stream);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(MarkerPresetsFile instance)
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
