/*
 * Holds the wire fields of a preset and encodes them in protocol buffers format: guid as field 1,
 * Name as field 2 and storage as field 3, all length-delimited. Readers come in three forms, to
 * end of stream, to a length prefix or to a given length, and each ends with AfterDeserialize to
 * rebuild GUID. Serialize starts with BeforeSerialize and writes only non-null fields, so a preset
 * with no GUID, name or storage encodes to zero bytes.
 */
using System;
using System.IO;
using System.Buffers;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;

namespace vim
{
	public partial class LinkPreset 
	{
		/// <summary>
		/// Wire form of GUID; every Serialize and ToJson call rewrites it from GUID.
		/// </summary>
		public string guid { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// Opaque to the serializer; GetLinksExternalUuids decodes it as SavedHeadsLoaded.
		/// </summary>
		public byte[] storage { get; set; }

        public static LinkPreset Deserialize(Stream stream)
        {
            LinkPreset instance = new LinkPreset();
            Deserialize(stream, instance);
            return instance;
        }

        public static LinkPreset DeserializeLengthDelimited(Stream stream)
        {
            LinkPreset instance = new LinkPreset();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static LinkPreset DeserializeLength(Stream stream, int length)
        {
            LinkPreset instance = new LinkPreset();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static LinkPreset Deserialize(byte[] buffer)
        {
            LinkPreset instance = new LinkPreset();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Fills the given instance: present fields overwrite, absent ones keep their values, and
        /// GUID is recomputed from guid afterwards.
        /// </summary>
        public static LinkPreset Deserialize(byte[] buffer, LinkPreset instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static LinkPreset Deserialize(Stream stream, LinkPreset instance)
        {
            while(true)
            {
                // Reads until end of stream, so the buffer must hold exactly one preset. Tag bytes
                // 10, 18 and 26 are fields 1, 2 and 3 with the length-delimited wire type.
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                switch(keyByte)
                {
                    case 10:
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.storage = ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        // Other keys are decoded in full and skipped, except field 0, which only a
                        // misaligned stream produces.
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            instance.AfterDeserialize();
            return instance;
        }

        public static LinkPreset DeserializeLengthDelimited(Stream stream, LinkPreset instance)
        {
            // The end offset is the varint prefix plus the Position after it. Example: a prefix of
            // 20 whose varint ends at position 1 stops reading at 21.
            long length = ProtocolParser.ReadUInt32(stream);
            length += stream.Position;
            while(stream.Position < length)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch(keyByte)
                {
                    case 10:
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.storage = ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            // Catches a field that ran past the prefix bound.
            if(stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            instance.AfterDeserialize();
            return instance;
        }

        public static LinkPreset DeserializeLength(Stream stream, int length, LinkPreset instance)
        {
            // The caller supplies the length, and no prefix is read.
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch(keyByte)
                {
                    case 10:
                        instance.guid = ProtocolParser.ReadString(stream);
                        continue;
                    case 18:
                        instance.Name = ProtocolParser.ReadString(stream);
                        continue;
                    case 26:
                        instance.storage = ProtocolParser.ReadBytes(stream);
                        continue;
                    default:
                        Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch (key.Field)
                        {
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                        ProtocolParser.SkipKey(stream, key);
                        continue;
                }
            }
            if(stream.Position != limit)
                throw new System.InvalidOperationException("Read past max limit");
            instance.AfterDeserialize();
            return instance;
        }

        public static void Serialize(Stream stream, LinkPreset instance)
        {
            // Must come first so guid mirrors GUID; a guid set by hand is replaced.
            instance.BeforeSerialize();
            if(instance.guid != null)
            {
                stream.WriteByte(10);
                ProtocolParser.WriteString(stream, instance.guid);
            }
            if(instance.Name != null)
            {
                stream.WriteByte(18);
                ProtocolParser.WriteString(stream, instance.Name);
            }
            if(instance.storage != null)
            {
                stream.WriteByte(26);
                ProtocolParser.WriteBytes(stream, instance.storage);
            }
        }

        public static byte[] SerializeToBytes(LinkPreset instance)
        {
            // ToArray copies the data out before the pooled stream is disposed.
            using(var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	}
}
