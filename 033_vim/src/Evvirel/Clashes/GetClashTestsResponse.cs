/*
 * Reads and writes a message whose only field is a repeated list of clash-test wrappers, stored as
 * field 1 with each element length-prefixed. The byte-array and single-argument overloads create
 * or wrap a stream and forward to three readers that stop at end of stream, at a length prefix
 * read first, or at a length the caller gives. Each reader appends to the instance's existing
 * list, and Serialize writes one tagged, length-prefixed entry per element.
 */
#pragma warning disable CS0612, CS3021, IDE1006

#region Designer generated code

using System.Collections.Generic;

namespace Evvirel.Clashes {
    public class GetClashTestsResponse {
        public static GetClashTestsResponse Deserialize(System.IO.Stream stream) {
            var instance = new GetClashTestsResponse();
            Deserialize(stream, instance);
            return instance;
        }
        
        public static GetClashTestsResponse DeserializeLengthDelimited(System.IO.Stream stream) {
            var instance = new GetClashTestsResponse();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        public static GetClashTestsResponse DeserializeLength(System.IO.Stream stream, int length) {
            var instance = new GetClashTestsResponse();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static GetClashTestsResponse Deserialize(byte[] buffer) {
            var instance = new GetClashTestsResponse();
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static GetClashTestsResponse Deserialize(byte[] buffer, GetClashTestsResponse instance) {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static GetClashTestsResponse Deserialize(System.IO.Stream stream, GetClashTestsResponse instance) {
            // The list is created only when null, so elements already in a reused instance are
            // kept and decoded ones follow; an empty message gives an empty list.
            if (instance.Tests == null)
                instance.Tests = new List<SClashesTestWrapper>();
            while (true)
            {
                // End of stream between fields is the normal exit; it cannot be told apart from
                // truncation at a field boundary.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                switch (keyByte)
                {
                    // Key 10 is field 1 with wire type 2 (length-delimited), since 1*8+2=10.
                    case 10:
                        // Each occurrence adds exactly one element, and the wrapper reads its own
                        // length prefix.
                        instance.Tests.Add(SClashesTestWrapper.DeserializeLengthDelimited(stream));
                        continue;
                }
                // Other fields, other wire types and keys longer than one byte are decoded into a
                // full key, starting from the byte already read.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    // Field 0 never occurs in valid protobuf, so the stream must be corrupt or
                    // misaligned.
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                // Unknown fields are skipped so that input with extra fields still decodes.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        
        public static GetClashTestsResponse DeserializeLengthDelimited(System.IO.Stream stream, GetClashTestsResponse instance) {
            if (instance.Tests == null)
                instance.Tests = new List<SClashesTestWrapper>();
            // The prefix counts bytes after itself, so the limit is the position just past the
            // prefix plus that count; this needs a stream with a readable Position.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // End of stream inside the limit means the message was truncated, so this throws
                // rather than returning a partial list.
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Tests.Add(SClashesTestWrapper.DeserializeLengthDelimited(stream));
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // An element that extends past the limit pushes Position beyond it, and this check
            // rejects the message.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static GetClashTestsResponse DeserializeLength(System.IO.Stream stream, int length, GetClashTestsResponse instance) {
            if (instance.Tests == null)
                instance.Tests = new List<SClashesTestWrapper>();
            // The limit comes from the caller's length; for example, length 100 at position 20
            // stops at 120.
            long limit = stream.Position + length;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Tests.Add(SClashesTestWrapper.DeserializeLengthDelimited(stream));
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static void Serialize(System.IO.Stream stream, GetClashTestsResponse instance) {
            // A null list and an empty list both write nothing and both decode back to an empty
            // list.
            if (instance.Tests != null)
            {
                foreach (var tmpItem in instance.Tests)
                {
                    stream.WriteByte(10);
                    // The element is encoded into a pooled temporary stream because its byte count
                    // must be written before its body.
                    using (var msTmp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SClashesTestWrapper.Serialize(msTmp, tmpItem);
                        // The count is cast to uint and written as a varint, followed by the
                        // copied body.
                        uint SClashesTestWrapperSize = (uint)msTmp.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SClashesTestWrapperSize);
                        msTmp.WriteTo(stream);
                    }
                }
            }
        }
        
        /// <summary>
        /// ToArray copies the bytes out before the pooled stream is disposed.
        /// </summary>
        public static byte[] SerializeToBytes(GetClashTestsResponse instance) {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Null after construction until a reader or the caller sets it; Serialize accepts null.
        /// </summary>
        public List<SClashesTestWrapper> Tests { get; set; }

        public GetClashTestsResponse() {
        }
    }
}

#endregion
