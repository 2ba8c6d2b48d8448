/*
 * Carries two string lists, tags and added_tags, as repeated protobuf fields 1 and 2. Every
 * Deserialize overload first makes sure both lists exist, then appends each string it reads to the
 * list matching its key. Reading stops at end of stream, at a varint length prefix, or at a length
 * the caller gives. Serialize writes each element of each list as its own key and string, all tags
 * first, so a round trip keeps the order within each list.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace vim
{
	public class SProjectTag
	{
		/// <summary>
		/// Never null after any Deserialize overload, even when the data has no such field. An
		/// instance created in code keeps both lists null until they are assigned.
		/// </summary>
		public List<string> tags { get; set; }
		public List<string> added_tags { get; set; }

		public static SProjectTag Deserialize(System.IO.Stream stream)
		{
			var instance = new SProjectTag();
			Deserialize(stream, instance);
			return instance;
		}

		public static SProjectTag DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SProjectTag();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SProjectTag DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SProjectTag();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SProjectTag Deserialize(byte[] buffer)
		{
			var instance = new SProjectTag();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SProjectTag Deserialize(byte[] buffer, SProjectTag instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Appends rather than replaces, so an instance read twice holds both sets of strings.
		/// Duplicates are kept.
		/// </summary>
		public static SProjectTag Deserialize(System.IO.Stream stream, SProjectTag instance)
		{
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.added_tags == null)
				instance.added_tags = new List<string>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Key 10 is field 1 and key 18 is field 2, both wire type 2. Each occurrence
					// adds one string, so a list of n strings appears as n separate keys, in any
					// order between the two lists.
					case 10:
						instance.tags.Add(ProtocolParser.ReadString(stream));
						continue;
					case 18:
						instance.added_tags.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						{
							// Unknown fields are skipped so extra data still loads. Field 0 can
							// only come from corrupt or misaligned bytes and aborts the read.
							var key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							break;
						}
				}
			}

			return instance;
		}

		public static SProjectTag DeserializeLengthDelimited(System.IO.Stream stream, SProjectTag instance)
		{
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.added_tags == null)
				instance.added_tags = new List<string>();
			// limit becomes absolute. For example, a prefix of 12 read when Position becomes 3
			// ends the loop at 15.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.tags.Add(ProtocolParser.ReadString(stream));
						continue;
					case 18:
						instance.added_tags.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						{
							var key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							break;
						}
				}
			}
			// A string that ran past the declared length leaves Position beyond limit and is
			// rejected here.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static SProjectTag DeserializeLength(System.IO.Stream stream, int length, SProjectTag instance)
		{
			if (instance.tags == null)
				instance.tags = new List<string>();
			if (instance.added_tags == null)
				instance.added_tags = new List<string>();
			// The caller has already read any prefix, and length bytes from the current Position
			// belong to this message.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.tags.Add(ProtocolParser.ReadString(stream));
						continue;
					case 18:
						instance.added_tags.Add(ProtocolParser.ReadString(stream));
						continue;
					default:
						{
							var key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								default:
									ProtocolParser.SkipKey(stream, key);
									break;
							}
							break;
						}
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(System.IO.Stream stream, SProjectTag instance)
		{
			// A null list writes nothing, and so does an empty one, so both read back as an empty
			// list, never null.
			if (instance.tags != null)
			{
				foreach (var element in instance.tags)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteString(stream, element);
				}
			}
			if (instance.added_tags != null)
			{
				foreach (var element in instance.added_tags)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, element);
				}
			}
		}

		public static byte[] SerializeToBytes(SProjectTag instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
