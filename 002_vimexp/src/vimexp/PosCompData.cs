/*
 * Reads and writes PosCompData records in the protocol buffers wire format through the SilentOrbit
 * ProtocolParser helpers. A record holds a Location, repeated Guid messages, repeated 64-bit
 * hashes, a Flags value and repeated MatLinkerData messages. The convenience overloads create an
 * instance or wrap a byte array in a MemoryStream, then hand off to one of three decode loops. The
 * loops differ only in where they stop: end of stream, a varint length prefix, or a length given
 * by the caller. All three reset flags and append to existing lists, and Serialize writes the
 * fields back in field order, buffering each nested message first to learn its length.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace vimexp {
    /// <summary>
    /// A freshly constructed instance has null lists and a null pos; the lists are created only
    /// when one of the deserializers runs.
    /// </summary>
    public class PosCompData {
        // field 2 => type Guid (repeated)
        public List<Guid> model_id;

        // field 1 => type Location
        public Location pos {
            get;
            set;
        }

        // field 3 => type int64 (repeated)
        public List<long> obj_hash {
            get;
            set;
        }

        // field 4 => type Flags
        public Flags flags {
            get;
            set;
        }

        // field 5 => type MatLinkerData (repeated)
        public List<MatLinkerData> matLinkers {
            get;
            set;
        }

        /// <summary>
        /// Decodes to the very end of the stream as one message, so it suits a stream holding
        /// nothing else; embedded messages go through DeserializeLengthDelimited instead.
        /// </summary>
        public static PosCompData Deserialize(Stream stream) {
            PosCompData instance = new PosCompData();
            Deserialize(stream, instance);
            return instance;
        }

        public static PosCompData DeserializeLengthDelimited(Stream stream) {
            PosCompData instance = new PosCompData();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// length counts message bytes from the current Position, so the stream must support
        /// Position.
        /// </summary>
        public static PosCompData DeserializeLength(Stream stream, int length) {
            PosCompData instance = new PosCompData();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The using block disposes the MemoryStream once decoding is done.
        /// </summary>
        public static PosCompData Deserialize(byte[] buffer) {
            PosCompData instance = new PosCompData();
            using (var ms = new MemoryStream(buffer)) {
                Deserialize(ms, instance);
            }
            return instance;
        }

        /// <summary>
        /// Decodes into the given instance, appending to its lists, and returns that same instance.
        /// </summary>
        public static PosCompData Deserialize(byte[] buffer, PosCompData instance) {
            using (var ms = new MemoryStream(buffer)) {
                return Deserialize(ms, instance);
            }
        }

        public static PosCompData Deserialize(Stream stream, PosCompData instance) {
            // Lists are created only when null and never cleared, so decoding into a reused
            // instance appends to the entries already there.
            if (instance.model_id == null) {
                instance.model_id = new List<Guid>();
            }
            if (instance.obj_hash == null) {
                instance.obj_hash = new List<long>();
            }
            // flags, unlike the lists, is always reset, so a message without field 4 decodes as
            // NONE.
            instance.flags = PosCompData.Flags.NONE;
            if (instance.matLinkers == null) {
                instance.matLinkers = new List<MatLinkerData>();
            }
            while (true) {
                int keyByte = stream.ReadByte();
                // End of stream is the only normal exit for this overload; a field that never
                // appears keeps its default.
                if (keyByte == -1) {
                    break;
                }
                // Each case byte is a protocol buffers key, the field number shifted left three
                // bits plus the wire type: 10 is field 1 length-delimited, 18 field 2
                // length-delimited, 24 field 3 varint, 32 field 4 varint, 42 field 5
                // length-delimited.
                switch (keyByte) {
                    case 10:
{
    // A repeated pos key merges into the Location already read instead of replacing it.
    if (instance.pos == null) {
        instance.pos = Location.DeserializeLengthDelimited(stream);
    }
    else {
        Location.DeserializeLengthDelimited(stream, instance.pos);
    }
    continue;
}

                    case 18:
{
    instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
    continue;
}

                    case 24:
{
    // The varint is read unsigned and cast back, so a hash written from -1 as 0xFFFFFFFFFFFFFFFF
    // comes back as -1.
    instance.obj_hash.Add((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
    continue;
}

                    case 32:
{
    // Outside a checked context the cast keeps only the low 32 bits; values that match no named
    // member, such as 24 for SPACE plus OBJECT, are kept as plain numbers.
    instance.flags = (PosCompData.Flags) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
    continue;
}

                    case 42:
{
    instance.matLinkers.Add(MatLinkerData.DeserializeLengthDelimited(stream));
    continue;
}

                }
                // Any other key, including one whose field number needs more than one key byte, is
                // decoded in full here and its value skipped, so unknown fields are tolerated.
                // Field 0 is never valid in the format and signals a misaligned stream.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0) {
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static PosCompData DeserializeLengthDelimited(Stream stream, PosCompData instance) {
            if (instance.model_id == null) {
                instance.model_id = new List<Guid>();
            }
            if (instance.obj_hash == null) {
                instance.obj_hash = new List<long>();
            }
            instance.flags = PosCompData.Flags.NONE;
            if (instance.matLinkers == null) {
                instance.matLinkers = new List<MatLinkerData>();
            }
            // The varint prefix plus the current Position gives an absolute end offset, so the
            // stream must report Position. For example, a prefix of 12 whose read leaves Position
            // at 5 gives a limit of 17.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true) {
                // Reaching the limit exactly ends the message; being past it means a field ran
                // over the declared length, which is reported rather than accepted.
                if (stream.Position >= limit) {
                    if (stream.Position == limit) {
                        break;
                    }
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Running out of data before the limit is an error here, unlike in the unbounded
                // overload.
                if (keyByte == -1) {
                    throw new System.IO.EndOfStreamException();
                }
                switch (keyByte) {
                    case 10:
{
    if (instance.pos == null) {
        instance.pos = Location.DeserializeLengthDelimited(stream);
    }
    else {
        Location.DeserializeLengthDelimited(stream, instance.pos);
    }
    continue;
}

                    case 18:
{
    instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
    continue;
}

                    case 24:
{
    instance.obj_hash.Add((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
    continue;
}

                    case 32:
{
    instance.flags = (PosCompData.Flags) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
    continue;
}

                    case 42:
{
    instance.matLinkers.Add(MatLinkerData.DeserializeLengthDelimited(stream));
    continue;
}

                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0) {
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Same loop as DeserializeLengthDelimited, but the byte count comes from the caller rather
        /// than from a prefix in the stream.
        /// </summary>
        public static PosCompData DeserializeLength(Stream stream, int length, PosCompData instance) {
            if (instance.model_id == null) {
                instance.model_id = new List<Guid>();
            }
            if (instance.obj_hash == null) {
                instance.obj_hash = new List<long>();
            }
            instance.flags = PosCompData.Flags.NONE;
            if (instance.matLinkers == null) {
                instance.matLinkers = new List<MatLinkerData>();
            }
            // For example, with Position 40 and length 8, decoding must end at exactly 48.
            long limit = stream.Position + length;
            while (true) {
                if (stream.Position >= limit) {
                    if (stream.Position == limit) {
                        break;
                    }
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1) {
                    throw new System.IO.EndOfStreamException();
                }
                switch (keyByte) {
                    case 10:
{
    if (instance.pos == null) {
        instance.pos = Location.DeserializeLengthDelimited(stream);
    }
    else {
        Location.DeserializeLengthDelimited(stream, instance.pos);
    }
    continue;
}

                    case 18:
{
    instance.model_id.Add(Guid.DeserializeLengthDelimited(stream));
    continue;
}

                    case 24:
{
    instance.obj_hash.Add((long) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
    continue;
}

                    case 32:
{
    instance.flags = (PosCompData.Flags) SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
    continue;
}

                    case 42:
{
    instance.matLinkers.Add(MatLinkerData.DeserializeLengthDelimited(stream));
    continue;
}

                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte) keyByte, stream);
                if (key.Field == 0) {
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Fields go out in ascending field number; a null pos or null list is simply omitted.
        /// </summary>
        public static void Serialize(Stream stream, PosCompData instance) {
            var pos_ = instance.pos;
            if (pos_ != null) {
                stream.WriteByte(10);
                // The nested Location is serialized into a pooled buffer first because its length
                // prefix must come before its bytes; disposing returns the buffer to the pool.
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                    Location.Serialize(ms, pos_);
                    uint pos_Length = (uint) ms.Length;
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, pos_Length);
                    ms.WriteTo(stream);
                }
            }
            if (instance.model_id != null) {
                foreach (var i in instance.model_id) {
                    stream.WriteByte(18);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                        Guid.Serialize(ms, i);
                        uint model_idLength = (uint) ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, model_idLength);
                        ms.WriteTo(stream);
                    }
                }
            }
            if (instance.obj_hash != null) {
                foreach (var i in instance.obj_hash) {
                    stream.WriteByte(24);
                    // After the ulong cast, a negative hash becomes a ten-byte varint.
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) i);
                }
            }
            // flags is written unconditionally, even when NONE, so every serialized record carries
            // field 4 as two bytes at minimum.
            stream.WriteByte(32);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong) instance.flags);
            if (instance.matLinkers != null) {
                foreach (var i in instance.matLinkers) {
                    stream.WriteByte(42);
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                        MatLinkerData.Serialize(ms, i);
                        uint matLinkersLength = (uint) ms.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, matLinkersLength);
                        ms.WriteTo(stream);
                    }
                }
            }
        }

        /// <summary>
        /// ToArray copies the pooled buffer's contents into a new array before the stream is
        /// disposed.
        /// </summary>
        public static byte[] SerializeToBytes(PosCompData instance) {
            using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Single-bit values combine by addition: INSTANCE_OBJECT is OBJECT 16 plus INSTANCE 1,
        /// giving 17; SCENE_OBJECT is 16 + 2 = 18; ROOM_OBJECT is 16 + 4 = 20. The enum carries no
        /// FlagsAttribute, so ToString of an unnamed combination such as 24 prints the number.
        /// </summary>
        public enum Flags {
            NONE = 0,
            INSTANCE = 1,
            SCENE = 2,
            ROOM = 4,
            SPACE = 8,
            OBJECT = 16,
            INSTANCE_OBJECT = 17,
            SCENE_OBJECT = 18,
            ROOM_OBJECT = 20
        }
    }
}
