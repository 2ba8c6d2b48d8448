/*
 * Converts three value types nested in SMarker (CustomStatus, CustomWorkflow and CustomType) to
 * and from the protocol buffer wire format, using SilentOrbit's ProtocolParser. Each type keeps
 * its identifiers as System.Guid values and exposes byte[] properties that convert through
 * ralveto.Utils; the wire readers and writers use only those byte views. Every Deserialize
 * overload that returns a new instance starts from a default struct and delegates to a ref
 * overload. The ref overload reads one key byte at a time, hands known keys to field setters and
 * skips unknown fields, so fields missing from the input keep whatever value the instance already
 * held. The ref readers stop at one of three points: the end of the stream, a length prefix read
 * from the stream, or a length given by the caller.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
        public partial struct CustomStatus
        {
           /// <summary>
           /// Byte-array view of GUID, carried as wire field 1. The getter converts GUID with
           /// ralveto.Utils.toBytes on every access, and the setter replaces GUID with
           /// ralveto.Utils.fromBytes of the given array, so the struct holds only the Guid and no
           /// byte array of its own.
           /// </summary>
           public byte[] guid
           {
               get{ return ralveto.Utils.toBytes(GUID); }
               set{ GUID = ralveto.Utils.fromBytes(value); }
           }

            /// <summary>
            /// Wire field 5, a varint. A negative value is written as a sign-extended 64-bit varint
            /// and cast back to int on read, so it round-trips unchanged.
            /// </summary>
            public int textColor { get; set; }

            /// <summary>
            /// Wire field 6, a varint, encoded the same way as textColor.
            /// </summary>
            public int backgroundColor { get; set; }

            /// <summary>
            /// Wire field 7, a varint boolean.
            /// </summary>
            public bool isStandard { get; set; }

            /// <summary>
            /// Wire field 8, a varint boolean.
            /// </summary>
            public bool isDeleted { get; set; }

            /// <summary>
            /// Reads until the stream ends. It starts from a default instance, so any field absent
            /// from the input stays at its default value.
            /// </summary>
            public static CustomStatus Deserialize(Stream stream)
            {
                CustomStatus instance = new CustomStatus();
                Deserialize(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// Expects the stream to begin with a length prefix. The ref overload of the same name
            /// enforces that bound.
            /// </summary>
            public static CustomStatus DeserializeLengthDelimited(Stream stream)
            {
                CustomStatus instance = new CustomStatus();
                DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// Parses exactly length bytes from the current position. A length of 0 returns a
            /// default instance without reading anything.
            /// </summary>
            public static CustomStatus DeserializeLength(Stream stream, int length)
            {
                CustomStatus instance = new CustomStatus();
                DeserializeLength(stream, length, ref instance);
                return instance;
            }

            /// <summary>
            /// Wraps the whole buffer in a MemoryStream, so the end of the buffer ends the message.
            /// The stream is disposed before the parsed struct is returned.
            /// </summary>
            public static CustomStatus Deserialize(byte[] buffer)
            {
                CustomStatus instance = new CustomStatus();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// Merges the buffer into the caller's instance: fields present in the buffer overwrite
            /// its values and all others keep their current values. The returned struct and the ref
            /// parameter hold the same result.
            /// </summary>
            public static CustomStatus Deserialize(byte[] buffer, ref CustomStatus instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// Core reader for unbounded input. Each key byte is (field number &lt;&lt; 3) | wire
            /// type, so 10 is field 1 length-delimited and 32 is field 4 varint. Keys for field
            /// numbers up to 15 fit in a single byte, which is why one ReadByte is enough to match
            /// every known field.
            /// </summary>
            public static CustomStatus Deserialize(Stream stream, ref CustomStatus instance)
            {
                while (true)
                {
                    // A result of -1 means the stream has ended. In this overload that is the
                    // normal stop, not an error.
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        // Assigning through guid turns the bytes back into GUID by way of
                        // ralveto.Utils.fromBytes.
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;

                        // The 64-bit varint is cast to int, keeping only its low 32 bits. For
                        // example, -1 written by Serialize arrives as 0xFFFFFFFFFFFFFFFF and casts
                        // back to -1.
                        case 32:
                            instance.category = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 40:
                            instance.textColor = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 48:
                            instance.backgroundColor = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 56:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 64:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;

                        // Any unmatched byte starts a key that ReadKey decodes together with the
                        // byte already read. A known field sent with an unexpected wire type also
                        // lands here: field 4 sent as key 34 is skipped rather than read as
                        // category.
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                // Field number 0 is never valid in protocol buffers, so it is
                                // reported as a corrupt stream instead of being skipped.
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                                default:
                                    // Every other unknown field is passed over by SkipKey, so
                                    // extra fields in the input do not break this reader.
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }


                return instance;
            }

            /// <summary>
            /// Reads a length prefix, then parses fields until Position reaches the end of the
            /// message. The stream must report Position.
            /// </summary>
            public static CustomStatus DeserializeLengthDelimited(Stream stream, ref CustomStatus instance)
            {
                long length = (long)ProtocolParser.ReadUInt32(stream);
                // Turns the relative length into an absolute end position. For example, a prefix
                // of 20 that finishes at Position 5 gives an end of 25.
                length += stream.Position;
                while (stream.Position < length)
                {
                    int keyByte = stream.ReadByte();
                    // Unlike the unbounded reader, running out of bytes before the declared end is
                    // an error here.
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;

                        case 32:
                            instance.category = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 40:
                            instance.textColor = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 48:
                            instance.backgroundColor = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 56:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 64:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;

                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }
                // The loop exits as soon as Position reaches or passes the end. Passing it means
                // the last value ran beyond the declared length, which throws rather than
                // returning normally.
                if (stream.Position != length)
                    throw new InvalidOperationException("Read past max limit");

                return instance;
            }

            /// <summary>
            /// Same bounded loop as the length-prefixed reader, but no prefix is consumed and the
            /// caller supplies the byte count.
            /// </summary>
            public static CustomStatus DeserializeLength(Stream stream, int length, ref CustomStatus instance)
            {
                // The end is measured from the current Position. With Position 100 and length 12,
                // parsing stops at 112.
                long endPosition = stream.Position + length;
                while (stream.Position < endPosition)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;
                            
                        case 32:
                            instance.category = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 40:
                            instance.textColor = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 48:
                            instance.backgroundColor = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 56:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 64:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;

                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }
                // An overshoot past endPosition means a field straddled the boundary given by the
                // caller.
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");

                return instance;
            }


            /// <summary>
            /// Writes fields in ascending field order with no length prefix. The output reads back
            /// with the stream or byte[] Deserialize overloads, or with DeserializeLength given its
            /// size. DeserializeLengthDelimited would take the first key byte as the length.
            /// </summary>
            public static void Serialize(Stream stream, CustomStatus instance)
            {
                // Reference fields are written only when non-null. guid is recomputed from GUID
                // through ralveto.Utils.toBytes on each access here.
                if (instance.guid != null)
                {
                    stream.WriteByte(10);
                    ProtocolParser.WriteBytes(stream, instance.guid);
                }

                if (instance.name != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteString(stream, instance.name);
                }

                if (instance.description != null)
                {
                    stream.WriteByte(26);
                    ProtocolParser.WriteString(stream, instance.description);
                }

                // Numeric and boolean fields are written unconditionally, even when zero or false,
                // so the output always contains keys 32, 40, 48, 56 and 64.
                stream.WriteByte(32);
                // Casting a negative int to ulong sign-extends it, which yields a 10-byte varint.
                // The readers' (int) cast restores the original value.
                ProtocolParser.WriteUInt64(stream, (ulong)instance.category);

                stream.WriteByte(40);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.textColor);

                stream.WriteByte(48);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.backgroundColor);

                stream.WriteByte(56);
                ProtocolParser.WriteBool(stream, instance.isStandard);

                stream.WriteByte(64);
                ProtocolParser.WriteBool(stream, instance.isDeleted);
            }

            /// <summary>
            /// Serializes into a stream taken from ProtocolParser.RecyclableMemoryStreamManager and
            /// returns its contents as an array before the using block disposes the stream.
            /// </summary>
            public static byte[] SerializeToBytes(CustomStatus instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        
        }

        /// <summary>
        /// Workflow record with a name, a description, an ordered list of status identifiers kept
        /// as strings, two flags, and two more Guids, ResolvedClashStatusUuid and
        /// ReappearedClashStatusUuid. It follows the same read and write pattern as CustomStatus,
        /// but with its own field numbering.
        /// </summary>
        public struct CustomWorkflow
        {
            /// <summary>
            /// Byte view of GUID as wire field 1, converted through ralveto.Utils on every get and
            /// set.
            /// </summary>
            public byte[] guid
            {
                get{ return ralveto.Utils.toBytes(GUID); }
                set{ GUID = ralveto.Utils.fromBytes(value); }
            }

            public System.Guid GUID;

            public string name { get; set; }

            public string description { get; set; }

            /// <summary>
            /// Repeated wire field 4. Each entry is written as its own key 34 followed by a string,
            /// and readers append entries in order, so order and duplicates are both preserved.
            /// </summary>
            public List<string> statuses_guids { get; set; }

            /// <summary>
            /// Wire field 5 here, not field 7 as in CustomStatus.
            /// </summary>
            public bool isStandard { get; set; }

            /// <summary>
            /// Wire field 6.
            /// </summary>
            public bool isDeleted { get; set; }


            /// <summary>
            /// Byte view of ResolvedClashStatusUuid, carried as wire field 7 (length-delimited).
            /// </summary>
            public byte[] resolvedClashStatusUuid
            {
                get{ return ralveto.Utils.toBytes(ResolvedClashStatusUuid); }
                set{ ResolvedClashStatusUuid = ralveto.Utils.fromBytes(value); }
            }

            public System.Guid ResolvedClashStatusUuid;


            /// <summary>
            /// Byte view of ReappearedClashStatusUuid, carried as wire field 8 (length-delimited).
            /// </summary>
            public byte[] reappearedClashStatusUuid
            {
                get{ return ralveto.Utils.toBytes(ReappearedClashStatusUuid); }
                set{ ReappearedClashStatusUuid = ralveto.Utils.fromBytes(value); }
            }

            public System.Guid ReappearedClashStatusUuid;




            /// <summary>
            /// Starts from a default instance, whose null list the ref overload replaces before
            /// parsing.
            /// </summary>
            public static CustomWorkflow Deserialize(Stream stream)
            {
                CustomWorkflow instance = new CustomWorkflow();
                Deserialize(stream, ref instance);
                return instance;
            }

            public static CustomWorkflow DeserializeLengthDelimited(Stream stream)
            {
                CustomWorkflow instance = new CustomWorkflow();
                DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            public static CustomWorkflow DeserializeLength(Stream stream, int length)
            {
                CustomWorkflow instance = new CustomWorkflow();
                DeserializeLength(stream, length, ref instance);
                return instance;
            }

            /// <summary>
            /// Parses the whole buffer as one message, ending at the end of the buffer.
            /// </summary>
            public static CustomWorkflow Deserialize(byte[] buffer)
            {
                CustomWorkflow instance = new CustomWorkflow();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// Merges the buffer into an existing instance. Any entries already in statuses_guids
            /// are kept, and new ones are added after them.
            /// </summary>
            public static CustomWorkflow Deserialize(byte[] buffer, ref CustomWorkflow instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// A null list is replaced with an empty one so key 34 can append. An existing list is
            /// reused, so parsing twice into the same instance collects the entries from both
            /// inputs.
            /// </summary>
            public static CustomWorkflow Deserialize(Stream stream, ref CustomWorkflow instance)
            {
                if(instance.statuses_guids == null)
                instance.statuses_guids = new  List<string>();
                
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;

                        // Each occurrence of field 4 adds one string. Nothing is replaced.
                        case 34:
                            instance.statuses_guids.Add(ProtocolParser.ReadString(stream));
                            break;

                        case 40:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 48:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;

                        // Field 7 goes through the converting property into
                        // ResolvedClashStatusUuid.
                        case 58:
                            instance.resolvedClashStatusUuid = ProtocolParser.ReadBytes(stream);
                            break;

                        // Field 8 goes through the converting property into
                        // ReappearedClashStatusUuid.
                        case 66:
                            instance.reappearedClashStatusUuid = ProtocolParser.ReadBytes(stream);
                            break;

                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }


                return instance;
            }

            /// <summary>
            /// The list is prepared before the length prefix is read, so even a zero-length message
            /// leaves a non-null, empty list.
            /// </summary>
            public static CustomWorkflow DeserializeLengthDelimited(Stream stream, ref CustomWorkflow instance)
            {
                if(instance.statuses_guids == null)
                instance.statuses_guids = new  List<string>();
                
                // The prefix plus the current Position gives the absolute end of the message, as
                // in the CustomStatus reader.
                long length = (long)ProtocolParser.ReadUInt32(stream);
                length += stream.Position;
                while (stream.Position < length)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;

                        case 34:
                            instance.statuses_guids.Add(ProtocolParser.ReadString(stream));
                            break;

                        case 40:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 48:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;

                        case 58:
                            instance.resolvedClashStatusUuid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 66:
                            instance.reappearedClashStatusUuid = ProtocolParser.ReadBytes(stream);
                            break;

                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }
                // Ending beyond the declared length means a field ran past the message boundary.
                if (stream.Position != length)
                    throw new InvalidOperationException("Read past max limit");

                return instance;
            }

            /// <summary>
            /// Bounded by a caller-given length. The list setup still happens when length is 0, so
            /// the result always has a non-null list.
            /// </summary>
            public static CustomWorkflow DeserializeLength(Stream stream, int length, ref CustomWorkflow instance)
            {
                if(instance.statuses_guids == null)
                instance.statuses_guids = new  List<string>();
                
                long endPosition = stream.Position + length;
                while (stream.Position < endPosition)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        case 26:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;
                            
                        case 34:
                            instance.statuses_guids.Add(ProtocolParser.ReadString(stream));
                            break;

                        case 40:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 48:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;

                        case 58:
                            instance.resolvedClashStatusUuid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 66:
                            instance.reappearedClashStatusUuid = ProtocolParser.ReadBytes(stream);
                            break;

                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }
                // An overshoot means the last field did not end on the caller's boundary.
                if (stream.Position != endPosition)
                    throw new InvalidOperationException("Read past max limit");

                return instance;
            }


            /// <summary>
            /// Writes keys 10 through 66 in field order. Only isStandard and isDeleted are always
            /// present; every other field is written only when non-null.
            /// </summary>
            public static void Serialize(Stream stream, CustomWorkflow instance)
            {
                if (instance.guid != null)
                {
                    stream.WriteByte(10);
                    ProtocolParser.WriteBytes(stream, instance.guid);
                }

                if (instance.name != null)
                {
                    stream.WriteByte(18);
                    ProtocolParser.WriteString(stream, instance.name);
                }

                if (instance.description != null)
                {
                    stream.WriteByte(26);
                    ProtocolParser.WriteString(stream, instance.description);
                }

                // A null list writes nothing, just like an empty list, and every reader returns an
                // empty list in both cases.
                if (instance.statuses_guids != null)
                    foreach (var i in instance.statuses_guids)
                    {
                        stream.WriteByte(34);
                        ProtocolParser.WriteString(stream, i);
                    }

                stream.WriteByte(40);
                ProtocolParser.WriteBool(stream, instance.isStandard);

                stream.WriteByte(48);
                ProtocolParser.WriteBool(stream, instance.isDeleted);

                // The two status Guids come after the booleans to keep fields 7 and 8 in ascending
                // order.
                if (instance.resolvedClashStatusUuid != null)
                {
                    stream.WriteByte(58);
                    ProtocolParser.WriteBytes(stream, instance.resolvedClashStatusUuid);
                }

                if (instance.reappearedClashStatusUuid != null)
                {
                    stream.WriteByte(66);
                    ProtocolParser.WriteBytes(stream, instance.reappearedClashStatusUuid);
                }

            }

            /// <summary>
            /// Same pooled-stream pattern as CustomStatus.SerializeToBytes.
            /// </summary>
            public static byte[] SerializeToBytes(CustomWorkflow instance)
            {
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }

        public partial struct CustomType
        {

            /// <summary>
            /// Byte view of GUID as wire field 1, converted through ralveto.Utils on every access.
            /// </summary>
            public byte[] guid
            {
                get{ return ralveto.Utils.toBytes(GUID); }
                set{ GUID = ralveto.Utils.fromBytes(value); }
            }

            public System.Guid GUID;

            public string name { get; set; }

            /// <summary>
            /// Wire field 3, a varint cast to int.
            /// </summary>
            public int icon { get; set; }

            /// <summary>
            /// Wire field 4, a varint cast to int.
            /// </summary>
            public int iconColor { get; set; }

            /// <summary>
            /// Wire field 5 here (key 42), unlike CustomStatus, where description is field 3.
            /// </summary>
            public string description { get; set; }

            /// <summary>
            /// Wire field 6, a varint boolean. isStandard and isDeleted follow as fields 7 and 8.
            /// </summary>
            public bool isDefault { get; set; }

            public bool isStandard { get; set; }

            public bool isDeleted { get; set; }

            /// <summary>
            /// Stored Guid behind workflow_guid. Only the byte property is used on the wire, as
            /// field 9.
            /// </summary>
            public System.Guid workflowGUID;
            /// <summary>
            /// Converts to and from workflowGUID through ralveto.Utils on every get and set.
            /// </summary>
            public byte[] workflow_guid
            {
                get{ return ralveto.Utils.toBytes(workflowGUID); }
                set{ workflowGUID = ralveto.Utils.fromBytes(value); }
            }


            /// <summary>
            /// Reads until the stream ends, starting from a default instance.
            /// </summary>
            public static CustomType Deserialize(Stream stream)
            {
                CustomType instance = new CustomType();
                Deserialize(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// Delegates to a ref overload of the same name, which takes a length prefix from the
            /// stream.
            /// </summary>
            public static CustomType DeserializeLengthDelimited(Stream stream)
            {
                CustomType instance = new CustomType();
                DeserializeLengthDelimited(stream, ref instance);
                return instance;
            }

            /// <summary>
            /// Delegates to a ref overload that parses exactly length bytes from the current
            /// position.
            /// </summary>
            public static CustomType DeserializeLength(Stream stream, int length)
            {
                CustomType instance = new CustomType();
                DeserializeLength(stream, length, ref instance);
                return instance;
            }

            /// <summary>
            /// Parses the whole buffer as one message, ending at the end of the buffer.
            /// </summary>
            public static CustomType Deserialize(byte[] buffer)
            {
                CustomType instance = new CustomType();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// Merges the buffer into the caller's instance and leaves fields missing from the
            /// buffer unchanged.
            /// </summary>
            public static CustomType Deserialize(byte[] buffer, ref CustomType instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, ref instance);
                return instance;
            }

            /// <summary>
            /// Unbounded reader for CustomType. Key 74 (field 9, length-delimited) is the highest
            /// key here and still fits in one byte.
            /// </summary>
            public static CustomType Deserialize(Stream stream, ref CustomType instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        break;

                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadBytes(stream);
                            break;

                        case 18:
                            instance.name = ProtocolParser.ReadString(stream);
                            break;

                        // Key 24 is field 3 as a varint. The cast keeps the low 32 bits.
                        case 24:
                            instance.icon = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 32:
                            instance.iconColor = (int)ProtocolParser.ReadUInt64(stream);
                            break;

                        case 42:
                            instance.description = ProtocolParser.ReadString(stream);
                            break;

                        case 48:
                            instance.isDefault = ProtocolParser.ReadBool(stream);
                            break;

                        case 56:
                            instance.isStandard = ProtocolParser.ReadBool(stream);
                            break;

                        case 64:
                            instance.isDeleted = ProtocolParser.ReadBool(stream);
                            break;
                        // Field 9 goes through workflow_guid into workflowGUID.
                        case 74:
                            instance.workflow_guid = ProtocolParser.ReadBytes(stream);
                            break;

                        // Unknown keys are decoded and skipped as in the other readers, and field
                        // 0 still throws.
                        default:
                            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new IOException("Invalid field id: 0, something went wrong in the stream");

                                default:
                                    ProtocolParser.SkipKey(stream, key);
                                    break;
                            }
                            break;
                    }
                }


                return instance;
            }
        }
	}
}
