/*
 * Reads and writes a protobuf message made of three repeated fields: Tests as field 1, Groups as
 * field 2 and Clashes as field 3. Each element is a nested, length-prefixed message that its own
 * wrapper type encodes and decodes. The byte-array and single-argument overloads create or wrap a
 * stream and forward to one of three stream readers, which differ only in where they stop: at end
 * of stream, at a varint length prefix read first, or at a length the caller gives. Reading
 * appends to whatever lists the instance already holds, so decoding into a reused instance merges
 * rather than replaces.
 */
#pragma warning disable CS0612, CS3021, IDE1006

#region Designer generated code

using System.Collections.Generic;

namespace Evvirel.Clashes {
    public class AppendDataToExportArgs {
        public static AppendDataToExportArgs Deserialize(System.IO.Stream stream) {
            var instance = new AppendDataToExportArgs();
            // Uses the reader that consumes until ReadByte reports end of stream, so the stream
            // must contain this message and nothing after it.
            Deserialize(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// Expects a varint byte count before the fields, which is the form in which this message
        /// appears when nested inside another one.
        /// </summary>
        public static AppendDataToExportArgs DeserializeLengthDelimited(System.IO.Stream stream) {
            var instance = new AppendDataToExportArgs();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }
        
        /// <summary>
        /// The caller supplies the body length, so no length prefix is read from the stream.
        /// </summary>
        public static AppendDataToExportArgs DeserializeLength(System.IO.Stream stream, int length) {
            var instance = new AppendDataToExportArgs();
            DeserializeLength(stream, length, instance);
            return instance;
        }
        
        public static AppendDataToExportArgs Deserialize(byte[] buffer) {
            var instance = new AppendDataToExportArgs();
            // The MemoryStream wraps the whole buffer and is disposed once reading ends; the
            // returned instance keeps no reference to it.
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        /// <summary>
        /// Fills the passed instance instead of a new one, so lists it already holds are extended
        /// rather than cleared.
        /// </summary>
        public static AppendDataToExportArgs Deserialize(byte[] buffer, AppendDataToExportArgs instance) {
            using (var ms = new System.IO.MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }
        
        public static AppendDataToExportArgs Deserialize(System.IO.Stream stream, AppendDataToExportArgs instance) {
            // Lists are created only when null, so existing elements stay and new ones are added
            // after them; an empty message still yields three empty lists, never null.
            if (instance.Tests == null)
                instance.Tests = new List<SClashesTestWrapper>();
            if (instance.Groups == null)
                instance.Groups = new List<SGroupWrapper>();
            if (instance.Clashes == null)
                instance.Clashes = new List<SClashWrapper>();
            while (true)
            {
                // Every field begins with a key, and ReadByte returning -1 here is the only normal
                // way out of this loop, so a clean end must fall on a field boundary.
                var keyByte = stream.ReadByte();
                if (keyByte == -1)
                    break;
                // Handles one-byte keys directly: 10, 18 and 26 are fields 1, 2 and 3 with wire
                // type 2 (length-delimited), since a key is field number times 8 plus wire type,
                // for example 3*8+2=26.
                switch (keyByte)
                {
                    case 10:
                        // Each occurrence of field 1 adds one element, and the nested reader
                        // consumes that element's own length prefix.
                        instance.Tests.Add(SClashesTestWrapper.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        instance.Groups.Add(SGroupWrapper.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.Clashes.Add(SClashWrapper.DeserializeLengthDelimited(stream));
                        continue;
                }
                // Any byte not matched above, whether another field, another wire type or the
                // first byte of a longer key, is decoded into a full key here, starting from the
                // byte already read.
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    // Field number 0 is not valid in protobuf, so getting it means the stream is
                    // misaligned or corrupt.
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                // Unknown fields are skipped rather than rejected, so input that carries extra
                // fields still decodes.
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            return instance;
        }
        
        public static AppendDataToExportArgs DeserializeLengthDelimited(System.IO.Stream stream, AppendDataToExportArgs instance) {
            if (instance.Tests == null)
                instance.Tests = new List<SClashesTestWrapper>();
            if (instance.Groups == null)
                instance.Groups = new List<SGroupWrapper>();
            if (instance.Clashes == null)
                instance.Clashes = new List<SClashWrapper>();
            // The prefix counts body bytes after the prefix itself; for example, a prefix of 40
            // whose last byte ends at position 7 gives a limit of 47, which requires a stream
            // whose Position can be read.
            long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
            limit += stream.Position;
            while (stream.Position < limit)
            {
                var keyByte = stream.ReadByte();
                // Inside the limit, end of stream means the body was cut short, so this throws
                // instead of returning a partial message.
                if (keyByte == -1) throw new System.IO.EndOfStreamException();
                switch (keyByte)
                {
                    case 10:
                        instance.Tests.Add(SClashesTestWrapper.DeserializeLengthDelimited(stream));
                        continue;
                    case 18:
                        instance.Groups.Add(SGroupWrapper.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.Clashes.Add(SClashWrapper.DeserializeLengthDelimited(stream));
                        continue;
                }
                var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                switch (key.Field)
                {
                    case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                }
                SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
            }
            // A nested read or a skip that crosses the limit leaves Position beyond it; the loop
            // then exits, and this check turns that overrun into an error.
            if (stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }
        
        public static AppendDataToExportArgs DeserializeLength(System.IO.Stream stream, int length, AppendDataToExportArgs instance) {
            if (instance.Tests == null)
                instance.Tests = new List<SClashesTestWrapper>();
            if (instance.Groups == null)
                instance.Groups = new List<SGroupWrapper>();
            if (instance.Clashes == null)
                instance.Clashes = new List<SClashWrapper>();
            // The limit comes from the caller's length; for example, length 12 at position 30
            // stops reading at 42.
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
                    case 18:
                        instance.Groups.Add(SGroupWrapper.DeserializeLengthDelimited(stream));
                        continue;
                    case 26:
                        instance.Clashes.Add(SClashWrapper.DeserializeLengthDelimited(stream));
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
        
        /// <summary>
        /// Null lists and empty lists both write nothing, so after a round trip both come back as
        /// empty lists.
        /// </summary>
        public static void Serialize(System.IO.Stream stream, AppendDataToExportArgs instance) {
            if (instance.Tests != null)
            {
                foreach (var tmpItem in instance.Tests)
                {
                    stream.WriteByte(10);
                    // Each element is encoded into a pooled temporary stream first, because its
                    // length prefix must go out before its bytes and is only known after encoding.
                    using (var msTmp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SClashesTestWrapper.Serialize(msTmp, tmpItem);
                        // The byte count is cast to uint and written as a varint, giving tag,
                        // length and body on the wire, in that order.
                        uint SClashesTestWrapperSize = (uint)msTmp.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SClashesTestWrapperSize);
                        msTmp.WriteTo(stream);
                    }
                }
            }
            if (instance.Groups != null)
            {
                foreach (var tmpItem in instance.Groups)
                {
                    stream.WriteByte(18);
                    using (var msTmp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SGroupWrapper.Serialize(msTmp, tmpItem);
                        uint SGroupWrapperSize = (uint)msTmp.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SGroupWrapperSize);
                        msTmp.WriteTo(stream);
                    }
                }
            }
            // Clashes are written last; the readers accept fields in any order, so the order only
            // affects the exact bytes produced.
            if (instance.Clashes != null)
            {
                foreach (var tmpItem in instance.Clashes)
                {
                    stream.WriteByte(26);
                    using (var msTmp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        SClashWrapper.Serialize(msTmp, tmpItem);
                        uint SClashWrapperSize = (uint)msTmp.Length;
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, SClashWrapperSize);
                        msTmp.WriteTo(stream);
                    }
                }
            }
        }
        
        /// <summary>
        /// ToArray copies the encoded bytes out before the pooled stream is disposed at the end of
        /// the using block.
        /// </summary>
        public static byte[] SerializeToBytes(AppendDataToExportArgs instance) {
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// All three lists are null after construction until a reader or the caller sets them;
        /// Serialize accepts null.
        /// </summary>
        public List<SClashesTestWrapper> Tests { get; set; }
        public List<SGroupWrapper> Groups { get; set; }
        public List<SClashWrapper> Clashes { get; set; }

        public AppendDataToExportArgs() {
        }
    }
}

#endregion
