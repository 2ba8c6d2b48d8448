/*
 * Reads and writes an automation settings record in protocol buffer wire format: an integer Action
 * as field 1, a repeated list of rule messages as field 2 and an optional location-filter message
 * as field 3. The byte-array and single-argument entry points create or wrap an instance and pass
 * it to one of three loops. Those loops differ only in where they stop: at end of stream, at a
 * varint length prefix read first, or at a length the caller gives. Nested messages are parsed by
 * their own types' length-delimited readers. Serialize writes each nested message through a
 * temporary pooled stream so its byte length can go before it.
 */
namespace Evvirel.Clashes {
	#pragma warning disable CS1591, CS0612, CS3021, IDE1006
	public class SAdvancedAutomationData {
		/// <summary>
		/// Repeated field 2. Every Deserialize overload creates the list when it is null and then
		/// only appends to it, so reading into an instance that already holds rules keeps the old
		/// rules and adds the new ones.
		/// </summary>
		public System.Collections.Generic.List<SAdvancedAutomationRule> AdvancedAutomationRules;
		/// <summary>
		/// Sent as a varint on field 1. Serialize widens it to ulong and the readers cast the
		/// 64-bit value back to int, so a negative value round-trips: -1 goes out as
		/// 0xFFFFFFFFFFFFFFFF and comes back as -1.
		/// </summary>
		public int Action { get; set; }
		public SLocationFilters LocationFilters { get; set; }
		public static SAdvancedAutomationData Deserialize(System.IO.Stream stream)
		{
			var instance = new SAdvancedAutomationData();
			Deserialize(stream, instance);
			return instance;
		}

		public static SAdvancedAutomationData DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SAdvancedAutomationData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		public static SAdvancedAutomationData DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SAdvancedAutomationData();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		public static SAdvancedAutomationData Deserialize(byte[] buffer)
		{
			var instance = new SAdvancedAutomationData();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SAdvancedAutomationData Deserialize(byte[] buffer, SAdvancedAutomationData instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SAdvancedAutomationData Deserialize(System.IO.Stream stream, SAdvancedAutomationData instance)
		{
			if(instance.AdvancedAutomationRules == null)
				instance.AdvancedAutomationRules = new System.Collections.Generic.List<SAdvancedAutomationRule>();
			while(true)
			{
				// Each key byte packs the field number and the wire type as (field << 3) | type: 8
				// is field 1 as a varint, while 18 and 26 are fields 2 and 3 as length-delimited
				// values. In this unbounded loop, end of stream (-1) is the normal end of the
				// message.
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;

				switch (keyByte)
				{
					case 8:
						instance.Action = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.AdvancedAutomationRules.Add(SAdvancedAutomationRule.DeserializeLengthDelimited(stream));
						continue;
				  	case 26:
						// A repeated field-3 entry is read into the existing filters object
						// instead of replacing it.
						if(instance.LocationFilters == null)
							instance.LocationFilters = SLocationFilters.DeserializeLengthDelimited(stream);
						else
							SLocationFilters.DeserializeLengthDelimited(stream, instance.LocationFilters);
						continue;
					default:
						// Any other key byte, such as a higher field number or an unexpected wire
						// type, is decoded in full and its value skipped, so unknown fields do not
						// stop the parse.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						// The format has no field number 0, so a zero here means the reader is out
						// of step with the data.
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}
		
		public static SAdvancedAutomationData DeserializeLengthDelimited(System.IO.Stream stream, SAdvancedAutomationData instance)
		{
			if(instance.AdvancedAutomationRules == null)
				instance.AdvancedAutomationRules = new System.Collections.Generic.List<SAdvancedAutomationRule>();
			// The varint prefix gives the body length, and adding the current Position turns it
			// into an absolute end offset, so the stream must support Position. For example, a
			// prefix of 5 read at Position 10 gives a limit of 15.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			
			limit += stream.Position;
			while (true)
			{
				// Stopping exactly at the limit leaves the stream on the first byte after this
				// message. Passing the limit means a field ran across the boundary.
				if(stream.Position == limit)
					break;
				else if(stream.Position > limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				int keyByte = stream.ReadByte();
				// Inside a declared length, running out of data is an error.
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Action = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.AdvancedAutomationRules.Add(SAdvancedAutomationRule.DeserializeLengthDelimited(stream));
						continue;
				  	case 26:
						if(instance.LocationFilters == null)
							instance.LocationFilters = SLocationFilters.DeserializeLengthDelimited(stream);
						else
							SLocationFilters.DeserializeLengthDelimited(stream, instance.LocationFilters);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}
		
		public static SAdvancedAutomationData DeserializeLength(System.IO.Stream stream, int length, SAdvancedAutomationData instance)
		{
			if(instance.AdvancedAutomationRules == null)
				instance.AdvancedAutomationRules = new System.Collections.Generic.List<SAdvancedAutomationRule>();
			// This is the same bounded loop, but the caller supplies the length instead of it
			// being read from the stream.
			long limit = stream.Position + length;
			while (true)
			{
				if(stream.Position == limit)
					break;
				else if(stream.Position > limit)
					throw new System.InvalidOperationException("Read past max limit");
				
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Action = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.AdvancedAutomationRules.Add(SAdvancedAutomationRule.DeserializeLengthDelimited(stream));
						continue;
				  	case 26:
						if(instance.LocationFilters == null)
							instance.LocationFilters = SLocationFilters.DeserializeLengthDelimited(stream);
						else
							SLocationFilters.DeserializeLengthDelimited(stream, instance.LocationFilters);
						continue;
					default:
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static void Serialize(System.IO.Stream stream, SAdvancedAutomationData instance)
		{
			// Action is written every time, even when it is zero. The list and the filters are
			// written only when they are non-null, and an empty list writes nothing.
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Action);
			if(instance.AdvancedAutomationRules != null)
			{
				foreach(var instanceItem in instance.AdvancedAutomationRules)
				{
					stream.WriteByte(18);
					// Each rule is serialized into a pooled scratch stream first, because its
					// length prefix has to be written before its bytes.
					using(var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SAdvancedAutomationRule.Serialize(msField, instanceItem);
						SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)msField.Length);
						msField.WriteTo(stream);
					}
				}
			}
			var LocationFiltersInstance = instance.LocationFilters;
			if(LocationFiltersInstance != null)
			{
				stream.WriteByte(26);
				using(var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SLocationFilters.Serialize(msField, LocationFiltersInstance);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)msField.Length);
					msField.WriteTo(stream);
				}
			}
		}
		
		public static byte[] SerializeToBytes(SAdvancedAutomationData instance)
		{
			using(var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
#pragma warning restore CS1591, CS0612, CS3021, IDE1006
