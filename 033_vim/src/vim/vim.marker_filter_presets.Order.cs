/*
 * Converts an ordered list of marker filter preset entries to and from the protocol buffers wire
 * format, with a Base64 text wrapper on top. Each entry is an `Item` that holds a GUID and an
 * integer order value. The outer message stores items as repeated field 1, and each item is
 * written behind its own length prefix. The `Item` class keeps a `System.Guid` and its string form
 * in step: `BeforeSerialize` copies the Guid into the string, and `AfterDeserialize` parses the
 * string back into the Guid.
 */
namespace vim
{
	public class MarkerFilterPresetsOrder
	{
		/// <summary>
		/// Serializes to bytes and then encodes them as Base64. An instance whose `Items` is null
		/// or empty produces no bytes, so the result is an empty string.
		/// </summary>
		public string ToBase64String()
			=> System.Convert.ToBase64String(SerializeToBytes(this));

		/// <summary>
		/// Returns null for null or empty input and for any decode or parse failure, so callers
		/// cannot tell a malformed string from an empty one. An empty order encodes to "", and
		/// decoding "" gives null rather than an empty instance.
		/// </summary>
		public static MarkerFilterPresetsOrder FromBase64String(string base64String)
		{
			try
			{
				if (string.IsNullOrEmpty(base64String))
					return null;
				return Deserialize(System.Convert.FromBase64String(base64String));
			}
			catch (System.Exception ex)
			{
				// Both Base64 format errors and stream parse errors reach this handler. The
				// message is logged and the exception is swallowed.
				amazon.lib.Log.Write("Error parsing MarkerFilterPresetsOrder : {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Holds the repeated field 1. Deserializing into an existing instance appends to this list
		/// and never clears it.
		/// </summary>
		public System.Collections.Generic.List<MarkerFilterPresetsOrder.Item> Items { get; set;}
	
		public static MarkerFilterPresetsOrder Deserialize(System.IO.Stream stream)
		{
			MarkerFilterPresetsOrder instance = new MarkerFilterPresetsOrder();
			Deserialize(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Expects a varint byte count in front of the message, as used when the message is
		/// embedded inside another.
		/// </summary>
		public static MarkerFilterPresetsOrder DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MarkerFilterPresetsOrder instance = new MarkerFilterPresetsOrder();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		/// <summary>
		/// Takes the byte count from the caller instead of reading a prefix from the stream.
		/// </summary>
		public static MarkerFilterPresetsOrder DeserializeLength(System.IO.Stream stream, int length)
		{
			MarkerFilterPresetsOrder instance = new MarkerFilterPresetsOrder();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MarkerFilterPresetsOrder Deserialize(byte[] buffer)
		{
			MarkerFilterPresetsOrder instance = new MarkerFilterPresetsOrder();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Merges the buffer into the given instance: decoded items are appended to any items it
		/// already holds.
		/// </summary>
		public static MarkerFilterPresetsOrder Deserialize(byte[] buffer, MarkerFilterPresetsOrder instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
	
	
		/// <summary>
		/// Reads fields until the stream ends, so the stream must contain exactly one message and
		/// nothing after it.
		/// </summary>
		public static MarkerFilterPresetsOrder Deserialize(System.IO.Stream stream, MarkerFilterPresetsOrder instance)
		{

			// Created only when missing, so an instance that already has items keeps them and
			// gains the new ones.
			if(instance.Items == null)
				instance.Items = new System.Collections.Generic.List<MarkerFilterPresetsOrder.Item>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				// End of stream is the only normal way out of this unbounded loop.
				if (keyByte == -1)
				{
					break;
				}
				SilentOrbit.ProtocolBuffers.Key key;
				switch (keyByte)
				{
						
					// Key byte 10 is field 1 with wire type 2 (length-delimited), so each item
					// carries its own length prefix and is read by the item's length-delimited
					// reader.
					case 10:
						instance.Items.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
						continue;
						
					
						
					default:
						 // Any other key is decoded starting from the byte already read.
						 // Single-byte keys other than 10 and multi-byte keys both take this path.
						 key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							// Field number 0 is not valid in protocol buffers, so it signals a
							// corrupt or misaligned stream.
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						// Skip unknown field
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
						
					
					
				}
				
			}
		

			
			return instance;
		}


		
		public static MarkerFilterPresetsOrder DeserializeLengthDelimited(System.IO.Stream stream, MarkerFilterPresetsOrder instance)
		{
			if(instance.Items == null)
				instance.Items = new System.Collections.Generic.List<MarkerFilterPresetsOrder.Item>();
			// The prefix is a byte count relative to the current position. For example, a prefix
			// of 40 read at position 2 gives a limit of 42. Reading this limit requires a stream
			// that reports `Position`.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stops only at the exact limit. Overshooting means an item or a skipped field ran
				// past the message boundary, which is an error.
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");

				int keyByte = stream.ReadByte();
				// Unlike the unbounded reader, end of stream here is an error because the declared
				// length was not reached.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				SilentOrbit.ProtocolBuffers.Key key;
				switch (keyByte)
				{
						
					case 10:
						instance.Items.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
						continue;
						
					
						
					default:
						 key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						// Skip unknown field
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
				
			}
		

			
			return instance;
		}


		
		public static MarkerFilterPresetsOrder DeserializeLength(System.IO.Stream stream, int length, MarkerFilterPresetsOrder instance)
		{
			if(instance.Items == null)
				instance.Items = new System.Collections.Generic.List<MarkerFilterPresetsOrder.Item>();
			// Same bounded loop as the length-delimited reader, but the limit comes from the
			// caller-supplied length.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
					if (stream.Position == limit)
						break;
					else
						throw new System.InvalidOperationException("Read past max limit");

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				SilentOrbit.ProtocolBuffers.Key key;
				switch (keyByte)
				{
						
					case 10:
						instance.Items.Add(MarkerFilterPresetsOrder.Item.DeserializeLengthDelimited(stream));
						continue;
						
					
						
					default:
						 key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						// Skip unknown field
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
				
			}
		

			
			return instance;
		}



		/// <summary>
		/// Writes nothing when `Items` is null. There is no count field: items follow one another,
		/// each tagged 0x0a with a length prefix.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, MarkerFilterPresetsOrder instance)
		{
			if(instance.Items != null)
			{
				foreach (var element in instance.Items)
				{
					stream.WriteByte(0xa);
                    // Each item is first written to a pooled buffer so that its length is known
                    // before the prefix is written. For example, a 36-character guid with Order 3
                    // encodes as 0x0a, 0x24, 36 bytes, 0x10, 0x03, which is 40 bytes. The outer
                    // stream then gets 0x0a, 0x28, and those 40 bytes.
                    using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                    {
                        MarkerFilterPresetsOrder.Item.Serialize(ms, element);
                        SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
                        ms.WriteTo(stream);
                    }
				}
			}
		}
		
		
		/// <summary>
		/// `ToArray` copies the contents out before the pooled stream is disposed and returned.
		/// </summary>
		public static byte[] SerializeToBytes(MarkerFilterPresetsOrder instance)
		{
            using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
		}

        /// <summary>
        /// Only `guid` and `Order` go on the wire. `GUID` is derived from `guid` after reading and
        /// copied into it before writing.
        /// </summary>
        public class Item
        {

            /// <summary>
            /// An empty Guid does not overwrite the string, so a `guid` string set directly is
            /// still serialized when `GUID` is empty.
            /// </summary>
            public void update_guid()
            {
                if(GUID != System.Guid.Empty)
                    guid = GUID.ToString();
            }

            /// <summary>
            /// A null, empty or unparsable string all map to `Guid.Empty`. Parse errors are
            /// swallowed.
            /// </summary>
            public void update_GUID()
            {
                if(string.IsNullOrEmpty(guid))
                {
                    GUID = System.Guid.Empty;
                }
                else
                {
                    try
                    {
                        GUID = new System.Guid(guid);
                    }
                    catch
                    {
                        GUID = System.Guid.Empty;
                    }
                }
            }

            public void BeforeSerialize()
            {
                update_guid();
            }

            public void AfterDeserialize()
            {
                update_GUID();
            }

            /// <summary>
            /// Plain field, not part of the wire format; it is refreshed from `guid` whenever an
            /// item is deserialized.
            /// </summary>
            public System.Guid GUID;
            public string guid {get; set;}
            public int Order {get; set;}
        
            public static Item Deserialize(System.IO.Stream stream)
            {
                Item instance = new Item();
                Deserialize(stream, instance);
                return instance;
            }
            
            public static Item DeserializeLengthDelimited(System.IO.Stream stream)
            {
                Item instance = new Item();
                DeserializeLengthDelimited(stream, instance);
                return instance;
            }
            
            public static Item DeserializeLength(System.IO.Stream stream, int length)
            {
                Item instance = new Item();
                DeserializeLength(stream, length, instance);
                return instance;
            }
            
            public static Item Deserialize(byte[] buffer)
            {
                Item instance = new Item();
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }
            
            public static Item Deserialize(byte[] buffer, Item instance)
            {
                using (var ms = new System.IO.MemoryStream(buffer))
                    Deserialize(ms, instance);
                return instance;
            }
        
        
            /// <summary>
            /// Fields missing from the stream keep their previous values on a reused instance. A
            /// repeated field 1 or 2 overwrites the earlier one, so the last occurrence wins.
            /// </summary>
            public static Item Deserialize(System.IO.Stream stream, Item instance)
            {
                while (true)
                {
                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                    {
                        break;
                    }
                    switch (keyByte)
                    {
                        // Key 10 is field 1, wire type 2: a length-prefixed string.
                        case 10:
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        // Key 16 is field 2, wire type 0: a varint.
                        case 16:
                            // Pairs with the writer's cast to ulong. For example, -1 is written as
                            // 0xFFFFFFFFFFFFFFFF (a 10-byte varint), and the cast back to int
                            // yields -1 again.
                            instance.Order = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;

                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            // Skip unknown field
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                // Runs after all fields are read, so `GUID` reflects the final `guid` value.
                instance.AfterDeserialize();

                return instance;
            }
    
    
            public static Item DeserializeLengthDelimited(System.IO.Stream stream, Item instance)
            {
                // The nested item's own length prefix is consumed here, which is why the outer
                // reader can hand over the stream right after the 0x0a key.
                long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
                limit += stream.Position;
                while (true)
                {
                    if (stream.Position >= limit)
                        if (stream.Position == limit)
                            break;
                        else
                            throw new System.InvalidOperationException("Read past max limit");

                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.Order = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;

                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            // Skip unknown field
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                // Runs only when the exact limit is reached; every error path throws before this
                // point.
                instance.AfterDeserialize();

                return instance;
            }
    
    
            public static Item DeserializeLength(System.IO.Stream stream, int length, Item instance)
            {
    
                long limit = stream.Position + length;
                while (true)
                {
                    if (stream.Position >= limit)
                        if (stream.Position == limit)
                            break;
                        else
                            throw new System.InvalidOperationException("Read past max limit");

                    int keyByte = stream.ReadByte();
                    if (keyByte == -1)
                        throw new System.IO.EndOfStreamException();
                    switch (keyByte)
                    {
                        case 10:
                            instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
                            continue;
                        case 16:
                            instance.Order = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
                            continue;

                        default:
                            var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
                            switch (key.Field)
                            {
                                case 0:
                                    throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
                            }
                            // Skip unknown field
                            SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
                            break;
                    }
                }
                instance.AfterDeserialize();

                return instance;
            }
    
    
            /// <summary>
            /// `BeforeSerialize` runs first so that a non-empty `GUID` replaces `guid` before it is
            /// written.
            /// </summary>
            public static void Serialize(System.IO.Stream stream, Item instance)
            {
                instance.BeforeSerialize();
                // A null string omits field 1 entirely. An empty string is still written as a
                // zero-length field.
                if (instance.guid != null)
                {
                    stream.WriteByte(0xa);
                    SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.guid);
                }
                // `Order` is always written, even when zero, which emits the two bytes 0x10 0x00.
                // Negative values take ten bytes because the int is sign-extended to 64 bits.
                stream.WriteByte(0x10);
                SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Order);
            }
            
            
            /// <summary>
            /// Gives the item's bare field bytes, with no length prefix and no outer 0x0a tag.
            /// </summary>
            public static byte[] SerializeToBytes(Item instance)
            {
                using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
                {
                    Serialize(ms, instance);
                    return ms.ToArray();
                }
            }
        }
	}
	
}
