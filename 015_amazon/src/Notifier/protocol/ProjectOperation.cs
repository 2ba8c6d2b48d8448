/*
 * Describes a change to a project and converts it to and from the protocol buffers wire format.
 * The change holds a numeric code, old and new license numbers, an external-links string and an
 * optional nested record. That record, the RelatedEntity class, carries an action number, a title
 * and two id strings, and it has the same set of readers and writers as the outer class. Outer
 * readers decode field 5 by handing the stream to RelatedEntity's length-prefixed reader, which
 * stops at the nested length so the outer loop can go on with the next key. Serialize writes the
 * nested record to a pooled scratch stream first, so its length can go out before its bytes.
 */
using Microsoft.IO;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System;

namespace Notifier.protocol
{
	/// <summary>
	/// Properties start at 0 and null; a reader overwrites only the fields present in its input.
	/// </summary>
	public class ProjectOperation
	{
		public int code { get; set; }
		/// <summary>
		/// Fields 2 and 3 are varint ints. They are always written, so a value of 0 is sent
		/// explicitly.
		/// </summary>
		public int oldLicense { get; set; }
		public int newLicense { get; set; }
		/// <summary>
		/// Field 4 is a single string, left out on write when null.
		/// </summary>
		public string externalLinks { get; set; }
		/// <summary>
		/// Field 5 is a length-delimited nested message; it stays null when the input has no such
		/// field.
		/// </summary>
		public ProjectOperation.RelatedEntity relatedEntity { get; set; }

		/// <summary>
		/// The code property is an int rather than this enum, so numbers above 11 pass through the
		/// readers and writers unchanged.
		/// </summary>
		public enum Code
		{
			UpdateRevision = 1,
			UpdateAccess = 2,
			UpdateTeam = 3,
			UpdateLicense = 4,
			UpdateExternalLinks = 5,
			UpdateReport = 6,
			UpdateDashboard = 7,
			UpdateGraph = 8,
			UpdateProps = 9,
			UpdateClashTests = 10,
			UpdateWorkflowRelatedProps = 11,
		}

		/// <summary>
		/// The action property on RelatedEntity is an int. Create is 0, the same as the default, so
		/// a fresh RelatedEntity already holds Create.
		/// </summary>
		public enum RelatedEntityAction
		{
			Create = 0,
			Update = 1,
			Delete = 2,
		}

		/// <summary>
		/// A nested message with field 1 (action, a varint) and fields 2 to 4 (strings). It can be
		/// read and written on its own or as field 5 of the outer message.
		/// </summary>
		public class RelatedEntity
		{

			public int action { get; set; }
			public string title { get; set; }
			public string uuid { get; set; }
			public string graphUuid { get; set; }

			public static ProjectOperation.RelatedEntity Deserialize(Stream stream)
			{
				var instance = new ProjectOperation.RelatedEntity();
				Deserialize(stream, instance);
				return instance;
			}

