/*
 * Reads and writes three nested message types in protocol buffer wire format through SilentOrbit's
 * ProtocolParser: a pair of ints (IGridPair), a grid that wraps one pair (IGrid), and a clash
 * record (ClashStorageItem) with scalar, id, nested and repeated fields. Every reader loops over
 * key bytes. Keys that fit in one byte are matched directly against the prefix byte, and any other
 * key is finished by ReadKey and then matched or skipped by its wire type. Field number 0 is
 * rejected. A message ends in one of three ways: at end of stream, after a varint length prefix,
 * or after a byte count the caller passes in. The writers shown emit the pair directly and the
 * grid with a length prefix that is computed by first writing the pair to a pooled temporary
 * stream.
 */
using System.Collections.Generic;
using System.IO;

namespace vim;
public partial class SMarker
{
    public partial class RClashStorage
    {
        public partial struct IGridPair
        {
            /// <summary>
            /// Fills the pair from exactly `length` bytes starting at the current position, for
            /// callers that have already read the length themselves. The struct is passed by ref,
            /// so fields absent from the input keep their previous values, and the returned value
            /// is a copy of the updated struct. The stream must support reading Position.
            /// </summary>
            public static IGridPair DeserializeLength(Stream stream, int length, ref IGridPair instance)
            {
                // The end offset is fixed once here and compared after every field. For example,
                // Position 40 with length 4 gives 44, so bytes 40 through 43 are consumed.
                var endPosition = stream.Position + (long)length;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        // A key byte is the field number shifted left three bits, ORed with the
                        // wire type. ReadByte returns -1 when the stream has no more bytes.
                        var prefixByte = stream.ReadByte();
                        if (prefixByte != -1)
                        {
                            switch (prefixByte)
                            {
                                // Key 8 is field 1 with wire type 0 (varint): 1<<3|0.
                                case 8:
                                    {
                                        // The varint is read as 64 bits, cut to its low 32 bits
                                        // and reinterpreted as signed. The ten-byte varint
                                        // 0xFFFFFFFFFFFFFFFF, which Serialize writes for -1, comes
                                        // back as 0xFFFFFFFF and so as -1.
                                        instance.iItemA = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                // Key 16 is field 2 with wire type 0: 2<<3|0.
                                case 16:
                                    {
                                        instance.iItemB = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                // Any other byte is either an unknown single-byte key or the first
                                // byte of a longer key; ReadKey decodes the whole key from this
                                // byte plus the following bytes.
                                default:
                                    {
                                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)prefixByte, stream);
                                        // Field number 0 is invalid in the wire format, so it
                                        // points to corrupt or misaligned input rather than an
                                        // unknown field.
                                        if (key.Field == 0u)
                                        {
                                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        }
                                        // An unknown field's value is consumed according to its
                                        // wire type so that the next byte read is again a key,
                                        // which keeps input carrying extra fields readable.
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                                    }
                            }
                        }
                        // This is reached only when ReadByte returned -1 before the end offset,
                        // meaning the input is shorter than the length the caller passed in.
                        throw new System.IO.EndOfStreamException();
                    }
                    // Landing exactly on the end offset is the only normal way out of the loop.
                    if (stream.Position == endPosition)
                    {
                        break;
                    }
                    // Position beyond the end means the last value ran across the boundary, for
                    // example a varint or a skipped payload extending into the bytes that follow
                    // this message.
                    throw new System.InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            /// <summary>
            /// Writes both fields every time, even when they are zero, each as a one-byte key
            /// followed by a varint. No length prefix is written, so a caller embedding the pair
            /// must add one, as IGrid.Serialize does. For iItemA 3 and iItemB 300 the bytes are 08
            /// 03 10 AC 02.
            /// </summary>
            public static void Serialize(Stream stream, IGridPair instance)
            {
                stream.WriteByte(8);
                // Casting a negative int to ulong sign-extends it, so -1 becomes
                // 0xFFFFFFFFFFFFFFFF and takes the full ten varint bytes; reading truncates it
                // back to 32 bits.
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64((System.IO.Stream)stream, (ulong)instance.iItemA);
                stream.WriteByte(16);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64((System.IO.Stream)stream, (ulong)instance.iItemB);
            }

