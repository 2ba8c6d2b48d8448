/*
 * Reads and writes four small value types (a float 3-vector, a double 3-vector, a float 3×3 matrix
 * and a four-double location) in protocol buffers wire format, using the SilentOrbit
 * ProtocolParser helpers. Each type offers three stream readers that share one field loop: read to
 * the end of the stream, read up to a varint length prefix, or read up to a length the caller
 * gives. The byte[] overloads and the single-argument overloads only wrap a fresh instance or a
 * MemoryStream around these readers. Serialize writes every field unconditionally with no length
 * prefix, and SerializeToBytes collects that output from a pooled stream. The double vector and
 * the matrix also carry arithmetic operators that treat a null operand as zero or as identity.
 */
namespace vimexp {

/// <summary>
/// Three float components stored as protobuf fields 1, 2 and 3, each with wire type 5 (fixed
/// 32-bit).
/// </summary>
public class SVector3 {
    /// <summary>
    /// Field 1, read and written under key byte 13, which is (1 &lt;&lt; 3) | 5.
    /// </summary>
    public float x { get; set; }

    public float y { get; set; }

    public float z { get; set; }
    /// <summary>
    /// Fills a new instance from the current position to the end of the stream, so the stream must
    /// hold this message and nothing after it.
    /// </summary>
    public static SVector3 Deserialize(System.IO.Stream stream)
    {
        SVector3 instance = new SVector3();
        Deserialize(stream, instance);
        return instance;
    }
    
    /// <summary>
    /// Fills a new instance from a message that starts with a varint byte count, leaving the stream
    /// just past that many bytes.
    /// </summary>
    public static SVector3 DeserializeLengthDelimited(System.IO.Stream stream)
    {
        SVector3 instance = new SVector3();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }
    
    /// <summary>
    /// Fills a new instance from exactly length bytes starting at the stream's current position;
    /// the caller supplies the length in place of a prefix.
    /// </summary>
    public static SVector3 DeserializeLength(System.IO.Stream stream, int length)
    {
        SVector3 instance = new SVector3();
        DeserializeLength(stream, length, instance);
        return instance;
    }
    
    /// <summary>
    /// Parses a whole buffer as one message; the MemoryStream is disposed once parsing ends,
    /// including when it throws.
    /// </summary>
    public static SVector3 Deserialize(byte[] buffer)
    {
        SVector3 instance = new SVector3();
        using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }
    
    /// <summary>
    /// Merges a buffer into an existing instance: fields absent from the buffer keep their prior
    /// values, and a field that occurs twice takes its later value.
    /// </summary>
    public static SVector3 Deserialize(byte[] buffer, SVector3 instance)
    {
        using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }
    
