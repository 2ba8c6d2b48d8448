/*
 * Holds a two-field protocol-buffer message and converts it to and from bytes with the
 * SilentOrbit.ProtocolBuffers parser: a string tool id and a nested EntityPath. The Deserialize
 * overloads create or take an instance and pass it to one of three reading loops. The loops differ
 * only in where they stop: at the end of the stream, after a varint length prefix read from the
 * stream, or after a length given by the caller. Reading into an existing instance merges: the
 * string is overwritten and the nested path is read into the existing object. Serialize writes
 * fields in number order and skips null ones; SerializeToBytes wraps it to return a byte array.
 */
#pragma warning disable CS0612, CS3021, IDE1006
namespace vim.Switchback
{
    [global::SilentOrbit.ProtocolBuffers.ProtoContract()]
    public class Entity
    {
        /// <summary>
        /// Field 1 has wire type 2 (length-delimited), so its key byte on the wire is (1 &lt;&lt;
        /// 3) | 2 = 10.
        /// </summary>
        [global::SilentOrbit.ProtocolBuffers.ProtoMember(1, IsRequired = false, Name = @"authoringToolId", DataFormat = global::SilentOrbit.ProtocolBuffers.DataFormat.Default)]
        public string AuthoringToolId { get; set; }

        /// <summary>
        /// Field 2 is also length-delimited, so its key byte is (2 &lt;&lt; 3) | 2 = 18; when it is
        /// null, the field is not written.
        /// </summary>
        [global::SilentOrbit.ProtocolBuffers.ProtoMember(2, IsRequired = false, Name = @"entityPath", DataFormat = global::SilentOrbit.ProtocolBuffers.DataFormat.Default)]
        public global::vim.EntityPath EntityPath { get; set; }

        /// <summary>
        /// Reads until the stream reports end of data, so the stream must hold this message and
        /// nothing after it; an empty stream yields an instance with both properties null.
        /// </summary>
        public static Entity Deserialize(global::System.IO.Stream stream)
        {
            global::vim.Switchback.Entity instance = new global::vim.Switchback.Entity();
            Deserialize(stream, instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count in front of the message body, the form used when a message
        /// is nested as a field.
        /// </summary>
        public static Entity DeserializeLengthDelimited(global::System.IO.Stream stream)
        {
            global::vim.Switchback.Entity instance = new global::vim.Switchback.Entity();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        /// <summary>
        /// Reads exactly length bytes from the current position, for callers that already know the
        /// size.
        /// </summary>
        public static Entity DeserializeLength(global::System.IO.Stream stream, int length)
        {
            global::vim.Switchback.Entity instance = new global::vim.Switchback.Entity();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        /// <summary>
        /// The MemoryStream ends where the buffer ends, which gives the stream overload the
        /// end-of-data stop it relies on.
        /// </summary>
        public static Entity Deserialize(byte[] buffer)
        {
            global::vim.Switchback.Entity instance = new global::vim.Switchback.Entity();
            using (var ms = new global::System.IO.MemoryStream(buffer))
               Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Merges into the given instance instead of a fresh one, so any field absent from the
        /// buffer keeps its old value.
        /// </summary>
        public static global::vim.Switchback.Entity Deserialize(byte[] buffer, global::vim.Switchback.Entity instance)
        {
            using (var ms = new global::System.IO.MemoryStream(buffer))
               Deserialize(ms, instance);
            return instance;
        }
        public static global::vim.Switchback.Entity Deserialize(global::System.IO.Stream stream, global::vim.Switchback.Entity instance)
        {
            while (true)
            {
                // ReadByte returns -1 only at end of stream, which is the normal way out of this
                // loop. Known keys fit in one byte, so they are compared directly before any
                // varint decoding.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        instance.AuthoringToolId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        // A repeated field 2 is read into the existing path object, so it is
                        // merged rather than replaced.
                        if (instance.EntityPath == null)
                            instance.EntityPath = global::vim.EntityPath.DeserializeLengthDelimited(stream);
                        else
                            global::vim.EntityPath.DeserializeLengthDelimited(stream, instance.EntityPath);
                        continue;
                    default:
                        // An unknown key may be a multi-byte varint; ReadKey takes the byte
                        // already consumed, reads the rest, and gives the field number and wire
                        // type.
                        global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Field number 0 is never valid in the protocol-buffer format, so it
                            // signals a misaligned or corrupt stream.
                            case 0:
                                throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        // Skipping by wire type lets fields this reader does not know pass without
                        // error.
                        global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }

            return instance;
        }
        public static global::vim.Switchback.Entity DeserializeLengthDelimited(global::System.IO.Stream stream, global::vim.Switchback.Entity instance)
        {
            // Example: a prefix of 5, read when the stream then sits at position 100, sets limit
            // to 105, and reading stops once Position reaches 105.
            long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out of data inside a declared length is an error here, unlike in the
                // unbounded loop.
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.AuthoringToolId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        if (instance.EntityPath == null)
                            instance.EntityPath = global::vim.EntityPath.DeserializeLengthDelimited(stream);
                        else
                            global::vim.EntityPath.DeserializeLengthDelimited(stream, instance.EntityPath);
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
            // A field that straddles the limit leaves Position past it, for example 107 against
            // 105, and this is rejected.
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
        
            return instance;
        }
        public static global::vim.Switchback.Entity DeserializeLength(global::System.IO.Stream stream, int length, global::vim.Switchback.Entity instance)
        {
            // The stream must support Position, which unseekable .NET streams do not.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new global::System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.AuthoringToolId = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        if (instance.EntityPath == null)
                            instance.EntityPath = global::vim.EntityPath.DeserializeLengthDelimited(stream);
                        else
                            global::vim.EntityPath.DeserializeLengthDelimited(stream, instance.EntityPath);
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
            if (stream.Position != limit)
                throw new global::System.InvalidOperationException("Read past max limit");
        
            return instance;
        }
        public static void Serialize(global::System.IO.Stream stream, global::vim.Switchback.Entity instance)
        {
            // A null string is left out entirely; an empty string is still written as key 10 with
            // length 0.
            if(instance.AuthoringToolId != null)
            {
                stream.WriteByte(10);
                global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.AuthoringToolId);
            }
            if(instance.EntityPath != null)
            {
                stream.WriteByte(18);
                // The nested path is first written to a pooled buffer because its byte count must
                // come before it on the wire; for example, a 12-byte path is written as key 18,
                // varint 12, then the 12 bytes.
                using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    global::vim.EntityPath.Serialize(ms, instance.EntityPath);
                    uint EntityPath_lengthPrefix = (uint)ms.Length;
                    global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, EntityPath_lengthPrefix);
                    ms.WriteTo(stream);
                }
            }
        }
        /// <summary>
        /// ToArray copies the buffer's contents, so the returned array stays valid after the pooled
        /// stream is disposed at the end of the using block.
        /// </summary>
        public static byte[] SerializeToBytes(Entity instance)
        {
            using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
}