            /// <summary>
            /// Serializes into a stream taken from the RecyclableMemoryStreamManager pool and
            /// copies the result out with ToArray before the using block disposes the stream. The
            /// returned array is therefore a separate copy, not a view of the pooled buffer.
            /// </summary>
            public static byte[] SerializeToBytes(IGridPair instance)
            {
                using (var memoryStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(memoryStream, instance);
                    return memoryStream.ToArray();
                }
            }

        }

        /// <summary>
        /// Message holding a single IGridPair as field 1. Because IGrid is a class,
        /// ClashStorageItem holds it by reference, and that reference can be null.
        /// </summary>
        public class IGrid
        {
            /// <summary>
            /// A public value-type field, so the readers can pass it by ref and update it in place.
            /// </summary>
            public IGridPair gridPair;

            /// <summary>
            /// Creates a new grid and reads fields until the stream ends, so the stream must
            /// contain this one message and nothing after it.
            /// </summary>
            public static IGrid Deserialize(Stream stream)
            {
                var instance = new IGrid();
                Deserialize(stream, instance);
                return instance;
            }

            /// <summary>
            /// Creates a new grid and reads a varint length prefix before reading the fields it
            /// covers.
            /// </summary>
            public static IGrid DeserializeLengthDelimited(Stream stream)
            {
                var instance = new IGrid();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            /// <summary>
            /// Creates a new grid and reads exactly `length` bytes; no prefix is read.
            /// </summary>
            public static IGrid DeserializeLength(Stream stream, int length)
            {
                var instance = new IGrid();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            /// <summary>
            /// Wraps the whole array in a MemoryStream, so the array is parsed as one message; the
            /// stream is disposed after the read.
            /// </summary>
            public static IGrid Deserialize(byte[] buffer)
            {
                var instance = new IGrid();
                using (var memoryStream = new System.IO.MemoryStream(buffer))
                    Deserialize(memoryStream, instance);
                return instance;
            }

            /// <summary>
            /// Reads the buffer into an existing instance, so fields missing from the buffer keep
            /// their current values.
            /// </summary>
            public static IGrid Deserialize(byte[] buffer, IGrid instance)
            {
                using (var memoryStream = new System.IO.MemoryStream(buffer))
                    Deserialize(memoryStream, instance);
                return instance;
            }

            /// <summary>
            /// An unbounded reader: it keeps decoding fields until ReadByte returns -1, so the
            /// message must run to the end of the stream. End of input here is the normal finish,
            /// not an error.
            /// </summary>
            public static IGrid Deserialize(Stream stream, IGrid instance)
            {
                while (true)
                {
                    var prefixByte = stream.ReadByte();
                    if (prefixByte != -1)
                    {
                        switch (prefixByte)
                        {
                            // Key 10 is field 1 with wire type 2 (length-delimited): 1<<3|2. The
                            // nested pair is decoded straight into instance.gridPair through the
                            // ref.
                            case 10:
                                {
                                    // The same gridPair is passed each time, so a repeated field 1
                                    // updates the existing pair instead of adding another one.
                                    IGridPair.DeserializeLengthDelimited(stream, ref instance.gridPair);
                                    continue;
                                }
                            default:
                                {
                                    // ReadKey completes multi-byte keys before the field number is
                                    // checked.
                                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)prefixByte, stream);
                                    if (key.Field == 0u)
                                    {
                                        throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                    }
                                    // An unknown field is skipped by its wire type so that parsing
                                    // continues at the next key.
                                    SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                    continue;
                                }
                        }
                    }
                    // ReadByte returned -1: the end of input ends the message.
                    break;
                }
                return instance;
            }

