/*
 * Bundles two integer ids, an optional nested ImportLocalLocation and a DoNotReloadScene flag,
 * with protocol buffer read and write methods that follow the same pattern as ImportLocalLocation.
 * The five Deserialize entry points end in one of three readers, which stop at end of stream, at a
 * varint length prefix, or at a caller-given length. Field 3 is read and written through
 * ImportLocalLocation's length-delimited methods, so that type's commit default and list appending
 * apply to the nested value. Serialize always writes fields 1, 2 and 4, and writes field 3 only
 * when it is set.
 */
#pragma warning disable CS1591, CS0612, NS1591
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// These readers set no defaults before reading, so any field missing from the input keeps the
    /// value the instance already had. On a new instance that is 0, false or null.
    /// </summary>
    public class MoveImportToViewerArgs
    {
        /// <summary>
        /// ImportRevision.Id
        /// </summary>
        public int import_revision_id { get; set; }

        /// <summary>
        /// imported CAD ID (task.job_cad_id), or 0 if the process failed
        /// </summary>
        public int imported_cad_id { get; set; }

        /// <summary>
        /// stuff needed to create new import job & task
        /// </summary>
        public ImportLocalLocation import_local { get; set; }

        /// <summary>
        /// Field 4, key 32, a varint bool. Serialize always writes it.
        /// </summary>
        public bool DoNotReloadScene { get; set; }

        /// <summary>
        /// Reads until end of stream, so the stream must contain exactly this message.
        /// </summary>
        public static MoveImportToViewerArgs Deserialize(Stream stream)
        {
            var instance = new MoveImportToViewerArgs();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count before the fields.
        /// </summary>
        public static MoveImportToViewerArgs DeserializeLengthDelimited(Stream stream)
        {
            var instance = new MoveImportToViewerArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Reads exactly length bytes from the current position, with no prefix.
        /// </summary>
        public static MoveImportToViewerArgs DeserializeLength(Stream stream, int length)
        {
            var instance = new MoveImportToViewerArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Wraps the whole buffer in a MemoryStream and reads it as one message.
        /// </summary>
        public static MoveImportToViewerArgs Deserialize(byte[] buffer)
        {
            var instance = new MoveImportToViewerArgs();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Merges the buffer into the given instance: fields present overwrite, and absent fields
        /// are left as they were.
        /// </summary>
        public static MoveImportToViewerArgs Deserialize(byte[] buffer, MoveImportToViewerArgs instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static MoveImportToViewerArgs Deserialize(Stream stream, MoveImportToViewerArgs instance)
        {
            while (true)
            {
                // A return of -1 marks end of stream and is the only normal way out of this loop.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                switch (keyByte)
                {
                    case 8:
                        instance.import_revision_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        // The value is truncated from 64 bits to int. A negative id written as a
                        // ten-byte sign-extended varint reads back unchanged.
                        instance.imported_cad_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        // An existing nested object is merged into rather than replaced. Its
                        // commit is reset to true and its excluded days gain the newly read
                        // entries.
                        if(instance.import_local == null)
                            instance.import_local = ImportLocalLocation.DeserializeLengthDelimited(stream);
                        else
                            ImportLocalLocation.DeserializeLengthDelimited(stream, instance.import_local);
                        continue;
                    case 32:
                        instance.DoNotReloadScene = pb::ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        // Handles multi-byte keys and unknown fields. Field 0 is rejected, and any
                        // other unknown value is skipped by wire type.
                        var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            
            return instance;
        }
        
        public static MoveImportToViewerArgs DeserializeLengthDelimited(Stream stream, MoveImportToViewerArgs instance)
        {
            // The prefix plus the current Position gives the absolute end. For example, a prefix
            // of 20 read at Position 5 gives limit 25.
            long limit = (long)pb::ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Hitting end of stream before the limit means the data is truncated, so this
                // throws.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.import_revision_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.imported_cad_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        if(instance.import_local == null)
                            instance.import_local = ImportLocalLocation.DeserializeLengthDelimited(stream);
                        else
                            ImportLocalLocation.DeserializeLengthDelimited(stream, instance.import_local);
                        continue;
                    case 32:
                        instance.DoNotReloadScene = pb::ProtocolParser.ReadBool(stream);
                        continue;
                    default:
                        var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            // Position can exceed the limit when the last value ran past it. That case throws
            // rather than returning partly misaligned data.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static MoveImportToViewerArgs DeserializeLength(Stream stream, int length, MoveImportToViewerArgs instance)
        {
            // The limit is the current position plus the caller's length, so the stream must
            // report Position.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.import_revision_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.imported_cad_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        if(instance.import_local == null)
                            instance.import_local = ImportLocalLocation.DeserializeLengthDelimited(stream);
                        else
                            ImportLocalLocation.DeserializeLengthDelimited(stream, instance.import_local);
                        continue;
                    case 32:
                        instance.DoNotReloadScene = pb::ProtocolParser.ReadBool(stream);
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
        
        /// <summary>
        /// Field 1 and field 2 are written even when 0, so a 0 id goes out as its key followed by a
        /// single zero byte.
        /// </summary>
        public static void Serialize(Stream stream, MoveImportToViewerArgs instance)
        {
            stream.WriteByte(8);
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.import_revision_id);
            stream.WriteByte(16);
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.imported_cad_id);
            if(instance.import_local != null)
            {
                stream.WriteByte(26);
                // The nested message is buffered in a pooled stream first so its byte count can be
                // written before its content.
                using(var ms = pb::ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ImportLocalLocation.Serialize(ms, instance.import_local);
                    uint msLen = (uint) ms.Length;
                    pb::ProtocolParser.WriteUInt32(stream, msLen);
                    ms.WriteTo(stream);
                }
                
            }
            stream.WriteByte(32);
            pb::ProtocolParser.WriteBool(stream, instance.DoNotReloadScene);
        }
        
        /// <summary>
        /// Returns a copy of the serialized bytes taken before the pooled stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(MoveImportToViewerArgs instance)
        {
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
