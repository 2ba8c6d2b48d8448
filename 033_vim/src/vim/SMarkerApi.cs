/*
 * Encodes and decodes one protocol buffers message that carries a code, an integer result, model
 * and file names, lists of clash tests and markers, three clash options and one standalone marker.
 * The Code enum gives several names to the same few numbers, so differently named codes share one
 * wire value. Each read mode resets code to Unknown, makes sure both lists exist and then runs the
 * same key switch. The open-ended mode stops at the stream's end, while the two framed modes stop
 * at a byte limit and fail on overrun. Serialize always writes code, result, both flags and the
 * scale, and writes strings, list items and marker only when they are present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public class SMarkerApi
    {
        /// <summary>
        /// Success is 0 and Failed is -1, the same numbers as RET_OK and RET_ERROR; the other
        /// negative values are further failure kinds.
        /// </summary>
        public enum ResultStatus
        {
            Failed = -1,
            Success = 0,
            Aborted = 1,
            Cancelled = 2,
            Revit_OperationIsNotAllowed = -101,
        }

        /// <summary>
        /// An alias shares its target's number and only the number goes on the wire, so a sender
        /// using one name and a receiver comparing against another still match. For a shared value,
        /// Enum.ToString returns one of the names with no guaranteed choice, so compare values, not
        /// names.
        /// </summary>
        public enum Code
        {
            Unknown = 0,
            OnViewActivated = 1,
            OnDocumentOpened = 2,
            /// <summary>The MicroStation plug-in's name: a model made active is announced as opened.</summary>
            OnDocumentActivate = OnDocumentOpened,
            /// <summary>The Tekla plug-in's name: the open model's file is announced as opened.</summary>
            EVVIREL_DIRECT_API_PIPE_set_file = OnDocumentOpened,
            OnDocumentClosed = 3,
            OnDocumentRenamed = 4,
            ClashesGetPreview = 5,
            ClashesGet = 6,
            ClashesUpdate = 7,
            // The Navisworks plug-in's names: the replies and the hub's requests of the clash passes,
            // and the document's path.
            ClashesGetQuick = ClashesGetPreview,
            ClashesGetFull = ClashesGet,
            RpcCheckClashes = ClashesGetPreview,
            RpcGetClashes = ClashesGet,
            RpcUpdateClashes = ClashesUpdate,
            FilePath = OnDocumentRenamed,
            // Names the host bridges use: 021 Archicad tells a document was opened, 009 Vectorworks
            // which file is now the current one.
            DOCUMENT_ACTIVATED = OnDocumentOpened,
            /// <summary>
            /// The one number above ClashesUpdate. A new code needs a number not used yet unless it
            /// is meant to be another alias.
            /// </summary>
            MSG_REVEAL_FILE = 8,
            // The OBJ and point cloud importer's (048) name: its model is opened and ready to export.
            c_Isready = OnDocumentOpened,
            // the AutoCAD plug-in's names (011, 041): the active drawing (or Plant 3D project) is announced as opened
            open_file = OnDocumentOpened, DocumentActive = OnDocumentOpened,
            DOC_OPEN = OnDocumentOpened, DOC_CLOSE = OnDocumentClosed, // the Inventor plug-in's (046) names
            OpenedProject = OnDocumentOpened, // the Rhino plug-in's (051) name
            // the Revit plug-in's (037) names
            DocumentActivated = OnViewActivated, DocumentOpened = OnDocumentOpened, DocumentClosed = OnDocumentClosed, DocumentRenamed = OnDocumentRenamed,
        }
        /// <summary>
        /// Plain int constants with the same numbers as ResultStatus.Success and Failed, so result
        /// can be compared with them without a cast.
        /// </summary>
        public const int RET_OK = 0;
        public const int RET_ERROR = -1;
        
        /// <summary>
        /// Field 1, a varint. A number that Code does not name still decodes and is kept as its raw
        /// value.
        /// </summary>
        public Code code { get; set; }
        
        /// <summary>
        /// Field 2. A negative value is sent as 64-bit two's complement and takes ten varint bytes.
        /// For example, -1 is written as ulong 0xFFFFFFFFFFFFFFFF, and the int cast on reading
        /// turns it back into -1.
        /// </summary>
        public int result { get; set; }
        
        public string model_name { get; set; }
        
        public string file_name { get; set; }
        
        public string file_name_prev { get; set; }
        
        /// <summary>
        /// Field 6, repeated; each item travels in its own length-prefixed frame.
        /// </summary>
        public List<ClashTest> clash_tests { get; set; }
        
        public List<SMarker> markers { get; set; }
        
        public bool clash_import_xml { get; set; }
        
        public bool clash_box_height_as_level { get; set; }
        
        /// <summary>
        /// Field 10 with wire type 5, so it always takes four bytes, under key 85 = (10 &lt;&lt; 3)
        /// | 5.
        /// </summary>
        public float clash_box_scale { get; set; }
        
        /// <summary>
        /// Field 11, one embedded SMarker held apart from the markers list.
        /// </summary>
        public SMarker marker { get; set; }
        
        public static SMarkerApi Deserialize(Stream stream)
        {
            var instance = new SMarkerApi();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static SMarkerApi DeserializeLengthDelimited(Stream stream)
        {
            var instance = new SMarkerApi();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static SMarkerApi DeserializeLength(Stream stream, int length)
        {
            var instance = new SMarkerApi();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static SMarkerApi Deserialize(byte[] buffer)
        {
            var instance = new SMarkerApi();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static SMarkerApi Deserialize(byte[] buffer, SMarkerApi instance)
        {
            using (var ms = new MemoryStream(buffer))
                return Deserialize(ms, instance);
        }
        
        /// <summary>
        /// Only code is reset. Strings, result, flags and scale keep their earlier values when the
        /// input lacks them, and list items are appended to what is already there.
        /// </summary>
        public static SMarkerApi Deserialize(Stream stream, SMarkerApi instance)
        {
            // Without this reset, an input that lacks field 1 would keep a reused instance's old
            // code; with it, an absent code reads as Unknown.
            instance.code = Code.Unknown;
            if(instance.clash_tests == null)
                instance.clash_tests = new List<ClashTest>();
            if(instance.markers == null)
                instance.markers = new List<SMarker>();
            while (true)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                
                // Keys are (field << 3) | wire type. Keys 8 and 16 are fields 1 and 2 as varints,
                // 26 to 58 are fields 3 to 7 length-prefixed, 64 and 72 are fields 8 and 9 as
                // varints, 85 is field 10 as a fixed 32-bit value, and 90 is field 11
                // length-prefixed.
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        // ReadUInt64 consumes the whole varint, including the ten-byte form of a
                        // negative result, before the cast keeps its low 32 bits.
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.model_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.file_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.file_name_prev = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        // Each clash test is read through its own length prefix, so its extent
                        // does not depend on which mode reads this message.
                        instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
                        continue;
                    case 64:
                        instance.clash_import_xml = ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        instance.clash_box_height_as_level = ProtocolParser.ReadBool(stream);
                        continue;
                    case 85:
                        instance.clash_box_scale = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 90:
                        // A repeated field 11 merges into the marker already held rather than
                        // replacing it.
                        if (instance.marker == null)
                            instance.marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.marker);
                        continue;
                    default:
                        // Keys not matched above are decoded here and skipped, including those of
                        // fields 16 and up, which need two bytes.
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
        
        public static SMarkerApi DeserializeLengthDelimited(Stream stream, SMarkerApi instance)
        {
            instance.code = Code.Unknown;
            if(instance.clash_tests == null)
                instance.clash_tests = new List<ClashTest>();
            if(instance.markers == null)
                instance.markers = new List<SMarker>();
            // The prefix is relative to the position just after it. Reading Position needs a
            // stream that supports it.
            long limit = ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.model_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.file_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.file_name_prev = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
                        continue;
                    case 64:
                        instance.clash_import_xml = ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        instance.clash_box_height_as_level = ProtocolParser.ReadBool(stream);
                        continue;
                    case 85:
                        instance.clash_box_scale = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 90:
                        if (instance.marker == null)
                            instance.marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.marker);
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
            
            // Position beyond the limit means a field crossed the end of this frame.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            
            return instance;
        }
        
        public static SMarkerApi DeserializeLength(Stream stream, int length, SMarkerApi instance)
        {
            instance.code = Code.Unknown;
            if(instance.clash_tests == null)
                instance.clash_tests = new List<ClashTest>();
            if(instance.markers == null)
                instance.markers = new List<SMarker>();
            // The limit comes from the caller. A length of 0 reads nothing but still resets code
            // and ensures both lists exist.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if (keyByte == -1)
                    throw new System.IO.EndOfStreamException();
                
                switch (keyByte)
                {
                    case 8:
                        instance.code = (Code)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 16:
                        instance.result = (int)ProtocolParser.ReadUInt64(stream);
                        continue;
                    case 26:
                        instance.model_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 34:
                        instance.file_name = ProtocolParser.ReadString(stream);
                        continue;
                    case 42:
                        instance.file_name_prev = ProtocolParser.ReadString(stream);
                        continue;
                    case 50:
                        instance.clash_tests.Add(ClashTest.DeserializeLengthDelimited(stream));
                        continue;
                    case 58:
                        instance.markers.Add(SMarker.DeserializeLengthDelimited(stream));
                        continue;
                    case 64:
                        instance.clash_import_xml = ProtocolParser.ReadBool(stream);
                        continue;
                    case 72:
                        instance.clash_box_height_as_level = ProtocolParser.ReadBool(stream);
                        continue;
                    case 85:
                        instance.clash_box_scale = ProtocolParser.ReadFloat(stream);
                        continue;
                    case 90:
                        if (instance.marker == null)
                            instance.marker = SMarker.DeserializeLengthDelimited(stream);
                        else
                            SMarker.DeserializeLengthDelimited(stream, instance.marker);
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
        
        public static void Serialize(Stream stream, SMarkerApi instance)
        {
            // code and result are written even when zero, so every encoding begins with at least
            // the bytes 8, 0, 16, 0.
            stream.WriteByte(8);
            ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
            
            stream.WriteByte(16);
            // Casting a negative int to ulong sign-extends it, which produces the ten-byte varint
            // and the round trip described at result.
            ProtocolParser.WriteUInt64(stream, (ulong)instance.result);
            
            if (instance.model_name != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteString(stream, instance.model_name);
            }
            
            if (instance.file_name != null)
            {
                stream.WriteByte(34);
                ProtocolParser.WriteString(stream, instance.file_name);
            }
            
            if (instance.file_name_prev != null)
            {
                stream.WriteByte(42);
                ProtocolParser.WriteString(stream, instance.file_name_prev);
            }
            
            // Items are written in list order. An empty or null list writes nothing, and reading
            // produces an empty list in both cases.
            if (instance.clash_tests != null)
            {
                foreach (var clash_tests in instance.clash_tests)
                {
                    stream.WriteByte(50);
                    // Each item goes through a pooled scratch stream so its length is known before
                    // the prefix is written.
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        ClashTest.Serialize(ms, clash_tests);
                        uint len = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, len);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            if (instance.markers != null)
            {
                foreach (var markers in instance.markers)
                {
                    stream.WriteByte(58);
                    using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SMarker.Serialize(ms, markers);
                        uint len = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, len);
                        ms.WriteTo(stream);
                    }
                }
            }
            
            // Both flags are written whether they are true or false, so each costs a key byte plus
            // one value byte.
            stream.WriteByte(64);
            ProtocolParser.WriteBool(stream, instance.clash_import_xml);
            
            stream.WriteByte(72);
            ProtocolParser.WriteBool(stream, instance.clash_box_height_as_level);
            
            // The scale always goes out as key 85 and four bytes, even when it is 0.
            stream.WriteByte(85);
            ProtocolParser.WriteFloat(stream, instance.clash_box_scale);
            
            var marker = instance.marker;
            if (marker != null)
            {
                // The standalone marker comes last. The readers here switch on each key, so they
                // do not depend on this order.
                stream.WriteByte(90);
                using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    SMarker.Serialize(ms, marker);
                    uint len = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, len);
                    ms.WriteTo(stream);
                }
            }
        }
        
        /// <summary>
        /// Returns a copy taken before the pooled stream is disposed; the bytes always include code
        /// and result.
        /// </summary>
        public static byte[] SerializeToBytes(SMarkerApi instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
    }
    
}
