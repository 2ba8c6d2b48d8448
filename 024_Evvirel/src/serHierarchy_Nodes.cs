/*
 * Holds a tree of nodes, each with a name, an id string, an integer hash and child nodes, and
 * reads and writes the tree in the protocol buffers wire format. Children are nested messages of
 * the same type, so reading recurses through DeserializeLengthDelimited and writing recurses
 * through Serialize, one call per node. The fill-in overloads differ only in where reading stops:
 * at end of stream, at a varint length read first, or at a length the caller gives. The other
 * overloads create an instance and forward to them. SerializeToBytes emits the top node without a
 * length prefix, so its output pairs with Deserialize(byte[]).
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel
{
	/// <summary>
	/// SerHierarchy_Nodes
	/// </summary>
	public class serHierarchy_Nodes
	{
		public string m_name { get; set; }

		public string m_id { get; set; }

		/// <summary>
		/// Travels as a varint through a ulong cast, so a negative hash takes ten bytes on the wire
		/// and comes back unchanged through the int cast.
		/// </summary>
		public int m_select_hash { get; set; }

		/// <summary>
		/// Each deserialize overload creates this list when it is null; reading into a filled
		/// instance appends children after the existing ones.
		/// </summary>
		public List<serHierarchy_Nodes> m_children { get; set; }

		public static serHierarchy_Nodes Deserialize(Stream stream)
		{
			var instance = new serHierarchy_Nodes();
			serHierarchy_Nodes.Deserialize(stream, instance);
			return instance;
		}

		public static serHierarchy_Nodes DeserializeLengthDelimited(Stream stream)
		{
			var instance = new serHierarchy_Nodes();
			serHierarchy_Nodes.DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static serHierarchy_Nodes DeserializeLength(Stream stream, int length)
		{
			var instance = new serHierarchy_Nodes();
			serHierarchy_Nodes.DeserializeLength(stream, length, instance);
			return instance;
		}

		public static serHierarchy_Nodes Deserialize(byte[] buffer)
		{
			var instance = new serHierarchy_Nodes();
			using (var ms = new MemoryStream(buffer))
				serHierarchy_Nodes.Deserialize(ms, instance);
			return instance;
		}

		public static serHierarchy_Nodes Deserialize(byte[] buffer, serHierarchy_Nodes instance)
		{
			using (var ms = new MemoryStream(buffer))
				serHierarchy_Nodes.Deserialize(ms, instance);
			return instance;
		}

		public static serHierarchy_Nodes Deserialize(Stream stream, serHierarchy_Nodes instance)
		{
			if (instance.m_children == null)
				instance.m_children = new List<serHierarchy_Nodes>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Tags follow (field << 3) | wire type: 10 and 18 are fields 1 and 2 as
					// length-prefixed strings, 24 is field 3 as a varint, and 34 is field 4 as a
					// nested message.
					case 10:
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.m_id = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.m_select_hash = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						// Each child is read from its own length prefix into a new node, so
						// recursion depth equals the depth of the tree.
						instance.m_children.Add(serHierarchy_Nodes.DeserializeLengthDelimited(stream));
						continue;
					default:
						// Unknown fields are skipped according to their wire type, and field 0
						// marks a corrupt key.
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static serHierarchy_Nodes DeserializeLengthDelimited(Stream stream, serHierarchy_Nodes instance)
		{
			if (instance.m_children == null)
				instance.m_children = new List<serHierarchy_Nodes>();
			// The stop is the prefix plus the position after it; a child's limit lies inside its
			// parent's, and each level checks its own limit.
			long limit = (long)ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.m_id = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.m_select_hash = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.m_children.Add(serHierarchy_Nodes.DeserializeLengthDelimited(stream));
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// Fires when the last field read crosses the limit, for example a string whose length
			// prefix reaches beyond the end of the message.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static serHierarchy_Nodes DeserializeLength(Stream stream, int length, serHierarchy_Nodes instance)
		{
			if (instance.m_children == null)
				instance.m_children = new List<serHierarchy_Nodes>();
			// The caller's length takes the place of the prefix, counted from the current
			// position.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.m_name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.m_id = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.m_select_hash = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.m_children.Add(serHierarchy_Nodes.DeserializeLengthDelimited(stream));
						continue;
					default:
						SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0U)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, serHierarchy_Nodes instance)
		{
			if (instance.m_name != null)
			{
				stream.WriteByte((byte)10);
				ProtocolParser.WriteString(stream, (string)instance.m_name);
			}
			if (instance.m_id != null)
			{
				stream.WriteByte((byte)18);
				ProtocolParser.WriteString(stream, (string)instance.m_id);
			}
			// Field 3 has no null check, so it is written for every node, even when the hash is 0.
			stream.WriteByte((byte)24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.m_select_hash);
			if (instance.m_children != null)
			{
				foreach (var instance1 in instance.m_children)
				{
					stream.WriteByte((byte)34);
					// Each child is first written to a pooled scratch stream, because the parent
					// must write the child's byte length before the child's bytes.
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Evvirel.serHierarchy_Nodes.Serialize(ms, instance1);
						// For a leaf named a with no id and hash 0, the scratch holds 10, 1, 'a',
						// 24, 0, so 5 is written as the length.
						uint encodedLength = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, encodedLength);
						ms.WriteTo(stream);
					}
				}
			}
		}

		public static byte[] SerializeToBytes(serHierarchy_Nodes instance)
		{
			// ToArray copies the bytes out before disposal returns the pooled stream.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Evvirel.serHierarchy_Nodes.Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
	
}