			/// <summary>
			/// The outer readers use this overload for field 5: it reads a varint length prefix and
			/// then exactly that many bytes.
			/// </summary>
			public static ProjectOperation.RelatedEntity DeserializeLengthDelimited(Stream stream)
			{
				ProjectOperation.RelatedEntity instance = new ProjectOperation.RelatedEntity();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static ProjectOperation.RelatedEntity DeserializeLength(Stream stream, int length)
			{
				ProjectOperation.RelatedEntity instance = new ProjectOperation.RelatedEntity();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static ProjectOperation.RelatedEntity Deserialize(byte[] buffer)
			{
				var instance = new ProjectOperation.RelatedEntity();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static ProjectOperation.RelatedEntity Deserialize(byte[] buffer, ProjectOperation.RelatedEntity instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads until the stream ends, so it only fits a buffer holding a single
			/// RelatedEntity, not one embedded in an outer message.
			/// </summary>
			public static ProjectOperation.RelatedEntity Deserialize(Stream stream, ProjectOperation.RelatedEntity instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					// The key byte is the field number times 8 plus the wire type: 8 is field 1 as
					// a varint, and 18, 26 and 34 are fields 2 to 4 length-delimited.
					switch (keyByte)
					{
						case 8:
							instance.action = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.title = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.uuid = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.graphUuid = ProtocolParser.ReadString(stream);
							continue;
						default:
							// Other keys, which may span more bytes, are decoded from this first
							// byte and skipped by wire type. Field 0 is invalid in the wire format
							// and means the stream is misaligned.
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0U)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}

			public static ProjectOperation.RelatedEntity DeserializeLengthDelimited(Stream stream, ProjectOperation.RelatedEntity instance)
			{
				// The prefix is read before Position is taken, so the limit is the first byte
				// after the record: a prefix of 12 read at position 40 leaves Position 41 and a
				// limit of 53.
				long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						// Stopping exactly on the limit hands control back to the outer loop at
						// the next outer key. Going past it means a field crossed the declared
						// boundary.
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
							instance.action = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.title = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.uuid = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.graphUuid = ProtocolParser.ReadString(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0U)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}

			public static ProjectOperation.RelatedEntity DeserializeLength(Stream stream, int length, ProjectOperation.RelatedEntity instance)
			{
				// The caller gives the body length; no prefix is read, and the stream must support
				// Position.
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
							instance.action = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 18:
							instance.title = ProtocolParser.ReadString(stream);
							continue;
						case 26:
							instance.uuid = ProtocolParser.ReadString(stream);
							continue;
						case 34:
							instance.graphUuid = ProtocolParser.ReadString(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							uint field = key.Field;
							if (field == 0U)
								throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}

			/// <summary>
			/// The action field is always written, even when 0 (Create), and each string is left
			/// out when null.
			/// </summary>
			public static void Serialize(Stream stream, ProjectOperation.RelatedEntity instance)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.action);
				if (instance.title != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, instance.title);
				}
				if (instance.uuid != null)
				{
					stream.WriteByte(26);
					ProtocolParser.WriteString(stream, instance.uuid);
				}
				if (instance.graphUuid != null)
				{
					stream.WriteByte(34);
					ProtocolParser.WriteString(stream, instance.graphUuid);
				}
			}

			/// <summary>
			/// The array is taken before the using block hands the pooled stream back.
			/// </summary>
			public static byte[] SerializeToBytes(ProjectOperation.RelatedEntity instance)
			{
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}

		public static ProjectOperation Deserialize(Stream stream)
		{
			var instance = new ProjectOperation();
			Deserialize(stream, instance);
			return instance;
		}

		public static ProjectOperation DeserializeLengthDelimited(Stream stream)
		{
			ProjectOperation instance = new ProjectOperation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ProjectOperation DeserializeLength(Stream stream, int length)
		{
			ProjectOperation instance = new ProjectOperation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ProjectOperation Deserialize(byte[] buffer)
		{
			var instance = new ProjectOperation();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ProjectOperation Deserialize(byte[] buffer, ProjectOperation instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads the outer message to the end of the stream. The nested field is bounded by its own
		/// prefix, so it cannot consume the outer fields that follow it.
		/// </summary>
		public static ProjectOperation Deserialize(Stream stream, ProjectOperation instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Here 16 and 24 are fields 2 and 3 as varints, 34 is field 4 as a string, and 42
				// is field 5 (5 times 8 plus 2) as a length-delimited message.
				switch (keyByte)
				{
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						// The value is read as 64 bits and cut to int, which restores a negative
						// value that was written sign-extended.
						instance.oldLicense = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.newLicense = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.externalLinks = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						// A repeated field 5 merges into the record already read rather than
						// replacing it: strings in the later copy overwrite, and fields missing
						// from it keep their earlier values.
						if (instance.relatedEntity == null)
							instance.relatedEntity = ProjectOperation.RelatedEntity.DeserializeLengthDelimited(stream);
						else
							ProjectOperation.RelatedEntity.DeserializeLengthDelimited(stream, instance.relatedEntity);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static ProjectOperation DeserializeLengthDelimited(Stream stream, ProjectOperation instance)
		{
			// The limit is fixed after the prefix is consumed, so the loop stops right at the end
			// of this message even when more data follows in the stream.
			long limit = ProtocolParser.ReadUInt32(stream) + stream.Position;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					throw new System.InvalidOperationException("Read past max limit");
				}

				int keyByte = stream.ReadByte();
				// Reaching the end of the stream before the limit means the message is truncated.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				switch (keyByte)
				{
					case 8:
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.oldLicense = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.newLicense = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.externalLinks = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						// The same merge rule applies as in the unbounded reader: a second field 5
						// updates the existing RelatedEntity.
						if (instance.relatedEntity == null)
							instance.relatedEntity = ProjectOperation.RelatedEntity.DeserializeLengthDelimited(stream);
						else
							ProjectOperation.RelatedEntity.DeserializeLengthDelimited(stream, instance.relatedEntity);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static ProjectOperation DeserializeLength(Stream stream, int length, ProjectOperation instance)
		{
			// The caller gives the body length and the stream must already sit on the first key
			// byte; no prefix is read here.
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
						instance.code = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 16:
						instance.oldLicense = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.newLicense = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.externalLinks = ProtocolParser.ReadString(stream);
						continue;
					case 42:
						if (instance.relatedEntity == null)
							instance.relatedEntity = ProjectOperation.RelatedEntity.DeserializeLengthDelimited(stream);
						else
							ProjectOperation.RelatedEntity.DeserializeLengthDelimited(stream, instance.relatedEntity);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0U)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		/// <summary>
		/// Fields 1 to 3 are written every time, in field order, and fields 4 and 5 only when they
		/// are not null.
		/// </summary>
		public static void Serialize(Stream stream, ProjectOperation instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.code);
			stream.WriteByte(16);
			// A negative license widens with sign extension, so -1 becomes 2^64-1 and takes ten
			// varint bytes.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.oldLicense);
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.newLicense);
			if (instance.externalLinks != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteString(stream, instance.externalLinks);
			}
			if (instance.relatedEntity != null)
			{
				// The key byte goes out first, then the nested length, then the nested bytes,
				// which is the order RelatedEntity.DeserializeLengthDelimited reads them in.
				stream.WriteByte(42);
				// The record is first written to a scratch stream, because its length has to come
				// before its content and is only known once it has been written.
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					ProjectOperation.RelatedEntity.Serialize(ms, instance.relatedEntity);
					// The length prefix is a 32-bit varint, matching ReadUInt32 on the reading
					// side.
					uint length = (uint)ms.Length;
					ProtocolParser.WriteUInt32(stream, length);
					// The scratch stream's whole content is copied to the output, and the scratch
					// stream goes back to the pool when the using block ends.
					ms.WriteTo(stream);
				}
			}
		}

		public static byte[] SerializeToBytes(ProjectOperation instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				// The array is taken while the pooled stream is still open.
				return ms.ToArray();
			}
		}
	}

}
#pragma warning disable 1591,1573,0612,3021,8981
