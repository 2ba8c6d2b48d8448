/*
 * Holds a clash test's issue-automation settings as a mutable struct and converts them to and from
 * protocol buffer wire format, using twelve fields from Fields (1) to CustomType (12). A Fields
 * bitmask, read through IsExist, records which Field flags are set. Serialize does not consult
 * that bitmask: it writes the mask, both bools and Prority unconditionally, and writes each
 * reference-typed member only when it is non-null. The Deserialize overloads take the struct by
 * ref so the caller's copy receives the parsed values, and they differ only in where they stop.
 * The nested Deadline and AdvancedAutomationData are handed to those types' own length-delimited
 * readers.
 */
namespace Evvirel.Clashes {
	#pragma warning disable CS1591, CS0612, CS3021, IDE1006
	/// <summary>
	/// Copying this struct copies its scalars, but the lists and the nested AdvancedAutomationData
	/// stay shared, so an Add to one copy's Tags is visible through the other copy.
	/// </summary>
	public struct SClashesTestIssueAutomation {
		/// <summary>
		/// Each value is a single bit, so several can be OR-ed into Fields; for example, Stamp |
		/// Deadline is 1 | 8 = 9.
		/// </summary>
		[System.Flags]
		public enum Field
		{
			Stamp = 1,
			Assignee = 2,
			Prority = 4,
			Deadline = 8,
			Wathers = 16,
			WathersTags = 32,
			CustomType = 64,
		}
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private int _Fields;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private bool _IsSyncAllClashes;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private bool _IsAddClashNumberToIssueName;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private string _Stamp;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private string _Assignee;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private int _Prority;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private SDateOffset _Deadline;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private System.Collections.Generic.List<string> _Wathers;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private System.Collections.Generic.List<string> _Tags;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private SAdvancedAutomationData _AdvancedAutomationData;
		/// <summary>
		/// Stampguid is computed from this GUID and writes back into it, so changing either one
		/// changes the other.
		/// </summary>
		public System.Guid StampGUID;
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		private string _CustomType;
		/// <summary>
		/// The readonly getters let these properties be read through readonly references without
		/// the compiler making defensive copies of the struct.
		/// </summary>
		public int Fields { readonly get => _Fields; set => _Fields = value; }
		public bool IsSyncAllClashes { readonly get => _IsSyncAllClashes; set => _IsSyncAllClashes = value; }
		public bool IsAddClashNumberToIssueName { readonly get => _IsAddClashNumberToIssueName; set => _IsAddClashNumberToIssueName = value; }
		public string Stamp { readonly get => _Stamp; set => _Stamp = value; }
		public string Assignee { readonly get => _Assignee; set => _Assignee = value; }
		public int Prority { readonly get => _Prority; set => _Prority = value; }
		public SDateOffset Deadline { readonly get => _Deadline; set => _Deadline = value; }
		public System.Collections.Generic.List<string> Wathers { readonly get => _Wathers; set => _Wathers = value; }
		public System.Collections.Generic.List<string> Tags { readonly get => _Tags; set => _Tags = value; }
		public SAdvancedAutomationData AdvancedAutomationData { readonly get => _AdvancedAutomationData; set => _AdvancedAutomationData = value; }
		public string CustomType { readonly get => _CustomType; set => _CustomType = value; }
		/// <summary>
		/// Returns true when any bit of the argument is set in Fields, not only when all of them
		/// are. With Fields = 5 (Stamp | Prority), Field.Deadline gives 5 &amp; 8 = 0, which is
		/// false, while Stamp | Deadline gives 5 &amp; 9 = 1, which is true. An argument with no
		/// bits set always gives false.
		/// </summary>
		public bool IsExist(Field fields)
		{
			return (Fields & (int)fields) != 0;
		}

		/// <summary>
		/// Nothing is cached: every read converts StampGUID through Utils, and every write replaces
		/// StampGUID.
		/// </summary>
		public byte[] Stampguid
		{
			get { return Utils.toBytes(StampGUID); }
			set { StampGUID = Utils.fromBytes(value); }
		}
		
