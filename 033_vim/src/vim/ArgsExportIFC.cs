/*
 * Holds the arguments and results of an IFC export and converts them to and from protocol buffer
 * bytes. Fields 1 to 10 each use a fixed one-byte key. Strings and the nested UserInfo and
 * ArrayStates messages are length-delimited, while res, ifc_type and is_federated are varints. The
 * three parsing loops share the same field switch and differ only in their stopping rule; each
 * first makes sure hiddenObjects exists so repeated entries can be appended. Serialize writes each
 * nested message into a pooled scratch stream to learn its length, then copies it out after a
 * length prefix.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class ArgsExportIFC 
	{
		public string project_path { get; set; }
		public string ifc_path { get; set; }
		/// <summary>
		/// This is repeated field 3. Every occurrence on the wire appends one entry, and reading
		/// into a reused instance adds to the existing list rather than replacing it.
		/// </summary>
		public List<ArrayStates> hiddenObjects { get; set; }
		
		/// <summary>
		/// Sent as an unsigned varint. A negative value such as -1 is cast to 2^64-1, written as
		/// ten bytes, and truncates back to -1 when read.
		/// </summary>
		public int res { get; set; }
		public string error_message { get; set; }
		public string user_message { get; set; }
		/// <summary>
		/// Kept as a plain int, so the code does not restrict it to the IFCType values and sends
		/// any number unchanged.
		/// </summary>
		public int ifc_type { get; set; }
		public UserInfo user_info { get; set; }
		public string revision_uuid { get; set; }
		public bool is_federated { get; set; }

        /// <summary>
        /// The values are not contiguous, and 2 has no name.
        /// </summary>
        public enum IFCType{
            None  = 0,
            IFC4  = 1,
            IFC2x3 = 3,
        }
			
		public static ArgsExportIFC Deserialize(Stream stream)
		{
			var instance = new ArgsExportIFC();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static ArgsExportIFC DeserializeLengthDelimited(Stream stream)
		{
			ArgsExportIFC instance = new ArgsExportIFC();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static ArgsExportIFC DeserializeLength(Stream stream, int length)
		{
			ArgsExportIFC instance = new ArgsExportIFC();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		
		public static ArgsExportIFC Deserialize(byte[] buffer)
		{
			var instance = new ArgsExportIFC();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Merges into an existing instance: scalars present in the buffer overwrite the old ones,
		/// hiddenObjects grows, and user_info is merged field by field.
		/// </summary>
		public static ArgsExportIFC Deserialize(byte[] buffer, ArgsExportIFC instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		
		/// <summary>
		/// Parses until the stream ends, so it suits a whole buffer rather than a message embedded
		/// in other data.
		/// </summary>
		public static ArgsExportIFC Deserialize(Stream stream, ArgsExportIFC instance)
		{
			// The list must exist before the loop because key 26 adds to it directly, so a null
			// left by the setter is replaced here.
			if (instance.hiddenObjects == null)
				instance.hiddenObjects = new List<ArrayStates>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				
				switch (keyByte)
				{
					case 10:
						instance.project_path = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.ifc_path = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						// Each ArrayStates entry carries its own varint length prefix, which its
						// DeserializeLengthDelimited consumes and checks.
						instance.hiddenObjects.Add(ArrayStates.DeserializeLengthDelimited(stream));
						continue;
					// Key 32 is field 4 with wire type 0, a varint, unlike the length-delimited
					// keys around it.
					case 32:
						instance.res = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.error_message = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.user_message = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.ifc_type = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					// A second user_info occurrence is merged into the first rather than replacing
					// it, as protocol buffers do for embedded messages. Only the fields present in
					// the later copy change.
					case 66:
						if (instance.user_info == null)
							instance.user_info = ArgsExportIFC.UserInfo.DeserializeLengthDelimited(stream);
						else
							ArgsExportIFC.UserInfo.DeserializeLengthDelimited(stream, instance.user_info);
						continue;
					case 74:
						instance.revision_uuid = ProtocolParser.ReadString(stream);
						continue;
					// Key 80 is field 10 with varint wire type, which ReadBool reads as the flag.
					case 80:
						instance.is_federated = ProtocolParser.ReadBool(stream);
						continue;
					default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                break;
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                    continue;
				}
			}

			

			return instance;
		}
		/// <summary>
		/// Bounded by a varint length prefix read first. It needs a seekable stream because it
		/// compares stream.Position with the computed end.
		/// </summary>
		public static ArgsExportIFC DeserializeLengthDelimited(Stream stream, ArgsExportIFC instance)
		{
			if (instance.hiddenObjects == null)
				instance.hiddenObjects = new List<ArrayStates>();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.project_path = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.ifc_path = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.hiddenObjects.Add(ArrayStates.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.res = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.error_message = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.user_message = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.ifc_type = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						if (instance.user_info == null)
							instance.user_info = ArgsExportIFC.UserInfo.DeserializeLengthDelimited(stream);
						else
							ArgsExportIFC.UserInfo.DeserializeLengthDelimited(stream, instance.user_info);
						continue;
					case 74:
						instance.revision_uuid = ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.is_federated = ProtocolParser.ReadBool(stream);
						continue;
					default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                break;
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                    continue;
				}
			}

			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}
		
		
		/// <summary>
		/// Bounded by a byte count that the caller supplies, for data whose length is already known
		/// from elsewhere.
		/// </summary>
		public static ArgsExportIFC DeserializeLength(Stream stream, int length, ArgsExportIFC instance)
		{
			if (instance.hiddenObjects == null)
				instance.hiddenObjects = new List<ArrayStates>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 10:
						instance.project_path = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.ifc_path = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.hiddenObjects.Add(ArrayStates.DeserializeLengthDelimited(stream));
						continue;
					case 32:
						instance.res = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 42:
						instance.error_message = ProtocolParser.ReadString(stream);
						continue;
					case 50:
						instance.user_message = ProtocolParser.ReadString(stream);
						continue;
					case 56:
						instance.ifc_type = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 66:
						if (instance.user_info == null)
							instance.user_info = ArgsExportIFC.UserInfo.DeserializeLengthDelimited(stream);
						else
							ArgsExportIFC.UserInfo.DeserializeLengthDelimited(stream, instance.user_info);
						continue;
					case 74:
						instance.revision_uuid = ProtocolParser.ReadString(stream);
						continue;
					case 80:
						instance.is_federated = ProtocolParser.ReadBool(stream);
						continue;
					default:
                        var key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        switch(key.Field)
                        {
                            default:
                                ProtocolParser.SkipKey(stream, key);
                                break;
                            case 0:
                                throw new IOException("Invalid field id: 0, something went wrong in the stream");
                        }
                    continue;
				}
			}

			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			return instance;
		}
		
		
		
		/// <summary>
		/// Writes fields 1 to 10 in order. Null strings, a null list and a null user_info are
		/// skipped, but res, ifc_type and is_federated are written every time, even when zero or
		/// false.
		/// </summary>
		public static void Serialize(Stream stream, ArgsExportIFC instance)
		{
			if (instance.project_path != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.project_path);
			}

			if (instance.ifc_path != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.ifc_path);
			}

			// Each list element becomes its own field 3 entry, and an empty list writes nothing.
			if (instance.hiddenObjects != null)
			{
				foreach (var arrayStates in instance.hiddenObjects)
				{
                    stream.WriteByte(26);
					// The element goes to a scratch stream first because its varint length must
					// come before its bytes and is unknown until it is serialized.
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ArrayStates.Serialize(ms, arrayStates);
                        // Example: an element that serializes to 9 bytes is written as key 26,
                        // length byte 9, then those 9 bytes.
                        var length = (uint)ms.Length;
                        ProtocolParser.WriteUInt32(stream, length);
						ms.WriteTo(stream);
					}
				}
			}

			// There is no null or zero check here, and a negative res becomes a ten-byte varint.
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.res);
			if (instance.error_message != null)
			{
				stream.WriteByte(42);
				ProtocolParser.WriteString(stream, instance.error_message);
			}

			if (instance.user_message != null)
			{
				stream.WriteByte(50);
				ProtocolParser.WriteString(stream, instance.user_message);
			}

			stream.WriteByte(56);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.ifc_type);
			if (instance.user_info != null)
			{
				stream.WriteByte(66);
				// Uses the same scratch-stream pattern, so the nested UserInfo gets the length
				// prefix that its DeserializeLengthDelimited expects.
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ArgsExportIFC.UserInfo.Serialize(ms, instance.user_info);
                    var length = (uint)ms.Length;
                    ProtocolParser.WriteUInt32(stream, length);
					ms.WriteTo(stream);
				}
			}

			if (instance.revision_uuid != null)
			{
				stream.WriteByte(74);
				ProtocolParser.WriteString(stream, instance.revision_uuid);
			}

			stream.WriteByte(80);
			ProtocolParser.WriteBool(stream, instance.is_federated);
		}

        public static byte[] SerializeToBytes(ArgsExportIFC instance)
        {
            using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
                Serialize(ms, instance);
                return ms.ToArray();
            }
        }
	}
}
