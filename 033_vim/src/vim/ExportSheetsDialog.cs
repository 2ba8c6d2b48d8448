        /*
         * Carries a nested ExportParams message, an optional string and three boolean flags, and
         * converts them to and from protocol buffers bytes. Parsing enters through the byte-array
         * or stream overloads, which reach one of three loops that differ only in their stopping
         * rule: end of stream, a varint length prefix, or a length the caller gives. The nested
         * message is merged into an existing ExportParams when the instance already has one, and
         * replaced otherwise. Serialize writes the nested message with a length prefix computed
         * from a pooled buffer, skips a null string, and always writes the three flags.
         */
        #pragma warning disable CS1591

        #pragma warning disable 0162, 0219, 1591

        #region Designer generated code

        using pb = global::SilentOrbit.ProtocolBuffers;
        using scg = global::System.Collections.Generic;

        namespace vim
        {

            public class ExportSheetsDialog
            {
                /// <summary>
                /// Field 1, a length-delimited nested message. Null means absent, and a null value
                /// is not written.
                /// </summary>
                public global::vim.ExportParams export_params { get; set; }
                /// <summary>
                /// Field 2. A null value is not written.
                /// </summary>
                public string avatarUrl { get; set; }
                /// <summary>
                /// Fields 3 to 5 are varint bools and are written even when false.
                /// </summary>
                public bool is_online { get; set; }
                public bool is_prev { get; set; }
                public bool is_cancel { get; set; }

                /// <summary>
                /// Reads to end of stream, so the stream must hold exactly this one message.
                /// </summary>
                public static ExportSheetsDialog Deserialize(global::System.IO.Stream stream)
                {
                    var instance = new ExportSheetsDialog();
                    Deserialize(stream, instance);
                    return instance;
                }

                public static ExportSheetsDialog DeserializeLengthDelimited(global::System.IO.Stream stream)
                {
                    var instance = new ExportSheetsDialog();
                    DeserializeLengthDelimited(stream, instance);
                    return instance;
                }

                public static ExportSheetsDialog DeserializeLength(global::System.IO.Stream stream, int length)
                {
                    var instance = new ExportSheetsDialog();
                    DeserializeLength(stream, length, instance);
                    return instance;
                }

                public static ExportSheetsDialog Deserialize(byte[] buffer)
                {
                    var instance = new ExportSheetsDialog();
                    using(var ms = new global::System.IO.MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }

                /// <summary>
                /// Merges into an existing instance. An existing export_params is updated in place
                /// rather than replaced.
                /// </summary>
                public static ExportSheetsDialog Deserialize(byte[] buffer, ExportSheetsDialog instance)
                {
                    using(var ms = new global::System.IO.MemoryStream(buffer))
                        Deserialize(ms, instance);
                    return instance;
                }

                public static ExportSheetsDialog Deserialize(global::System.IO.Stream stream, ExportSheetsDialog instance)
                {
                    // There is no length bound: the loop ends only at end of stream, where -1
                    // between fields is the normal finish.
                    while (true)
                    {
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            break;

                        switch (keyByte)
                        {
                            // Key 10 is field 1 with wire type 2.
                            case 10:
                                // Repeated occurrences of field 1 merge into the same object, as
                                // protobuf specifies for embedded messages. A fresh object is made
                                // only when none exists.
                                if(instance.export_params == null)
                                    instance.export_params = global::vim.ExportParams.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                                continue;
                            case 18:
                                instance.avatarUrl = pb::ProtocolParser.ReadString(stream);
                                continue;
                            // Key 24 is 3 << 3 | 0, meaning field 3 as a varint; 32 and 40 follow
                            // the same pattern for fields 4 and 5.
                            case 24:
                                instance.is_online = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            case 32:
                                instance.is_prev = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            case 40:
                                instance.is_cancel = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            // Unknown fields, and known fields sent with an unexpected wire type,
                            // are decoded from their full varint key and then skipped.
                            default:
                                var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                pb::ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    }

                    return instance;
                }

                public static ExportSheetsDialog DeserializeLengthDelimited(global::System.IO.Stream stream, ExportSheetsDialog instance)
                {
                    // The varint body length is turned into an absolute end offset, which needs a
                    // stream whose Position can be read.
                    long limit = pb::ProtocolParser.ReadUInt32(stream);
                    limit += stream.Position;
                    // Stops on reaching the limit. A nested ExportParams reads its own prefix and
                    // sets its own limit inside this one.
                    while (stream.Position < limit)
                    { 
                        int keyByte = stream.ReadByte();
                        // Reaching end of stream before the limit means the message was cut short.
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();

                        switch (keyByte)
                        {
                            case 10:
                                if(instance.export_params == null)
                                    instance.export_params = global::vim.ExportParams.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                                continue;
                            case 18:
                                instance.avatarUrl = pb::ProtocolParser.ReadString(stream);
                                continue;
                            case 24:
                                instance.is_online = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            case 32:
                                instance.is_prev = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            case 40:
                                instance.is_cancel = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            default:
                                var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                pb::ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    
                    }
                    
                    // If a field read crossed the limit, Position is past it and the message is
                    // rejected.
                    if (stream.Position != limit)
                        throw new global::System.InvalidOperationException("Read past max limit");

                    return instance;
                }

                public static ExportSheetsDialog DeserializeLength(global::System.IO.Stream stream, int length, ExportSheetsDialog instance)
                {
                    // Works like the length-delimited reader, with the length passed in. For
                    // example, Position 100 and length 20 give a limit of 120.
                    long limit = stream.Position + length;
                    while(stream.Position < limit)
                    { 
                        int keyByte = stream.ReadByte();
                        if (keyByte == -1)
                            throw new global::System.IO.EndOfStreamException();

                        switch (keyByte)
                        {
                            case 10:
                                if(instance.export_params == null)
                                    instance.export_params = global::vim.ExportParams.DeserializeLengthDelimited(stream);
                                else
                                    global::vim.ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
                                continue;
                            case 18:
                                instance.avatarUrl = pb::ProtocolParser.ReadString(stream);
                                continue;
                            case 24:
                                instance.is_online = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            case 32:
                                instance.is_prev = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            case 40:
                                instance.is_cancel = pb::ProtocolParser.ReadBool(stream);
                                continue;
                            default:
                                var key = pb::ProtocolParser.ReadKey((byte)keyByte, stream);
                                if (key.Field == 0)
                                    throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                                pb::ProtocolParser.SkipKey(stream, key);
                                continue;
                        }
                    
                    }
                    
                    // The same overrun check as in the length-delimited reader.
                    if (stream.Position != limit)
                        throw new global::System.InvalidOperationException("Read past max limit");

                    return instance;
                }
                
                /// <summary>
                /// Writes the fields in ascending number. The readers do not depend on that order,
                /// because they dispatch on each key.
                /// </summary>
                public static void Serialize(global::System.IO.Stream stream, ExportSheetsDialog instance)
                {
                    if(instance.export_params != null)
                    {
                        stream.WriteByte(10);
                        // The nested message is serialized into a pooled buffer first, because its
                        // length must be written before it.
                        using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                        {
                            global::vim.ExportParams.Serialize(ms, instance.export_params);
                            // The length is cast to uint, so the prefix is written as a 32-bit
                            // varint.
                            uint length = (uint)ms.Length;
                            pb::ProtocolParser.WriteUInt32(stream, length);
                            ms.WriteTo(stream);
                        }
                    }
                    
                    if(instance.avatarUrl != null)
                    {
                        stream.WriteByte(18);
                        pb::ProtocolParser.WriteString(stream, instance.avatarUrl);
                    }
                    
                    // The flags have no presence check and are always emitted. A default instance
                    // therefore still serializes to six bytes: three keys and three zero values.
                    stream.WriteByte(24);
                    pb::ProtocolParser.WriteBool(stream, instance.is_online);
                    
                    stream.WriteByte(32);
                    pb::ProtocolParser.WriteBool(stream, instance.is_prev);
                    
                    stream.WriteByte(40);
                    pb::ProtocolParser.WriteBool(stream, instance.is_cancel);
                }
                
                /// <summary>
                /// Copies the pooled stream's contents into a new array before the stream is
                /// disposed.
                /// </summary>
                public static byte[] SerializeToBytes(ExportSheetsDialog instance)
                {
                    using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        global::vim.ExportSheetsDialog.Serialize(ms, instance);
                        return ms.ToArray();
                    }
                }
            }
            
        }

        #endregion
        
        #pragma warning restore CS1591, CS0612, CS3021
