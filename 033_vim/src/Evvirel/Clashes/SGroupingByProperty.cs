/*
 * Holds a selection number and an optional property condition, and converts them to and from
 * protocol buffer field 1 (varint) and field 2 (length-delimited bytes). The condition is kept as
 * a ralveto.Project.Props5.Search.PropertyCondition object; condition_storage bridges it to bytes
 * by going through vim.SearchProto.PropertyCondition on both read and write. The reading loops
 * assign field 2 through that property, so each decoded condition is rebuilt as a new object.
 * Serialize always writes Select but writes field 2 only when a condition is set.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public struct SGroupingByProperty
	{

		/// <summary>
		/// Names the values 0 to 3; Select is a plain int, and nothing here checks it against these
		/// values.
		/// </summary>
		public enum SelectionEnum
		{
			ElementA = 0,
			ElementB = 1,
			GeometryA = 2,
			GeometryB = 3
		}

		public int Select { get; set; }

		public ralveto.Project.Props5.Search.PropertyCondition Condition { get; set; }

		/// <summary>
		/// Recomputed on every get: the condition is converted with create() and then serialized,
		/// so a caller that needs the bytes more than once should keep the result.
		/// </summary>
		public byte[] condition_storage {
			get {
				if (Condition == null) return null;
				var p = Condition.create();
				return vim.SearchProto.PropertyCondition.SerializeToBytes(p);
			}
			set {
				// Null bytes clear the condition; any other array is parsed and wrapped in a new
				// condition object.
				if (value == null) Condition = null;
				else Condition = new ralveto.Project.Props5.Search.PropertyCondition(vim.SearchProto.PropertyCondition.Deserialize(value));
			}
		}

		public static SGroupingByProperty Deserialize(Stream stream)
		{
			SGroupingByProperty instance = default(SGroupingByProperty);
			Deserialize(stream, ref instance);
			return instance;
		}

		public static SGroupingByProperty DeserializeLengthDelimited(Stream stream)
		{
			SGroupingByProperty instance = default(SGroupingByProperty);
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}

		public static SGroupingByProperty DeserializeLength(Stream stream, int length)
		{
			SGroupingByProperty instance = default(SGroupingByProperty);
			DeserializeLength(stream, length, ref instance);
			return instance;
		}

		public static SGroupingByProperty Deserialize(byte[] buffer)
		{
			SGroupingByProperty instance = default(SGroupingByProperty);
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SGroupingByProperty Deserialize(byte[] buffer, ref SGroupingByProperty instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}

		public static SGroupingByProperty Deserialize(Stream stream, ref SGroupingByProperty instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 8:
						// The varint is read as 64 bits and cast to int; a negative Select,
						// written as its sign-extended ulong, for example -1 as all ones, casts
						// back to -1.
						instance.Select = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						// 18 is field 2 with wire type 2 (2 << 3 | 2); ReadBytes consumes its
						// length prefix and payload, and the setter builds the condition from
						// them.
						instance.condition_storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch ((uint)key.Field)
						{
							default:
								if (key.Field == 0u)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static SGroupingByProperty DeserializeLengthDelimited(Stream stream, ref SGroupingByProperty instance)
		{
			// The prefix gives the message size counted from just after itself; reading stops at
			// the current position plus that size and throws if a field runs past it.
			long len = ProtocolParser.ReadUInt32(stream);
			long limit = stream.Position + len;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Select = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.condition_storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch ((uint)key.Field)
						{
							default:
								if (key.Field == 0u)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static SGroupingByProperty DeserializeLength(Stream stream, int length, ref SGroupingByProperty instance)
		{
			// The caller supplies the size; from here this behaves like the length-delimited loop.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 8:
						instance.Select = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 18:
						instance.condition_storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch ((uint)key.Field)
						{
							default:
								if (key.Field == 0u)
									throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SGroupingByProperty instance)
		{
			stream.WriteByte((byte)8);
			// Select goes out as a varint after key 8, even when it is 0.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.Select);
			{
				// Reads the computed property once, so the condition is converted and serialized a
				// single time; a null result leaves field 2 out, and reading that message back
				// into a default struct leaves Condition null.
				var tmp = instance.condition_storage;
				if (tmp != null)
				{
					stream.WriteByte((byte)18);
					ProtocolParser.WriteBytes(stream, tmp);
				}
			}
		}

		public static byte[] SerializeToBytes(SGroupingByProperty instance)
		{
			// The pooled stream is disposed after ToArray returns the bytes.
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
