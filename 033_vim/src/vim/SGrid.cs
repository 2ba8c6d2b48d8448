/*
 * Holds a pair of string items and a wrapper class around one such pair, both with protocol buffer
 * reading and writing. Pairs compare equal regardless of which item comes first, and lists of
 * pairs compare position by position, with null and empty lists treated alike. SGrid embeds its
 * pair as a nested length-delimited field 1. Its Serialize writes the pair into a scratch stream
 * to learn the length before writing the prefix, and its readers hand each field 1 to
 * SGridPair.DeserializeLengthDelimited, which consumes that prefix. The pair is a struct, so its
 * readers take it by ref to fill the caller's variable.
 */
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    /// <summary>
    /// A value type: copies are independent, and a default instance has both items null.
    /// </summary>
    public struct SGridPair
    {
        public string ItemA { get; set; } // tag 1
        public string ItemB { get; set; } // tag 2

        /// <summary>
        /// string.Equals treats two nulls as equal, so a default pair contains null.
        /// </summary>
        public bool Contains(string val) => string.Equals(ItemA, val) || string.Equals(ItemB, val);
        /// <summary>
        /// Compares the items as an unordered pair: (A, B) equals both (A, B) and (B, A), but not
        /// (A, C).
        /// </summary>
        public static bool IsEquals(SGridPair s0, SGridPair s1)
        {
            if (string.Equals(s0.ItemA, s1.ItemA) && string.Equals(s0.ItemB, s1.ItemB))
                return true;
            if (string.Equals(s0.ItemB, s1.ItemA) && string.Equals(s0.ItemA, s1.ItemB)) //considered same also when swapped
                return true;
            return false;
        }

        /// <summary>
        /// Null and empty lists count as the same. Otherwise the lists must match in length and at
        /// each index, with each pair compared unordered; order across the list still matters, so
        /// [A-B, C-D] differs from [C-D, A-B].
        /// </summary>
        public static bool IsEquals(List<SGridPair> s0, List<SGridPair> s1)
        {
            if (s0 == null || s0.Count == 0)
            {
                return s1 == null || s1.Count == 0;
            }
            else if (s1 == null || s1.Count == 0)
            {
                return s0 == null || s0.Count == 0;
            }

            if (s0.Count != s1.Count)
                return false;

            int n = s0.Count;
            for (int i = 0; i < n; ++i)
                if (!IsEquals(s0[i], s1[i])) return false;
            return true;
        }

        /// <summary>
        /// A null item prints as empty, so a default pair shows as " - ".
        /// </summary>
        public override string ToString() => ItemA + " - " + ItemB;

        public static SGridPair Deserialize(Stream stream)
        {
            var instance = new SGridPair();
            // Passed by ref so the reader fills this local; a struct passed by value would be
            // filled as a copy, and the result would be lost.
            SGridPair.Deserialize(stream, ref instance);
            return instance;
        }

        public static SGridPair DeserializeLengthDelimited(Stream stream)
        {
            SGridPair instance = new SGridPair();
            SGridPair.DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SGridPair DeserializeLength(Stream stream, int length)
        {
            SGridPair instance = new SGridPair();
            SGridPair.DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SGridPair Deserialize(byte[] buffer)
        {
            SGridPair instance = new SGridPair();
            using (var ms = new MemoryStream(buffer))
                SGridPair.Deserialize(ms, ref instance);
            return instance;
        }

        public static SGridPair Deserialize(byte[] buffer, ref SGridPair instance)
        {
            using (var ms = new MemoryStream(buffer))
                SGridPair.Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads until the stream ends; a later field with the same number replaces the earlier
        /// string.
        /// </summary>
        public static SGridPair Deserialize(Stream stream, ref SGridPair instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    // Key 10 is field 1 and key 18 is field 2, both using the length-delimited
                    // wire type that strings use.
                    case 10:
                        instance.ItemA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ItemB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    // Other fields are skipped, and a field number of 0 stops the read with an
                    // exception.
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// The length prefix becomes an absolute end position. Fields are read until Position
        /// reaches it, and overshooting it throws instead of returning.
        /// </summary>
        public static SGridPair DeserializeLengthDelimited(Stream stream, ref SGridPair instance)
        {
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out of bytes before the declared end is an error here, unlike in the
                // unbounded reader, which treats end of stream as its normal stop.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.ItemA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ItemB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            if (stream.Position == limit)
                return instance;
            throw new global::System.InvalidOperationException("Read past max limit");
        }

        /// <summary>
        /// Bounded by a length supplied by the caller instead of a prefix read from the stream.
        /// </summary>
        public static SGridPair DeserializeLength(Stream stream, int length, ref SGridPair instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        instance.ItemA = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.ItemB = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            if (stream.Position == limit)
                return instance;
            throw new global::System.InvalidOperationException("Read past max limit");
        }

        /// <summary>
        /// A null item is left out entirely, so it reads back as null; an empty string is written
        /// and reads back as empty.
        /// </summary>
        public static void Serialize(Stream stream, SGridPair instance)
        {
            if (instance.ItemA != null)
            {
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ItemA);
            }
            if (instance.ItemB != null)
            {
                stream.WriteByte(18);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ItemB);
            }
        }



        /// <summary>
        /// Serializes into a pooled stream from the library's manager and copies the bytes out
        /// before the stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(SGridPair instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }


    public class SGrid
    {
        /// <summary>
        /// A public field rather than a property because the readers pass it by ref, which a
        /// property would not allow; a new SGrid starts with a default pair.
        /// </summary>
        public SGridPair GridPair; //tag 1


        /// <summary>
        /// Two nulls are equal and a single null is not; otherwise the pairs are compared
        /// unordered.
        /// </summary>
        public static bool IsEquals(SGrid s0, SGrid s1)
        {
            if (s0 == null && s1 == null)
                return true;
            if (s0 == null || s1 == null)
                return false;
            return SGridPair.IsEquals(s0.GridPair, s1.GridPair);
        }

        public override string ToString() => GridPair.ToString();



        public static SGrid Deserialize(Stream stream)
        {
            var instance = new SGrid();
            SGrid.Deserialize(stream, instance);
            return instance;
        }

        public static SGrid DeserializeLengthDelimited(Stream stream)
        {
            SGrid instance = new SGrid();
            SGrid.DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SGrid DeserializeLength(Stream stream, int length)
        {
            SGrid instance = new SGrid();
            SGrid.DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SGrid Deserialize(byte[] buffer)
        {
            SGrid instance = new SGrid();
            using (var ms = new MemoryStream(buffer))
                SGrid.Deserialize(ms, instance);
            return instance;
        }

        public static SGrid Deserialize(byte[] buffer, SGrid instance)
        {
            using (var ms = new MemoryStream(buffer))
                SGrid.Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Each field 1 occurrence is read into the existing pair in place, so a second occurrence
        /// overwrites only the items it carries.
        /// </summary>
        public static SGrid Deserialize(Stream stream, SGrid instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;

                switch (keyByte)
                {
                    case 10:
                        // The nested reader consumes the pair's own length prefix and stops at its
                        // end, so the outer loop resumes at the next key.
                        SGridPair.DeserializeLengthDelimited(stream, ref instance.GridPair);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }

        /// <summary>
        /// The outer length prefix bounds the whole SGrid. The nested pair's prefix must end inside
        /// it, or the final position check throws.
        /// </summary>
        public static SGrid DeserializeLengthDelimited(Stream stream, SGrid instance)
        {
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        SGridPair.DeserializeLengthDelimited(stream, ref instance.GridPair);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            if (stream.Position == limit)
                return instance;
            throw new global::System.InvalidOperationException("Read past max limit");
        }

        /// <summary>
        /// Runs the same loop as the length-delimited reader, with the outer length supplied by the
        /// caller.
        /// </summary>
        public static SGrid DeserializeLength(Stream stream, int length, SGrid instance)
        {
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();

                switch (keyByte)
                {
                    case 10:
                        SGridPair.DeserializeLengthDelimited(stream, ref instance.GridPair);
                        continue;
                    default:
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            if (stream.Position == limit)
                return instance;
            throw new global::System.InvalidOperationException("Read past max limit");
        }

        /// <summary>
        /// Field 1 is always written, even for a default pair, which then has an encoded length of
        /// 0.
        /// </summary>
        public static void Serialize(Stream stream, SGrid instance)
        {

            stream.WriteByte(10);
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SGridPair.Serialize(ms, instance.GridPair);
                // The pair goes into a scratch stream first because its varint length has to come
                // before its bytes. For example, a pair with only ItemA "ab" encodes as 4 bytes
                // (key, length 2, two characters), so the output is 10, 4, then those bytes.
                uint length = (uint)ms.Length;
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
                ms.WriteTo(stream);
            }
        }

        /// <summary>
        /// Returns the full encoding, starting with the field 1 key byte, which is the form the
        /// SGrid readers expect.
        /// </summary>
        public static byte[] SerializeToBytes(SGrid instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }

    }
}
