/*
 * GENERATED CODE
 *
 *     DO NOT EDIT
 */
#pragma warning disable CS1591, CS0612, CS3021, CS8981
namespace vim
{

    // Presets/PresetOperations.proto
    /// <summary>
    /// / Container for list of preset operations
    /// </summary>
    public class MarkerPresetOperations
    {
        #region Properties

        public global::System.Collections.Generic.List<MarkerPresetOperation> operations { get; set; }

        #endregion

        #region Constructors

        public static MarkerPresetOperations Deserialize(global::System.IO.Stream stream)
        {
            MarkerPresetOperations instance = new MarkerPresetOperations();
            Deserialize(stream, instance);
            return instance;
        }

        public static MarkerPresetOperations DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            MarkerPresetOperations instance = new MarkerPresetOperations();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static MarkerPresetOperations DeserializeLength(global::System.IO.Stream stream, int length)
        {
            MarkerPresetOperations instance = new MarkerPresetOperations();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static MarkerPresetOperations Deserialize(byte[] buffer)
        {
            MarkerPresetOperations instance = new MarkerPresetOperations();
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerPresetOperations Deserialize(byte[] buffer, MarkerPresetOperations instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static MarkerPresetOperations Deserialize(global::System.IO.Stream stream, MarkerPresetOperations instance)
        {
            if (instance.operations == null)
                instance.operations = new global::System.Collections.Generic.List<MarkerPresetOperation>();
            while (true)
            {
                int keyByte = stream.ReadByte();

                if (keyByte == -1)
                {
                    break;
                }

                switch (keyByte)
                {
                    case 10:// operations
                            instance.operations.Add(MarkerPresetOperation.DeserializeLengthDelimited(stream));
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

        public static MarkerPresetOperations DeserializeLengthDelimited(global::System.IO.Stream stream, MarkerPresetOperations instance)
        {
            if (instance.operations == null)
                instance.operations = new global::System.Collections.Generic.List<MarkerPresetOperation>();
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
                        case 10:// operations
                                instance.operations.Add(MarkerPresetOperation.DeserializeLengthDelimited(stream));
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

        public static MarkerPresetOperations DeserializeLength(global::System.IO.Stream stream, int length, MarkerPresetOperations instance)
        {
            if (instance.operations == null)
                instance.operations = new global::System.Collections.Generic.List<MarkerPresetOperation>();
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
                        case 10:// operations
                                instance.operations.Add(MarkerPresetOperation.DeserializeLengthDelimited(stream));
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

        public static void Serialize(global::System.IO.Stream stream, MarkerPresetOperations instance)
        {
            if (instance.operations != null)
            {
                foreach (var operationsItem in instance.operations)
                {
                    stream.WriteByte(10);
                    using (var msArray2 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MarkerPresetOperation.Serialize(msArray2, operationsItem);
                        global::System.UInt32 sizeoperations = (uint)msArray2.Length;
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, sizeoperations);
                        msArray2.WriteTo(stream);
                    }
                }
            }
        }

        public static byte[] SerializeToBytes(MarkerPresetOperations instance)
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
