/*
 * Encodes and decodes an argument value in the Protocol Buffers wire format, where each of seven
 * optional fields holds one kind of payload: nested messages for int, bool, float, uint64 and
 * string-list values, plus a plain string and a byte array. The decoders share one loop shape.
 * Each reads a key byte, dispatches on it, and hands anything it does not recognise to
 * ProtocolParser to skip. They differ only in where they stop. The factories fill a single field,
 * the Try helpers turn bad input into a default value instead of an exception, and ToBytes and
 * SerializeToBytes run the writer into a pooled memory stream.
 */
namespace DorviLin
{
    using System;
    using System.IO;
    using SilentOrbit.ProtocolBuffers;

    public class MsgArg
    {
        /// <summary>
        /// Field 1, key byte 10. Null means the field is absent. Serialize writes every non-null
        /// property, so one instance can carry several kinds of value at once.
        /// </summary>
        public MsgArgInt asInt { get; set; }
        /// <summary>
        /// Field 2, key byte 18. If the input holds this field more than once, the later string
        /// overwrites the earlier one.
        /// </summary>
        public string asString { get; set; }
        public MsgArgBool asBool { get; set; }
        public MsgArgFloat asFloat { get; set; }
        public MsgArgUInt64 asUInt64 { get; set; }
        public MsgStrings asStrings { get; set; }
        /// <summary>
        /// Field 7, key byte 58, written and read as a length-prefixed run of raw bytes. A second
        /// occurrence in the input replaces the array rather than appending to it.
        /// </summary>
        public byte[] asBinary { get; set; }
        /// <summary>
        /// Each factory sets exactly one field. For example, FromSingleString("hi") encodes as just
        /// 18, 2, 'h', 'i'.
        /// </summary>
        public static MsgArg FromBool(bool value) => new MsgArg {asBool = MsgArgBool.FromBool(value)};
        public static MsgArg FromInt(int value) => new MsgArg {asInt = MsgArgInt.FromInt(value)};
        public static MsgArg FromSingleString(string value) => new MsgArg {asString = value};

        /// <summary>
        /// Helper method - tries to extract boolean value from binary buffer
        /// </summary>
        /// <param name="input">Binary data received from communication channel</param>
        /// <param name="defaultValue">Default value to return in case that binary data does not store boolean value</param>
        /// <param name="value">Extracted boolean value if returned value equals true, defaultValue otherwise</param>
        /// <returns>True if parsing succeeded</returns>
        public static bool TryAsBool(byte[] input, bool defaultValue, out bool value)
        {
            // A null buffer counts as a failure, unlike a buffer that decodes but has no bool
            // part.
            if (input == null)
            {
                value = defaultValue;
                return false;
            }

            try
            {
                MsgArg deserialized = Deserialize(input);
                // True here only means decoding did not throw. When the message has no asBool
                // field, value falls back to defaultValue and the method still returns true. An
                // empty array decodes to a message with every field null, so it takes this path
                // too.
                value = (deserialized?.asBool?.val == null) ? defaultValue : deserialized.asBool.val;
                return true;
            }
            catch
            {
                // Any exception from decoding, such as a truncated length or an invalid field 0,
                // ends here and gives defaultValue with a false result.
                value = defaultValue;
                return false;
            }
        }

        /// <summary>
        /// Helper method - tries to extract signed integer value from binary buffer
        /// </summary>
        /// <param name="input">Binary data received from communication channel</param>
        /// <param name="defaultValue">Default value to return in case that binary data does not store signed integer value</param>
        /// <param name="value">Extracted signed integer value if returned value equals true, defaultValue otherwise</param>
        /// <returns>True if parsing succeeded</returns>
        public static bool TryAsInt(byte[] input, int defaultValue, out int value)
        {
            if (input == null)
            {
                value = defaultValue;
                return false;
            }

            try
            {
                MsgArg deserialized = Deserialize(input);
                // Same rule as TryAsBool: a missing asInt field gives defaultValue with a true
                // result. Callers therefore cannot tell a missing int from a decoded one by the
                // return value alone.
                value = (deserialized?.asInt?.val == null) ? defaultValue : deserialized.asInt.val;
                return true;
            }
            catch
            {
                value = defaultValue;
                return false;
            }
        }

        /// <summary>
        /// Produces the same bytes as SerializeToBytes(this). The result can be passed back to
        /// Deserialize(byte[]) or to the Try helpers.
        /// </summary>
        public byte[] ToBytes()
        {
            return MsgArg.SerializeToBytes(this);
        }

