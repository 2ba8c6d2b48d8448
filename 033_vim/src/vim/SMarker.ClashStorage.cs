/*
 * Reads and writes clash records in the protocol buffers wire format with SilentOrbit's
 * ProtocolParser. ClashStorageItem is a struct of a nested Vector3 center, a float distance and
 * fourteen integer fields numbered 3 to 16, and Compressed holds a list of such items (field 1)
 * and a list of strings (field 2), reading each item through
 * ClashStorageItem.DeserializeLengthDelimited. Each type has three readers that share the same
 * field switch and differ only in where they stop: at end of stream, at a length prefix read from
 * the stream, or at a length the caller gives. Writers buffer nested messages in a pooled stream
 * first so their length can precede them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SMarker
	{
		public partial class ClashStorage
		{
			public partial struct ClashStorageItem
			{
				/// <summary>
				/// Reads until the stream runs out, so the stream must hold this one item and
				/// nothing after it. Fields missing from the data keep whatever the ref instance
				/// already held, a repeated field overwrites the earlier value, and the method
				/// returns a copy of the filled struct.
				/// </summary>
				public static vim.SMarker.ClashStorage.ClashStorageItem Deserialize(Stream stream, ref vim.SMarker.ClashStorage.ClashStorageItem instance)
				{
					while(true)
					{
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							return instance;
						
						// Each single-byte case is a whole key, field number times 8 plus wire
						// type: 10 is field 1 length-delimited, 21 is field 2 as a fixed 32-bit
						// float, and 24 through 120 are fields 3 to 15 as varints.
						switch (keyByte)
						{
							case 10:
								// The center is filled in place through ref, and its reader
								// consumes the nested message's own length prefix.
								Vector3.DeserializeLengthDelimited(stream, ref instance.center);
								continue;
							case 21:
								instance.distance = ProtocolParser.ReadFloat(stream);
								continue;
							case 24:
								// The cast keeps the low 32 bits. A negative int written by
								// Serialize as a sign-extended 64-bit varint, such as -1 as
								// 0xFFFFFFFFFFFFFFFF, therefore reads back as the same int.
								instance.isrc0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 32:
								instance.isrc1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 40:
								instance.icategory0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 48:
								instance.icategory1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 56:
								instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 64:
								instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 72:
								instance.ilevel = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 80:
								instance.igrid1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 88:
								instance.igrid2 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 96:
								instance.iauthoring_tool_id0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 104:
								instance.iauthoring_tool_id1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 112:
								instance.iname = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 120:
								instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								// Field 16 never matches a single-byte case because 16 times 8 is
								// 128, which needs a two-byte varint key. A known field sent with
								// an unexpected wire type also lands here, for example byte 8,
								// which is field 1 as a varint, and is then skipped.
								var key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch(key.Field)
								{
									case 0:
										// Field number 0 is not valid in protocol buffers, so
										// reaching it means the reader has lost its place in the
										// data.
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									case 16:
										// A field 16 with any other wire type leaves the inner
										// switch and is skipped instead of being read as a varint.
										if(key.WireType != Wire.Varint)
											break;
										instance.iguid = (int)ProtocolParser.ReadUInt64(stream); continue;
								}
								// Unknown fields are skipped using the wire type from their key,
								// so data carrying extra fields still loads.
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}
				}

				/// <summary>
				/// The length prefix is added to the position after the prefix. For example, prefix
				/// 5 read at position 10 leaves position 11, so the end is 16. The stream must
				/// report Position, and the item must end exactly at that mark.
				/// </summary>
				public static vim.SMarker.ClashStorage.ClashStorageItem DeserializeLengthDelimited(Stream stream, ref vim.SMarker.ClashStorage.ClashStorageItem instance)
				{
					long len = (long)ProtocolParser.ReadUInt32(stream);
					len += stream.Position;

					while (stream.Position < len)
					{
						int keyByte = stream.ReadByte();
						// Running out of data before the marked end means the message was cut
						// short, unlike the unbounded reader, where end of stream is the normal
						// stop.
						if (keyByte == -1)
							throw new EndOfStreamException();
						switch (keyByte)
						{
							case 10:
								Vector3.DeserializeLengthDelimited(stream, ref instance.center);
								continue;
							case 21:
								instance.distance = ProtocolParser.ReadFloat(stream);
								continue;
							case 24:
								instance.isrc0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 32:
								instance.isrc1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 40:
								instance.icategory0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 48:
								instance.icategory1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 56:
								instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 64:
								instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 72:
								instance.ilevel = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 80:
								instance.igrid1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 88:
								instance.igrid2 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 96:
								instance.iauthoring_tool_id0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 104:
								instance.iauthoring_tool_id1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 112:
								instance.iname = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 120:
								instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								var key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch(key.Field)
								{
									case 0:
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									case 16:
										if(key.WireType != Wire.Varint)
											break;
										instance.iguid = (int)ProtocolParser.ReadUInt64(stream); continue;
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
						}

						
					}
					
					// Abort on unexpected data
					if(stream.Position != len)
						throw new InvalidOperationException("Read past max limit");
					return instance;
				}
				

				/// <summary>
				/// Same field loop as the length-delimited reader, but the byte count comes from
				/// the caller and no prefix is read. A length of 0 reads nothing and returns the
				/// instance unchanged.
				/// </summary>
				public static vim.SMarker.ClashStorage.ClashStorageItem DeserializeLength(Stream stream, int length, ref vim.SMarker.ClashStorage.ClashStorageItem instance)
				{
					long len = stream.Position + length;
					while(stream.Position < len)
					{
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							throw new EndOfStreamException();
						switch(keyByte)
                        {
							case 10:
								Vector3.DeserializeLengthDelimited(stream, ref instance.center);
								continue;
							case 21:
								instance.distance = ProtocolParser.ReadFloat(stream);
								continue;
							case 24:
								instance.isrc0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 32:
								instance.isrc1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 40:
								instance.icategory0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 48:
								instance.icategory1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 56:
								instance.discipline0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 64:
								instance.discipline1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 72:
								instance.ilevel = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 80:
								instance.igrid1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 88:
								instance.igrid2 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 96:
								instance.iauthoring_tool_id0 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 104:
								instance.iauthoring_tool_id1 = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 112:
								instance.iname = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 120:
								instance.navisworks_status = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								var key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch(key.Field)
								{
									case 0:
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
									case 16:
										if(key.WireType != Wire.Varint)
											break;
										instance.iguid = (int)ProtocolParser.ReadUInt64(stream); continue;
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
                        }
					}
					
					// Abort on unexpected data
					if(stream.Position != len)
						throw new InvalidOperationException("Read past max limit");
					return instance;
				}
				

				/// <summary>
				/// Every field is written, zeros included, always in order 1 to 16. The readers
				/// accept fields in any order, so this order is a choice of the writer and not a
				/// rule of the format.
				/// </summary>
				public static void Serialize(Stream stream, vim.SMarker.ClashStorage.ClashStorageItem instance)
				{
					stream.WriteByte(10);
					// The center is serialized into a pooled stream first because its byte length
					// must be written before its content.
					using (var msSerObj = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Vector3.Serialize(msSerObj, instance.center);
						uint SerObjLen = (uint)msSerObj.Length;
						ProtocolParser.WriteUInt32(stream, SerObjLen);
						msSerObj.WriteTo(stream);
					}
					
					stream.WriteByte(21);
					ProtocolParser.WriteFloat(stream, instance.distance);
						
					stream.WriteByte(24);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.isrc0);
						
					stream.WriteByte(32);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.isrc1);
						
					stream.WriteByte(40);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.icategory0);
						
					stream.WriteByte(48);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.icategory1);
						
					stream.WriteByte(56);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline0);
						
					stream.WriteByte(64);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.discipline1);
						
					stream.WriteByte(72);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.ilevel);
						
					stream.WriteByte(80);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.igrid1);
						
					stream.WriteByte(88);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.igrid2);
						
					stream.WriteByte(96);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.iauthoring_tool_id0);
						
					stream.WriteByte(104);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.iauthoring_tool_id1);
						
					stream.WriteByte(112);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.iname);
						
					stream.WriteByte(120);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.navisworks_status);
						
					// Field 16 with varint wire type gives key 128, which as a varint is the two
					// bytes 128 and 1.
					stream.Write(new byte[]{128,1}, 0, 2); //field 16, type 0
					ProtocolParser.WriteUInt64(stream, (ulong)instance.iguid);
				}


				/// <summary>
				/// ToArray runs inside the using block, before the pooled stream is disposed, and
				/// returns the bytes as their own array.
				/// </summary>
				public static byte[] SerializeToBytes(vim.SMarker.ClashStorage.ClashStorageItem instance)
				{
					using (var msInstanceToBeSerialized = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Serialize(msInstanceToBeSerialized, instance);
						return msInstanceToBeSerialized.ToArray();
					}
				}
			}
			
			public enum CompressMethod
			{
				None = 0,
				Deflate = 1,
			}
			
			/// <summary>
			/// Holds clash items and strings in two independent lists. Instances are classes, so
			/// the readers that take an instance fill the caller's object directly.
			/// </summary>
			public class Compressed
			{
				public List<ClashStorageItem> items;
				public List<string> strings {get; set;}

				public static vim.SMarker.ClashStorage.Compressed Deserialize(Stream stream)
				{
					vim.SMarker.ClashStorage.Compressed instance = new vim.SMarker.ClashStorage.Compressed();
					Deserialize(stream, instance);
					return instance;
				}

				public static vim.SMarker.ClashStorage.Compressed DeserializeLengthDelimited(Stream stream)
				{
					vim.SMarker.ClashStorage.Compressed instance = new vim.SMarker.ClashStorage.Compressed();
					DeserializeLengthDelimited(stream, instance);
					return instance;
				}

				public static vim.SMarker.ClashStorage.Compressed DeserializeLength(Stream stream, int length)
				{
					vim.SMarker.ClashStorage.Compressed instance = new vim.SMarker.ClashStorage.Compressed();
					DeserializeLength(stream, length, instance);
					return instance;
				}

				public static vim.SMarker.ClashStorage.Compressed Deserialize(byte[] buffer)
				{
					vim.SMarker.ClashStorage.Compressed instance = new vim.SMarker.ClashStorage.Compressed();
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static vim.SMarker.ClashStorage.Compressed Deserialize(byte[] buffer, vim.SMarker.ClashStorage.Compressed instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, instance);
					return instance;
				}

				public static vim.SMarker.ClashStorage.Compressed Deserialize(Stream stream, vim.SMarker.ClashStorage.Compressed instance)
				{
					// Lists are created only when null. Reading into an instance that already has
					// entries appends to them rather than replacing them.
					if(instance.items == null)
						instance.items = new List<vim.SMarker.ClashStorage.ClashStorageItem>();
					
					if(instance.strings == null)
						instance.strings = new List<string>();
					
					while(true)
					{
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							return instance;
						
						switch (keyByte)
						{
							case 10:
								// The item reader consumes the item's length prefix and stops
								// exactly at its end, so the outer loop resumes at the next key.
								instance.items.Add(vim.SMarker.ClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
								continue;
							case 18:
								// Key byte 18 is field 2 with the length-delimited wire type. Each
								// string arrives under its own key, so the list keeps the order in
								// which strings were written.
								instance.strings.Add(ProtocolParser.ReadString(stream));
								continue;
							default:
								var key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch(key.Field)
								{
									case 0:
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}
				}

				/// <summary>
				/// The list setup runs before the length prefix is read, so even an empty message
				/// leaves both lists non-null.
				/// </summary>
				public static vim.SMarker.ClashStorage.Compressed DeserializeLengthDelimited(Stream stream, vim.SMarker.ClashStorage.Compressed instance)
				{
					if(instance.items == null)
						instance.items = new List<vim.SMarker.ClashStorage.ClashStorageItem>();
					
					if(instance.strings == null)
						instance.strings = new List<string>();
					
					// Works like the item reader: for example, a prefix of 300 takes two varint
					// bytes, so the end mark is 300 bytes past the position after those two bytes.
					long len = (long)ProtocolParser.ReadUInt32(stream);
					len += stream.Position;

					while (stream.Position < len)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new EndOfStreamException();
						switch (keyByte)
						{
							case 10:
								instance.items.Add(vim.SMarker.ClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
								continue;
							case 18:
								instance.strings.Add(ProtocolParser.ReadString(stream));
								continue;
							default:
								var key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch(key.Field)
								{
									case 0:
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
						}

						
					}
					
					// Abort on unexpected data
					if(stream.Position != len)
						throw new InvalidOperationException("Read past max limit");
					return instance;
				}
				

				/// <summary>
				/// The caller gives the byte count, as with the item reader of the same shape. A
				/// field that runs past the end still raises the position check below.
				/// </summary>
				public static vim.SMarker.ClashStorage.Compressed DeserializeLength(Stream stream, int length, vim.SMarker.ClashStorage.Compressed instance)
				{
					if(instance.items == null)
						instance.items = new List<vim.SMarker.ClashStorage.ClashStorageItem>();
					
					if(instance.strings == null)
						instance.strings = new List<string>();
					
					long len = stream.Position + length;
					while(stream.Position < len)
					{
						int keyByte = stream.ReadByte();
						if(keyByte == -1)
							throw new EndOfStreamException();
						switch(keyByte)
                        {
							case 10:
								instance.items.Add(vim.SMarker.ClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
								continue;
							case 18:
								instance.strings.Add(ProtocolParser.ReadString(stream));
								continue;
							default:
								var key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch(key.Field)
								{
									case 0:
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
                        }
					}
					
					// Abort on unexpected data
					if(stream.Position != len)
						throw new InvalidOperationException("Read past max limit");
					return instance;
				}
				

				/// <summary>
				/// Null or empty lists write nothing, and reading such output back gives empty
				/// lists, not null ones, because the readers create them.
				/// </summary>
				public static void Serialize(Stream stream, vim.SMarker.ClashStorage.Compressed instance)
				{
					if(instance.items != null)
					{
						foreach(var item in instance.items)
						{
							stream.WriteByte(10);
							using (var msSerObj = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
							{
								vim.SMarker.ClashStorage.ClashStorageItem.Serialize(msSerObj, item);
								// The buffered item's length is written as a varint prefix before
								// its bytes are copied out, which is what the item's
								// length-delimited reader expects.
								uint SerObjLen = (uint)msSerObj.Length;
								ProtocolParser.WriteUInt32(stream, SerObjLen);
								msSerObj.WriteTo(stream);
							}
						}
					}

					if(instance.strings != null)
					{
						foreach(var item in instance.strings)
						{
							// Writes one key per string, so every string becomes a separate
							// occurrence of field 2.
							stream.WriteByte(18);
							ProtocolParser.WriteString(stream, item);
						}
					}
				}


				public static byte[] SerializeToBytes(vim.SMarker.ClashStorage.Compressed instance)
				{
					using (var msInstanceToBeSerialized = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Serialize(msInstanceToBeSerialized, instance);
						return msInstanceToBeSerialized.ToArray();
					}
				}
			}
		}
	}
}
