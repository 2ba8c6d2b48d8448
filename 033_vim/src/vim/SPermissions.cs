/*
 * Stores a table of per-operation grants, indexed by the integer value of Marker.OP, and answers
 * whether the current user may perform an operation on a marker. Role works out which roles the
 * current user holds for a marker by comparing the marker's author and assigned addresses with the
 * signed-in user. IsEnable then checks those roles against the table entry for the operation. The
 * table and an email string travel as protobuf fields 1 and 2 through the usual Deserialize and
 * Serialize overloads, with each entry nested as a length-delimited SPermission.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ralveto.scene;

namespace vim
{
	[Serializable]
	public class SPermissions
	{
		[Hidden, System.Text.Json.Serialization.JsonIgnore]
		public static SPermissions Default => new SPermissions { ops = Enumerable.Range(0, 91).Select(_ => SPermission.Default).ToList() };

		/// <summary>
		/// Position in the list is the operation index. Deserializing appends entries in stream
		/// order, so the order of entries in the data decides which operation each one applies to.
		/// </summary>
		public List<SPermission> ops;

		public string email { get; set; }

		/// <summary>
		/// With no marker, or when no current user email is known, the caller counts only as a
		/// plain user. A marker with id 0 gets all three roles. Otherwise User is always set, and
		/// Author or Assigned is added when the matching address equals the current user's.
		/// </summary>
		public Marker.PermissionRole Role(SMarker sm)
		{
			if (sm == null)
				return Marker.PermissionRole.User;
			string my_email = UserInfo.CurrentUserEMail;
			if (string.IsNullOrEmpty(my_email))
				return Marker.PermissionRole.User;
			if (sm.id == 0)
			{
				return Marker.PermissionRole.User | Marker.PermissionRole.Assigned | Marker.PermissionRole.Author;
			}

			Marker.PermissionRole role = Marker.PermissionRole.User;
			if (UserInfo.IsUserEmailSameAsCurrent(sm.author))
				role |= Marker.PermissionRole.Author;
			if (UserInfo.IsUserEmailSameAsCurrent(sm.assigned))
				role |= Marker.PermissionRole.Assigned;
			return role;
		}

		/// <summary>
		/// Same rules as the SMarker overload, reading Id, Author and Assigned from a Marker.
		/// </summary>
		public Marker.PermissionRole Role(Marker m)
		{
			if (m == null)
				return Marker.PermissionRole.User;
			string my_email = UserInfo.CurrentUserEMail;
			if (string.IsNullOrEmpty(my_email))
				return Marker.PermissionRole.User;
			if (m.Id == 0)
			{
				return Marker.PermissionRole.User | Marker.PermissionRole.Assigned | Marker.PermissionRole.Author;
			}

			Marker.PermissionRole role = Marker.PermissionRole.User;
			if (UserInfo.IsUserEmailSameAsCurrent(m.Author))
				role |= Marker.PermissionRole.Author;
			if (UserInfo.IsUserEmailSameAsCurrent(m.Assigned))
				role |= Marker.PermissionRole.Assigned;
			return role;
		}

		/// <summary>
		/// Roles are flags, and the operation is allowed if any role held has its grant set. For
		/// example, take role User|Author with ops[5] = {author false, assigned true, user true}.
		/// The author test fails, the assigned test is skipped, and the user test passes, so op 5
		/// is enabled.
		/// </summary>
		public bool IsEnable(Marker.PermissionRole role, Marker.OP op)
		{
			int idx = (int)op;
			// An op outside 0 to 90, a null table, or a table shorter than the index all deny
			// instead of throwing. A table loaded with fewer entries therefore denies every op
			// past its end.
			if (idx < 0 || idx >= 91)
				return false;
			if (ops == null || idx >= ops.Count)
				return false;
			vim.SPermission p = ops[idx];
			if((role & Marker.PermissionRole.Author) != 0 && p.author)
				return true;
			if((role & Marker.PermissionRole.Assigned) != 0 && p.assigned)
				return true;
			if((role & Marker.PermissionRole.User) != 0 && p.user)
				return true;
			return false;
		}

		public static SPermissions Deserialize(System.IO.Stream stream)
		{
			var instance = new SPermissions();
			Deserialize(stream, instance);
			return instance;
		}

		public static SPermissions DeserializeLengthDelimited(System.IO.Stream stream)
		{
			var instance = new SPermissions();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SPermissions DeserializeLength(System.IO.Stream stream, int length)
		{
			var instance = new SPermissions();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SPermissions Deserialize(byte[] buffer)
		{
			var instance = new SPermissions();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SPermissions Deserialize(byte[] buffer, SPermissions instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Starts from whatever ops already holds. Reading into an instance taken from Default
		/// appends the loaded entries after its 91 defaults instead of replacing them.
		/// </summary>
		public static SPermissions Deserialize(System.IO.Stream stream, SPermissions instance)
		{
			if (instance.ops == null)
				instance.ops = new List<SPermission>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						// Key 10 is field 1, length-delimited. Each entry carries its own length
						// prefix, which SPermission reads.
						instance.ops.Add(SPermission.DeserializeLengthDelimited(stream));
						continue;
					// Key 18 is field 2, a length-delimited string. If email appears more than
					// once, the last one wins.
					case 18:
						instance.email = ProtocolParser.ReadString(stream);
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

			return instance;
		}

		public static SPermissions DeserializeLengthDelimited(System.IO.Stream stream, SPermissions instance)
		{
			if (instance.ops == null)
				instance.ops = new List<SPermission>();
			// The prefix value plus Position after it gives the absolute offset where this message
			// ends.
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
						instance.ops.Add(SPermission.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.email = ProtocolParser.ReadString(stream);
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
			// Throws when a nested entry or skipped field ended beyond the declared length.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}

		public static SPermissions DeserializeLength(System.IO.Stream stream, int length, SPermissions instance)
		{
			if (instance.ops == null)
				instance.ops = new List<SPermission>();
			// The caller has already consumed any prefix and supplies the byte count directly.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.ops.Add(SPermission.DeserializeLengthDelimited(stream));
						continue;
					case 18:
						instance.email = ProtocolParser.ReadString(stream);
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

		public static void Serialize(System.IO.Stream stream, SPermissions instance)
		{
			if (instance.ops != null)
			{
				foreach (var element in instance.ops)
				{
					// Each entry is encoded into a pooled buffer first, so its length can be
					// written before it.
					stream.WriteByte(10);
					using (var ms1 = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						SPermission.Serialize(ms1, element);
						uint length3 = (uint)ms1.Length;
						ProtocolParser.WriteUInt32(stream, length3);
						ms1.WriteTo(stream);
					}
				}
			}
			// A null email is left out entirely and reads back as null. An empty string is still
			// written and reads back as empty.
			if (instance.email != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.email);
			}
		}

		public static byte[] SerializeToBytes(SPermissions instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