    /// <summary>
    /// Core reader, which the stream and byte[] overloads all use. It loops one key at a time until
    /// ReadByte returns -1, so running out of bytes ends the message normally rather than counting
    /// as an error.
    /// </summary>
    public static SVector3 Deserialize(System.IO.Stream stream, SVector3 instance)
    {
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;
            
            // Each known field fits a single-byte key, so the raw byte is matched directly and the
            // varint key decoder is skipped for the common case.
            switch (keyByte)
            {
                
                // 13, 21 and 29 are fields 1, 2 and 3 with wire type 5; for example 21 = (2 << 3)
                // | 5. ReadFloat then consumes four bytes.
                case 13:
                    instance.x = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 21:
                    instance.y = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 29:
                    instance.z = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
            }
            
            // Any other byte starts an unknown or differently typed field; it is handed on as the
            // first byte of a key so that a multi-byte key is still decoded in full.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            // Field number 0 is not allowed in the wire format, so it indicates a misaligned or
            // corrupt stream rather than a field to skip.
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            // Unknown fields are passed over according to their wire type, so data written by a
            // schema with extra fields still parses.
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }
    /// <summary>
    /// Reads a varint length, then fields until the stream position reaches that many bytes past
    /// the prefix. It needs a stream whose Position can be read.
    /// </summary>
    public static SVector3 DeserializeLengthDelimited(System.IO.Stream stream, SVector3 instance)
    {
        // The prefix is read as an unsigned 32-bit varint and widened to long, so adding Position
        // to it cannot overflow.
        long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        // The limit becomes absolute; for example, a one-byte prefix of 15 read from position 0
        // leaves Position at 1 and the limit at 16.
        limit += stream.Position;
        while(true)
        {
            // Landing exactly on the limit ends the message; going past it means the last field
            // crossed the boundary, and the method throws instead of returning a half-read value.
            if (stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            // Inside a bounded message, running out of stream before the limit is an error, unlike
            // in the unbounded reader.
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                
                case 13:
                    instance.x = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 21:
                    instance.y = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 29:
                    instance.z = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
            }
            
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }
    /// <summary>
    /// Same bounded loop as the length-delimited reader, but the limit is the current position plus
    /// the caller's length, with no prefix read from the stream.
    /// </summary>
    public static SVector3 DeserializeLength(System.IO.Stream stream, int length, SVector3 instance)
    {
        // A length of 0 makes the limit equal to Position, so the loop exits on its first check
        // and the instance is returned unchanged.
        long limit = stream.Position + length;
        while(true)
        {
            if (stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                
                case 13:
                    instance.x = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 21:
                    instance.y = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 29:
                    instance.z = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
            }
            
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }    
    
    
    /// <summary>
    /// Writes all three fields in field order even when they are zero, giving a fixed 15 bytes
    /// (three key bytes plus three 4-byte floats). No length prefix is written, so
    /// DeserializeLengthDelimited needs one written in front of this output.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, SVector3 instance)
    {
        stream.WriteByte(13);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.x);
        stream.WriteByte(21);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.y);
        stream.WriteByte(29);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.z);
    }
    
    /// <summary>
    /// The array is taken inside the using block, before disposal returns the pooled stream to the
    /// manager.
    /// </summary>
    public static byte[] SerializeToBytes(SVector3 instance)
    {
        using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(stream, instance);
            return stream.ToArray();
        }
    }
    
}

/// <summary>
/// Three double components stored as protobuf fields 1, 2 and 3 with wire type 1 (fixed 64-bit),
/// plus an addition operator.
/// </summary>
public class SVector3d {
    public double x { get; set; }

    public double y { get; set; }

    public double z { get; set; }
    /// <summary>
    /// Reads a new instance from the current position to the end of the stream.
    /// </summary>
    public static SVector3d Deserialize(System.IO.Stream stream)
    {
        SVector3d instance = new SVector3d();
        Deserialize(stream, instance);
        return instance;
    }
    
    public static SVector3d DeserializeLengthDelimited(System.IO.Stream stream)
    {
        SVector3d instance = new SVector3d();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }
    
    public static SVector3d DeserializeLength(System.IO.Stream stream, int length)
    {
        SVector3d instance = new SVector3d();
        DeserializeLength(stream, length, instance);
        return instance;
    }
    
    /// <summary>
    /// Parses a whole buffer into a new instance; fields missing from the buffer stay at 0.
    /// </summary>
    public static SVector3d Deserialize(byte[] buffer)
    {
        SVector3d instance = new SVector3d();
        using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }
    
    /// <summary>
    /// Merges a buffer into an existing instance, so fields absent from the buffer keep whatever
    /// values the instance already held.
    /// </summary>
    public static SVector3d Deserialize(byte[] buffer, SVector3d instance)
    {
        using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }
    
