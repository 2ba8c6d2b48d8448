/*
 * Carries one import location record: a host app id, a CAD id and file path, nested ExportParams
 * and CadMergeData options, a commit flag, a schedule (time of day, a day-of-week value and
 * excluded days), a product version and a model name. It converts the record to and from the
 * protocol buffer wire format through the SilentOrbit ProtocolParser helpers. Every public
 * Deserialize overload ends in one of three readers, which differ only in where reading stops: at
 * end of stream, at a varint length prefix read first, or at a length the caller passes. Each
 * reader switches on the key byte, which is field number times eight plus wire type, so 8 is field
 * 1 as a varint and 18 is field 2 as a length-prefixed value. Serialize writes the same keys in
 * field order, and SerializeToBytes wraps it to return a byte array.
 */
#pragma warning disable CS1591, CS0612, NS1591
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
    public partial class ImportLocalLocation
    {
        /// <summary>
        /// Id of CAD host app (main_container_with_json_file.cad_host_app_id)
        /// </summary>
        public int cad_host_app_id { get; set; }

        /// <summary>
        /// $revision/cad_id, used in single cad import files/processing to search for the same cad folder in main_container_with_json_file.revision.cads[]
        /// </summary>
        public string cad_id { get; set; }

        /// <summary>
        /// Field 3, key 26. Serialize writes it only when non-null, and a read whose input lacks
        /// field 3 leaves the current value untouched.
        /// </summary>
        public string cad_file_path { get; set; }

        /// <summary>
        /// Field 4, key 34, a nested message. When the instance already holds one, reading merges
        /// the new bytes into it instead of replacing it.
        /// </summary>
        public ExportParams export_params { get; set; }

        /// <summary>
        /// Default: true
        /// </summary>
        public bool commit { get; set; }

        /// <summary>
        /// Time of day to run
        /// </summary>
        public long time_of_day { get; set; }

        /// <summary>
        /// Or run selectively on selected days, all days selected if less than 7 days selected
        /// </summary>
        public int days_of_week { get; set; }

        /// <summary>
        /// Or run selectively on excluded days 
        /// </summary>
        public List<long> days_exclude { get; set; }

        /// <summary>
        /// Needed in newer Evvirel, submit current app version
        /// </summary>
        public string product_ver { get; set; }

        /// <summary>
        /// Scene merge options
        /// </summary>
        public CadMergeData scene_merge_params { get; set; }

        /// <summary>
        /// Export model name
        /// </summary>
        public string model_name { get; set; }

        /// <summary>
        /// Takes the task off the schedule: no day of the week is selected any more and the
        /// excluded days are dropped.
        /// </summary>
        public void Unschedule()
        {
            // Serialize still writes key 56 when the value is 0, so the unscheduled state survives
            // a round trip as an explicit 0.
            days_of_week = 0;
            // The ?. skips the call when no list is assigned. Clear keeps the same list object, so
            // any other holder of that reference also sees it empty.
            days_exclude?.Clear();
        }
        
        /// <summary>
        /// Reads keys until ReadByte reports end of stream, so the stream must hold this one
        /// message and nothing after it.
        /// </summary>
        public static ImportLocalLocation Deserialize(Stream stream)
        {
            var instance = new ImportLocalLocation();
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count before the fields, which is the form used when this message
        /// is nested inside another one.
        /// </summary>
        public static ImportLocalLocation DeserializeLengthDelimited(Stream stream)
        {
            var instance = new ImportLocalLocation();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The caller gives the byte count, and no prefix is read from the stream.
        /// </summary>
        public static ImportLocalLocation DeserializeLength(Stream stream, int length)
        {
            var instance = new ImportLocalLocation();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        /// <summary>
        /// Wraps the buffer in a MemoryStream and reads it to the end, so the whole buffer is taken
        /// as one message.
        /// </summary>
        public static ImportLocalLocation Deserialize(byte[] buffer)
        {
            var instance = new ImportLocalLocation();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Merges into the given instance. Fields found in the buffer overwrite, absent fields keep
        /// their values, excluded days are appended, and commit is first reset to true.
        /// </summary>
        public static ImportLocalLocation Deserialize(byte[] buffer, ImportLocalLocation instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static ImportLocalLocation Deserialize(Stream stream, ImportLocalLocation instance)
        {
            // Setting commit before reading makes a message without field 5 yield true. It also
            // overwrites a false left on a reused instance.
            instance.commit = true;
            // The list is only created when missing and never cleared here, so reading into a
            // reused instance appends excluded days after those already there.
            if(instance.days_exclude == null)
                instance.days_exclude = new List<long>();
            while (true)
            {
                // A return of -1 means end of stream. Here it is the only normal exit from the
                // loop.
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // Single-byte keys cover field numbers 1 to 15. Higher field numbers and
                // unexpected wire types fall through to the default branch.
                switch (keyByte)
                {
                    case 8:
                        // The 64-bit varint is truncated to int. A value of -5 written by
                        // Serialize as 18446744073709551611 (ten bytes) comes back as -5, while
                        // values outside int range wrap.
                        instance.cad_host_app_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.cad_id = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        // A null target gets a new ExportParams. Otherwise the nested bytes merge
                        // into the existing object, following ExportParams' own rules.
                        if(instance.export_params == null)
                            instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
                        else
                            ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 40:
                        instance.commit = pb::ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        instance.time_of_day = (long)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.days_of_week = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        // Each key 64 carries one element, so repeated keys accumulate in the
                        // order they appear.
                        instance.days_exclude.Add((long)pb::ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 74:
                        instance.product_ver = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        if(instance.scene_merge_params == null)
                            instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
                        else
                            CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
                        continue;
                    case 90:
                        instance.model_name = pb::ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        // ReadKey finishes decoding a key that may span several bytes. Field
                        // number 0 is not valid on the wire and stops the read.
                        var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        // SkipKey consumes the value according to its wire type, so unknown fields
                        // are passed over and the following keys stay aligned.
                        pb::ProtocolParser.SkipKey(stream, key);
                        // This break leaves only the switch. The while loop goes on to the next
                        // key.
                        break;
                }
            }
            
            return instance;
        }
        
        public static ImportLocalLocation DeserializeLengthDelimited(Stream stream, ImportLocalLocation instance)
        {
            instance.commit = true;
            if(instance.days_exclude == null)
                instance.days_exclude = new List<long>();
            // The varint prefix becomes an absolute end position, which requires a stream with a
            // usable Position. For example, a prefix of 12 read when Position is 40 gives limit
            // 52.
            long limit = (long)pb::ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                // Running out of bytes before the limit means the message is truncated, so this
                // reader throws instead of stopping quietly.
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.cad_host_app_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.cad_id = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        if(instance.export_params == null)
                            instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
                        else
                            ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 40:
                        instance.commit = pb::ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        instance.time_of_day = (long)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.days_of_week = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.days_exclude.Add((long)pb::ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 74:
                        instance.product_ver = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        if(instance.scene_merge_params == null)
                            instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
                        else
                            CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
                        continue;
                    case 90:
                        instance.model_name = pb::ProtocolParser.ReadString(stream);
                        continue;
                    default:
                        var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                        if (key.Field == 0)
                            throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                        pb::ProtocolParser.SkipKey(stream, key);
                        break;
                }
            }
            // A field whose value ran past the limit leaves Position beyond it and is rejected.
            // For example, with limit 52, a string ending at 55 throws here.
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        /// <summary>
        /// Same loop and defaults as DeserializeLengthDelimited, but the end comes from the length
        /// argument rather than from a prefix in the stream.
        /// </summary>
        public static ImportLocalLocation DeserializeLength(Stream stream, int length, ImportLocalLocation instance)
        {
            instance.commit = true;
            if(instance.days_exclude == null)
                instance.days_exclude = new List<long>();
            // For example, a length of 30 with Position at 100 reads keys until position 130.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.cad_host_app_id = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 18:
                        instance.cad_id = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.cad_file_path = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        if(instance.export_params == null)
                            instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
                        else
                            ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                        continue;
                    case 40:
                        instance.commit = pb::ProtocolParser.ReadBool(stream);
                        continue;
                    case 48:
                        instance.time_of_day = (long)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 56:
                        instance.days_of_week = (int)pb::ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 64:
                        instance.days_exclude.Add((long)pb::ProtocolParser.ReadUInt64(stream));
                        continue;
                    case 74:
                        instance.product_ver = pb::ProtocolParser.ReadString(stream);
                        continue;
                    case 82:
                        if(instance.scene_merge_params == null)
                            instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
                        else
                            CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
                        continue;
                    case 90:
                        instance.model_name = pb::ProtocolParser.ReadString(stream);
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
        /// Writes fields in number order. Fields 1, 5, 6 and 7 are always written, even when 0 or
        /// false, while strings and nested messages are skipped when null.
        /// </summary>
        public static void Serialize(Stream stream, ImportLocalLocation instance)
        {
            stream.WriteByte(8);
            // A negative int becomes a sign-extended ulong, so it takes ten varint bytes. The
            // readers' int cast turns it back into the same negative number.
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_host_app_id);
            // Only null is skipped. An empty string is still written, as key 18 followed by a zero
            // length.
            if(instance.cad_id != null)
            {
                stream.WriteByte(18);
                pb::ProtocolParser.WriteString(stream, instance.cad_id);
            }
            if(instance.cad_file_path != null)
            {
                stream.WriteByte(26);
                pb::ProtocolParser.WriteString(stream, instance.cad_file_path);
            }
            if(instance.export_params != null)
            {
                stream.WriteByte(34);
                // The nested message is written to a pooled temporary stream first because its
                // byte length must come before its content. WriteTo then copies the buffered bytes
                // to the output.
                using(var ms = pb::ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    ExportParams.Serialize(ms, instance.export_params);
                    uint msLen = (uint) ms.Length;
                    pb::ProtocolParser.WriteUInt32(stream, msLen);
                    ms.WriteTo(stream);
                }
                
            }
            // Commit is always written, so a false value reaches the reader explicitly and
            // overrides the reader's default of true.
            stream.WriteByte(40);
            pb::ProtocolParser.WriteBool(stream, instance.commit);
            stream.WriteByte(48);
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.time_of_day);
            stream.WriteByte(56);
            pb::ProtocolParser.WriteUInt64(stream, (ulong)instance.days_of_week);
            if(instance.days_exclude != null)
            {
                // Each element gets its own key 64, matching the reader's case 64. An empty list
                // writes nothing for field 8.
                foreach(var elem in instance.days_exclude)
                {
                    stream.WriteByte(64);
                    pb::ProtocolParser.WriteUInt64(stream, (ulong)elem);
                }
            }
            if(instance.product_ver != null)
            {
                stream.WriteByte(74);
                pb::ProtocolParser.WriteString(stream, instance.product_ver);
            }
            if(instance.scene_merge_params != null)
            {
                stream.WriteByte(82);
                using(var ms = pb::ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    CadMergeData.Serialize(ms, instance.scene_merge_params);
                    uint msLen = (uint) ms.Length;
                    pb::ProtocolParser.WriteUInt32(stream, msLen);
                    ms.WriteTo(stream);
                }
                
            }
            if(instance.model_name != null)
            {
                stream.WriteByte(90);
                pb::ProtocolParser.WriteString(stream, instance.model_name);
            }
        }
        
        /// <summary>
        /// ToArray copies the content out before the pooled stream is disposed at the end of the
        /// using block.
        /// </summary>
        public static byte[] SerializeToBytes(ImportLocalLocation instance)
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