            /// <summary>
            /// The bounded reader used when a grid is nested inside another message, as in
            /// ClashStorageItem field 20. It reads a varint length, then exactly that many bytes.
            /// </summary>
            public static IGrid DeserializeLengthDelimited(Stream stream, IGrid instance)
            {
                // The prefix is read as a varint length. Adding the position after the prefix
                // gives the absolute end offset. For example, a prefix byte 05 read at position 10
                // leaves Position at 11, so num is 16.
                long num = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                num += stream.Position;
                while (true)
                {
                    // Fields are decoded only while the position is still before the end offset.
                    if (stream.Position < num)
                    {
                        var prefixByte = stream.ReadByte();
                        if (prefixByte != -1)
                        {
                            switch (prefixByte)
                            {
                                case 10:
                                    {
                                        IGridPair.DeserializeLengthDelimited(stream, ref instance.gridPair);
                                        continue;
                                    }
                                default:
                                    {
                                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)prefixByte, stream);
                                        if (key.Field == 0u)
                                        {
                                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        }
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                                    }
                            }
                        }
                        // The stream ran out before reaching the declared length.
                        throw new System.IO.EndOfStreamException();
                    }
                    // An exact match on the end offset finishes the grid and leaves the stream at
                    // the first byte after it.
                    if (stream.Position == num)
                    {
                        break;
                    }
                    // A nested value overran the declared end.
                    throw new System.InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            /// <summary>
            /// Runs the same loop as DeserializeLengthDelimited, but with a caller-supplied byte
            /// count instead of a prefix read from the stream.
            /// </summary>
            public static IGrid DeserializeLength(Stream stream, int length, IGrid instance)
            {
                // For example, the seven-byte grid 0A 05 08 03 10 AC 02 read from Position 0 with
                // length 7 ends at 7.
                var endPosition = stream.Position + (long)length;
                while (true)
                {
                    if (stream.Position < endPosition)
                    {
                        var prefixByte = stream.ReadByte();
                        if (prefixByte != -1)
                        {
                            switch (prefixByte)
                            {
                                case 10:
                                    {
                                        // The pair is decoded in place, so repeated occurrences
                                        // update the same pair.
                                        IGridPair.DeserializeLengthDelimited(stream, ref instance.gridPair);
                                        continue;
                                    }
                                default:
                                    {
                                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)prefixByte, stream);
                                        if (key.Field == 0u)
                                        {
                                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        }
                                        SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                        continue;
                                    }
                            }
                        }
                        throw new System.IO.EndOfStreamException();
                    }
                    if (stream.Position == endPosition)
                    {
                        break;
                    }
                    throw new System.InvalidOperationException("Read past max limit");
                }
                return instance;
            }

