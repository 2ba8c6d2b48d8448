/*
 * Holds a single integer setting, no_sync_vimed, as protocol buffer field 1, with read and write
 * methods that follow the same pattern as the other message types here. Each reader first sets the
 * value to -1, so input without field 1 yields -1 rather than 0. Serialize always writes field 1,
 * so -1 goes out as a ten-byte varint and reads back as -1 through the int cast.
 */
#pragma warning disable CS1591, CS0612, NS1591
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace vim
{
    public class ProjectSettingsLocation
    {
        /// <summary>
        /// After any read this is -1 unless the input carried field 1. That keeps "absent" apart
        /// from an explicit 0.
        /// </summary>
        public int no_sync_vimed { get; set; }

        public static ProjectSettingsLocation Deserialize(Stream stream)
        {
            // Reads until the end of the stream.
            var instance = new ProjectSettingsLocation();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static ProjectSettingsLocation DeserializeLengthDelimited(Stream stream)
        {
            // Expects a varint byte count before the field.
            var instance = new ProjectSettingsLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static ProjectSettingsLocation DeserializeLength(Stream stream, int length)
        {
            // Reads exactly length bytes, with no prefix.
            var instance = new ProjectSettingsLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static ProjectSettingsLocation Deserialize(byte[] buffer)
        {
            var instance = new ProjectSettingsLocation();
            // Reads the whole buffer as one message.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ProjectSettingsLocation Deserialize(byte[] buffer, ProjectSettingsLocation instance)
        {
            // Reads into the given instance, whose value is first reset to -1.
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ProjectSettingsLocation Deserialize(Stream stream, ProjectSettingsLocation instance)
        {
            // The default is set before the loop, so an empty stream returns -1.
            instance.no_sync_vimed = -1;
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    case 8:
                        // For example, -1 was written as 18446744073709551615, nine 0xFF bytes
                        // followed by 0x01. The int cast keeps the low 32 bits, which gives -1
                        // again.
                        instance.no_sync_vimed = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                        // Field number 0 cannot appear on the wire, so it stops the read. Any
                        // other unknown field is skipped by SkipKey.
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        public static ProjectSettingsLocation DeserializeLengthDelimited(Stream stream, ProjectSettingsLocation instance)
        {
            instance.no_sync_vimed = -1;
            // The varint prefix is added to Position to give an absolute end. A prefix of 0 leaves
            // the loop unentered and the value at -1.
            long limit = (long)pb::ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // End of stream before the limit means truncated input and throws.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.no_sync_vimed = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            // Throws when a value ran past the limit, leaving Position beyond it.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static ProjectSettingsLocation DeserializeLength(Stream stream, int length, ProjectSettingsLocation instance)
        {
            instance.no_sync_vimed = -1;
            // The caller's length sets the end. A length of 0 reads nothing and leaves -1.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.no_sync_vimed = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    default:
                        var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static void Serialize(Stream stream, ProjectSettingsLocation instance)
        {
            // Always written, so -1 costs ten varint bytes after the key. A reader then gets an
            // explicit value rather than relying on its default.
            stream.WriteByte(8);
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.no_sync_vimed);
        }
        
        public static byte[] SerializeToBytes(ProjectSettingsLocation instance)
        {
            // The pooled stream is copied out by ToArray before it is disposed.
            using(var ms = pb::ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        
    }
    
}

#endregion

#pragma warning restore CS1591, CS0612, NS1591
