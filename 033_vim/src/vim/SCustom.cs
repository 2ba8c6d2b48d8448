/*
 * Holds three lists of SMarker custom statuses, workflows and types, and encodes them in the
 * protocol buffers wire format. RemoveStandard keeps only the items not flagged isStandard, and
 * Add concatenates two instances into a new one. FixTypeWorkflow and RemoveDeletedWorkflows
 * repoint types to CustomAPI.WorkflowStandardGUID when their workflow is broken or gone. Each of
 * these methods reads and writes the three lists directly, so the lists must be non-null first;
 * the Deserialize methods create them when missing.
 */
using System.Linq;
using static vim.SMarker;
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using DorviLin;
using amazon.lib;
using static vim.MarkerAPI;
using Microsoft.IO;
namespace vim{

	/// <summary>
	/// The three lists are public fields with no initializer. An instance made with new SCustom()
	/// has null lists until Deserialize or an initializer fills them.
	/// </summary>
	public class SCustom
	{

		public List<SMarker.CustomStatus> statuses;
		public List<SMarker.CustomWorkflow> workflows;
		public List<SMarker.CustomType> types;

		/// <summary>
		/// Reads Count on all three lists, so it throws if any of them is null.
		/// </summary>
		public bool IsEmpty { get => this.statuses.Count == 0 && this.workflows.Count == 0 && this.types.Count == 0; }

		/// <summary>
		/// Builds a new instance holding only the non-standard items, keeping their order; this
		/// instance is not changed.
		/// </summary>
		public SCustom RemoveStandard()
		{
			var custom = new SCustom()
			{
				statuses = new List<SMarker.CustomStatus>(),
				workflows = new List<SMarker.CustomWorkflow>(),
				types = new List<SMarker.CustomType>()
			};
			this.statuses.ForEach((item) =>
			{
				if (!item.isStandard)
					custom.statuses.Add(item);
			});
			this.workflows.ForEach((item) =>
			{
				if (!item.isStandard)
					custom.workflows.Add(item);
			});
			this.types.ForEach((item) =>
			{
				if (!item.isStandard)
					custom.types.Add(item);
			});
			// Returns null, not an empty instance, when every item was standard or the lists were
			// empty, so callers must check for null.
			return custom.IsEmpty ? null : custom;
		}
		
		/// <summary>
		/// Every type whose workflowGUID equals the given workflow's GUID is pointed at the
		/// standard workflow, and each change is logged.
		/// </summary>
		internal void FixTypeWorkflow(SMarker.CustomWorkflow workflow)
		{
			for (var i = 0; i < this.types.Count; i++)
			{
				var type = this.types[i];
				if (type.workflowGUID == workflow.GUID)
				{
					Log.Write($"custom type '{type.name}': replace broken workflow to standard");
					type.workflowGUID = CustomAPI.WorkflowStandardGUID;
					// The changed element is stored back by index so the update reaches the list
					// even if CustomType is a value type.
					this.types[i] = type;
				}
			}
		}

		/// <summary>
		/// Drops workflows flagged isDeleted and then repairs types left pointing at a workflow
		/// that cannot be found. It returns the number of workflows dropped.
		/// </summary>
		internal int RemoveDeletedWorkflows(IDictionary<Guid, Marker.CustomWorkflow> workflowByGuid)
		{
			var prev_count = this.workflows.Count;
			// Replaces the list with a new filtered list; any other reference to the old list
			// still holds the deleted workflows.
			this.workflows = workflows.Where(wf => !wf.isDeleted).ToList();
			for (var i = 0; i < this.types.Count; i++)
			{
				var type = this.types[i];
				// A type is repointed only when all three checks fail to find its workflow: it is
				// not the standard GUID, not a key in workflowByGuid (a null dictionary counts as
				// not found), and not a GUID in the remaining workflows.
				if (
					type.workflowGUID != CustomAPI.WorkflowStandardGUID
					&& workflowByGuid?.ContainsKey(type.workflowGUID) != true
					&& this.workflows.FindIndex(wf => wf.GUID == type.workflowGUID) < 0
				)
				{
					Log.Write($"type '{type.name}' has unknown workflow guid. replaced to WorkflowStandard");
					type.workflowGUID = CustomAPI.WorkflowStandardGUID;
					this.types[i] = type;
				}
			}
			// Example: with 5 workflows of which 2 are flagged deleted, 3 remain and the method
			// returns 2.
			return prev_count - this.workflows.Count;
		}
		/// <summary>
		/// Always returns a new instance, even when both arguments are null. The items of s come
		/// first, then those of add, and duplicates are kept.
		/// </summary>
		public static SCustom Add(SCustom s,SCustom add)
		{
			var result = new SCustom()
			{
				statuses = new List<SMarker.CustomStatus>(),
				workflows = new List<SMarker.CustomWorkflow>(),
				types = new List<SMarker.CustomType>()
			};
			// A null argument is skipped, but a non-null one must have non-null lists.
			if (s != null)
			{
				s.statuses.ForEach((item) =>result.statuses.Add(item));
				s.workflows.ForEach((item) => result.workflows.Add(item));
				s.types.ForEach((item) => result.types.Add(item));
			}
			if (add != null)
			{
				add.statuses.ForEach((item) => result.statuses.Add(item));
				add.workflows.ForEach((item) => result.workflows.Add(item));
				add.types.ForEach((item) => result.types.Add(item));
			}
			return result;
		}