    /// <summary>
    /// Same unbounded key loop as SVector3, but each value is an eight-byte double.
    /// </summary>
    public static SVector3d Deserialize(System.IO.Stream stream, SVector3d instance)
    {
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;
            
            switch (keyByte)
            {
                
                // 9, 17 and 25 are fields 1, 2 and 3 with wire type 1; for example 17 = (2 << 3) |
                // 1.
                case 9:
                    instance.x = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 17:
                    instance.y = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 25:
                    instance.z = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
            }
            
            // Keys outside the fast path, including one of these field numbers carrying another
            // wire type, are decoded in full and then skipped.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }
    /// <summary>
    /// Bounded by a varint length prefix; a field that runs past the limit raises
    /// InvalidOperationException, and a stream that ends early raises EndOfStreamException.
    /// </summary>
    public static SVector3d DeserializeLengthDelimited(System.IO.Stream stream, SVector3d instance)
    {
        long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while(true)
        {
            if (stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                
                case 9:
                    instance.x = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 17:
                    instance.y = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 25:
                    instance.z = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
            }
            
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }
    /// <summary>
    /// Bounded by a length the caller gives; it reads and checks the same way as the prefixed
    /// reader.
    /// </summary>
    public static SVector3d DeserializeLength(System.IO.Stream stream, int length, SVector3d instance)
    {
        long limit = stream.Position + length;
        while(true)
        {
            if (stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                
                case 9:
                    instance.x = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 17:
                    instance.y = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 25:
                    instance.z = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
            }
            
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }    
    
    
    /// <summary>
    /// Writes a fixed 27 bytes: three key bytes, each followed by an eight-byte double, with no
    /// length prefix.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, SVector3d instance)
    {
        stream.WriteByte(9);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.x);
        stream.WriteByte(17);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.y);
        stream.WriteByte(25);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.z);
    }
    
    /// <summary>
    /// Returns a copy of the serialized bytes, taken before the pooled stream is disposed.
    /// </summary>
    public static byte[] SerializeToBytes(SVector3d instance)
    {
        using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(stream, instance);
            return stream.ToArray();
        }
    }
    
    /// <summary>
    /// Componentwise sum in which a null operand counts as the zero vector. The result is always a
    /// new object and never one of the operands, except that two nulls give null.
    /// </summary>
    public static SVector3d operator +(SVector3d a, SVector3d b)
    {
        // With a null, the other operand is copied rather than returned, so later changes to the
        // result cannot affect an input.
        if (a == null) return b == null ? null : new SVector3d { x = b.x, y = b.y, z = b.z };
        if (b == null) return new SVector3d { x = a.x, y = a.y, z = a.z };
        // For example, (1, 2, 3) + (0.5, 0, -1) gives (1.5, 2, 2).
        return new SVector3d{ x = a.x + b.x , y = a.y + b.y, z = a.z + b.z };
    }    
    
}

/// <summary>
/// Nine float entries named mRC, where R is the row and C is the column, stored as protobuf fields
/// 1 to 9 in row-major order, plus operators for matrix-vector and matrix-matrix products.
/// </summary>
public class SMatrix3x3 {
    /// <summary>
    /// Row 0, column 0; field 1 under key byte 13, and an identity diagonal entry, so it defaults
    /// to 1 when missing from the input.
    /// </summary>
    public float m00 { get; set; }

    public float m01 { get; set; }

    public float m02 { get; set; }

    public float m10 { get; set; }

    public float m11 { get; set; }

    public float m12 { get; set; }

    public float m20 { get; set; }

    public float m21 { get; set; }

    public float m22 { get; set; }
    /// <summary>
    /// Reads a new matrix to the end of the stream; missing entries take identity values.
    /// </summary>
    public static SMatrix3x3 Deserialize(System.IO.Stream stream)
    {
        SMatrix3x3 instance = new SMatrix3x3();
        Deserialize(stream, instance);
        return instance;
    }
    
    public static SMatrix3x3 DeserializeLengthDelimited(System.IO.Stream stream)
    {
        SMatrix3x3 instance = new SMatrix3x3();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }
    
