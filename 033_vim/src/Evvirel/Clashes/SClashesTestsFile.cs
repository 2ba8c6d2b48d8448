/*
 * Holds a tests file, made of an identifier, a major/minor version pair and three repeated
 * collections of tests, revisions and customizations, and converts it to and from protocol buffer
 * wire format. Every reader first makes sure the three lists exist, then appends each repeated
 * entry it meets, passing that entry's bytes to the entry type's length-delimited reader. The
 * three readers share one field switch and differ only in how they find the end. Serialize writes
 * fields in field-number order and sizes each nested entry in a pooled stream before writing its
 * length prefix.
 */
using System;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using Microsoft.IO;

namespace Evvirel.Clashes
{
	public class SClashesTestsFile
	{
		public string Ident { get; set; }

		public int VersionMajor { get; set; }

		public int VersionMinor { get; set; }

		public List<SClashesTest> Tests;

		public List<SClashesTestRevision> Revisions;

		public List<SClashesTestCustomization> Customizations;

		public static SClashesTestsFile Deserialize(Stream stream)
		{
			SClashesTestsFile instance = new SClashesTestsFile();
			Deserialize(stream, instance);
			return instance;
		}

		public static SClashesTestsFile DeserializeLengthDelimited(Stream stream)
		{
			SClashesTestsFile instance = new SClashesTestsFile();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SClashesTestsFile DeserializeLength(Stream stream, int length)
		{
			SClashesTestsFile instance = new SClashesTestsFile();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SClashesTestsFile Deserialize(byte[] buffer)
		{
			SClashesTestsFile instance = new SClashesTestsFile();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the given instance: scalar fields are overwritten and list entries are appended to
		/// whatever the lists already hold, so reusing an instance without clearing it accumulates
		/// entries.
		/// </summary>
		public static SClashesTestsFile Deserialize(byte[] buffer, SClashesTestsFile instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SClashesTestsFile Deserialize(Stream stream, SClashesTestsFile instance)
		{
			// Lists are created only when null, so parsing into an existing instance keeps its
			// earlier entries and adds to them.
			if (instance.Tests == null)
				instance.Tests = new List<SClashesTest>();
			if (instance.Revisions == null)
				instance.Revisions = new List<SClashesTestRevision>();
			if (instance.Customizations == null)
				instance.Customizations = new List<SClashesTestCustomization>();
			while (true)
			{
				// Reads until end of stream. Keys 10, 16, 24, 34, 42 and 50 are fields 1 to 6; 16
				// and 24 carry varints and the rest are length-delimited.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				switch (keyByte)
				{
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						// The 64-bit value is cast to int, which keeps the low 32 bits. A negative
						// version written by Serialize therefore reads back unchanged: -1 is
						// written as 0xFFFFFFFFFFFFFFFF and returns to -1.
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						// Each occurrence adds one entry, so the list keeps the order in which
						// entries appear in the stream.
						instance.Tests.Add(SClashesTest.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.Revisions.Add(SClashesTestRevision.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.Customizations.Add(SClashesTestCustomization.DeserializeLengthDelimited(stream));
						continue;
					default:
					{
						// Unrecognized or multi-byte keys are decoded and their values skipped;
						// field 0 is rejected as corrupt data.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static SClashesTestsFile DeserializeLengthDelimited(Stream stream, SClashesTestsFile instance)
		{
			if (instance.Tests == null)
				instance.Tests = new List<SClashesTest>();
			if (instance.Revisions == null)
				instance.Revisions = new List<SClashesTestRevision>();
			if (instance.Customizations == null)
				instance.Customizations = new List<SClashesTestCustomization>();
			// The length prefix counts from the position just after it. The loop must end exactly
			// at that absolute limit, and overshooting it throws.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Tests.Add(SClashesTest.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.Revisions.Add(SClashesTestRevision.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.Customizations.Add(SClashesTestCustomization.DeserializeLengthDelimited(stream));
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static SClashesTestsFile DeserializeLength(Stream stream, int length, SClashesTestsFile instance)
		{
			if (instance.Tests == null)
				instance.Tests = new List<SClashesTest>();
			if (instance.Revisions == null)
				instance.Revisions = new List<SClashesTestRevision>();
			if (instance.Customizations == null)
				instance.Customizations = new List<SClashesTestCustomization>();
			// The caller supplies the body length, so no prefix is read; the end check is the same
			// as in the length-delimited reader.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.Ident = ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Tests.Add(SClashesTest.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						instance.Revisions.Add(SClashesTestRevision.DeserializeLengthDelimited(stream));
						continue;
					case 50:
						instance.Customizations.Add(SClashesTestCustomization.DeserializeLengthDelimited(stream));
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, SClashesTestsFile instance)
		{
			// Ident is omitted when null, so reading it back leaves Ident null; an empty string is
			// still written.
			string str = instance.Ident;
			if (str != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, str);
			}
			// Both versions are always written, even when zero; the (ulong) cast sign-extends a
			// negative int into a large 64-bit value.
			stream.WriteByte(16);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
			// A null list writes nothing, just like an empty one, so the two cannot be told apart
			// after a round trip, and the readers always produce empty lists.
			List<SClashesTest> all = instance.Tests;
			if (all != null)
				foreach (SClashesTest test in all)
				{
					stream.WriteByte(34);
					// Each entry gets its own pooled scratch stream so its length can be written
					// as the prefix ahead of its bytes; the stream is disposed after each entry.
					using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SClashesTest.Serialize(memoryStream, test);
						uint num = (uint)memoryStream.Length;
						ProtocolParser.WriteUInt32(stream, num);
						memoryStream.WriteTo(stream);
					}
				}
			List<SClashesTestRevision> all1 = instance.Revisions;
			if (all1 != null)
				foreach (SClashesTestRevision revision in all1)
				{
					stream.WriteByte(42);
					using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SClashesTestRevision.Serialize(memoryStream, revision);
						uint num = (uint)memoryStream.Length;
						ProtocolParser.WriteUInt32(stream, num);
						memoryStream.WriteTo(stream);
					}
				}
			List<SClashesTestCustomization> all2 = instance.Customizations;
			if (all2 != null)
				foreach (SClashesTestCustomization customization in all2)
				{
					stream.WriteByte(50);
					using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SClashesTestCustomization.Serialize(memoryStream, customization);
						uint num = (uint)memoryStream.Length;
						ProtocolParser.WriteUInt32(stream, num);
						memoryStream.WriteTo(stream);
					}
				}
		}

		/// <summary>
		/// Serializes into a pooled stream and returns a new array of the bytes, in the form that
		/// Deserialize(byte[]) reads back.
		/// </summary>
		public static byte[] SerializeToBytes(SClashesTestsFile instance)
		{
			using (RecyclableMemoryStream memoryStream = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(memoryStream, instance);
				return memoryStream.ToArray();
			}
		}
	}
}