            /// <summary>
            /// Writes key 10, then the pair's byte length as a varint, then the pair bytes. The
            /// pair is first serialized into a pooled temporary stream because its length has to be
            /// written before it. For iItemA 3 and iItemB 300 the output is 0A 05 08 03 10 AC 02.
            /// </summary>
            public static void Serialize(Stream stream, IGrid instance)
            {
                stream.WriteByte(10);
                using (var memoryStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    IGridPair.Serialize(memoryStream, instance.gridPair);
                    // A pair is at most 22 bytes (two one-byte keys plus two ten-byte varints), so
                    // the uint cast always holds the length.
                    var num = (uint)memoryStream.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, num);
                    // WriteTo copies the temporary stream's contents into the target without
                    // building an intermediate array.
                    memoryStream.WriteTo(stream);
                }

            }

            /// <summary>
            /// The same pooled-stream-and-copy pattern as IGridPair.SerializeToBytes.
            /// </summary>
            public static byte[] SerializeToBytes(IGrid instance)
            {
                using (var memoryStream = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(memoryStream, instance);
                    return memoryStream.ToArray();
                }
            }
        }

        public partial struct ClashStorageItem
        {
            /// <summary>
            /// The backing fields are hidden from the debugger's variable view, so the matching
            /// public properties are shown instead. In this struct the array, the IGrid and the two
            /// lists are references, so a copy of the struct shares them with the original.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private byte[] _guid;
            /// <summary>
            /// Read from the wire as a raw DateTime tick count; the DateTimeKind is not carried, so
            /// decoded values have Kind Unspecified.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private System.DateTime _foundAt;
            /// <summary>
            /// Read as a varint cut to its low 32 bits, like every int field here.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _iName;
            /// <summary>
            /// Read as a full 64-bit varint, so the whole long range survives, unlike the truncated
            /// int fields.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private long _state;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private long _number;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _iApprovedBy;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private System.DateTime _approvedAt;
            /// <summary>
            /// The six ulong id fields use the fixed64 wire type, which is always eight bytes
            /// regardless of the value.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private ulong _sceneBindUniqueIdA;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private ulong _firstObjectA_evvirel_id;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private ulong _geometryA_evvirel_id;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private ulong _sceneBindUniqueIdB;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private ulong _firstObjectB_evvirel_id;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private ulong _geometryB_evvirel_id;
            /// <summary>
            /// A public field rather than a property, so it can be passed by ref to SCenter's
            /// reader (field 14) and filled in place.
            /// </summary>
            public Evvirel.Clashes.SCenter center;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _iLevel;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _iRoom;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _iZone;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _iArea;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _iSpace;
            /// <summary>
            /// Null until field 20 is read. Later occurrences of field 20 update the same object.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private IGrid _closestGrid;

            /// <summary>
            /// Repeated field 21: each occurrence appends one pair. The readers create the list if
            /// it is null.
            /// </summary>
            public List<IGridPair> GridIntersectionsInProximity;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _isrcA;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            private int _isrcB;
            /// <summary>
            /// Repeated field 24: each occurrence appends one SCenter. The readers create the list
            /// if it is null.
            /// </summary>
            public System.Collections.Generic.List<Evvirel.Clashes.SCenter> Contacts;


            /// <summary>
            /// Exposes the stored array itself, so changes made through the returned array are
            /// visible to every copy of the struct.
            /// </summary>
            public byte[] guid
            {
                // A readonly getter cannot mutate the struct, so calling it through a readonly
                // reference or an in parameter needs no defensive copy.
                readonly get => _guid;
                set => _guid = value;
            }

            /// <summary>
            /// The setter stores the value as given; the readers build it from ticks, which can
            /// throw for out-of-range input.
            /// </summary>
            public System.DateTime FoundAt
            {
                readonly get => _foundAt;
                set => _foundAt = value;
            }

            public int iName
            {
                readonly get => _iName;
                set => _iName = value;
            }


            /// <summary>
            /// Holds whatever 64-bit value field 4 carried; the readers apply no range check.
            /// </summary>
            public long state
            {
                readonly get => _state;
                set => _state = value;
            }

            public long Number
            {
                readonly get => _number;
                set => _number = value;
            }
            public int iApprovedBy
            {
                readonly get => _iApprovedBy;
                set => _iApprovedBy = value;
            }

            public System.DateTime ApprovedAt
            {
                readonly get => _approvedAt;
                set => _approvedAt = value;
            }

            /// <summary>
            /// Filled from field 8 as eight fixed bytes.
            /// </summary>
            public ulong sceneBindUniqueIdA
            {
                readonly get => _sceneBindUniqueIdA;
                set => _sceneBindUniqueIdA = value;
            }


            public ulong firstObjectA_evvirel_id
            {
                readonly get => _firstObjectA_evvirel_id;
                set => _firstObjectA_evvirel_id = value;
            }

            public ulong geometryA_evvirel_id
            {
                readonly get => _geometryA_evvirel_id;
                set => _geometryA_evvirel_id = value;
            }


            /// <summary>
            /// Filled from field 11 as eight fixed bytes; the B ids mirror the A ids in fields 8 to
            /// 10.
            /// </summary>
            public ulong sceneBindUniqueIdB
            {
                readonly get => _sceneBindUniqueIdB;
                set => _sceneBindUniqueIdB = value;
            }

            public ulong firstObjectB_evvirel_id
            {
                readonly get => _firstObjectB_evvirel_id;
                set => _firstObjectB_evvirel_id = value;
            }
            public ulong geometryB_evvirel_id
            {
                readonly get => _geometryB_evvirel_id;
                set => _geometryB_evvirel_id = value;
            }




            /// <summary>
            /// Field 15, the last field whose key fits in one byte.
            /// </summary>
            public int iLevel
            {
                readonly get => _iLevel;
                set => _iLevel = value;
            }

            /// <summary>
            /// Fields 16 to 19 (iRoom, iZone, iArea, iSpace) have two-byte keys and are decoded in
            /// the readers' default branch.
            /// </summary>
            public int iRoom
            {
                readonly get => _iRoom;
                set => _iRoom = value;
            }

            public int iZone
            {
                readonly get => _iZone;
                set => _iZone = value;
            }

            public int iArea
            {
                readonly get => _iArea;
                set => _iArea = value;
            }

            public int iSpace
            {
                readonly get => _iSpace;
                set => _iSpace = value;
            }


            /// <summary>
            /// Returns the shared reference, so changing the returned grid affects this struct and
            /// every copy of it.
            /// </summary>
            public IGrid ClosestGrid
            {
                readonly get => _closestGrid;
                set => _closestGrid = value;
            }

            /// <summary>
            /// Fields 22 and 23 (isrcA, isrcB) are decoded as truncated varints in the default
            /// branch.
            /// </summary>
            public int isrcA
            {
                readonly get => _isrcA;
                set => _isrcA = value;
            }

            public int isrcB
            {
                readonly get => _isrcB;
                set => _isrcB = value;
            }

            /// <summary>
            /// Fills a fresh struct through the ref overload, reading to end of stream, and returns
            /// it by value.
            /// </summary>
            public static ClashStorageItem Deserialize(System.IO.Stream stream)
            {
                var instance = new ClashStorageItem();
                ClashStorageItem.Deserialize(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// Fills a fresh struct through the ref overload that reads a varint length prefix
            /// first.
            /// </summary>
            public static ClashStorageItem DeserializeLengthDelimited(System.IO.Stream stream)
            {
                var instance = new ClashStorageItem();
                ClashStorageItem.DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// Fills a fresh struct from exactly `length` bytes via the ref overload.
            /// </summary>
            public static ClashStorageItem DeserializeLength(System.IO.Stream stream, int length)
            {
                var instance = new ClashStorageItem();
                ClashStorageItem.DeserializeLength(stream, length, ref instance);
                return instance;
            }

            /// <summary>
            /// Treats the whole array as one message, because the unbounded reader stops only at
            /// the end of the MemoryStream.
            /// </summary>
            public static ClashStorageItem Deserialize(byte[] buffer)
            {
                var instance = new ClashStorageItem();
                using (var memoryStream = new System.IO.MemoryStream(buffer))
                    ClashStorageItem.Deserialize(memoryStream, ref instance);
                return instance;
            }

            /// <summary>
            /// Reads the buffer into an existing struct. Scalars present in the buffer are
            /// overwritten and repeated fields are appended to the existing lists.
            /// </summary>
            public static ClashStorageItem Deserialize(byte[] buffer, ref ClashStorageItem instance)
            {
                using (var memoryStream = new System.IO.MemoryStream(buffer))
                    Deserialize(memoryStream, ref instance);
                return instance;
            }

            /// <summary>
            /// An unbounded reader. It first makes sure both lists exist so repeated fields can
            /// append, then decodes fields until ReadByte returns -1. Fields 1 to 15 have one-byte
            /// keys and are matched on the prefix byte. Fields 16 to 24 need two-byte keys, so they
            /// always fall to the default branch and are matched on the decoded field number after
            /// a wire type check.
            /// </summary>
            public static ClashStorageItem Deserialize(System.IO.Stream stream, ref ClashStorageItem instance)
            {
                // An existing list is kept, so reading into a reused instance appends to the items
                // already in it.
                if (instance.GridIntersectionsInProximity == null)
                {
                    instance.GridIntersectionsInProximity = new System.Collections.Generic.List<IGridPair>();
                }
                if (instance.Contacts == null)
                {
                    instance.Contacts = new System.Collections.Generic.List<Evvirel.Clashes.SCenter>();
                }
                while (true)
                {
                    var prefixByte = stream.ReadByte();
                    if (prefixByte != -1)
                    {
                        switch (prefixByte)
                        {
                            // Key 10 is field 1, length-delimited: the guid bytes replace any
                            // earlier array.
                            case 10:
                                {
                                    instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                    continue;
                                }
                            // Key 16 is field 2, varint: a tick count. new DateTime throws
                            // ArgumentOutOfRangeException when the value is above
                            // DateTime.MaxValue.Ticks, or negative after the cast to long.
                            case 16:
                                {
                                    instance.FoundAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                    continue;
                                }
                            // Key 24 is field 3, varint, cut to 32 bits.
                            case 24:
                                {
                                    instance.iName = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                }
                            // Key 32 is field 4, varint, kept at 64 bits. The ulong-to-long cast
                            // reinterprets the bits, so 0xFFFFFFFFFFFFFFFF becomes -1.
                            case 32:
                                {
                                    instance.state = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                }
                            // Key 40 is field 5, decoded like field 4.
                            case 40:
                                {
                                    instance.Number = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                }
                            // Key 48 is field 6, a truncated varint.
                            case 48:
                                {
                                    instance.iApprovedBy = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                }
                            // Key 56 is field 7, ticks like field 2, with the same range
                            // exception.
                            case 56:
                                {
                                    instance.ApprovedAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                    continue;
                                }
                            // Key 65 is field 8 with wire type 1 (fixed64): 8<<3|1. ReadFixed64
                            // consumes exactly eight bytes.
                            case 65:
                                {
                                    instance.sceneBindUniqueIdA = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                    continue;
                                }
                            // Key 73 is field 9, fixed64.
                            case 73:
                                {
                                    instance.firstObjectA_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                    continue;
                                }
                            // Key 81 is field 10, fixed64.
                            case 81:
                                {
                                    instance.geometryA_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                    continue;
                                }
                            // Key 89 is field 11, fixed64.
                            case 89:
                                {
                                    instance.sceneBindUniqueIdB = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                    continue;
                                }
                            // Key 97 is field 12, fixed64.
                            case 97:
                                {
                                    instance.firstObjectB_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                    continue;
                                }
                            // Key 105 is field 13, fixed64.
                            case 105:
                                {
                                    instance.geometryB_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                    continue;
                                }
                            // Key 114 is field 14, length-delimited (14<<3|2), decoded into center
                            // in place through the ref.
                            case 114:
                                {
                                    Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream, ref instance.center);
                                    continue;
                                }
                            // Key 120 is field 15, varint (15<<3|0). It is the last one-byte key,
                            // because 16<<3 is 128, which needs a second varint byte.
                            case 120:
                                {
                                    instance.iLevel = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                    continue;
                                }
                            // A byte with the high bit set starts a multi-byte key, and ReadKey
                            // reads the rest. For example, field 16 with wire type varint has key
                            // 128, encoded as 80 01, so prefixByte 128 lands here and ReadKey
                            // yields Field 16 with Varint.
                            default:
                                {
                                    var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)prefixByte, stream);
                                    var field = key.Field;
                                    switch (field)
                                    {
                                        case 0u:
                                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                        // Field 16 goes to iRoom as a truncated varint.
                                        case 16u:
                                            {
                                                // The value is read only when the key carries the
                                                // wire type this field is written with.
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                {
                                                    break;
                                                }
                                                instance.iRoom = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                continue;
                                            }
                                        // Field 17 goes to iZone.
                                        case 17u:
                                            {
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                {
                                                    break;
                                                }
                                                instance.iZone = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                continue;
                                            }
                                        // Field 18 goes to iArea.
                                        case 18u:
                                            {
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                {
                                                    break;
                                                }
                                                instance.iArea = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                continue;
                                            }
                                        // Field 19 goes to iSpace.
                                        case 19u:
                                            {
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                {
                                                    break;
                                                }
                                                instance.iSpace = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                continue;
                                            }
                                        // Field 20 is the closest grid, length-delimited. The grid
                                        // is created on its first occurrence, and later
                                        // occurrences are read into that same object through the
                                        // overload that takes an instance. Both calls read the
                                        // grid's own length prefix.
                                        case 20u:
                                            {
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                                {
                                                    break;
                                                }
                                                if (instance.ClosestGrid == null)
                                                {
                                                    instance.ClosestGrid = IGrid.DeserializeLengthDelimited(stream);
                                                }
                                                else
                                                {
                                                    IGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                                                }
                                                continue;
                                            }
                                        // Field 21 appends a newly decoded pair for each
                                        // occurrence, keeping their order in the stream.
                                        case 21u:
                                            {
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                                {
                                                    break;
                                                }
                                                instance.GridIntersectionsInProximity.Add(IGridPair.DeserializeLengthDelimited(stream));
                                                continue;
                                            }
                                        // Field 22 goes to isrcA.
                                        case 22u:
                                            {
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                {
                                                    break;
                                                }
                                                instance.isrcA = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                continue;
                                            }
                                        // Field 23 goes to isrcB.
                                        case 23u:
                                            {
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                {
                                                    break;
                                                }
                                                instance.isrcB = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                continue;
                                            }
                                        // Field 24 appends one contact per occurrence.
                                        case 24u:
                                            {
                                                if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                                {
                                                    break;
                                                }
                                                instance.Contacts.Add(Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream));
                                                continue;
                                            }
                                        // Any other field number is skipped by wire type so that
                                        // reading resumes at the next key.
                                        default:
                                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                            continue;
                                    }
                                    continue;
                                }
                        }
                    }
                    // ReadByte returned -1, which is the normal end for this reader.
                    break;
                }
                return instance;
            }

            /// <summary>
            /// The bounded counterpart of Deserialize. It uses the same field table, limited by a
            /// varint length prefix, and throws when input runs out or a value overruns the end.
            /// Its two switches must be kept identical to those in Deserialize, or a field will
            /// decode on one path and be skipped on the other.
            /// </summary>
            public static ClashStorageItem DeserializeLengthDelimited(System.IO.Stream stream, ref ClashStorageItem instance)
            {
                if (instance.GridIntersectionsInProximity == null)
                {
                    instance.GridIntersectionsInProximity = new System.Collections.Generic.List<IGridPair>();
                }
                if (instance.Contacts == null)
                {
                    instance.Contacts = new System.Collections.Generic.List<Evvirel.Clashes.SCenter>();
                }
                // The varint length is turned into an absolute end offset. For example, a two-byte
                // prefix for 200 read from position 0 leaves Position at 2, so num is 202.
                long num = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                num += stream.Position;
                while (true)
                {
                    // Each pass reads at most one field, and the bound is checked again before the
                    // next one.
                    if (stream.Position < num)
                    {
                        var prefixByte = stream.ReadByte();
                        if (prefixByte != -1)
                        {
                            switch (prefixByte)
                            {
                                case 10:
                                    {
                                        instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
                                        continue;
                                    }
                                case 16:
                                    {
                                        instance.FoundAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                        continue;
                                    }
                                case 24:
                                    {
                                        instance.iName = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                case 32:
                                    {
                                        instance.state = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                case 40:
                                    {
                                        instance.Number = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                case 48:
                                    {
                                        instance.iApprovedBy = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                case 56:
                                    {
                                        instance.ApprovedAt = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
                                        continue;
                                    }
                                case 65:
                                    {
                                        instance.sceneBindUniqueIdA = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                        continue;
                                    }
                                case 73:
                                    {
                                        instance.firstObjectA_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                        continue;
                                    }
                                case 81:
                                    {
                                        instance.geometryA_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                        continue;
                                    }
                                case 89:
                                    {
                                        instance.sceneBindUniqueIdB = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                        continue;
                                    }
                                case 97:
                                    {
                                        instance.firstObjectB_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                        continue;
                                    }
                                case 105:
                                    {
                                        instance.geometryB_evvirel_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFixed64(stream);
                                        continue;
                                    }
                                case 114:
                                    {
                                        // center is nested inside this bounded message. Its own
                                        // reader must stop within num, or the overrun check below
                                        // throws.
                                        Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream, ref instance.center);
                                        continue;
                                    }
                                case 120:
                                    {
                                        instance.iLevel = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                        continue;
                                    }
                                default:
                                    {
                                        var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)prefixByte, stream);
                                        var field = key.Field;
                                        switch (field)
                                        {
                                            case 0u:
                                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                            case 16u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                    {
                                                        break;
                                                    }
                                                    instance.iRoom = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                    continue;
                                                }
                                            case 17u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                    {
                                                        break;
                                                    }
                                                    instance.iZone = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                    continue;
                                                }
                                            case 18u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                    {
                                                        break;
                                                    }
                                                    instance.iArea = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                    continue;
                                                }
                                            case 19u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                    {
                                                        break;
                                                    }
                                                    instance.iSpace = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                    continue;
                                                }
                                            // Nested grids read their own prefix and must finish
                                            // inside this record's bounds.
                                            case 20u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                                    {
                                                        break;
                                                    }
                                                    if (instance.ClosestGrid == null)
                                                    {
                                                        instance.ClosestGrid = IGrid.DeserializeLengthDelimited(stream);
                                                    }
                                                    else
                                                    {
                                                        IGrid.DeserializeLengthDelimited(stream, instance.ClosestGrid);
                                                    }
                                                    continue;
                                                }
                                            case 21u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                                    {
                                                        break;
                                                    }
                                                    instance.GridIntersectionsInProximity.Add(IGridPair.DeserializeLengthDelimited(stream));
                                                    continue;
                                                }
                                            case 22u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                    {
                                                        break;
                                                    }
                                                    instance.isrcA = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                    continue;
                                                }
                                            case 23u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.Varint)
                                                    {
                                                        break;
                                                    }
                                                    instance.isrcB = (int)(uint)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                                                    continue;
                                                }
                                            case 24u:
                                                {
                                                    if (key.WireType != SilentOrbit.ProtocolBuffers.Wire.LengthDelimited)
                                                    {
                                                        break;
                                                    }
                                                    instance.Contacts.Add(Evvirel.Clashes.SCenter.DeserializeLengthDelimited(stream));
                                                    continue;
                                                }
                                            default:
                                                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                                                continue;
                                        }
                                        continue;
                                    }
                            }
                        }
                        // The stream ended before the declared length was reached.
                        throw new System.IO.EndOfStreamException();
                    }
                    // An exact match on num ends the record and leaves the stream at the next
                    // message.
                    if (stream.Position == num)
                    {
                        break;
                    }
                    // A field's value crossed the record's declared end.
                    throw new System.InvalidOperationException("Read past max limit");
                }
                return instance;
            }
        }
    }
}