    public static SMatrix3x3 DeserializeLength(System.IO.Stream stream, int length)
    {
        SMatrix3x3 instance = new SMatrix3x3();
        DeserializeLength(stream, length, instance);
        return instance;
    }
    
    /// <summary>
    /// Parses a whole buffer into a new matrix. The null cases of the matrix product use this
    /// together with SerializeToBytes to make copies.
    /// </summary>
    public static SMatrix3x3 Deserialize(byte[] buffer)
    {
        SMatrix3x3 instance = new SMatrix3x3();
        using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }
    
    /// <summary>
    /// Although it takes an existing instance, all nine entries are reset to identity before
    /// reading, so none of the instance's prior values survive.
    /// </summary>
    public static SMatrix3x3 Deserialize(byte[] buffer, SMatrix3x3 instance)
    {
        using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }
    
    /// <summary>
    /// Unbounded reader with identity defaults: an empty stream yields the identity matrix, not all
    /// zeros.
    /// </summary>
    public static SMatrix3x3 Deserialize(System.IO.Stream stream, SMatrix3x3 instance)
    {
        // The reset runs before any field is read so that absent fields read as identity entries.
        // Removing it would let a reused instance keep stale entries.
        instance.m00 = 1F;
        instance.m01 = 0F;
        instance.m02 = 0F;
        instance.m10 = 0F;
        instance.m11 = 1F;
        instance.m12 = 0F;
        instance.m20 = 0F;
        instance.m21 = 0F;
        instance.m22 = 1F;
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;
            
            switch (keyByte)
            {
                
                // Keys step by 8 because each field number moves up by one while the wire type
                // stays 5: 13, 21, 29, 37, 45, 53, 61, 69, 77 are fields 1 to 9.
                case 13:
                    instance.m00 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 21:
                    instance.m01 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 29:
                    instance.m02 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                // 37 = (4 << 3) | 5 selects field 4, row 1, column 0.
                case 37:
                    instance.m10 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 45:
                    instance.m11 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 53:
                    instance.m12 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 61:
                    instance.m20 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 69:
                    instance.m21 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                // 77 = (9 << 3) | 5 is the last entry, row 2, column 2.
                case 77:
                    instance.m22 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
            }
            
            // Any other key, including a tenth field number, is decoded in full and skipped.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }
    /// <summary>
    /// Length-prefixed reader; identity defaults are set before the prefix is read, so the instance
    /// has already been reset if the prefix read throws.
    /// </summary>
    public static SMatrix3x3 DeserializeLengthDelimited(System.IO.Stream stream, SMatrix3x3 instance)
    {
        instance.m00 = 1F;
        instance.m01 = 0F;
        instance.m02 = 0F;
        instance.m10 = 0F;
        instance.m11 = 1F;
        instance.m12 = 0F;
        instance.m20 = 0F;
        instance.m21 = 0F;
        instance.m22 = 1F;
        // The prefix counts only the message bytes that follow it; adding Position makes the limit
        // absolute.
        long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while(true)
        {
            if (stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                
                case 13:
                    instance.m00 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 21:
                    instance.m01 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 29:
                    instance.m02 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 37:
                    instance.m10 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 45:
                    instance.m11 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 53:
                    instance.m12 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 61:
                    instance.m20 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 69:
                    instance.m21 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 77:
                    instance.m22 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
            }
            
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }
    /// <summary>
    /// Reader bounded by a caller-given length, with the same identity reset as the other readers.
    /// </summary>
    public static SMatrix3x3 DeserializeLength(System.IO.Stream stream, int length, SMatrix3x3 instance)
    {
        instance.m00 = 1F;
        instance.m01 = 0F;
        instance.m02 = 0F;
        instance.m10 = 0F;
        instance.m11 = 1F;
        instance.m12 = 0F;
        instance.m20 = 0F;
        instance.m21 = 0F;
        instance.m22 = 1F;
        // For example, with Position at 10 and length 45 (one full matrix), reading stops at 55.
        long limit = stream.Position + length;
        while(true)
        {
            if (stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                
                case 13:
                    instance.m00 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 21:
                    instance.m01 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 29:
                    instance.m02 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 37:
                    instance.m10 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 45:
                    instance.m11 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 53:
                    instance.m12 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 61:
                    instance.m20 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 69:
                    instance.m21 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
                case 77:
                    instance.m22 = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadFloat(stream);
                    continue;
            }
            
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }    
    
    
    /// <summary>
    /// Writes all nine entries in row-major field order, a fixed 45 bytes, with identity values
    /// written like any others.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, SMatrix3x3 instance)
    {
        stream.WriteByte(13);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m00);
        stream.WriteByte(21);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m01);
        stream.WriteByte(29);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m02);
        stream.WriteByte(37);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m10);
        stream.WriteByte(45);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m11);
        stream.WriteByte(53);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m12);
        stream.WriteByte(61);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m20);
        stream.WriteByte(69);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m21);
        stream.WriteByte(77);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteFloat(stream, instance.m22);
    }
    
    /// <summary>
    /// Serializes into a pooled stream and returns its bytes as an array.
    /// </summary>
    public static byte[] SerializeToBytes(SMatrix3x3 instance)
    {
        using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(stream, instance);
            return stream.ToArray();
        }
    }
    
    /// <summary>
    /// Multiplies the matrix by p treated as a column vector: each result component is one matrix
    /// row dotted with p, and the float entries widen to double. A null matrix acts as identity and
    /// yields a copy of p; p itself must not be null. For example, identity with m01 = 2 applied to
    /// (1, 1, 1) gives x = 1 + 2 + 0 = 3, y = 1, z = 1.
    /// </summary>
    public static SVector3d operator*(SMatrix3x3 m, SVector3d p) => m == null ? new SVector3d { x = p.x, y = p.y, z = p.z } : new SVector3d
    {
        x = m.m00 * p.x + m.m01 * p.y + m.m02 * p.z,
        y = m.m10 * p.x + m.m11 * p.y + m.m12 * p.z,
        z = m.m20 * p.x + m.m21 * p.y + m.m22 * p.z
    };    
    
    /// <summary>
    /// Standard product a·b: entry (i, j) is row i of a dotted with column j of b. Entries are
    /// grouped by result column, and all are computed from the operands, which are not modified. A
    /// null operand acts as identity.
    /// </summary>
    public static SMatrix3x3 operator*(SMatrix3x3 a, SMatrix3x3 b)
    {
        // With a null operand the other one is copied by a serialize and deserialize round trip,
        // so the result is a separate object with the same nine entries; two nulls give null.
        if (a == null) return b == null ? null : Deserialize(SerializeToBytes(b));
        if (b == null) return Deserialize(SerializeToBytes(a));
        // For example, if a and b are both identity with m01 = 2, the result has m01 = 1·2 + 2·1 +
        // 0·0 = 4 and identity elsewhere. Note that a·b generally differs from b·a.
        return new SMatrix3x3
        {
            m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20,
            m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20,
            m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20,

            m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21,
            m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21,
            m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21,

            m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22,
            m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22,
            m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22
        };
    }
    
}

