/*
 * Represents an entity as an ordered list of string items plus a 64-bit mask that marks which
 * items are authoring tool ids, and reads and writes that data in protocol buffer wire form. The
 * static Create methods start a path. The Append methods return a new instance with one more item
 * and carry a running hash state, so each step hashes only the new item. The Hash property instead
 * rehashes the whole list on every read. Serialization writes only the items and the mask; the
 * running hash state is not part of the wire form.
 */
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	public class EntityPath {

		public List<string> path { get; set; } //tag 1

		ulong? _hashCache;
		/// <summary>
		/// Running hash over the items so far, set only by the private constructor; the Append
		/// methods continue from it instead of rehashing the list.
		/// </summary>
		private Hash.State64 HashState { get; }

		public ulong Hash
		{
			get
			{
				// Computed from the current path items on every read, so later changes to path are
				// reflected.
				Hash.State64 state = vim.Hash.Reset(0UL);
				if (path != null) {
					foreach (string _path in path) {
						state.Update(_path);
					}
				}
				return (_hashCache = state.Get()).Value;
			}
		}

		/// <summary>
		/// Bit i is set when path item i is an authoring tool id; for example 5 (binary 101) marks
		/// items 0 and 2.
		/// </summary>
		public ulong auth_tool_id_flags { get; set; } //tag 2

		public EntityPath() {}

		private EntityPath(
			List<string> path,
			ulong auth_tool_id_flags,
			Hash.State64 hashState
			)
		{
			this.path = path;
			this.auth_tool_id_flags = auth_tool_id_flags;
			HashState = hashState;
		}

		/// <summary>
		/// Marks every item as an authoring tool id: for 3 items, (1 &lt;&lt; 3) - 1 = 7, binary
		/// 111.
		/// </summary>
		public static EntityPath CreateFromAuthoringToolIdPath(List<string> path)
		{
			Hash.State64 state = vim.Hash.Reset(0UL);
			foreach(string _path in path) {
				state.Update(_path);
			}

			ulong auth_tool_id_flags = (1UL << path.Count) - 1UL;
			return new EntityPath(path, auth_tool_id_flags, state);
		}

		public static EntityPath CreateFromAuthoringToolId(string atid)
		{
			Hash.State64 state = vim.Hash.Reset(0UL);
			state.Update(atid);
			List<string> path = new List<string> { atid };
			return new EntityPath(path, 1UL, state);
		}

		public static EntityPath CreateFromName(string name)
		{
			Hash.State64 state = vim.Hash.Reset(0UL);
			state.Update(name);
			List<string> path = new List<string> { name };
			// A flags value of 0 marks the single item as a plain name.
			return new EntityPath(path, 0, state);
		}

		/// <summary>
		/// Returns a new path and leaves this instance's list unchanged, because the items go into
		/// a new list. The new item's flag bit stays clear.
		/// </summary>
		public EntityPath AppendName(string name)
		{
			Hash.State64 state = HashState;
			state.Update(name);
			List<string> path = new List<string>(this.path) { name };
			return new EntityPath(path, auth_tool_id_flags, state);
		}

		public EntityPath AppendAuthoringToolId(string atid)
		{
			Hash.State64 state = HashState;
			state.Update(atid);
			List<string> path = new List<string>(this.path) { atid };
			// The new item's index equals the old count, so its bit is set there: with 2 items and
			// flags 1, the result is 1 | 4 = 5.
			ulong auth_tool_id_flags = this.auth_tool_id_flags | (1UL << this.path.Count);
			return new EntityPath(path, auth_tool_id_flags, state);
		}

		/// <summary>
		/// Tests bit i of the mask, so an index past the last item reads as false unless that bit
		/// was set.
		/// </summary>
		public bool IsAuthoringToolIdPathItem(int i)
		{
			return (auth_tool_id_flags & (1UL << i)) != 0;
		}

		public static EntityPath Deserialize(Stream stream)
		{
			var instance = new EntityPath();
			EntityPath.Deserialize(stream, instance);
			return instance;
		}

		public static EntityPath DeserializeLengthDelimited(Stream stream)
		{
			EntityPath instance = new EntityPath();
			EntityPath.DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static EntityPath DeserializeLength(Stream stream, int length)
		{
			EntityPath instance = new EntityPath();
			EntityPath.DeserializeLength(stream, length, instance);
			return instance;
		}

		public static EntityPath Deserialize(byte[] buffer)
		{
			EntityPath instance = new EntityPath();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static EntityPath Deserialize(byte[] buffer, EntityPath instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads tagged fields until the stream ends. Items are appended to any list already on the
		/// instance, while a repeated flags field overwrites the earlier value.
		/// </summary>
		public static EntityPath Deserialize(Stream stream, EntityPath instance)
		{
			if (instance.path == null)
				instance.path = new List<string>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					// Key byte 10 is field 1 with the length-delimited wire type, (1 << 3) | 2; 16
					// is field 2 as a varint, (2 << 3) | 0.
					case 10:
			instance.path.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					case 16:
						instance.auth_tool_id_flags = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					// Unknown fields are skipped so data carrying extra fields still loads; a
					// field number of 0 cannot be valid and stops the read.
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		/// <summary>
		/// The varint length prefix is turned into an absolute end position, so the stream must
		/// report Position. If the read lands past that end, it throws instead of returning a
		/// partial object.
		/// </summary>
		public static EntityPath DeserializeLengthDelimited(Stream stream, EntityPath instance)
		{
			if (instance.path == null)
				instance.path = new List<string>();
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.path.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					case 16:
						instance.auth_tool_id_flags = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			if (stream.Position == limit)
				return instance;
			throw new global::System.InvalidOperationException("Read past max limit");
		}

		/// <summary>
		/// Works like the length-delimited form, but the byte count comes from the caller instead
		/// of from a prefix in the stream.
		/// </summary>
		public static EntityPath DeserializeLength(Stream stream, int length, EntityPath instance)
		{
			if (instance.path == null)
				instance.path = new List<string>();
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 10:
			instance.path.Add(global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream));
						continue;
					case 16:
						instance.auth_tool_id_flags = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						global::SilentOrbit.ProtocolBuffers.Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			if (stream.Position == limit)
				return instance;
			throw new global::System.InvalidOperationException("Read past max limit");
		}

		/// <summary>
		/// Each item is written as its own field 1 entry, and the flags are written even when they
		/// are 0; a null list writes no items.
		/// </summary>
		public static void Serialize(Stream stream, EntityPath instance)
		{
			if (instance.path != null) {
				foreach (string element in instance.path) {
					stream.WriteByte((byte) 10);
					global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, element);
				}
			}

			stream.WriteByte(16);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, instance.auth_tool_id_flags);
		}

		public static byte[] SerializeToBytes(EntityPath instance)
		{
			using (var ms = global::SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
