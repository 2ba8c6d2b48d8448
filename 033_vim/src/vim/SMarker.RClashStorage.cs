/*
 * Converts clash records between protobuf wire bytes and objects, and between a plain RClash and a
 * compact RClashStorage that swaps its text fields for indices into one shared string table. The
 * RClashStorage constructor interns the strings of the clash and its items, and above 100 items
 * deflates the items and the table into a single byte field. GetClash reverses this: it inflates
 * first when needed, then rebuilds each string from its index. Each field goes on the wire as a
 * key byte (field number times eight plus wire type), followed by a varint or a length-prefixed
 * body. Nested items and grid pairs use their own length-delimited readers and writers.
 */
namespace vim
{
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using ralveto;
	public partial class SMarker
	{
		public partial class RClash {

			/// <summary>
			/// Reads fields until exactly length bytes from the current position are used, filling
			/// the given instance. The items list is created only if missing, so items already in
			/// it are kept and new ones are appended. A scalar field that appears twice keeps its
			/// last value.
			/// </summary>
			public static RClash DeserializeLength(Stream stream, int length, RClash instance)
			{
				if(instance.items == null)
					instance.items = new System.Collections.Generic.List<SMarker.RClashItem>();
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					// Each key is a varint, and the cases below match one-byte keys. For example,
					// 10 is field 1 shifted left three with wire type 2 (length-delimited), and 24
					// is field 3 with wire type 0 (varint).
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							instance.guid = ProtocolParser.ReadBytes(stream);
							continue;
						case 18:
							instance.Name = ProtocolParser.ReadString(stream);
							continue;
						case 24:
							// Varints are unsigned on the wire; casting back to long restores a
							// negative value that was written as its 64-bit two's complement.
							instance.state = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.Number = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 42:
							instance.test = ProtocolParser.ReadString(stream);
							continue;
						case 50:
							instance.test_guid = ProtocolParser.ReadBytes(stream);
							continue;
						case 58:
							// Field 7 repeats: each occurrence is one length-prefixed item,
							// appended in stream order.
							instance.items.Add(SMarker.RClashItem.DeserializeLengthDelimited(stream));
							continue;
						case 64:
							instance.ColorSelectionA = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 72:
							instance.ColorSelectionB = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 80:
							instance.ColorResolvedIgnored = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						// Keys that match no case are decoded in full and their value skipped, so
						// data with extra fields can still be read. These include multi-byte keys
						// for field numbers above 15 and known fields sent with another wire type.
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								// Field number 0 is not valid in protobuf, so it signals a
								// misaligned or corrupt stream.
								case 0:
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				// The loop stops at or after limit; ending beyond it means the last field ran past
				// the declared length.
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			
			/// <summary>
			/// Reference fields are written only when non-null, so the reader leaves them at
			/// whatever the target instance holds. Numeric fields are always written, zero
			/// included.
			/// </summary>
			public static void Serialize(Stream stream, RClash instance)
			{
				if(instance.guid != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, instance.guid);
				}
				if(instance.Name != null)
				{
					stream.WriteByte(18);
					ProtocolParser.WriteString(stream, (string)instance.Name);
				}
				stream.WriteByte(24);
				// A negative long cast to ulong takes the full ten-byte varint; for example, -1
				// becomes 0xFFFFFFFFFFFFFFFF.
				ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
				stream.WriteByte(32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
				if(instance.test != null)
				{
					stream.WriteByte(42);
					ProtocolParser.WriteString(stream, (string)instance.test);
				}
				if(instance.test_guid != null)
				{
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, instance.test_guid);
				}
				if(instance.items != null)
				{
					foreach(var i in instance.items)
					{
						stream.WriteByte(58);
						// The item's length must come before its body, so the item is first
						// serialized into a pooled memory stream to learn its size. Then the size
						// varint and the buffered bytes are copied out.
						using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
						{
							SMarker.RClashItem.Serialize(ms, i);
							var size = ms.Length;
							ProtocolParser.WriteUInt32(stream, (uint)size);
							ms.WriteTo(stream);
						}
					}
				}
				stream.WriteByte(64);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorSelectionA);
				stream.WriteByte(72);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorSelectionB);
				stream.WriteByte(80);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorResolvedIgnored);
			}
			public static byte[] SerializeToBytes(RClash instance)
			{
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					// ToArray copies the bytes out before the using block disposes the pooled
					// stream.
					return ms.ToArray();
				}
			}
		}

		public partial class RClashStorage
		{

			/// <summary>
			/// Items with interned strings; null while the data sits deflated in compressed.
			/// </summary>
			public System.Collections.Generic.List<ClashStorageItem> items;

			public byte[] guid { get; set; }
			/// <summary>
			/// 1-based index into strings, with 0 meaning null; see InternString. itest follows the
			/// same rule.
			/// </summary>
			public int iName { get; set; }
			public long state { get; set; }
			public long Number { get; set; }
			public int itest { get; set; }
			public byte[] test_guid { get; set; }
			/// <summary>
			/// Shared string table that the i-prefixed indices here and in the items point into, so
			/// its order must be preserved.
			/// </summary>
			public System.Collections.Generic.List<string> strings { get; set; }
			/// <summary>
			/// None for plain items and strings, Deflate when they are packed into compressed.
			/// </summary>
			public CompressMethod compress_method { get; set; }
			/// <summary>
			/// Deflated bytes of a Compressed message holding items and strings. It is set by the
			/// constructor's compression branch or read from the stream.
			/// </summary>
			public byte[] compressed { get; set; }
			public int ColorSelectionA { get; set; }
			public int ColorSelectionB { get; set; }
			public int ColorResolvedIgnored { get; set; }
			public partial struct IGridPair {

				/// <summary>
				/// Both members are string-table indices, not strings.
				/// </summary>
				public int iItemA { get; set; }
				public int iItemB { get; set; }
				/// <summary>
				/// Reads fields until the stream ends rather than up to a length, so the stream
				/// should hold just one pair.
				/// </summary>
				public static IGridPair Deserialize(Stream stream)
				{
					IGridPair instance;
					instance = new IGridPair();
					Deserialize(stream, ref instance);
					return instance;
				}
				/// <summary>
				/// Expects a varint length prefix before the pair's fields.
				/// </summary>
				public static IGridPair DeserializeLengthDelimited(Stream stream)
				{
					IGridPair instance;
					instance = new IGridPair();
					DeserializeLengthDelimited(stream, ref instance);
					return instance;
				}
				public static IGridPair DeserializeLength(Stream stream, int length)
				{
					IGridPair instance;
					instance = new IGridPair();
					DeserializeLength(stream, length, ref instance);
					return instance;
				}
				public static IGridPair Deserialize(byte[] buffer)
				{
					IGridPair instance = new IGridPair();
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}
				/// <summary>
				/// Fills the caller's struct through ref and also returns a copy of it.
				/// </summary>
				public static IGridPair Deserialize(byte[] buffer, ref IGridPair instance)
				{
					using (var ms = new MemoryStream(buffer))
					Deserialize(ms, ref instance);
					return instance;
				}
				public static IGridPair Deserialize(Stream stream, ref IGridPair instance)
				{
					// Only the end-of-stream check leaves this loop; the breaks inside the switch
					// end just the switch.
					while (true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
						{
							break;
						}
						switch(keyByte)
						{
							case 8:
								instance.iItemA = (int)ProtocolParser.ReadUInt64(stream);
								break;
							case 16:
								instance.iItemB = (int)ProtocolParser.ReadUInt64(stream);
								break;
							default:
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								break;
						}
					}
					return instance;
				}
				public static IGridPair DeserializeLengthDelimited(Stream stream, ref IGridPair instance)
				{
					// The length prefix is relative; adding the current position gives the
					// absolute end of the pair.
					long limit = ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					while(stream.Position < limit)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							throw new System.IO.EndOfStreamException();
						switch(keyByte)
						{
							case 8:
								instance.iItemA = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							case 16:
								instance.iItemB = (int)ProtocolParser.ReadUInt64(stream);
								continue;
							default:
								Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
								switch (key.Field)
								{
									case 0:
										throw new IOException("Invalid field id: 0, something went wrong in the stream");
								}
								ProtocolParser.SkipKey(stream, key);
								continue;
						}
					}
					if(stream.Position != limit)
						throw new System.InvalidOperationException("Read past max limit");
					return instance;
				}
			}

			/// <summary>
			/// Builds the compact form. Scalar fields are copied, strings are interned into one
			/// table shared by the clash and all its items, and each item's grid data becomes index
			/// pairs. clash.items must not be null, since its Count is read.
			/// </summary>
			public RClashStorage(RClash clash, bool isCompress=true)
			{
				// dict maps a string to its position in list. Both start empty and grow together,
				// so the index InternString returns always addresses list.
				var dict = new Dictionary<string, int>();
				var list = new List<string>();
				guid = clash.guid;
				iName = InternString(clash.Name, ref dict, ref list);
				state = clash.state;
				Number = clash.Number;
				itest = InternString(clash.test, ref dict, ref list);
				test_guid = clash.test_guid;

				// Pre-sized to the source count; items map one to one in the same order.
				items = new(clash.items.Count);
				foreach (var item in clash.items)
				{
					IGrid closestGrid = null;
					List<IGridPair> gridIntersections = null;

					if (item.ClosestGrid != null)
					{
						// Builds the grid with both grid item names interned.
						closestGrid ??= new() { gridPair = new IGridPair { iItemA = InternString(item.ClosestGrid.GridPair.ItemA, ref dict, ref list), iItemB = InternString(item.ClosestGrid.GridPair.ItemB, ref dict, ref list) } };
					}

					// An empty intersection list is stored as null, the same as a missing one.
					if (item.GridIntersectionsInProximity != null && item.GridIntersectionsInProximity.Count > 0)
					{
						gridIntersections = new(item.GridIntersectionsInProximity.Count);
						foreach (var pair in item.GridIntersectionsInProximity)
						{
							gridIntersections.Add(new IGridPair { iItemA = InternString(pair.ItemA, ref dict, ref list), iItemB = InternString(pair.ItemB, ref dict, ref list) });
						}
					}

					// Each string of the item is replaced by its table index; ids, numbers, center
					// and Contacts are assigned directly.
					items.Add(new() {
						guid = item.guid,
						FoundAt = item.FoundAt,
						iName = InternString(item.Name, ref dict, ref list),
						state = item.state,
						Number = item.Number,
						iApprovedBy = InternString(item.ApprovedBy, ref dict, ref list),
						ApprovedAt = item.ApprovedAt,
						sceneBindUniqueIdA = item.sceneBindUniqueIdA,
						firstObjectA_evvirel_id = item.firstObjectA_evvirel_id,
						geometryA_evvirel_id = item.geometryA_evvirel_id,
						sceneBindUniqueIdB = item.sceneBindUniqueIdB,
						firstObjectB_evvirel_id = item.firstObjectB_evvirel_id,
						geometryB_evvirel_id = item.geometryB_evvirel_id,
						center = item.center,
						iLevel = InternString(item.Level, ref dict, ref list),
						iRoom = InternString(item.Room, ref dict, ref list),
						iZone = InternString(item.Zone, ref dict, ref list),
						iArea = InternString(item.Area, ref dict, ref list),
						iSpace = InternString(item.Space, ref dict, ref list),
						ClosestGrid = closestGrid,
						GridIntersectionsInProximity = gridIntersections,
						isrcA = InternString(item.SrcA, ref dict, ref list),
						isrcB = InternString(item.SrcB, ref dict, ref list),
						Contacts = item.Contacts
					});
				}
				ColorSelectionA = clash.ColorSelectionA;
				ColorSelectionB = clash.ColorSelectionB;
				ColorResolvedIgnored = clash.ColorResolvedIgnored;

				strings = list;

				// Compression applies only above 100 items: 101 items are packed and 100 stay
				// plain. Items and strings are moved into a Compressed message and nulled here, so
				// Serialize writes neither and only the deflated bytes carry them.
				if (isCompress && items.Count > 100)
				{
					var compressed = new Compressed { items = items, strings = strings };
					items = null;
					strings = null;
					// The string table travels inside the compressed payload, so the indices in
					// the items stay valid once GetClash inflates it.
					using var stream = ralveto.Utils.Compress(Compressed.SerializeToBytes(compressed));
					this.compressed = stream.ToArray();
					compress_method = CompressMethod.Deflate;
				}
			}

			/// <summary>
			/// Used by the Deserialize methods, which fill the properties afterwards.
			/// </summary>
			public RClashStorage()
			{
			}

			/// <summary>
			/// Returns 0 for null; otherwise returns the string's 1-based position, adding the
			/// string on first sight. Starting empty, "L1" gets position 0 and returns 1, and "L2"
			/// returns 2. "L1" again returns 1 without growing the list. The +1 keeps 0 free for
			/// null.
			/// </summary>
			internal static int InternString(string key, ref Dictionary<string, int> dict, ref List<string> list)
            {
				if (key is null)
					return 0;

				if (!dict.TryGetValue(key, out var keyIpx))
				{
					keyIpx = dict.Count;
					dict.Add(key, keyIpx);
					list.Add(key);
				}

				return keyIpx + 1;
			}

			/// <summary>
			/// Inverts InternString: index 0, a negative index or one past the end gives null, and
			/// index n gives strings[n - 1].
			/// </summary>
			private string LookupString(int indx)
			{
				if (strings is not null && indx > 0 && indx <= strings.Count)
					return strings[indx - 1];
				else
					return null;
			}

			/// <summary>
			/// Rebuilds an RClash. For Deflate, the payload is first inflated into this instance's
			/// items and strings, overwriting them. An unhandled method, or items or strings still
			/// null, yields null.
			/// </summary>
			public RClash GetClash()
			{
				switch (compress_method)
				{
					case CompressMethod.None:
						break;
					case CompressMethod.Deflate:
						if (compressed is not null)
						{
							// The deflated bytes are inflated, then parsed as the Compressed
							// message the constructor packed.
							var stream = new MemoryStream(compressed);
							var data = Compressed.Deserialize(ralveto.Utils.Decompress(stream));
							this.items = data.items;
							this.strings = data.strings;
						}
						break;
					default:
						return null;
				}

				// The Deserialize methods start both lists empty, so this mainly rejects an
				// instance whose lists were nulled for compression and has no compressed bytes to
				// restore them.
				if (items is null || strings is null)
					return null;

				var clash = new RClash
				{
					GUID = ralveto.Utils.fromBytes(guid),
					Name = LookupString(iName),
					Number = Number,
					state = state,
					test = LookupString(itest),
					testGUID = ralveto.Utils.fromBytes(test_guid)
				};

				clash.items = new List<RClashItem>(items.Count);
				foreach (var item in items)
				{
					SGrid grid = null;
					List<SGridPair> gridIntersections = null;

					if (item.ClosestGrid is not null)
					{
						// Grid names and location strings pass through Marker.api.Intern after
						// lookup, while Name, ApprovedBy, SrcA and SrcB come straight from the
						// table.
						grid = new SGrid
						{
							GridPair = new SGridPair
							{
								ItemA = Marker.api.Intern(LookupString(item.ClosestGrid.gridPair.iItemA)),
								ItemB = Marker.api.Intern(LookupString(item.ClosestGrid.gridPair.iItemB)),
							}
						};
					}

					// Mirrors the constructor: an empty or missing intersection list comes back as
					// null.
					if (item.GridIntersectionsInProximity is not null && item.GridIntersectionsInProximity.Count > 0)
					{
						gridIntersections = new(item.GridIntersectionsInProximity.Count);
						foreach (var pair in item.GridIntersectionsInProximity)
						{
							gridIntersections.Add(new SGridPair { ItemA = Marker.api.Intern(LookupString(pair.iItemA)), ItemB = Marker.api.Intern(LookupString(pair.iItemB)) });
						}
					}

					clash.items.Add(new RClashItem()
					{
						GUID = ralveto.Utils.fromBytes(item.guid),
						FoundAt = item.FoundAt,
						Name = LookupString(item.iName),
						state = item.state,
						Number = item.Number,
						ApprovedBy = LookupString(item.iApprovedBy),
						ApprovedAt = item.ApprovedAt,
						sceneBindUniqueIdA = item.sceneBindUniqueIdA,
						firstObjectA_evvirel_id = item.firstObjectA_evvirel_id,
						geometryA_evvirel_id = item.geometryA_evvirel_id,
						sceneBindUniqueIdB = item.sceneBindUniqueIdB,
						firstObjectB_evvirel_id = item.firstObjectB_evvirel_id,
						geometryB_evvirel_id = item.geometryB_evvirel_id,
						center = item.center,
						Level = Marker.api.Intern(LookupString(item.iLevel)),
						Room = Marker.api.Intern(LookupString(item.iRoom)),
						Zone = Marker.api.Intern(LookupString(item.iZone)),
						Area = Marker.api.Intern(LookupString(item.iArea)),
						Space = Marker.api.Intern(LookupString(item.iSpace)),
						ClosestGrid = grid,
						GridIntersectionsInProximity = gridIntersections,
						SrcA = LookupString(item.isrcA),
						SrcB = LookupString(item.isrcB),
						Contacts = item.Contacts
					});
				}

				clash.ColorSelectionA = ColorSelectionA;
				clash.ColorSelectionB = ColorSelectionB;
				clash.ColorResolvedIgnored = ColorResolvedIgnored;

				return clash;
			}
			public static RClashStorage Deserialize(Stream stream)
			{
				// Reads to the end of the stream, so the stream must hold only this message.
				RClashStorage instance = new RClashStorage();
				Deserialize(stream, instance);
				return instance;
			}
			public static RClashStorage DeserializeLengthDelimited(Stream stream)
			{
				RClashStorage instance = new RClashStorage();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			public static RClashStorage DeserializeLength(Stream stream, int length)
			{
				RClashStorage instance = new RClashStorage();
				DeserializeLength(stream, length, instance);
				return instance;
			}
			public static RClashStorage Deserialize(byte[] buffer)
			{
				RClashStorage instance = new RClashStorage();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}
			public static RClashStorage Deserialize(byte[] buffer, RClashStorage instance)
			{
				using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
				return instance;
			}
			/// <summary>
			/// Merges into the given instance: lists are appended to, and scalars are overwritten
			/// when present. compress_method is reset to None first, so data without field 9 reads
			/// as uncompressed.
			/// </summary>
			public static RClashStorage Deserialize(Stream stream, RClashStorage instance)
			{
				if(instance.items == null)
					instance.items = new System.Collections.Generic.List<SMarker.RClashStorage.ClashStorageItem>();
				if(instance.strings == null)
					instance.strings = new System.Collections.Generic.List<string>();
				instance.compress_method = CompressMethod.None;
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
					{
						break;
					}
					// Unlike RClash, fields 2 and 5 are varint indices here (keys 16 and 40), so
					// bytes from one message type do not read back correctly as the other.
					switch(keyByte)
					{
						case 10:
							instance.guid = ProtocolParser.ReadBytes(stream);
							continue;
						case 16:
							instance.iName = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.state = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.Number = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.itest = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 50:
							instance.test_guid = ProtocolParser.ReadBytes(stream);
							continue;
						case 58:
							instance.items.Add(SMarker.RClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
							continue;
						case 66:
							// Repeated field 8: strings are appended in stream order, which keeps
							// each index pointing at the text it had when written.
							instance.strings.Add(ProtocolParser.ReadString(stream));
							continue;
						case 72:
							// The raw varint is cast to the enum as is; GetClash returns null for
							// values it does not handle.
							instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
							continue;
						case 82:
							instance.compressed = ProtocolParser.ReadBytes(stream);
							continue;
						case 88:
							instance.ColorSelectionA = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 96:
							instance.ColorSelectionB = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 104:
							instance.ColorResolvedIgnored = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
                            ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				return instance;
			}
			/// <summary>
			/// Same field handling as Deserialize, but bounded by a varint length prefix instead of
			/// the end of the stream.
			/// </summary>
			public static RClashStorage DeserializeLengthDelimited(Stream stream, RClashStorage instance)
			{
				if(instance.items == null)
					instance.items = new System.Collections.Generic.List<SMarker.RClashStorage.ClashStorageItem>();
				if(instance.strings == null)
					instance.strings = new System.Collections.Generic.List<string>();
				instance.compress_method = CompressMethod.None;
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							instance.guid = ProtocolParser.ReadBytes(stream);
							continue;
						case 16:
							instance.iName = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.state = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.Number = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.itest = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 50:
							instance.test_guid = ProtocolParser.ReadBytes(stream);
							continue;
						case 58:
							instance.items.Add(SMarker.RClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
							continue;
						case 66:
							instance.strings.Add(ProtocolParser.ReadString(stream));
							continue;
						case 72:
							instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
							continue;
						case 82:
							instance.compressed = ProtocolParser.ReadBytes(stream);
							continue;
						case 88:
							instance.ColorSelectionA = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 96:
							instance.ColorSelectionB = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 104:
							instance.ColorResolvedIgnored = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			/// <summary>
			/// Same as DeserializeLengthDelimited, but the length comes from the caller instead of
			/// the stream.
			/// </summary>
			public static RClashStorage DeserializeLength(Stream stream, int length, RClashStorage instance)
			{
				if(instance.items == null)
					instance.items = new System.Collections.Generic.List<SMarker.RClashStorage.ClashStorageItem>();
				if(instance.strings == null)
					instance.strings = new System.Collections.Generic.List<string>();
				instance.compress_method = CompressMethod.None;
				long limit = stream.Position + length;
				while(stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch(keyByte)
					{
						case 10:
							instance.guid = ProtocolParser.ReadBytes(stream);
							continue;
						case 16:
							instance.iName = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 24:
							instance.state = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 32:
							instance.Number = (long)ProtocolParser.ReadUInt64(stream);
							continue;
						case 40:
							instance.itest = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 50:
							instance.test_guid = ProtocolParser.ReadBytes(stream);
							continue;
						case 58:
							instance.items.Add(SMarker.RClashStorage.ClashStorageItem.DeserializeLengthDelimited(stream));
							continue;
						case 66:
							instance.strings.Add(ProtocolParser.ReadString(stream));
							continue;
						case 72:
							instance.compress_method = (CompressMethod)ProtocolParser.ReadUInt64(stream);
							continue;
						case 82:
							instance.compressed = ProtocolParser.ReadBytes(stream);
							continue;
						case 88:
							instance.ColorSelectionA = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 96:
							instance.ColorSelectionB = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						case 104:
							instance.ColorResolvedIgnored = (int)ProtocolParser.ReadUInt64(stream);
							continue;
						default:
							Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
							switch (key.Field)
							{
								case 0:
									throw new IOException("Invalid field id: 0, something went wrong in the stream");
							}
							ProtocolParser.SkipKey(stream, key);
							continue;
					}
				}
				if(stream.Position != limit)
					throw new System.InvalidOperationException("Read past max limit");
				return instance;
			}
			/// <summary>
			/// iName, itest and compress_method are always written. After compression, items and
			/// strings are null, so only compressed stands in for them.
			/// </summary>
			public static void Serialize(Stream stream, RClashStorage instance)
			{
				if(instance.guid != null)
				{
					stream.WriteByte(10);
					ProtocolParser.WriteBytes(stream, instance.guid);
				}
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.iName);
				stream.WriteByte(24);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.state);
				stream.WriteByte(32);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.Number);
				stream.WriteByte(40);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.itest);
				if(instance.test_guid != null)
				{
					stream.WriteByte(50);
					ProtocolParser.WriteBytes(stream, instance.test_guid);
				}
				if(instance.items != null)
				{
					foreach(var i in instance.items)
					{
						stream.WriteByte(58);
						using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
						{
							SMarker.RClashStorage.ClashStorageItem.Serialize(ms, i);
							var size = ms.Length;
							ProtocolParser.WriteUInt32(stream, (uint)size);
							ms.WriteTo(stream);
						}
					}
				}
				if(instance.strings != null)
				{
					foreach(var i in instance.strings)
					{
						stream.WriteByte(66);
						ProtocolParser.WriteString(stream, (string)i);
					}
				}
				// Always written, so a reader that defaults to None still sees Deflate when it is
				// set.
				stream.WriteByte(72);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.compress_method);
				if(instance.compressed != null)
				{
					stream.WriteByte(82);
					ProtocolParser.WriteBytes(stream, instance.compressed);
				}
				stream.WriteByte(88);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorSelectionA);
				stream.WriteByte(96);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorSelectionB);
				stream.WriteByte(104);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.ColorResolvedIgnored);
			}
			public static byte[] SerializeToBytes(RClashStorage instance)
			{
				// Same pooled-stream pattern as RClash.SerializeToBytes.
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}
		}
	}
}