        /// <summary>
        /// Reads until the stream ends, so the stream must hold this message and nothing after it.
        /// A message embedded in a longer stream needs DeserializeLengthDelimited instead.
        /// </summary>
        public static MsgArg Deserialize(Stream stream) { var instance = new MsgArg(); Deserialize(stream, instance); return instance; }

        /// <summary>
        /// Expects a varint length prefix before the message body, which is the form Serialize
        /// writes for nested messages.
        /// </summary>
        public static MsgArg DeserializeLengthDelimited(Stream stream)
        {
            MsgArg instance = new MsgArg();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Used when the caller already knows the body length, so no prefix is read from the
        /// stream.
        /// </summary>
        public static MsgArg DeserializeLength(Stream stream, int length)
        {
            MsgArg instance = new MsgArg();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The end of the buffer marks the end of the message, because the unframed decoder stops
        /// at end of stream.
        /// </summary>
        public static MsgArg Deserialize(byte[] buffer)
        {
            MsgArg instance = new MsgArg();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Decodes into an existing instance, merging. Fields present in the buffer are set or
        /// merged, and fields absent from it keep their current values.
        /// </summary>
        public static MsgArg Deserialize(byte[] buffer, MsgArg instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Core decoder for an unframed message. The loop stops only when ReadByte reports end of
        /// stream, so an empty stream leaves every field as it was.
        /// </summary>
        public static MsgArg Deserialize(Stream stream, MsgArg instance)
        {
            while (true)
            {
                // Key bytes follow the protobuf rule (field << 3) | wire type. All known fields
                // here are numbers 1 to 7 with wire type 2 (length-delimited), so each key fits in
                // one byte; field 3, for example, gives (3 << 3) | 2 = 26.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    break;
                }

                switch (keyByte)
                {
                    case 10:
                        // When a nested field appears again, it is merged into the existing object
                        // rather than replacing it, as protobuf specifies for embedded messages.
                        if (instance.asInt == null)
                        {
                            instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
                        }

                        continue;
                    case 18:
                        // ReadString reads a varint length and then that many bytes of text.
                        instance.asString = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        if (instance.asBool == null)
                        {
                            instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
                        }

                        continue;
                    case 34:
                        if (instance.asFloat == null)
                        {
                            instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                        }

                        continue;
                    case 42:
                        if (instance.asUInt64 == null)
                        {
                            instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
                        }

                        continue;
                    case 50:
                        if (instance.asStrings == null)
                        {
                            instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
                        }

                        continue;
                    case 58:
                        instance.asBinary = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                // An unrecognised key byte may be the first byte of a multi-byte varint key.
                // ReadKey finishes decoding it, and then SkipKey discards the field's payload
                // according to its wire type. This lets the input carry fields this class does not
                // know.
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                // Field number 0 is not valid in protobuf. Reaching it usually means the reader is
                // misaligned with the data, so decoding stops with an IOException.
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Bounded decoder for a nested message. The varint prefix gives the body length, which is
        /// added to the current Position to get an absolute end offset. For example, at Position 5
        /// a one-byte prefix of 3 moves Position to 6 and sets the limit to 9; the loop then runs
        /// until Position is exactly 9. The stream must support Position.
        /// </summary>
        public static MsgArg DeserializeLengthDelimited(Stream stream, MsgArg instance)
        {
            long limit = (long) ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (true)
            {
                // Being past the limit means a field's payload ran beyond the declared body
                // length. The framing and the data disagree, so the method throws rather than
                // return.
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break; // exactly at limit, return.
                    // read too far
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                // Unlike the unframed decoder, reaching end of stream before the limit is an
                // error, because the prefix promised more bytes.
                if (keyByte == -1)
                {
                    throw new System.IO.EndOfStreamException();
                }

                switch (keyByte)
                {
                    case 10:
                        if (instance.asInt == null)
                        {
                            instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
                        }

                        continue;
                    case 18:
                        instance.asString = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        if (instance.asBool == null)
                        {
                            instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
                        }

                        continue;
                    case 34:
                        if (instance.asFloat == null)
                        {
                            instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                        }

                        continue;
                    case 42:
                        if (instance.asUInt64 == null)
                        {
                            instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
                        }

                        continue;
                    case 50:
                        if (instance.asStrings == null)
                        {
                            instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
                        }

                        continue;
                    case 58:
                        instance.asBinary = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        public static MsgArg DeserializeLength(Stream stream, int length, MsgArg instance)
        {
            // Same bounded loop as DeserializeLengthDelimited, but the end offset comes from the
            // length argument. For example, Position 0 with length 12 gives a limit of 12.
            long limit = (long) (stream.Position + length);
            while (true)
            {
                if (stream.Position >= limit)
                {
                    if (stream.Position == limit)
                        break; // exactly at limit, return.
                    // read too far
                    throw new System.InvalidOperationException("Read past max limit");
                }
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                {
                    throw new System.IO.EndOfStreamException();
                }

                switch (keyByte)
                {
                    case 10:
                        if (instance.asInt == null)
                        {
                            instance.asInt = MsgArgInt.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgInt.DeserializeLengthDelimited(stream, instance.asInt);
                        }

                        continue;
                    case 18:
                        instance.asString = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        if (instance.asBool == null)
                        {
                            instance.asBool = MsgArgBool.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgBool.DeserializeLengthDelimited(stream, instance.asBool);
                        }

                        continue;
                    case 34:
                        if (instance.asFloat == null)
                        {
                            instance.asFloat = MsgArgFloat.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgFloat.DeserializeLengthDelimited(stream, instance.asFloat);
                        }

                        continue;
                    case 42:
                        if (instance.asUInt64 == null)
                        {
                            instance.asUInt64 = MsgArgUInt64.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgArgUInt64.DeserializeLengthDelimited(stream, instance.asUInt64);
                        }

                        continue;
                    case 50:
                        if (instance.asStrings == null)
                        {
                            instance.asStrings = MsgStrings.DeserializeLengthDelimited(stream);
                        }
                        else{
                            MsgStrings.DeserializeLengthDelimited(stream, instance.asStrings);
                        }

                        continue;
                    case 58:
                        instance.asBinary = ProtocolParser.ReadBytes(stream);
                        continue;
                }
                Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                if (key.Field == 0)
                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }

        /// <summary>
        /// Writes fields in number order from 1 to 7 and skips null ones. Each nested message is
        /// first serialized into a pooled temporary stream, because its varint length must be
        /// written before its bytes. The temporary stream is then copied into the target.
        /// </summary>
        public static void Serialize(Stream stream, MsgArg instance)
        {
            if(instance.asInt != null)
            {
                stream.WriteByte(10);
                using (var msInstance = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    MsgArgInt.Serialize(msInstance, instance.asInt);
                    // The cast to uint limits a nested message to a 32-bit length, which matches
                    // the ReadUInt32 used when decoding.
                    uint lengthInstance = (uint) msInstance.Length;
                    ProtocolParser.WriteUInt32(stream, lengthInstance);
                    msInstance.WriteTo(stream);
                }
            }

            // Strings and byte arrays get their length prefix inside ProtocolParser, so they need
            // no temporary stream.
            if (instance.asString != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.asString);
            }
            if(instance.asBool != null)
            {
                stream.WriteByte(26);
                using (var msInstance = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    MsgArgBool.Serialize(msInstance, instance.asBool);
                    uint lengthInstance = (uint) msInstance.Length;
                    ProtocolParser.WriteUInt32(stream, lengthInstance);
                    msInstance.WriteTo(stream);
                }
            }
            if(instance.asFloat != null)
            {
                stream.WriteByte(34);
                using (var msInstance = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    MsgArgFloat.Serialize(msInstance, instance.asFloat);
                    uint lengthInstance = (uint) msInstance.Length;
                    ProtocolParser.WriteUInt32(stream, lengthInstance);
                    msInstance.WriteTo(stream);
                }
            }
            if(instance.asUInt64 != null)
            {
                stream.WriteByte(42);
                using (var msInstance = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    MsgArgUInt64.Serialize(msInstance, instance.asUInt64);
                    uint lengthInstance = (uint) msInstance.Length;
                    ProtocolParser.WriteUInt32(stream, lengthInstance);
                    msInstance.WriteTo(stream);
                }
            }
            if(instance.asStrings != null)
            {
                stream.WriteByte(50);
                using (var msInstance = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    MsgStrings.Serialize(msInstance, instance.asStrings);
                    uint lengthInstance = (uint) msInstance.Length;
                    ProtocolParser.WriteUInt32(stream, lengthInstance);
                    msInstance.WriteTo(stream);
                }
            }
            if(instance.asBinary != null)
            {
                stream.WriteByte(58);
                ProtocolParser.WriteBytes(stream, instance.asBinary);
            }
        }

        /// <summary>
        /// ToArray runs inside the using block, before the pooled stream is disposed and handed
        /// back to the manager.
        /// </summary>
        public static byte[] SerializeToBytes(MsgArg instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