/// <summary>
/// Four doubles (EastWest, NorthSouth, Angle, Elevation) stored as protobuf fields 1 to 4 with wire
/// type 1; it has no operators.
/// </summary>
public class ProjectLocation {
    public double EastWest { get; set; }

    public double NorthSouth { get; set; }

    public double Angle { get; set; }

    public double Elevation { get; set; }
    /// <summary>
    /// Reads a new location from the current position to the end of the stream.
    /// </summary>
    public static ProjectLocation Deserialize(System.IO.Stream stream)
    {
        ProjectLocation instance = new ProjectLocation();
        Deserialize(stream, instance);
        return instance;
    }
    
    public static ProjectLocation DeserializeLengthDelimited(System.IO.Stream stream)
    {
        ProjectLocation instance = new ProjectLocation();
        DeserializeLengthDelimited(stream, instance);
        return instance;
    }
    
    public static ProjectLocation DeserializeLength(System.IO.Stream stream, int length)
    {
        ProjectLocation instance = new ProjectLocation();
        DeserializeLength(stream, length, instance);
        return instance;
    }
    
    public static ProjectLocation Deserialize(byte[] buffer)
    {
        ProjectLocation instance = new ProjectLocation();
        using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }
    
    /// <summary>
    /// Merges a buffer into an existing location; fields absent from the buffer keep their earlier
    /// values, since nothing is reset first.
    /// </summary>
    public static ProjectLocation Deserialize(byte[] buffer, ProjectLocation instance)
    {
        using (var ms = new System.IO.MemoryStream(buffer))
            Deserialize(ms, instance);
        return instance;
    }
    
