/*
 * Converts camera and axis-aligned box records to and from the protocol buffers wire format, using
 * the SilentOrbit ProtocolParser helpers for keys, varints, floats and skipping unknown fields.
 * SCamera holds two SCameraD values and SClashAABBs holds two SClashAABB values, so each outer
 * type writes or reads its inner messages as length-prefixed blocks. Each type offers two kinds of
 * reader. One reads keys until the stream ends and suits a whole top-level buffer. The other stops
 * after a byte count given by a varint length prefix and is used for nested messages. Serialize
 * always writes every field in field-number order, and any parsed field overwrites what the target
 * already held.
 */
using System;
using System.IO;

namespace Evvirel.Clashes
{
    /// <summary>
    /// Value type, so every reader takes it by ref and fills it in place; fields whose keys never
    /// appear keep the values they had before the call.
    /// </summary>
    public struct SCameraD
    {
        /// <summary>
        /// Camera position vector pointing from origin
        /// </summary>
        public vim.Vector3d Pos;
        /// <summary>
        /// Forward vector
        /// </summary>
        public vim.Vector3 Forward;
        /// <summary>
        /// Up vector
        /// </summary>
        public vim.Vector3 Up;
    
        /// <summary>
        /// Starts from a default struct, so Pos, Forward and Up stay zero-valued if their keys are
        /// absent.
        /// </summary>
        public static SCameraD Deserialize(Stream stream)
        {
            var instance = new SCameraD();
            Deserialize(stream, ref instance);
            return instance;
        }