		public static SCustom Deserialize(Stream stream)
		{
			var instance = new SCustom();
			SCustom.Deserialize(stream, instance);
			return instance;
		}

		public static SCustom DeserializeLengthDelimited(Stream stream)
		{
			SCustom instance = new SCustom();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SCustom DeserializeLength(Stream stream, int length)
		{
			SCustom instance = new SCustom();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SCustom Deserialize(byte[] buffer)
		{
			var instance = new SCustom();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SCustom Deserialize(byte[] buffer, SCustom instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Parses fields until the stream ends. All three fields are repeated, length-delimited
		/// messages: 10 is field 1 (statuses), 18 is field 2 (workflows) and 26 is field 3 (types),
		/// each from (field &lt;&lt; 3) | 2.
		/// </summary>
		public static SCustom Deserialize(Stream stream, SCustom instance)
		{
			// Missing lists are created here, and existing ones are appended to, so parsing into a
			// filled instance adds to its items.
			if(instance.statuses == null)
				instance.statuses = new List<SMarker.CustomStatus>();
			if(instance.workflows == null)
				instance.workflows = new List<SMarker.CustomWorkflow>();
			if(instance.types == null)
				instance.types = new List<SMarker.CustomType>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.statuses.Add(SMarker.CustomStatus.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.workflows.Add(SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						instance.types.Add(SMarker.CustomType.DeserializeLengthDelimited(stream));
						continue;
					default:
						// Other key bytes are decoded as full keys. Field 0 is rejected as corrupt
						// data, and any other unknown field is skipped.
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static SCustom DeserializeLengthDelimited(Stream stream, SCustom instance)
		{
			if(instance.statuses == null)
				instance.statuses = new List<SMarker.CustomStatus>();
			if(instance.workflows == null)
				instance.workflows = new List<SMarker.CustomWorkflow>();
			if(instance.types == null)
				instance.types = new List<SMarker.CustomType>();
			// The varint length prefix plus the current position gives the end offset. The loop
			// stops there, and the check after it rejects a read that went past it.
			long num = (long) ProtocolParser.ReadUInt32(stream);
			num += stream.Position;
			while (stream.Position < num)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.statuses.Add(SMarker.CustomStatus.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.workflows.Add(SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						instance.types.Add(SMarker.CustomType.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			if (stream.Position != num)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static SCustom DeserializeLength(Stream stream, int length, SCustom instance)
		{
			if(instance.statuses == null)
				instance.statuses = new List<SMarker.CustomStatus>();
			if(instance.workflows == null)
				instance.workflows = new List<SMarker.CustomWorkflow>();
			if(instance.types == null)
				instance.types = new List<SMarker.CustomType>();
			// The end offset is taken from the caller's length instead of a prefix; otherwise this
			// works like the length-delimited form.
			long num = stream.Position + (long) length;
			while (stream.Position < num)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.statuses.Add(SMarker.CustomStatus.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.workflows.Add(SMarker.CustomWorkflow.DeserializeLengthDelimited(stream));
						continue;
					case 26:
						instance.types.Add(SMarker.CustomType.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte) keyByte, stream);
						switch (key.Field) {
							case 0U:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			if (stream.Position != num)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Writes statuses, then workflows, then types, each item under its own key byte. A null
		/// list is skipped and an empty list writes nothing.
		/// </summary>
		public static void Serialize(Stream stream, SCustom instance)
		{
			if (instance.statuses != null)
			{
				foreach (var statuses in instance.statuses)
				{
					stream.WriteByte((byte) 10);
					// Each item is first serialized into a pooled stream so its byte length is
					// known for the varint prefix that comes before its body.
					using (var instanceMemoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SMarker.CustomStatus.Serialize(instanceMemoryStream, statuses);
						uint instanceLength = (uint) instanceMemoryStream.Length;
						ProtocolParser.WriteUInt32(stream, instanceLength);
						instanceMemoryStream.WriteTo(stream);
					}
				}
			}
			if (instance.workflows != null)
			{
				foreach (var workflows in instance.workflows)
				{
					stream.WriteByte((byte) 18);
					using (var instanceMemoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SMarker.CustomWorkflow.Serialize(instanceMemoryStream, workflows);
						uint instanceLength = (uint) instanceMemoryStream.Length;
						ProtocolParser.WriteUInt32(stream, instanceLength);
						instanceMemoryStream.WriteTo(stream);
					}
				}
			}
			if (instance.types != null)
			{
				foreach (var types in instance.types)
				{
					stream.WriteByte((byte) 26);
					using (var instanceMemoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SMarker.CustomType.Serialize(instanceMemoryStream, types);
						uint instanceLength = (uint) instanceMemoryStream.Length;
						ProtocolParser.WriteUInt32(stream, instanceLength);
						instanceMemoryStream.WriteTo(stream);
					}
				}
			}
		}

		/// <summary>
		/// Returns a standalone byte array copied out of the pooled stream before the stream is
		/// released.
		/// </summary>
		public static byte[] SerializeToBytes(SCustom instance)
		{
			using (var stream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(stream, instance);
				return stream.ToArray();
			}
		}
	}
}