    /// <summary>
    /// Unbounded reader; each key byte of 9, 17, 25 or 33 is followed by an eight-byte double.
    /// </summary>
    public static ProjectLocation Deserialize(System.IO.Stream stream, ProjectLocation instance)
    {
        while (true)
        {
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                break;
            
            switch (keyByte)
            {
                
                case 9:
                    instance.EastWest = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 17:
                    instance.NorthSouth = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 25:
                    instance.Angle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                // 33 = (4 << 3) | 1 is field 4, the fourth double.
                case 33:
                    instance.Elevation = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
            }
            
            // Keys for other fields are decoded and skipped, so input with extra fields still
            // loads these four.
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }
    /// <summary>
    /// Length-prefixed reader; it stops exactly at the prefix's byte count and throws if a field
    /// runs past it or the stream ends first.
    /// </summary>
    public static ProjectLocation DeserializeLengthDelimited(System.IO.Stream stream, ProjectLocation instance)
    {
        long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while(true)
        {
            if (stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                
                case 9:
                    instance.EastWest = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 17:
                    instance.NorthSouth = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 25:
                    instance.Angle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 33:
                    instance.Elevation = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
            }
            
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }
    /// <summary>
    /// Reader bounded by a caller-given length instead of a prefix; a nested message's known size
    /// can be passed in directly.
    /// </summary>
    public static ProjectLocation DeserializeLength(System.IO.Stream stream, int length, ProjectLocation instance)
    {
        long limit = stream.Position + length;
        while(true)
        {
            if (stream.Position >= limit)
            {
                if(stream.Position == limit)
                    break;
                else
                    throw new System.InvalidOperationException("Read past max limit");
            }
            int keyByte = stream.ReadByte();
            if (keyByte == -1)
                throw new System.IO.EndOfStreamException();
            switch (keyByte)
            {
                
                case 9:
                    instance.EastWest = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 17:
                    instance.NorthSouth = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 25:
                    instance.Angle = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
                case 33:
                    instance.Elevation = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadDouble(stream);
                    continue;
            }
            
            var key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
            if (key.Field == 0)
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            
            global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
        }
        return instance;
    }    
    
    
    /// <summary>
    /// Writes all four fields in order, a fixed 36 bytes (four key bytes plus four doubles), with
    /// no length prefix.
    /// </summary>
    public static void Serialize(System.IO.Stream stream, ProjectLocation instance)
    {
        stream.WriteByte(9);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.EastWest);
        stream.WriteByte(17);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.NorthSouth);
        stream.WriteByte(25);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.Angle);
        stream.WriteByte(33);
        global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteDouble(stream, instance.Elevation);
    }
    
    /// <summary>
    /// Returns the serialized bytes as an array, taken before the pooled stream is disposed.
    /// </summary>
    public static byte[] SerializeToBytes(ProjectLocation instance)
    {
        using (var stream = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
            Serialize(stream, instance);
            return stream.ToArray();
        }
    }
    
}

}
