/*
 * Encodes and decodes a list of ordered items in the protocol buffers wire format through the
 * SilentOrbit ProtocolParser. Each Item holds its identifier twice: GUID for code and the string
 * guid on the wire. BeforeSerialize rebuilds the string from GUID before writing, and
 * AfterDeserialize parses it back after reading. The outer message holds only repeated field 1.
 * Each element is written with a length prefix and read back through
 * Item.DeserializeLengthDelimited. Both types read in three modes: to end of stream, to a length
 * prefix read from the stream, or to a length the caller gives, and unknown fields are skipped
 * rather than rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Buffers;
using SilentOrbit.ProtocolBuffers;
using Microsoft.IO;

namespace vim
{
	public partial class FavoriteAttribOrder 
	{
        public partial class Item 
		{
			/// <summary>
			/// Typed copy of guid. The serializer reads and writes only guid, so update_guid and
			/// update_GUID keep the two in step, and Guid.Empty stands for no identifier.
			/// </summary>
			public Guid GUID { get; internal set; }

			/// <summary>
			/// Guid.Empty maps to null, so Serialize then omits field 1 entirely.
			/// </summary>
			public void update_guid()
			{
				if(GUID != Guid.Empty)
					guid = GUID.ToString();
				else
					guid = null;
            }

			/// <summary>
			/// Text that Guid can't parse is swallowed and yields Guid.Empty, so a bad identifier
			/// never stops deserialization.
			/// </summary>
			public void update_GUID()
			{
				if(String.IsNullOrEmpty(guid))
				{
					GUID = Guid.Empty;
				}
				else
                {
                    try
                    {
					    GUID = new Guid(guid);
                    }
                    catch
                    {
                        GUID = Guid.Empty;
                    }
                }
            }

            /// <summary>
            /// Serialize calls this first, so any value set directly on guid is overwritten from
            /// GUID before writing.
            /// </summary>
            public void BeforeSerialize()
			{
				update_guid();
			}

			/// <summary>
			/// Every Deserialize variant calls this after the last field is read, so GUID reflects
			/// the final guid even when field 1 appears more than once and the last one wins.
			/// </summary>
			public void AfterDeserialize()
			{
				update_GUID();
			}
			public string guid { get; set; }
			/// <summary>
			/// Sent as a field 2 varint. A negative value is widened to a ten-byte varint on write
			/// and cut back by the int cast on read, so -1 round-trips as -1.
			/// </summary>
			public int Order { get; set; }

            /// <summary>
            /// These wrappers each allocate a fresh Item and fill it through the matching overload
            /// that takes an instance.
            /// </summary>
            public static Item Deserialize(Stream stream)
            {
                Item instance = new Item();
                Deserialize(stream, instance);
                return instance;
            }

            public static Item DeserializeLengthDelimited(Stream stream)
            {
                Item instance = new Item();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }

            public static Item DeserializeLength(Stream stream, int length)
            {
                Item instance = new Item();
                DeserializeLength(stream, length, instance);
                return instance;
            }

            public static Item Deserialize(byte[] buffer)
            {
                Item instance = new Item();
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Fills an existing instance: fields found in the buffer overwrite its values, and
            /// fields that are absent keep what it had.
            /// </summary>
            public static Item Deserialize(byte[] buffer, Item instance)
            {
                using (var ms = new MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }

            /// <summary>
            /// Reads until ReadByte returns -1, so the stream must hold exactly one Item and
            /// nothing after it; a second message that follows would merge its fields into this
            /// one.
            /// </summary>
            public static Item Deserialize(Stream stream, Item instance)
            {
                while(true)
                {
                    // Key bytes are matched raw as a fast path. Under the protobuf key encoding
                    // (field << 3 | wire type), 10 is field 1 length-delimited and 16 is field 2
                    // varint.
                    int keyByte = stream.ReadByte();
                    if(keyByte == -1)
                        break;
                    switch(keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.Order = (int)ProtocolParser.ReadUInt64(stream);
                            continue;
                        default:
                            // Any other byte starts a general key, which ReadKey may extend over
                            // further bytes. Field 0 never occurs in valid protobuf, so it signals
                            // a misaligned stream; other unknown fields are skipped so data from
                            // newer writers stays readable.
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

            /// <summary>
            /// The leading varint gives the body length, and adding the current Position turns it
            /// into an absolute end offset, so the stream must support Position. Example: a prefix
            /// of 7 whose varint ends at position 4 gives an end of 11.
            /// </summary>
            public static Item DeserializeLengthDelimited(Stream stream, Item instance)
            {
                long length = ProtocolParser.ReadUInt32(stream);
                length += stream.Position;
                while(stream.Position < length)
                {
                    int keyByte = stream.ReadByte();
                    // Inside the length bound, end of stream means the data is truncated, unlike
                    // the unbounded Deserialize, where -1 is the normal stop.
                    if(keyByte == -1)
                        throw new EndOfStreamException();
                    switch(keyByte)
                    {
                        case 10:
                            instance.guid = ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.Order = (int)ProtocolParser.ReadUInt64(stream);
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
                // A field whose value runs past the end leaves Position beyond length, and this
                // overlap is reported rather than accepting bytes that belong to the next message.
                if(stream.Position != length)
                    throw new System.InvalidOperationException("Read past max limit");
                instance.AfterDeserialize();
                return instance;
            }

            /// <summary>
            /// Same bound check as DeserializeLengthDelimited, but the caller supplies the length
            /// and no prefix is read.
            /// </summary>
            public static Item DeserializeLength(Stream stream, int length, Item instance)
            {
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
                        case 16:
                            instance.Order = (int)ProtocolParser.ReadUInt64(stream);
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

            /// <summary>
            /// Order is always written, even when it is zero, while guid is written only when
            /// BeforeSerialize left it non-null. A null instance fails at BeforeSerialize with a
            /// NullReferenceException.
            /// </summary>
            public static void Serialize(Stream stream, Item instance)
            {
                instance.BeforeSerialize();
                if(instance.guid != null)
                {
                    stream.WriteByte(10);
                    ProtocolParser.WriteString(stream, instance.guid);
                }
                stream.WriteByte(16);
                ProtocolParser.WriteUInt64(stream, (ulong)instance.Order);
            }

            /// <summary>
            /// ToArray copies the bytes out before the pooled stream is disposed and returned to
            /// its manager.
            /// </summary>
            public static byte[] SerializeToBytes(Item instance)
            {
                using(var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
		}

		/// <summary>
		/// Null after construction. The Deserialize overloads create an empty list when needed and
		/// append to any existing one, and Serialize treats null as no items.
		/// </summary>
		public List<Item> Items { get; set; }

        public static FavoriteAttribOrder Deserialize(Stream stream)
        {
            FavoriteAttribOrder instance = new FavoriteAttribOrder();
            Deserialize(stream, instance);
            return instance;
        }

        public static FavoriteAttribOrder DeserializeLengthDelimited(Stream stream)
        {
            FavoriteAttribOrder instance = new FavoriteAttribOrder();
            DeserializeLengthDelimited(stream, instance);
            return instance;
        }

        public static FavoriteAttribOrder DeserializeLength(Stream stream, int length)
        {
            FavoriteAttribOrder instance = new FavoriteAttribOrder();
            DeserializeLength(stream, length, instance);
            return instance;
        }

        public static FavoriteAttribOrder Deserialize(byte[] buffer)
        {
            FavoriteAttribOrder instance = new FavoriteAttribOrder();
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        /// <summary>
        /// Because items are appended, reusing an instance whose list is already filled keeps the
        /// old items ahead of the decoded ones.
        /// </summary>
        public static FavoriteAttribOrder Deserialize(byte[] buffer, FavoriteAttribOrder instance)
        {
            using (var ms = new MemoryStream(buffer))
                Deserialize(ms, instance);
            return instance;
        }

        public static FavoriteAttribOrder Deserialize(Stream stream, FavoriteAttribOrder instance)
        {
			// Creating the list up front means a decoded message with no items yields an empty
			// list, not null.
			if(instance.Items == null)
				instance.Items = new List<Item>();
            while(true)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    break;
                switch(keyByte)
                {
                    case 10:
                        // Each element is nested with its own length prefix, so the item reader
                        // stops at its boundary and this loop goes on to the next key.
                        instance.Items.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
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
            return instance;
        }

        public static FavoriteAttribOrder DeserializeLengthDelimited(Stream stream, FavoriteAttribOrder instance)
        {
			if(instance.Items == null)
				instance.Items = new List<Item>();
            // Same absolute end offset as in the Item version. Each nested item prefix must end
            // within this bound, which is checked again after the loop.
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
                        instance.Items.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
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
            if(stream.Position != length)
                throw new System.InvalidOperationException("Read past max limit");
            return instance;
        }

        public static FavoriteAttribOrder DeserializeLength(Stream stream, int length, FavoriteAttribOrder instance)
        {
			if(instance.Items == null)
				instance.Items = new List<Item>();
            long limit = stream.Position + length;
            while(stream.Position < limit)
            {
                int keyByte = stream.ReadByte();
                if(keyByte == -1)
                    throw new EndOfStreamException();
                switch(keyByte)
                {
                    case 10:
                        instance.Items.Add(FavoriteAttribOrder.Item.DeserializeLengthDelimited(stream));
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
            return instance;
        }

        public static void Serialize(Stream stream, FavoriteAttribOrder instance)
        {
			// A null Items writes nothing, giving a zero-byte message, which decodes back to an
			// empty list rather than null.
			if(instance.Items != null)
			{
				foreach(var element in instance.Items)
				{
					stream.WriteByte(10);
					// Each item goes to a pooled scratch stream first, because its byte length
					// must be written as a prefix before the body. Example: an item holding only
					// Order 5 encodes to two bytes, giving 10, 2, 16, 5 on the outer stream.
					using(var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						FavoriteAttribOrder.Item.Serialize(ms, element);
						var Item__size = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, Item__size);
						// WriteTo copies the whole buffered body, whatever the scratch stream's
						// current position.
						ms.WriteTo(stream);
					}
				}
			}
        }

        /// <summary>
        /// Same pooled-copy pattern as Item.SerializeToBytes.
        /// </summary>
        public static byte[] SerializeToBytes(FavoriteAttribOrder instance)
        {
            using(var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	}
}
