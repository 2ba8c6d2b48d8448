/*
 * Encodes and decodes three nested message types in the protocol buffers wire format: a pair of
 * strings, a link that pairs a string and such a reference with a timestamp, and a list of links.
 * Each type has three read modes that share one key switch. The first reads until the stream ends,
 * the second reads a varint byte count first and then exactly that many bytes, and the third reads
 * a byte count the caller gives. Serialize writes each present field as a one-byte key followed by
 * its value. A nested message is first written into a pooled scratch stream so its byte length can
 * go out as a prefix. Reading into an existing instance merges rather than replaces: absent fields
 * keep their old values and repeated entries are appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// Holds two optional strings as fields 1 and 2. A null property is left out of the encoding,
    /// so on the wire a null and an absent field look the same.
    /// </summary>
    public class SProjectReference
    {
        public string bucketName { get; set; }
        public string filePath { get; set; }
        
        /// <summary>
        /// Reads fields until the stream's end, so the stream must hold this one message and
        /// nothing after it; use the prefixed reader when messages are framed or nested.
        /// </summary>
        public static SProjectReference Deserialize(Stream stream)
        {
            var instance = new SProjectReference();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count in front of the fields, which is the form Serialize of
        /// SProjectLink writes for its field 2.
        /// </summary>
        public static SProjectReference DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectReference();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The caller supplies the byte count, for framing done outside the message; the stream is
        /// read from its current Position.
        /// </summary>
        public static SProjectReference DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectReference();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Wraps the array in a MemoryStream and reads it to its end, so the whole array must be
        /// exactly one message.
        /// </summary>
        public static SProjectReference Deserialize(byte[] buffer)
        {
            var instance = new SProjectReference();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fills the given instance, so any field the buffer does not contain keeps the value the
        /// instance already had.
        /// </summary>
        public static SProjectReference Deserialize(byte[] buffer, SProjectReference instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }
        
        /// <summary>
        /// In this open-ended reader, ReadByte returning -1 between two fields is the normal end
        /// and not an error. If the stream ends inside a field, the ProtocolParser read call for
        /// that field hits the end instead.
        /// </summary>
        public static SProjectReference Deserialize(Stream stream, SProjectReference instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // Keys 10 and 18 are (field << 3) | wire type 2 for fields 1 and 2, where wire
                // type 2 is the length-prefixed type strings use. A field that appears twice is
                // overwritten, so the last occurrence wins.
                switch (keyByte)
                {
                    case 10:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // Any other first byte is either a known field sent with a different wire
                        // type or a key longer than one byte (field 16 and up). ReadKey finishes
                        // decoding the key varint starting from this byte.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            // Protocol buffers field numbers start at 1, so a zero field means the
                            // reader has lost its place in the data.
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                // Fields this class does not know are skipped according to their
                                // wire type, so data carrying extra fields still decodes.
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            return instance;
        }
        
        public static SProjectReference DeserializeLengthDelimited(Stream stream, SProjectReference instance)
        {
            // The prefix counts bytes after itself, so it is added to Position only after it has
            // been read. For example, a prefix 6 read from offset 0 leaves Position at 1, which
            // gives a limit of 7. Reading Position needs a stream that supports it; for
            // non-seekable streams it throws NotSupportedException.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            // Inside a frame, reaching the stream's end before the limit is an error, unlike the
            // open-ended reader.
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            // A field whose value runs across the frame end leaves Position beyond the limit. That
            // case is reported instead of letting the caller go on reading from the middle of the
            // next message.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }
        
        public static SProjectReference DeserializeLength(Stream stream, int length, SProjectReference instance)
        {
            // Same loop as the prefixed reader, but the limit comes from the caller's length. A
            // length of 0 reads nothing and returns the instance unchanged.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        instance.bucketName = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.filePath = ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }
        
        /// <summary>
        /// Writes fields in number order and skips nulls. An instance whose two strings are both
        /// null writes zero bytes and decodes back to an instance with both null.
        /// </summary>
        public static void Serialize(Stream stream, SProjectReference instance)
        {
            if (instance.bucketName != null)
            {
                // WriteString puts a varint length before the string's bytes. For example,
                // bucketName "ab" becomes 10, 2, 'a', 'b'.
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.bucketName);
            }
            
            if (instance.filePath != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.filePath);
            }
        }
        
        /// <summary>
        /// ToArray copies the bytes out before the pooled stream is disposed, so the returned array
        /// does not depend on the pooled buffer.
        /// </summary>
        public static byte[] SerializeToBytes(SProjectReference instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
    /// <summary>
    /// Field 1 is a string, field 2 an embedded SProjectReference in its own length-prefixed frame,
    /// and field 3 a timestamp sent as a varint.
    /// </summary>
    public class SProjectLink
    {
        public string revitPathName { get; set; }
        public SProjectReference projectReference { get; set; }
        /// <summary>
        /// Only Ticks go on the wire, so DateTime.Kind is not carried and a decoded value comes
        /// back with Kind Unspecified.
        /// </summary>
        public DateTime lastUpdate { get; set; }
        
        public static SProjectLink Deserialize(Stream stream)
        {
            var instance = new SProjectLink();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static SProjectLink DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectLink();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static SProjectLink DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectLink();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static SProjectLink Deserialize(byte[] buffer)
        {
            var instance = new SProjectLink();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static SProjectLink Deserialize(byte[] buffer, SProjectLink instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }
        
        public static SProjectLink Deserialize(Stream stream, SProjectLink instance)
        {
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    case 10:
                        instance.revitPathName = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        // A second occurrence of field 2 merges into the reference already held
                        // instead of replacing it. Fields the later copy lacks keep the values
                        // from the earlier one.
                        if (instance.projectReference == null)
                            instance.projectReference = SProjectReference.DeserializeLengthDelimited(stream);
                        else
                            SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
                        continue;
                    case 24:
                        // DateTime ticks are never negative, so the long-to-ulong casts
                        // round-trip. A decoded value above DateTime.MaxValue.Ticks makes the
                        // DateTime constructor throw ArgumentOutOfRangeException.
                        instance.lastUpdate = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            return instance;
        }
        
        public static SProjectLink DeserializeLengthDelimited(Stream stream, SProjectLink instance)
        {
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        instance.revitPathName = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        // The nested read consumes its own length prefix and body, so afterwards
                        // Position sits just past the reference and this frame's limit check still
                        // lines up.
                        if (instance.projectReference == null)
                            instance.projectReference = SProjectReference.DeserializeLengthDelimited(stream);
                        else
                            SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
                        continue;
                    case 24:
                        instance.lastUpdate = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }
        
        public static SProjectLink DeserializeLength(Stream stream, int length, SProjectLink instance)
        {
            // Same field handling as the other two readers; only the source of the limit differs.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        instance.revitPathName = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        if (instance.projectReference == null)
                            instance.projectReference = SProjectReference.DeserializeLengthDelimited(stream);
                        else
                            SProjectReference.DeserializeLengthDelimited(stream, instance.projectReference);
                        continue;
                    case 24:
                        instance.lastUpdate = new DateTime((long)ProtocolParser.ReadUInt64(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }
        
        /// <summary>
        /// Fields are written in number order, which the switch-based readers do not depend on.
        /// </summary>
        public static void Serialize(Stream stream, SProjectLink instance)
        {
            if (instance.revitPathName != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.revitPathName);
            }
            
            var projectReference = instance.projectReference;
            if (projectReference != null)
            {
                // The reference is encoded into a scratch stream first because its byte length has
                // to come before it, and a varint length has no fixed size. For example, a
                // reference with bucketName "ab" and a null filePath encodes to 4 bytes (10, 2,
                // 'a', 'b'), so this writes 18, 4 and then those 4 bytes.
                stream.WriteByte(18);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SProjectReference.Serialize(ms, projectReference);
                    uint len = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, len);
                    ms.WriteTo(stream);
                }
            }
            
            // lastUpdate is written even at default(DateTime), where it encodes as key 24 followed
            // by a single zero byte. So every encoded link holds at least these two bytes and
            // always carries field 3.
            stream.WriteByte(24);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.lastUpdate.Ticks);
        }
        
        public static byte[] SerializeToBytes(SProjectLink instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
    /// <summary>
    /// A single repeated field 1, where each element is an SProjectLink in its own length-prefixed
    /// frame.
    /// </summary>
    public class SProjectLinks
    {
        /// <summary>
        /// A null list and an empty list both encode to zero bytes. Every reader creates the list
        /// first, so a decoded instance never has null here.
        /// </summary>
        public List<SProjectLink> link { get; set; }
        
        public static SProjectLinks Deserialize(Stream stream)
        {
            var instance = new SProjectLinks();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static SProjectLinks DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SProjectLinks();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static SProjectLinks DeserializeLength(Stream stream, int length)
        {
            var instance = new SProjectLinks();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static SProjectLinks Deserialize(byte[] buffer)
        {
            var instance = new SProjectLinks();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static SProjectLinks Deserialize(byte[] buffer, SProjectLinks instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }
        
        public static SProjectLinks Deserialize(Stream stream, SProjectLinks instance)
        {
            // The list is created before the loop so an empty input still returns an empty list.
            // An existing list is appended to and not cleared, so reusing an instance adds to the
            // links it already has.
            if(instance.link == null)
                instance.link = new List<SProjectLink>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    case 10:
                        // Each element is read through its own prefix, and elements keep the order
                        // they have on the wire.
                        instance.link.Add(SProjectLink.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            return instance;
        }
        
        public static SProjectLinks DeserializeLengthDelimited(Stream stream, SProjectLinks instance)
        {
            if(instance.link == null)
                instance.link = new List<SProjectLink>();
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            // This frame's limit is checked only between whole elements. If an element's own frame
            // runs past the outer limit, the loop exits with Position beyond the limit and the
            // check after the loop throws.
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        instance.link.Add(SProjectLink.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }
        
        public static SProjectLinks DeserializeLength(Stream stream, int length, SProjectLinks instance)
        {
            if(instance.link == null)
                instance.link = new List<SProjectLink>();
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 10:
                        instance.link.Add(SProjectLink.DeserializeLengthDelimited(stream));
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                }
            }
            
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }
        
        public static void Serialize(Stream stream, SProjectLinks instance)
        {
            if (instance.link != null)
            {
                // Elements are written in list order, each with its own key byte and length
                // prefix, which is how protocol buffers encode a repeated embedded message. Each
                // element must be non-null, because SProjectLink.Serialize reads its properties.
                foreach (var link in instance.link)
                {
                    stream.WriteByte(10);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SProjectLink.Serialize(ms, link);
                        uint len = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, len);
                        ms.WriteTo(stream);
                    }
                }
            }
        }
        
        public static byte[] SerializeToBytes(SProjectLinks instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
}
