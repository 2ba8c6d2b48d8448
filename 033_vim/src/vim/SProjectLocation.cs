/*
 * Reads and writes a four-double location record in the protocol buffers wire format, using the
 * SilentOrbit parser helpers. Every field is a 64-bit double, so each key fits in one byte: the
 * field number shifted left three bits plus wire type 1, giving 9, 17, 25 and 33 for fields 1 to
 * 4. The convenience overloads create an instance or wrap a buffer, then delegate to three stream
 * readers. Those readers differ only in where they stop: at end of stream, at a length prefix read
 * from the stream, or at a length passed in. Serialize writes the four keys and values in field
 * order, and SerializeToBytes copies that output out of a pooled stream.
 */
using System;
using System.IO;

namespace vim
{
    public class SProjectLocation
    {
        public double EastWest { get; set; }
        public double NorthSouth { get; set; }
        public double Angle { get; set; }
        public double Elevation { get; set; }

        /// <summary>
        /// Reads to the end of the stream into a fresh instance, so any property absent from the
        /// data stays 0.
        /// </summary>
        public static SProjectLocation Deserialize(Stream stream)
        {
            SProjectLocation instance = new SProjectLocation();
            Deserialize(stream, instance);
            return instance;
        }

        public static SProjectLocation DeserializeLengthDelimited(Stream stream)
        {
            SProjectLocation instance = new SProjectLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SProjectLocation DeserializeLength(Stream stream, int length)
        {
            SProjectLocation instance = new SProjectLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SProjectLocation Deserialize(byte[] buffer)
        {
            SProjectLocation instance = new SProjectLocation();
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the caller's instance rather than a new one, so fields absent from the buffer keep
        /// whatever values the instance already held.
        /// </summary>
        public static SProjectLocation Deserialize(byte[] buffer, SProjectLocation instance)
        {
            using (MemoryStream ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Reads keys until ReadByte returns -1, so it consumes the rest of the stream and cannot
        /// stop at the end of a message embedded among other data. If a key repeats, its later
        /// value overwrites the earlier one.
        /// </summary>
        public static SProjectLocation Deserialize(Stream stream, SProjectLocation instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Only single-byte keys are matched directly. Key byte 9 means field 1 (9 >> 3)
                // with wire type 1 (9 & 7), which is an eight-byte double.
                switch (keyByte)
                {
                    case 9:
                        instance.EastWest = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        break;
                    case 17:
                        instance.NorthSouth = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        break;
                    case 25:
                        instance.Angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        break;
                    case 33:
                        instance.Elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                        break;
                    default:
                        // Any other key, including a multi-byte varint key whose first byte is
                        // passed in here, is decoded in full and its value skipped, so unknown
                        // fields are tolerated.
                        SilentOrbit.ProtocolBuffers.Key keyx = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = keyx.Field;
                        // Field number 0 is never valid in the wire format. Seeing it usually
                        // means the reader has lost its place in the stream.
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyx);
                        break;
                }
            }
            return instance;
        }

        public static SProjectLocation DeserializeLengthDelimited(Stream stream, SProjectLocation instance)
        {
            // The varint prefix gives the body length, and adding the position just after the
            // prefix turns it into an absolute end offset. For example, a prefix of 36 that leaves
            // Position at 101 gives an end of 137. This needs a stream that reports Position.
            long num = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            num += stream.Position;
            while (true)
            {
                if (stream.Position < num)
                {
                    int keyByte = stream.ReadByte();
                    // Inside the declared length, running out of data is an error rather than a
                    // normal end.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 9:
                            instance.EastWest = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            break;
                        case 17:
                            instance.NorthSouth = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            break;
                        case 25:
                            instance.Angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            break;
                        case 33:
                            instance.Elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key keyx = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = keyx.Field;
                            if (field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyx);
                            break;
                    }
                }
                else
                    break;
            }
            // A value that crosses the end offset leaves Position beyond it, and this check
            // reports that case instead of accepting it.
            if (stream.Position != num)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        public static SProjectLocation DeserializeLength(Stream stream, int length, SProjectLocation instance)
        {
            // Runs the same bounded loop as DeserializeLengthDelimited, but the caller supplies
            // the length instead of reading it from the stream.
            long num = stream.Position + (long)length;
            while (true)
            {
                if (stream.Position < num)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 9:
                            instance.EastWest = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            break;
                        case 17:
                            instance.NorthSouth = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            break;
                        case 25:
                            instance.Angle = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            break;
                        case 33:
                            instance.Elevation = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                            break;
                        default:
                            SilentOrbit.ProtocolBuffers.Key keyx = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            uint field = keyx.Field;
                            if (field == 0)
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, keyx);
                            break;
                    }
                }
                else
                    break;
            }
            if (stream.Position != num)
                throw new InvalidOperationException("Read past max limit");
            return instance;
        }

        /// <summary>
        /// All four fields are always written, even when zero, so the output is always 36 bytes:
        /// four key bytes and four 8-byte doubles. No length prefix is written, so this output
        /// suits Deserialize(Stream) and DeserializeLength but not DeserializeLengthDelimited.
        /// </summary>
        public static void Serialize(Stream stream, SProjectLocation instance)
        {
            stream.WriteByte(9);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.EastWest);
            stream.WriteByte(17);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.NorthSouth);
            stream.WriteByte(25);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.Angle);
            stream.WriteByte(33);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.Elevation);
        }

        public static byte[] SerializeToBytes(SProjectLocation instance)
        {
            // The pooled stream is disposed by the using block, so ToArray must copy the bytes
            // into a new array before the stream goes back to the pool.
            using (Microsoft.IO.RecyclableMemoryStream memoryStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(memoryStream, instance);
                return memoryStream.ToArray();
            }
        }
    }
}