		public static SClashesTestIssueAutomation Deserialize(System.IO.Stream stream)
		{
			var instance = new SClashesTestIssueAutomation();
			// The ref overload fills this local, and this method then returns a copy of it.
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SClashesTestIssueAutomation DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SClashesTestIssueAutomation();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		public static SClashesTestIssueAutomation DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SClashesTestIssueAutomation();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		public static SClashesTestIssueAutomation Deserialize(byte[] buffer)
		{
			var instance = new SClashesTestIssueAutomation();
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		/// <summary>
		/// Parses into the caller's struct through ref and also returns a copy; both share the same
		/// list and nested object references.
		/// </summary>
		public static SClashesTestIssueAutomation Deserialize(byte[] buffer, ref SClashesTestIssueAutomation instance)
		{
			using(var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SClashesTestIssueAutomation Deserialize(System.IO.Stream stream, ref SClashesTestIssueAutomation instance)
		{
			// Both string lists are created before the loop so that fields 8 and 9 can Add to
			// them. A parsed struct therefore always has non-null Wathers and Tags even when the
			// data held none, and parsing into a struct that already has entries appends to those
			// entries.
			if(instance.Wathers == null)
				instance.Wathers = new System.Collections.Generic.List<string>();
			if(instance.Tags == null)
				instance.Tags = new System.Collections.Generic.List<string>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key bytes are (field << 3) | wire type. 8, 16, 24 and 48 are varints for
					// fields 1, 2, 3 and 6. 34, 42, 66, 74, 90 and 98 are length-delimited strings
					// or bytes for fields 4, 5, 8, 9, 11 and 12. 58 and 82 are nested messages for
					// fields 7 and 10.
					case 8:
						// When a scalar field appears more than once, each occurrence overwrites
						// the last, so the final value in the stream wins.
						instance.Fields = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.IsSyncAllClashes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsAddClashNumberToIssueName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						instance.Stamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.Assignee = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.Prority = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				  	case 58:
						if(instance.Deadline == null)
							instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
						else
							SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
						continue;
					case 66:
						instance.Wathers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					case 74:
						instance.Tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				  	case 82:
						// A repeated field-10 entry is read into the existing object, so its rules
						// list grows and its Action is overwritten instead of starting fresh.
						if(instance.AdvancedAutomationData == null)
							instance.AdvancedAutomationData = SAdvancedAutomationData.DeserializeLengthDelimited(stream);
						else
							SAdvancedAutomationData.DeserializeLengthDelimited(stream, instance.AdvancedAutomationData);
						continue;
					case 90:
						// Assigning through Stampguid sets StampGUID via Utils.fromBytes, and the
						// raw bytes are not kept.
						instance.Stampguid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 98:
						instance.CustomType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						// Unknown keys, such as field numbers above 15 or unexpected wire types,
						// are decoded in full and their values skipped. Field number 0 is rejected
						// because the format has no such field.
						var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						if(key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}
		
		public static SClashesTestIssueAutomation DeserializeLengthDelimited(System.IO.Stream stream, ref SClashesTestIssueAutomation instance)
		{
			if(instance.Wathers == null)
				instance.Wathers = new System.Collections.Generic.List<string>();
			if(instance.Tags == null)
				instance.Tags = new System.Collections.Generic.List<string>();
			// Adding the current Position turns the varint prefix into an absolute end offset, so
			// the stream must support Position. For example, a prefix of 20 read at Position 100
			// gives a limit of 120.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			
			limit += stream.Position;
			while (true)
			{
				// Reaching the limit exactly ends this message and leaves the stream on the next
				// byte of the enclosing data. Passing the limit means a value crossed the declared
				// boundary.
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
						instance.Fields = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.IsSyncAllClashes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsAddClashNumberToIssueName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						instance.Stamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.Assignee = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.Prority = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				  	case 58:
						if(instance.Deadline == null)
							instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
						else
							SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
						continue;
					case 66:
						instance.Wathers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					case 74:
						instance.Tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				  	case 82:
						if(instance.AdvancedAutomationData == null)
							instance.AdvancedAutomationData = SAdvancedAutomationData.DeserializeLengthDelimited(stream);
						else
							SAdvancedAutomationData.DeserializeLengthDelimited(stream, instance.AdvancedAutomationData);
						continue;
					case 90:
						instance.Stampguid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 98:
						instance.CustomType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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
		
		public static SClashesTestIssueAutomation DeserializeLength(System.IO.Stream stream, int length, ref SClashesTestIssueAutomation instance)
		{
			if(instance.Wathers == null)
				instance.Wathers = new System.Collections.Generic.List<string>();
			if(instance.Tags == null)
				instance.Tags = new System.Collections.Generic.List<string>();
			// The caller supplies the length. A length of 0 returns at once, with only the two
			// empty lists set.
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
						instance.Fields = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.IsSyncAllClashes = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsAddClashNumberToIssueName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						instance.Stamp = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 42:
						instance.Assignee = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 48:
						instance.Prority = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
				  	case 58:
						if(instance.Deadline == null)
							instance.Deadline = SDateOffset.DeserializeLengthDelimited(stream);
						else
							SDateOffset.DeserializeLengthDelimited(stream, instance.Deadline);
						continue;
					case 66:
						instance.Wathers.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					case 74:
						instance.Tags.Add(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
				  	case 82:
						if(instance.AdvancedAutomationData == null)
							instance.AdvancedAutomationData = SAdvancedAutomationData.DeserializeLengthDelimited(stream);
						else
							SAdvancedAutomationData.DeserializeLengthDelimited(stream, instance.AdvancedAutomationData);
						continue;
					case 90:
						instance.Stampguid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream);
						continue;
					case 98:
						instance.CustomType = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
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

		public static void Serialize(System.IO.Stream stream, SClashesTestIssueAutomation instance)
		{
			// Fields, both bools and Prority are written every time, zero values included,
			// regardless of what the Fields bitmask says.
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Fields);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsSyncAllClashes);
			stream.WriteByte(24);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.IsAddClashNumberToIssueName);
			// Each reference-typed member is read into a local once and written with its key only
			// when non-null, so a null Stamp or Assignee is left out of the output and reads back
			// as null.
			var StampInstance = instance.Stamp;
			if(StampInstance != null)
			{
				stream.WriteByte(34);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, StampInstance);
			}
			var AssigneeInstance = instance.Assignee;
			if(AssigneeInstance != null)
			{
				stream.WriteByte(42);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, AssigneeInstance);
			}
			stream.WriteByte(48);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.Prority);
			var DeadlineInstance = instance.Deadline;
			if(DeadlineInstance != null)
			{
				stream.WriteByte(58);
				// Nested messages go into a pooled scratch stream first, so their byte count can
				// be written as the length prefix ahead of the bytes.
				using(var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SDateOffset.Serialize(msField, DeadlineInstance);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)msField.Length);
					msField.WriteTo(stream);
				}
			}
			// Each element is written as its own key followed by the string. An empty or null list
			// writes nothing, and either one reads back as an empty list.
			if(instance.Wathers != null)
			{
				foreach(var instanceItem in instance.Wathers)
				{
					stream.WriteByte(66);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instanceItem);
				}
			}
			if(instance.Tags != null)
			{
				foreach(var instanceItem in instance.Tags)
				{
					stream.WriteByte(74);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instanceItem);
				}
			}
			var AdvancedAutomationDataInstance = instance.AdvancedAutomationData;
			if(AdvancedAutomationDataInstance != null)
			{
				stream.WriteByte(82);
				using(var msField = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SAdvancedAutomationData.Serialize(msField, AdvancedAutomationDataInstance);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)msField.Length);
					msField.WriteTo(stream);
				}
			}
			// Whether field 11 is written depends on what Utils.toBytes returns for the current
			// StampGUID.
			var StampguidInstance = instance.Stampguid;
			if(StampguidInstance != null)
			{
				stream.WriteByte(90);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, StampguidInstance);
			}
			var CustomTypeInstance = instance.CustomType;
			if(CustomTypeInstance != null)
			{
				stream.WriteByte(98);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, CustomTypeInstance);
			}
		}
		
		/// <summary>
		/// Copies the written bytes out to an array before the pooled stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SClashesTestIssueAutomation instance)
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
