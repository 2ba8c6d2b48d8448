/*
 * Holds the location record of a stored file (name, local and cloud hash and size, flag bits, and
 * an optional CDE provider and file id) and a list of such records, each with a protocol buffer
 * reader and writer. ItemLocation.Serialize writes the fields behind one-byte keys.
 * ItemsLocation.Serialize nests each record as a length-prefixed field 1, and ItemsLocation's
 * readers decode each one with ItemLocation.DeserializeLengthDelimited. The Deserialize(Stream)
 * forms read to the end of the stream, while the LengthDelimited and Length forms stop at a
 * computed end offset and so need a stream that reports Position. Equality helpers compare either
 * the whole record or only its name and CDE identity.
 */
using SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	public class ItemLocation{
				/// <summary>
				/// LZMA2 (0x05) contains the DEFLATE bit 0x01, so a test of that single bit is also
				/// true for LZMA2; COMPRESS_MASK (0x0D) covers bits 0x01, 0x04 and 0x08, which
				/// holds both values.
				/// </summary>
				public enum Flags{
				    NONE = 0, DEFLATE = 0x01, CLOUD_EXIST = 0x02,
					LZMA2 = 0x05, COMPRESS_MASK = 0x0D,
					// bits of their own for the storage flags ClouderProject tests one by one (above CloudFlags)
					External = 0x80, CompressionMethodIndirect = 0x100, CompressionMethodLz4 = 0x200, CompressionMethodZstd = 0x400
				}
				/// <summary>cloud_flags values beside Flags (free bits): CloudChanged marks a local file
				/// not yet uploaded, PreserveObject one the cloud keeps as it is, mwh_exist a user
				/// properties file that is there and not empty.</summary>
				public static class CloudFlags{
					public const int CloudChanged = 0x10, PreserveObject = 0x20, mwh_exist = 0x40;
				}
				/// <summary>
				/// Field 1 on the wire, written only when not null; both equality helpers compare
				/// it ignoring case.
				/// </summary>
				public global::System.String file_name { get; set; }
				/// <summary>
				/// hash and cloud_hash travel as fixed 8-byte fields (2 and 5), while size,
				/// cloud_flags and cloud_size are varints (fields 3, 4 and 6).
				/// </summary>
				public System.UInt64 hash { get; set; }
				public System.Int64 size { get; set; }
				/// <summary>
				/// Holds Flags values together with the CloudFlags bits in one int; it is written
				/// as a 64-bit varint and narrowed back with an int cast when read.
				/// </summary>
				public System.Int32 cloud_flags { get; set; }
				public System.UInt64 cloud_hash { get; set; }
				public System.Int64 cloud_size { get; set; }
				/// <summary>
				/// A non-empty cde_provider makes this record a CDE link, and the equality helpers
				/// then also require cde_file_id to match exactly.
				/// </summary>
				public global::System.String cde_provider { get; set; }
				public global::System.String cde_file_id { get; set; }
				/// <summary>The revision folder (ProjectRev.branch_folder) a commit moved the local file into;
				/// not part of the stored location (ClouderProject's commit clears it on undo).</summary>
				[ralveto.scene.Hidden] public global::System.String revision_dir { get; set; }
				
		/// <summary>
		/// True when cde_provider has any text; cde_file_id is not checked.
		/// </summary>
		[ralveto.scene.Hidden] public bool IsCDELink { get => !String.IsNullOrEmpty(cde_provider); }
		/// <summary>
		/// Returns null unless the project is present, not disposed and this record is a link;
		/// otherwise it builds a new CDELink on each call, so two calls do not give the same
		/// object.
		/// </summary>
		public ralveto.Project.CDELink GetCDELink(ralveto.Project project)
		{
			if (project == null || project.IsDisposed || !IsCDELink)
				return null;

			return new ralveto.Project.CDELink(project, this);
		}

		/// <summary>
		/// Fills a list with count new default records (strings null, numbers zero); count 0 gives
		/// an empty list, and a negative count makes the List constructor throw
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static System.Collections.Generic.List<ItemLocation> CreateEmptyList(int count)
		{
			var lst = new System.Collections.Generic.List<ItemLocation>(count);
			for (int i = 0; i < count; i++)
			{
				lst.Add(new ItemLocation());
			}
			return lst;
		}
		/// <summary>
		/// Whole kilobytes by integer division, so any remainder is dropped: a size of 1536 gives 1
		/// and a size of 1023 gives 0.
		/// </summary>
		[ralveto.scene.Hidden]
		public long sizeKB { get { return size / 1024; }}

		/// <summary>
		/// Two nulls are equal and one null is not. Provider and file id are compared ordinally,
		/// and only when item0 has a provider. file_name ignores case, so "A.TXT" equals "a.txt".
		/// Both hashes, both sizes and cloud_flags must match, and revision_dir is not looked at.
		/// </summary>
		public static bool IsFilesEquals(ItemLocation item0, ItemLocation item1)
		{
			if (item0 == null && item1 != null) return false;
			else if (item0 != null && item1 == null) return false;
			else if (item0 == null && item1 == null) return true;

			if (!String.IsNullOrEmpty(item0.cde_provider))
			{
				if (!String.Equals(item0.cde_provider, item1.cde_provider)) return false;
				if (!String.Equals(item0.cde_file_id, item1.cde_file_id)) return false;
			}
			if (!String.Equals(item0.file_name, item1.file_name, StringComparison.InvariantCultureIgnoreCase)) return false;
			if (item0.hash != item1.hash) return false;
			if (item0.size != item1.size) return false;
			if (item0.cloud_hash != item1.cloud_hash) return false;
			if (item0.cloud_size != item1.cloud_size) return false;
			if (item0.cloud_flags != item1.cloud_flags) return false;
			return true;
		}

		/// <summary>
		/// Same null and identity rules as IsFilesEquals, but only the CDE provider and id and the
		/// file name count, so two records with the same name and a different hash, size or flags
		/// are equal here.
		/// </summary>
		public static bool IsLocalEquals(ItemLocation item0, ItemLocation item1)
		{
			if (item0 == null && item1 != null) return false;
			else if (item0 != null && item1 == null) return false;
			else if (item0 == null && item1 == null) return true;

			if (!String.IsNullOrEmpty(item0.cde_provider))
			{
				if (!String.Equals(item0.cde_provider, item1.cde_provider)) return false;
				if (!String.Equals(item0.cde_file_id, item1.cde_file_id)) return false;
			}
			if (!String.Equals(item0.file_name, item1.file_name, StringComparison.InvariantCultureIgnoreCase)) return false;
			return true;
		}


		/// <summary>
		/// Sums size over the list; a null or empty list gives 0, and every element must be
		/// non-null.
		/// </summary>
		public static long FilesSize(List<ItemLocation> lst)
		{
			if (lst == null) return 0;
			long size = 0;
			foreach (var it in lst)
				size += it.size;
			return size;
		}

		/// <summary>
		/// Reads the whole stream as one record into a new instance; the two-argument form below
		/// sets the rules.
		/// </summary>
		public static ItemLocation Deserialize(Stream stream)
		{
			var instance = new ItemLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static ItemLocation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ItemLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ItemLocation DeserializeLength(Stream stream, int length)
		{
			var instance = new ItemLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		/// <summary>
		/// Wraps the bytes in a MemoryStream that is disposed after the read, so the whole array is
		/// taken as one record.
		/// </summary>
		public static ItemLocation Deserialize(byte[] buffer)
		{
			var instance = new ItemLocation();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Fills the caller's instance instead of a new one; the numeric fields are reset first and
		/// the strings are not.
		/// </summary>
		public static ItemLocation Deserialize(byte[] buffer, ItemLocation instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads keys until ReadByte returns -1, so the record must run to the end of the stream;
		/// when a key appears twice, the last value wins.
		/// </summary>
		public static ItemLocation Deserialize(Stream stream, ItemLocation instance)
		{
			// Only the numbers are zeroed. file_name, cde_provider, cde_file_id and revision_dir
			// keep what a reused instance already held when the stream lacks them.
			instance.hash = 0;
			instance.size = 0;
			instance.cloud_flags = 0;
			instance.cloud_hash = 0;
			instance.cloud_size = 0;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Each case is a one-byte protocol buffer key, made of the field number shifted
				// left three bits plus the wire type: 17 is (2 << 3) | 1, field 2 as fixed64, and
				// 58 is (7 << 3) | 2, field 7 as a length-prefixed string.
				switch(keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 17:
						instance.hash = ProtocolParser.ReadFixed64(stream);
						continue;
					case 24:
						instance.size = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
						instance.cloud_hash = ProtocolParser.ReadFixed64(stream);
						continue;
					case 48:
						instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						instance.cde_provider = ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.cde_file_id = ProtocolParser.ReadString(stream);
						continue;
					default:
						// Any other key is parsed in full from its first byte. Field 0 cannot
						// occur in a valid message and aborts with IOException, while unknown
						// fields are skipped, so records with extra fields still load.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			return instance;
		}

		/// <summary>
		/// Reads a varint length prefix and stops that many bytes after it, which is how each
		/// nested entry of ItemsLocation is read.
		/// </summary>
		public static ItemLocation DeserializeLengthDelimited(Stream stream, ItemLocation instance)
		{
			instance.hash = 0;
			instance.size = 0;
			instance.cloud_flags = 0;
			instance.cloud_hash = 0;
			instance.cloud_size = 0;
			long length = ProtocolParser.ReadUInt32(stream);
			// Turns the length into an absolute end offset: a prefix of 20 that leaves Position at
			// 101 gives an end of 121.
			length += stream.Position;
			while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				// In the bounded form, running out of bytes is an error, unlike the unbounded
				// form, where end of stream simply ends the record.
				if (keyByte < 0)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 17:
						instance.hash = ProtocolParser.ReadFixed64(stream);
						continue;
					case 24:
						instance.size = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
						instance.cloud_hash = ProtocolParser.ReadFixed64(stream);
						continue;
					case 48:
						instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						instance.cde_provider = ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.cde_file_id = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			// A field that started before the end but ran past it leaves Position beyond the end,
			// and that is rejected here.
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Same as the length-delimited form, but the caller supplies the byte count instead of a
		/// prefix being read, so the end is Position plus length.
		/// </summary>
		public static ItemLocation DeserializeLength(Stream stream, int length, ItemLocation instance)
		{
			instance.hash = 0;
			instance.size = 0;
			instance.cloud_flags = 0;
			instance.cloud_hash = 0;
			instance.cloud_size = 0;
			long end = stream.Position + length;
			while(stream.Position < end)
			{
				int keyByte = stream.ReadByte();
				if (keyByte < 0)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.file_name = ProtocolParser.ReadString(stream);
						continue;
					case 17:
						instance.hash = ProtocolParser.ReadFixed64(stream);
						continue;
					case 24:
						instance.size = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 32:
						instance.cloud_flags = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 41:
						instance.cloud_hash = ProtocolParser.ReadFixed64(stream);
						continue;
					case 48:
						instance.cloud_size = (long)ProtocolParser.ReadUInt64(stream);
						continue;
					case 58:
						instance.cde_provider = ProtocolParser.ReadString(stream);
						continue;
					case 66:
						instance.cde_file_id = ProtocolParser.ReadString(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if(stream.Position != end)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Writes fields in ascending number order. The three strings are left out when null, the
		/// five numbers are written even when zero, and revision_dir is never written.
		/// </summary>
		public static void Serialize(Stream stream, ItemLocation instance)
		{
			if (instance.file_name != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.file_name);
			}

			stream.WriteByte(17);
			ProtocolParser.WriteFixed64(stream, (ulong)instance.hash);
			
			stream.WriteByte(24);
			// A negative size becomes a large ulong (-1 becomes 0xFFFFFFFFFFFFFFFF, a ten-byte
			// varint), and the reader's long cast turns it back into -1.
			ProtocolParser.WriteUInt64(stream, (ulong)instance.size);
			
			stream.WriteByte(32);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_flags);
			
			stream.WriteByte(41);
			ProtocolParser.WriteFixed64(stream, (ulong)instance.cloud_hash);
			
			stream.WriteByte(48);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.cloud_size);
			
			if (instance.cde_provider != null)
			{
				stream.WriteByte(58);
				ProtocolParser.WriteString(stream, instance.cde_provider);
			}
			
			if (instance.cde_file_id != null)
			{
				stream.WriteByte(66);
				ProtocolParser.WriteString(stream, instance.cde_file_id);
			}
		}

		/// <summary>
		/// Serializes into a pooled stream from RecyclableMemoryStreamManager and takes the bytes
		/// with ToArray before the using block disposes the stream.
		/// </summary>
		public static byte[] SerializeToBytes(ItemLocation instance)
		{
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}
}




namespace vim
{
	/// <summary>
	/// Ordered list of location records; FilesSize sums their sizes and gives 0 when items is null.
	/// </summary>
	public class ItemsLocation{
		public ItemsLocation()
		{
		}
		public global::System.Collections.Generic.List<ItemLocation> items { get; set; }
		public long FilesSize { get { return ItemLocation.FilesSize(items); } }

		/// <summary>
		/// Like ItemLocation.CreateEmptyList, but wrapped: items gets count new default records.
		/// </summary>
		public static ItemsLocation CreateEmpty(int count)
		{
			var item = new ItemsLocation();
			item.items = new System.Collections.Generic.List<ItemLocation>(count);
			for (int i = 0; i < count; i++)
			{
				item.items.Add(new ItemLocation());
			}
			return item;
		}

		/// <summary>
		/// Two nulls, or two null lists, are equal. Otherwise the counts must match and each pair
		/// at the same index must pass ItemLocation.IsLocalEquals, so the same records in another
		/// order compare unequal.
		/// </summary>
		public static bool IsLocalEquals(ItemsLocation items0, ItemsLocation items1)
		{
			if (items0 == null && items1 != null) return false;
			else if (items0 != null && items1 == null) return false;
			else if (items0 == null && items1 == null) return true;
			if (items0.items == null && items1.items != null) return false;
			else if (items0.items != null && items1.items == null) return false;
			else if (items0.items == null && items1.items == null) return true;

			if (items0.items.Count != items1.items.Count) return false;
			int count = items0.items.Count;
			for (int i = 0; i < count; i++)
				if (!ItemLocation.IsLocalEquals(items0.items[i], items1.items[i])) return false;
			return true;
		}

		public static ItemsLocation Deserialize(Stream stream)
		{
			var instance = new ItemsLocation();
			Deserialize(stream, instance);
			return instance;
		}

		public static ItemsLocation DeserializeLengthDelimited(Stream stream)
		{
			var instance = new ItemsLocation();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ItemsLocation DeserializeLength(Stream stream, int length)
		{
			var instance = new ItemsLocation();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ItemsLocation Deserialize(byte[] buffer)
		{
			var instance = new ItemsLocation();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ItemsLocation Deserialize(byte[] buffer, ItemsLocation instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Creates items only when it is null, so reading into a reused instance appends to the
		/// records it already holds rather than replacing them.
		/// </summary>
		public static ItemsLocation Deserialize(Stream stream, ItemsLocation instance)
		{
			if(instance.items == null)
				instance.items = new global::System.Collections.Generic.List<ItemLocation>();
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch(keyByte)
				{
					// Key 10 is field 1 with wire type 2. Each occurrence is one entry whose bytes
					// start with their own length, read by
					// ItemLocation.DeserializeLengthDelimited.
					case 10:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			return instance;
		}

		/// <summary>
		/// Bounded by a leading varint length like ItemLocation's method of the same name, with the
		/// same end-of-stream and overrun checks around the repeated field 1.
		/// </summary>
		public static ItemsLocation DeserializeLengthDelimited(Stream stream, ItemsLocation instance)
		{
			if(instance.items == null)
				instance.items = new global::System.Collections.Generic.List<ItemLocation>();
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while(stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte < 0)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if(stream.Position != length)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// Reads entries until Position reaches the start plus length, appending them to items as
		/// the unbounded form does.
		/// </summary>
		public static ItemsLocation DeserializeLength(Stream stream, int length, ItemsLocation instance)
		{
			if(instance.items == null)
				instance.items = new global::System.Collections.Generic.List<ItemLocation>();
			long end = stream.Position + length;
			while(stream.Position < end)
			{
				int keyByte = stream.ReadByte();
				if (keyByte < 0)
					throw new EndOfStreamException();
				switch(keyByte)
				{
					case 10:
						instance.items.Add(ItemLocation.DeserializeLengthDelimited(stream));
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						switch(key.Field)
						{
							case 0:
								throw new IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			
			if(stream.Position != end)
				throw new InvalidOperationException("Read past max limit");

			return instance;
		}

		/// <summary>
		/// A null items list writes nothing, and reading that back gives an empty list rather than
		/// null.
		/// </summary>
		public static void Serialize(Stream stream, ItemsLocation instance)
		{
			if (instance.items != null)
			{
				foreach (var i in instance.items)
				{
					stream.WriteByte(10);
					// Each entry is first serialized into a scratch pooled stream, because its
					// byte count has to be written as the length prefix before the entry; WriteTo
					// then copies those bytes after the prefix.
					using(var msi = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						ItemLocation.Serialize(msi, i);
						uint sizei = (uint)msi.Length;
						ProtocolParser.WriteUInt32(stream, sizei);
						msi.WriteTo(stream);
					}
				}
			}
		}

		/// <summary>
		/// Pooled stream as in ItemLocation.SerializeToBytes; an instance with no items, or with a
		/// null list, gives an empty array.
		/// </summary>
		public static byte[] SerializeToBytes(ItemsLocation instance)
		{
			using(var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}