        /// <summary>
        /// Expects a varint byte count first, then exactly that many bytes of fields.
        /// </summary>
        public static SCameraD DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SCameraD();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SCameraD DeserializeLength(Stream stream, int length)
        {
            var instance = new SCameraD();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        /// <summary>
        /// Treats the whole buffer as one message with no length prefix.
        /// </summary>
        public static SCameraD Deserialize(byte[] buffer)
        {
            var instance = new SCameraD();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        /// <summary>
        /// Because the struct is also passed by ref, the caller's variable is updated, and the
        /// returned value is a copy of it.
        /// </summary>
        public static SCameraD Deserialize(byte[] buffer, ref SCameraD instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Reads one key at a time. Each key byte is the field number shifted left three bits, OR'd
        /// with the wire type, so known fields are matched on their full key byte.
        /// </summary>
        public static SCameraD Deserialize(Stream stream, ref SCameraD instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                // Running out of input between fields is the normal way an unbounded message ends,
                // so this is a break and not an error.
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2 (length-delimited), because 1 << 3 | 2 =
                    // 10.
                    case 10:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Pos);
                        continue;
                    // Key 18 is field 2 with wire type 2, because 2 << 3 | 2 = 18.
                    case 18:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Forward);
                        continue;
                    // Key 26 is field 3 with wire type 2, because 3 << 3 | 2 = 26.
                    case 26:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Up);
                        continue;
					default:
						// Reached for unknown fields, for keys longer than one byte, and for a
						// known field number that arrives with an unexpected wire type; for
						// example, key 8 (field 1 as a varint) lands here and is skipped.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							// Field number 0 is not allowed in protocol buffers, so a zero here
							// means the reader is misaligned with the data.
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						// Moves past the field's payload according to its wire type so the next
						// key can be read.
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
                }
            }
            return instance;
        }

        public static SCameraD DeserializeLengthDelimited(Stream stream, ref SCameraD instance)
        {
            // The length prefix is a varint, so a 30-byte payload is written as the single byte 30
            // before its contents.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, ref instance);
        }

        public static SCameraD DeserializeLength(Stream stream, int length, ref SCameraD instance)
        {
            // Relies on stream.Position, so the stream must support position queries; a plain
            // network stream would throw here.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Within a declared length, running out of bytes means the data is truncated,
                // unlike the unbounded reader where it ends the message.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.Pos);
                        continue;
                    case 18:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Forward);
                        continue;
                    case 26:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.Up);
                        continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
                }
            }
            // Catches a nested field that ran past the declared end; for example, with length 5
            // and a last field ending 7 bytes in, Position is limit + 2 and this throws.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }

        /// <summary>
        /// Writes all three fields every time, even when they hold default values, each as key
        /// byte, varint length, then payload.
        /// </summary>
        public static void Serialize(Stream stream, SCameraD instance)
        {
            stream.WriteByte(10);
            // The length prefix must come before the payload, so the vector is first written to a
            // pooled scratch stream to learn its size and is then copied out with WriteTo.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3d.Serialize(ms, instance.Pos);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
            stream.WriteByte(18);
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3.Serialize(ms, instance.Forward);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
            stream.WriteByte(26);
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3.Serialize(ms, instance.Up);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
        }
        
        /// <summary>
        /// ToArray copies the bytes out before the using block hands the pooled stream back.
        /// </summary>
        public static byte[] SerializeToBytes(SCameraD instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Reference type, so readers fill the passed object directly without ref, and the same object
    /// is returned for chaining.
    /// </summary>
    public class SCamera
    {
        /// <summary>
        /// Field 1 on the wire; stays a default SCameraD if the key never appears.
        /// </summary>
        public SCameraD Abs;

        /// <summary>
        /// Field 2 on the wire; same defaulting as Abs.
        /// </summary>
        public SCameraD Bind;

        /// <summary>
        /// Field 3 on the wire, sent as a 4-byte fixed-width float.
        /// </summary>
        public float Fov { get; set; }
    
        /// <summary>
        /// Consumes keys until end of stream, so the stream must contain exactly one SCamera and
        /// nothing after it.
        /// </summary>
        public static SCamera Deserialize(Stream stream)
        {
            var instance = new SCamera();
            Deserialize(stream, instance);
            return instance;
        }

        public static SCamera DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SCamera();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SCamera DeserializeLength(Stream stream, int length)
        {
            var instance = new SCamera();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SCamera Deserialize(byte[] buffer)
        {
            var instance = new SCamera();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fills the given object in place, leaving any field not present in the buffer as it was.
        /// </summary>
        public static SCamera Deserialize(byte[] buffer, SCamera instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Same key loop as SCameraD, but the nested camera data is read through SCameraD's
        /// length-prefixed reader.
        /// </summary>
        public static SCamera Deserialize(Stream stream, SCamera instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // Passes the field by ref, so if key 10 appears twice, the second block
                        // updates only the inner fields it contains and keeps the rest from the
                        // first.
                        SCameraD.DeserializeLengthDelimited(stream, ref instance.Abs);
                        continue;
                    case 18:
                        SCameraD.DeserializeLengthDelimited(stream, ref instance.Bind);
                        continue;
                    // Key 29 is field 3 with wire type 5 (fixed 32-bit), because 3 << 3 | 5 = 29,
                    // so exactly four bytes follow.
                    case 29:
                        instance.Fov = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
					default:
						// Unknown or multi-byte keys are decoded in full here and then skipped, so
						// extra fields in newer data don't stop parsing.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
                }
            }
            return instance;
        }

        public static SCamera DeserializeLengthDelimited(Stream stream, SCamera instance)
        {
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            // The prefix is read as unsigned and cast to int before being used as the byte limit.
            return DeserializeLength(stream, (int)length, instance);
        }

        public static SCamera DeserializeLength(Stream stream, int length, SCamera instance)
        {
            // Needs a stream with a queryable Position, as in SCameraD.DeserializeLength.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        SCameraD.DeserializeLengthDelimited(stream, ref instance.Abs);
                        continue;
                    case 18:
                        SCameraD.DeserializeLengthDelimited(stream, ref instance.Bind);
                        continue;
                    case 29:
                        instance.Fov = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                        continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
                }
            }
            // Fires if a nested SCameraD block or the float ran past the declared message end.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }

        /// <summary>
        /// Output order is Abs, Bind, then Fov. Both camera blocks are always length-prefixed, and
        /// Fov is always written, including 0.
        /// </summary>
        public static void Serialize(Stream stream, SCamera instance)
        {
            stream.WriteByte(10);
            // Each SCameraD is staged in its own pooled stream so its length is known before the
            // prefix is written.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SCameraD.Serialize(ms, instance.Abs);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
            stream.WriteByte(18);
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SCameraD.Serialize(ms, instance.Bind);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
            // Writes key 29 followed by the four float bytes, with no length prefix because the
            // wire type fixes the size.
            stream.WriteByte(29);
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.Fov);
        }
        
        /// <summary>
        /// Produces one unprefixed message that Deserialize(byte[]) reads back.
        /// </summary>
        public static byte[] SerializeToBytes(SCamera instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Value type read and written in place via ref. Its third field is an integer sent as a varint
    /// instead of a nested block.
    /// </summary>
    public struct SClashAABB
    {
        /// <summary>
        /// Position of the AABB
        /// </summary>
        public vim.Vector3d center;
        /// <summary>
        /// Size of the AABB
        /// </summary>
        public vim.Vector3 size;
        /// <summary>
        /// Field 3 on the wire. It is a property, but assigning it through the ref parameter still
        /// changes the caller's struct.
        /// </summary>
        public int mesh_hash { get; set; }
    
        public static SClashAABB Deserialize(Stream stream)
        {
            var instance = new SClashAABB();
            Deserialize(stream, ref instance);
            return instance;
        }

        public static SClashAABB DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SClashAABB();
            DeserializeLengthDelimited(stream, ref instance);
            return instance;
        }

        public static SClashAABB DeserializeLength(Stream stream, int length)
        {
            var instance = new SClashAABB();
            DeserializeLength(stream, length, ref instance);
            return instance;
        }

        public static SClashAABB Deserialize(byte[] buffer)
        {
            var instance = new SClashAABB();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }
        
        public static SClashAABB Deserialize(byte[] buffer, ref SClashAABB instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, ref instance);
            return instance;
        }

        /// <summary>
        /// Same unbounded key loop as the other types, ending cleanly only at end of stream.
        /// </summary>
        public static SClashAABB Deserialize(Stream stream, ref SClashAABB instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // Key 10 (field 1, length-delimited) holds the double-precision center.
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.center);
                        continue;
                    case 18:
                        // Key 18 (field 2, length-delimited) holds the single-precision size.
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.size);
                        continue;
                    // Key 24 is field 3 with wire type 0 (varint), because 3 << 3 | 0 = 24.
                    case 24:
                        // The 64-bit varint is truncated to int, so the low 32 bits decide the
                        // value; a written -1 comes back as -1.
                        instance.mesh_hash = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
                }
            }
            return instance;
        }

        public static SClashAABB DeserializeLengthDelimited(Stream stream, ref SClashAABB instance)
        {
            // The varint length prefix sets how far the following read may go.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, ref instance);
        }

        public static SClashAABB DeserializeLength(Stream stream, int length, ref SClashAABB instance)
        {
            // The limit is an absolute stream position, so bytes already consumed before this call
            // don't count toward length.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        vim.Vector3d.DeserializeLengthDelimited(stream, ref instance.center);
                        continue;
                    case 18:
                        vim.Vector3.DeserializeLengthDelimited(stream, ref instance.size);
                        continue;
                    case 24:
                        instance.mesh_hash = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                        continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
                }
            }
            // Detects a field that ran past the declared boundary, for example a varint whose
            // bytes cross the limit.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }

        /// <summary>
        /// Always writes center, size and mesh_hash in that order; mesh_hash has no length prefix
        /// because a varint ends itself.
        /// </summary>
        public static void Serialize(Stream stream, SClashAABB instance)
        {
            stream.WriteByte(10);
            // Center is staged in a pooled stream so its length can be written before its bytes.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3d.Serialize(ms, instance.center);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
            stream.WriteByte(18);
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                vim.Vector3.Serialize(ms, instance.size);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
            stream.WriteByte(24);
            // Casting a negative int to ulong sign-extends it, so -1 becomes 0xFFFFFFFFFFFFFFFF
            // and takes ten varint bytes, while small non-negative hashes take one or a few.
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.mesh_hash);
        }
        
        /// <summary>
        /// Returns a fresh array holding one SClashAABB message without an outer length prefix.
        /// </summary>
        public static byte[] SerializeToBytes(SClashAABB instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Pair of boxes, A as field 1 and B as field 2, each stored as a nested length-prefixed
    /// SClashAABB.
    /// </summary>
    public class SClashAABBs
    {
        public SClashAABB A;

        public SClashAABB B;
    
        /// <summary>
        /// Reads until end of stream; boxes whose keys are absent stay default-valued structs.
        /// </summary>
        public static SClashAABBs Deserialize(Stream stream)
        {
            var instance = new SClashAABBs();
            Deserialize(stream, instance);
            return instance;
        }

        public static SClashAABBs DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SClashAABBs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static SClashAABBs DeserializeLength(Stream stream, int length)
        {
            var instance = new SClashAABBs();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static SClashAABBs Deserialize(byte[] buffer)
        {
            var instance = new SClashAABBs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static SClashAABBs Deserialize(byte[] buffer, SClashAABBs instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Only keys 10 and 18 are recognised, and everything else is skipped unless its field
        /// number is 0.
        /// </summary>
        public static SClashAABBs Deserialize(Stream stream, SClashAABBs instance)
        {
            while(true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                switch (keyByte)
                {
                    case 10:
                        // Passed by ref into the struct field, so a repeated key 10 merges into A
                        // instead of replacing it wholesale.
                        SClashAABB.DeserializeLengthDelimited(stream, ref instance.A);
                        continue;
                    case 18:
                        // Same merge rule for B with key 18.
                        SClashAABB.DeserializeLengthDelimited(stream, ref instance.B);
                        continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
                }
            }
            return instance;
        }

        public static SClashAABBs DeserializeLengthDelimited(Stream stream, SClashAABBs instance)
        {
            // Reads the outer length before walking the fields inside it.
            long length = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            return DeserializeLength(stream, (int)length, instance);
        }

        public static SClashAABBs DeserializeLength(Stream stream, int length, SClashAABBs instance)
        {
            // The nested SClashAABB readers set their own limits, and each must finish at or
            // before this outer one.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        SClashAABB.DeserializeLengthDelimited(stream, ref instance.A);
                        continue;
                    case 18:
                        SClashAABB.DeserializeLengthDelimited(stream, ref instance.B);
                        continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
                }
            }
            // Throws when a nested box consumed bytes past this message's declared end.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }

        /// <summary>
        /// Writes A then B, each as key byte, varint length, then the box's own fields, always
        /// including both.
        /// </summary>
        public static void Serialize(Stream stream, SClashAABBs instance)
        {
            stream.WriteByte(10);
            // Staging A in a pooled stream gives its size for the prefix before the bytes are
            // copied out.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashAABB.Serialize(ms, instance.A);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
            stream.WriteByte(18);
            // Same staging for B, using a separate pooled stream that is returned when the block
            // ends.
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                SClashAABB.Serialize(ms, instance.B);
                var msLength = (uint)ms.Length;
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, msLength);
                ms.WriteTo(stream);
            }
        }
        
        /// <summary>
        /// The bytes come from Serialize and are copied out before the pooled stream is released.
        /// </summary>
        public static byte[] SerializeToBytes(SClashAABBs instance)
        {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
}
