/*
 * Defines two protocol-buffer message classes: a date offset (a unit plus a count) and a
 * search-set header with its optional protobuf query body. Each class reads its fields from a
 * stream by matching key bytes and skips unknown fields. SDateOffset writes its fields back with
 * the same keys. MarkerSearchSet holds each id twice, as a System.Guid property and as a string
 * field. update_guid turns the Guid properties into the strings before writing, and update_GUID
 * parses the strings back after reading, so code that edits one form must sync the other.
 * MarkerSearchSet also converts to and from JSON and to and from the dbSearchSet cache row.
 */
using System;
using System.Linq;

namespace vim
{
	#region SDateOffset.cs
	/// <summary>
	/// An offset made of a count (value) of calendar units (units); units is a plain int that is
	/// meant to hold a Units enum value, so any integer read from the wire is accepted.
	/// </summary>
	public class SDateOffset
	{
		public enum Units
		{
			  Days = 0
			, Weeks = 1
			, Months = 2
		}
	
		/// <summary>
		/// Returns true when both arguments are the same reference or both are null, false when
		/// exactly one is null, and otherwise compares units and value field by field.
		/// </summary>
		public static bool IsEquals(SDateOffset l0, SDateOffset l1)
		{
	 		if (l0 == l1) return true;
	 		else if (l0 == null) { if (l1 == null) return true; else return false; }
	 		else if (l1 == null) return false;
	 		return (l0.units == l1.units)
	 			&& (l0.value == l1.value);
		}
		
		/// <summary>
		/// Makes a field-by-field copy, and returns null for a null source so callers can copy
		/// optional offsets without checking first.
		/// </summary>
		public static SDateOffset New(SDateOffset other)
		{
			if (other == null) return null;
			return new SDateOffset
			{
				   units = other.units
				 , value = other.value
			};
		}
		
		// enum units
		public int units { get; set; }
		
		// count of units 
		public Int64 value { get; set; }
		public static SDateOffset Deserialize(System.IO.Stream stream)
		{
			var instance = new SDateOffset();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static SDateOffset DeserializeLengthDelimited(System.IO.Stream stream)
		{
			SDateOffset instance = new SDateOffset();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static SDateOffset DeserializeLength(System.IO.Stream stream, int length)
		{
			SDateOffset instance = new SDateOffset();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		/// <summary>
		/// Wraps the array in a MemoryStream and reads until its end, so the whole buffer must hold
		/// exactly one message with no length prefix.
		/// </summary>
		public static SDateOffset Deserialize(byte[] buffer)
		{
			var instance = new SDateOffset();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static SDateOffset Deserialize(byte[] buffer, SDateOffset instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// Reads key bytes until the stream returns -1; a field that appears twice keeps its last
		/// value, and a field that never appears keeps the default of 0.
		/// </summary>
		public static SDateOffset Deserialize(System.IO.Stream stream, SDateOffset instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// Under the protobuf rule key = field number << 3 | wire type, 0x8 is field 1
					// as a varint and 0x10 is field 2 as a varint.
					case 0x8:
						instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x10:
						instance.value = (Int64)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					// Any other key byte may start a multi-byte key, so ReadKey finishes decoding
					// it; field number 0 is not a valid protobuf field and aborts, while every
					// other unknown field is skipped so newer senders stay readable.
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		
		/// <summary>
		/// The message is preceded by its byte length as a varint; reading stops at that boundary
		/// instead of at the end of the stream, so the stream must report Position.
		/// </summary>
		public static SDateOffset DeserializeLengthDelimited(System.IO.Stream stream, SDateOffset instance)
		{
			// Example: a prefix of 4 read at Position 10 gives limit 14, and the loop reads fields
			// while Position is below 14.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 0x8:
						instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x10:
						instance.value = (Int64)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			// The loop stops at the first Position at or past the limit, so a field whose bytes
			// ran beyond the declared length ends here with an exception.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		
		/// <summary>
		/// Same as the length-delimited reader, but the caller supplies the length instead of it
		/// being read from the stream.
		/// </summary>
		public static SDateOffset DeserializeLength(System.IO.Stream stream, int length, SDateOffset instance)
		{
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 0x8:
						instance.units = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x10:
						instance.value = (Int64)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		
		/// <summary>
		/// Always writes both fields, zeros included. A negative value is cast to ulong and becomes
		/// a ten-byte varint, which the readers turn back into the same Int64.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, SDateOffset instance)
		{
			stream.WriteByte(0x8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.units);
			stream.WriteByte(0x10);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.value);
		}
		
		/// <summary>
		/// Serializes into a pooled stream and copies the bytes out before the stream is disposed.
		/// </summary>
		public static byte[] SerializeToBytes(SDateOffset instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	#endregion
	#region MarkerSearchSet.cs
	/// <summary>
	/// Header of a search set (a node of a tree of folders and sets) plus its protobuf query body,
	/// with a link-check status filled in elsewhere in the assembly.
	/// </summary>
	public class MarkerSearchSet
	{
		/// <summary>
		/// The extra names are aliases, so for example Shared, Workset and SHARE_EDIT all equal
		/// Everyone and compare equal to it.
		/// </summary>
		public enum ShareEnum
		{
			Personal = 0,
			Everyone = 1
			, None = Personal, Private = Personal, SHARE_NONE = Personal, Shared = Everyone, Workset = Everyone, SHARE_EDIT = Everyone // the viewer's (047) names
		}
		/// <summary>
		/// Unknown (0) is also what the protobuf readers assign before parsing, so a message
		/// without field 6 ends up Unknown.
		/// </summary>
		public enum NodeRole
		{
			Unknown = 0, // если прислали Unknown или не прислали role
			Node    = 1,
			Folder  = 2
			, Regular = Node, Query = Node, Set = Node, ROLE_SET = Node, ROLE_SETS = Folder // the viewer's (047) names
		}
		/// <summary>
		/// Aliases share values with the four statuses, so for example Deleted == Missing ==
		/// BrokenLink, and a switch can hold only one label per value.
		/// </summary>
		public enum SearchSetStatus
		{
			Ok,
			BrokenLink,
			RecursiveLink,
			LinkFromSharedToPersonal
			, OK = Ok, None = Ok, NoChange = Ok, Delete = BrokenLink, Deleted = BrokenLink, Missing = BrokenLink, LinkToMissingSS = BrokenLink, InBrokenPath = BrokenLink, BelongBroken = BrokenLink // the viewer's (047) names
			, NestedLoop = RecursiveLink, LocalLink = LinkFromSharedToPersonal, LinkToPersonalFromShared = LinkFromSharedToPersonal, LinkedToShared = LinkFromSharedToPersonal
		}
		/// <summary>
		/// Cached path data: the tick it was taken at, the path of names, and hashes of the whole
		/// path and of its last element.
		/// </summary>
		public struct Quik
		{
			public long tick;
			public System.Collections.Generic.List<string> path;
			public ulong hash_path;  // Id для пути (чтобы не сравнивать построчно)
			public ulong hash_name;  // Id для имени (чтобы сравнивать только хэши)
			
			/// <summary>
			/// Both hashes are cleared first, so a null or empty path leaves them at 0. Example:
			/// path ["A","B"] gives hash_name from "B" alone and hash_path from "A" then "B", so
			/// paths with the same names in another order hash differently.
			/// </summary>
			public void Update(long tick, System.Collections.Generic.List<string> path)
			{
				this.tick = tick;
				this.path = path;
				hash_path = 0;
				hash_name = 0;
				if (path == null || path.Count == 0) return;
				
				int Cnt = path.Count;
				hash_name = Hash.Long(path[Cnt - 1], 0);
				
				Hash.State64 hs = Hash.Reset(0);
				foreach (var s in path)
					hs.Update(s);
				hash_path = hs.Get();
			}
		}
		
		/// <summary>
		/// A mutable struct held in a field, so a call such as quik.Update(...) changes this
		/// instance's copy in place.
		/// </summary>
		internal Quik quik;
		
		/// <summary>
		/// Путь от вершины к SearchSet
		/// </summary>
		public System.Collections.Generic.List<System.Guid> StatusPath { get; internal set; }
		
		public ralveto.Project.Props5.Search.SetRef StatusBrokenLink { get; internal set; }
		
		public SearchSetStatus Status { get; internal set; } = SearchSetStatus.Ok;

		public System.Guid GUID { get; internal set; }
		
		System.Guid parentGUID;
		/// <summary>
		/// The setter acts only when the value changes: it stamps updated and refreshes both string
		/// ids, so setting the same parent twice does not move the timestamp.
		/// </summary>
		public System.Guid ParentGUID 
		{ 
			get => parentGUID;
			set
			{
				if (parentGUID != value)
				{
					parentGUID = value;
					updateTime();
					update_guid();
				}
			}
		}

		// специальный метод, для создания корневого SearcnSet'а
		internal void AssignNewGuid()
		{
			// Unlike the ParentGUID setter, this does not touch updated.
			GUID = System.Guid.NewGuid();
			update_guid();
		}



		/// <summary>
		/// Read-only here; created is set by the constructor, the readers, headerSet or
		/// FromDbSearchSet.
		/// </summary>
		public System.DateTime Created 
		{
			get => created;
		}

		public System.DateTime Updated
		{
			get => updated;
		}

		public NodeRole Role
		{
			get => node_role;
		}

		/// <summary>
		/// Setting a different name (by ordinal string.Equals) stamps updated; assigning the field
		/// directly, as the readers and FromJson do, does not.
		/// </summary>
		public string Name
		{
			get => name;
			set
			{
				if (!string.Equals(name, value))
				{
					name = value;
					updateTime();
				}
			}
		}
		
		internal System.Collections.Generic.List<System.Guid> Refs { get; set; }
		
		/// <summary>
		/// Stamps updated with the time given by ralveto.Utils.NowWithLocalClockOffset; it is
		/// called by the Name and ParentGUID setters.
		/// </summary>
		internal void updateTime()
		{
			updated = ralveto.Utils.NowWithLocalClockOffset;
		}
		
		/// <summary>
		/// Compares header fields only: proto_set, name_storages and Refs are ignored. Pass false
		/// for the last argument to ignore the two timestamps. GUID and ParentGUID are compared as
		/// Guid values, so callers should have synced them from the strings first.
		/// </summary>
		public static bool headerIsEquals(MarkerSearchSet p0, MarkerSearchSet p1, bool isCheckCreatedUpdated = true)
		{
			// динамические поля
			if (p0.GUID != p1.GUID) return false;
			if (p0.ParentGUID != p1.ParentGUID) return false;
			
			// Перед сохранением нужно обновить поля created и updated.
			// В связи с этим, эти поля всегда будут разными.
			if (isCheckCreatedUpdated)
			{
				if (p0.Created != p1.Created) return false;
				if (p0.Updated != p1.Updated) return false;
			}
			// node_role and share are compared as enum values, so alias names make no difference.
			if (p0.node_role != p1.node_role) return false;
			if (p0.share != p1.share) return false;
			if (!string.Equals(p0.name, p1.name)) return false;
			
			return true;
		}
		
		/// <summary>
		/// Copies the string ids and then rebuilds GUID and ParentGUID from them, so the Guid
		/// properties follow other's strings even if other's own Guid properties were out of sync.
		/// </summary>
		internal void headerSet(MarkerSearchSet other)
		{
			guid = other.guid;
			parent_guid = other.parent_guid;
			update_GUID();
			created = other.created;
			updated = other.updated;
			node_role = other.node_role;
			share = other.share;
			name = other.name;
			// Refs is assigned by reference, so both objects share one list afterwards; proto_set
			// and name_storages are not copied.
			Refs = other.Refs;
		}
		
		/// <summary>
		/// Example: with a non-null name the Name setter stamps updated, and created then takes
		/// that same value; with a null name the setter sees no change, so both stay
		/// DateTime.MinValue.
		/// </summary>
		public MarkerSearchSet(NodeRole role, string name)
		{
			GUID = System.Guid.NewGuid();
			update_guid();
			node_role = role;
			Name = name;
			created = updated;
		}

		internal MarkerSearchSet() { }
		
		
		/// <summary>
		/// Guid to string: Guid.Empty becomes null, and null strings are left out by Serialize.
		/// </summary>
		public void update_guid()
		{
			if (GUID != System.Guid.Empty) guid = GUID.ToString(); else guid = null;
			if (parentGUID != System.Guid.Empty) parent_guid = parentGUID.ToString(); else parent_guid = null;
		}
		/// <summary>
		/// String to Guid: null, empty or unparsable text becomes Guid.Empty instead of throwing.
		/// </summary>
		public void update_GUID()
		{
			if (string.IsNullOrEmpty(guid)) GUID = System.Guid.Empty; else
			{
				try
				{
					GUID = new System.Guid(guid);
				}
				catch
				{
					GUID = System.Guid.Empty;
				}
			}
			if (string.IsNullOrEmpty(parent_guid)) parentGUID = System.Guid.Empty;
			else
			{
				try
				{
					parentGUID = new System.Guid(parent_guid);
				}
				catch
				{
					parentGUID = System.Guid.Empty;
				}
			}
		}
		public void BeforeSerialize()
		{
			update_guid();
		}
		public void AfterDeserialize()
		{
			update_GUID();
		}
		/// <summary>
		/// With onlyGUID only "uuid" is written, so callers can list ids without the full header.
		/// </summary>
		public void ToJson(LitJson.JsonWriter w, bool onlyGUID = false)
		{
			// Refreshes the string ids from the Guid properties first, because the JSON is written
			// from the strings.
			BeforeSerialize();
			
			w.WriteObjectStart();
			
			w.WritePropertyName("uuid"); w.Write(guid);
			if (!onlyGUID)
			{
				// A missing parent is written as an empty string rather than being left out.
				if (parentGUID != System.Guid.Empty)
				{ w.WritePropertyName("parentUuid"); w.Write(parent_guid); }
				else
				{ w.WritePropertyName("parentUuid"); w.Write(""); }
				
				w.WritePropertyName("created"); vim.SMarker.toJson(created, w);
				w.WritePropertyName("updated"); vim.SMarker.toJson(updated, w);
				w.WritePropertyName("nodeRole"); w.Write((int)node_role);
				// Only Everyone writes 1; every other value writes 0, matching how FromJson reads
				// it.
				w.WritePropertyName("visibility"); w.Write(share == ShareEnum.Everyone ? 1 : 0);
				w.WritePropertyName("title"); w.Write(name);
				
				// A non-empty name_storages selects storage type 2 and is written as the link;
				// otherwise type 1 is written with no link.
				if (!string.IsNullOrEmpty(name_storages))
				{
					w.WritePropertyName("storageType"); w.Write(2); // Хранилище имён
					w.WritePropertyName("storageLink"); w.Write(name_storages);
				}
				else
				{
					w.WritePropertyName("storageType"); w.Write(1); // Свойство меток
				}
				
				// The query body is embedded as its protobuf bytes in base64, and the key is left
				// out when there is no body.
				if (proto_set != null)
				{
					string base64 = System.Convert.ToBase64String(vim.SearchProto.Set.SerializeToBytes(proto_set));
					w.WritePropertyName("headers"); w.Write(base64);
				}
			}
			
			w.WriteObjectEnd();
		}
		public string ToJson()
		{
			LitJson.JsonWriter w = new LitJson.JsonWriter();
			ToJson(w);
			return w.ToString();
		}
		/// <summary>
		/// Null entries are skipped, so the array can be shorter than the list.
		/// </summary>
		public static void ListToJson(System.Collections.Generic.List<MarkerSearchSet> list, LitJson.JsonWriter w, bool onlyGUID = false)
		{
			w.WriteArrayStart();
			foreach (var item in list) if (item != null) item.ToJson(w, onlyGUID);
			w.WriteArrayEnd();
		}
		public static string ListToJson(System.Collections.Generic.List<MarkerSearchSet> list, bool onlyGUID = false)
		{
			LitJson.JsonWriter w = new LitJson.JsonWriter();
			ListToJson(list, w, onlyGUID);
			return w.ToString();
		}
		
		/// <summary>
		/// Uses the internal constructor, so no GUID is generated and keys missing from the JSON
		/// keep their defaults (null, MinValue, Personal, Unknown).
		/// </summary>
		public static MarkerSearchSet FromJson(LitJson.JsonData json)
		{
			MarkerSearchSet res = new MarkerSearchSet();
			
			string s; if (json.TryGetValue("uuid", out s)) res.guid = s;
			if (json.TryGetValue("parentUuid", out s)) res.parent_guid = s;
			res.update_GUID();
			
			// The dates are parsed with invariant culture; a value equal to SMarker.dateZero is
			// normalized to MinValue, and text that fails to parse is ignored, leaving MinValue.
			if (json.TryGetValue("created", out s))
			{ try { res.created = System.DateTime.Parse(s, System.Globalization.DateTimeFormatInfo.InvariantInfo); if (res.created == vim.SMarker.dateZero) res.created = System.DateTime.MinValue; } catch { } }
			if (json.TryGetValue("updated", out s))
			{ try { res.updated = System.DateTime.Parse(s, System.Globalization.DateTimeFormatInfo.InvariantInfo); if (res.updated == vim.SMarker.dateZero) res.updated = System.DateTime.MinValue; } catch { } }
			
			// Any integer is cast to NodeRole without a range check.
			int n; if (json.TryGetValue("nodeRole", out n)) res.node_role = (NodeRole)n;
			// Only 1 maps to Everyone; any other number maps to Personal.
			if (json.TryGetValue("visibility", out n)) res.share = n == 1 ? ShareEnum.Everyone : ShareEnum.Personal;
			if (json.TryGetValue("title", out s)) res.name = s;
			// storageLink is read only when storageType is 2, mirroring ToJson.
			if (json.TryGetValue("storageType", out n))
			{
				if (n == 2)
				{
					if (json.TryGetValue("storageLink", out s))
						res.name_storages = s;
				}
			}
			
			// A body that fails to decode is logged and proto_set stays null; the rest of the
			// header is still returned.
			if(json.TryGetValue("headers", out s))
			{
				try
				{
					res.proto_set = vim.SearchProto.Set.Deserialize(System.Convert.FromBase64String(s));
				}
				catch (System.Exception ex)
				{
					amazon.lib.Log.Write("Error parsing MarkerSearchSet : {0}", ex.Message);
				}
			}

			return res;
		}

		/// <summary>
		/// Returns null and logs when the text is not valid JSON or reading it throws.
		/// </summary>
		public static MarkerSearchSet FromJsonString(string sJson)
		{
			try
			{
				var jd = LitJson.JsonMapper.ToObject(sJson);
				return FromJson(jd);
			}
			catch (System.Exception ex)
			{
				amazon.lib.Log.Write("Error parsing MarkerSearchSet : {0}", ex.Message);
				return null;
			}
		}
		
		
		
		/// <summary>
		/// Returns null when the input is not an array or any element throws while being read;
		/// exist_errors is set only by wrapped elements whose result is non-zero.
		/// </summary>
		public static System.Collections.Generic.List<MarkerSearchSet> ListFromJson(LitJson.JsonData json, out bool exist_errors)
		{
			exist_errors = false;
			if (!json.IsArray) return null;
			try
			{
				int Cnt = json.Count;
				System.Collections.Generic.List<MarkerSearchSet> list = new System.Collections.Generic.List<MarkerSearchSet>(Cnt);
				LitJson.JsonData ji, jn;
				for (int i = 0; i < Cnt; ++i)
				{
					ji = json[i];
					
					// A wrapped element {"result":..,"data":{..}} is added only when result is 0,
					// and one with no result key is dropped without setting exist_errors. Example:
					// [{result:0,data:A},{result:3,data:B},C] gives [A,C] with exist_errors true.
					if (ji.IsObject && ji.TryGetValue("data", out jn))
					{
						if (ji.TryGetValue("result", out int rs))
						{
							if(rs == 0)
							{
								list.Add(FromJson(jn));
							}
							else
							{
								exist_errors = true;
							}
						}
					}
					else
						list.Add(FromJson(ji));
				}
				
				return list;
			}
			catch(System.Exception ex)
			{
				amazon.lib.Log.Write("Error parsing MarkerSearchSet : {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Builds from the cache row's strings and then parses the Guid properties. Refs is stored
		/// as ';'-joined GUIDs, and Guid.Parse throws a FormatException on a bad entry.
		/// </summary>
		internal static MarkerSearchSet FromDbSearchSet(MarkerAPI.Cache.dbSearchSet db)
		{
			MarkerSearchSet set = new MarkerSearchSet
			{
				guid = db.guid,
				created = db.created,
				updated = db.updated,
				parent_guid = db.parent_guid,
				share = (ShareEnum)db.share,
				node_role = (NodeRole)db.node_role,
				name = db.name,
				Refs = !string.IsNullOrEmpty(db.Refs) ? db.Refs.Split(';').Select(System.Guid.Parse).ToList() : null,
			}; 
			set.update_GUID();
			return set;
		}
		
		/// <summary>
		/// Writes the header into an existing row without touching proto_set or name_storages; Refs
		/// are joined with ';' in Guid's default text form, which FromDbSearchSet can parse back.
		/// </summary>
		internal void CopyTo(MarkerAPI.Cache.dbSearchSet db)
		{
			db.guid = guid;
			db.created = created;
			db.updated = updated;
			db.parent_guid = parent_guid;
			db.share = (int)share;
			db.node_role = (int)node_role;
			db.name = name;
			db.Refs = Refs != null ? string.Join(";", Refs) : null;
		}

		/// <summary>
		/// With no body, Refs is left unchanged and a log line is written.
		/// </summary>
		internal void UpdateRefs()
		{
			if(proto_set == null)
			{
				amazon.lib.Log.Write($"proto_set for {guid} is null");
				return;
			}

			// Collects the GUID of every expression whose condition links to another set. A null
			// expression list makes Refs null, not empty, and an unparsable GUID string throws.
			Refs = proto_set.expression?
				.Where(x => x.condition?.set_cond?.set_ref != null)
				.Select(x => System.Guid.Parse(x.condition.set_cond.set_ref.guid)).ToList();
		}

		internal MarkerAPI.Cache.dbSearchSetBodyLog dbBodyLog;

		/// <summary>
		/// These are the protobuf fields 1 to 9, in the order written by Serialize. guid and
		/// parent_guid are the string copies of GUID and ParentGUID, and created and updated are
		/// stored on the wire as DateTime ticks.
		/// </summary>
		public string guid { get; set; }
		public System.DateTime created { get; set; }
		public System.DateTime updated { get; set; }
		public string parent_guid { get; set; }
		public ShareEnum share { get; set; }
		public NodeRole node_role { get; set; }
		public string name { get; set; }
		public vim.SearchProto.Set proto_set { get; set; }
		public string name_storages { get; set; }

		public static MarkerSearchSet Deserialize(System.IO.Stream stream)
		{
			var instance = new MarkerSearchSet();
			Deserialize(stream, instance);
			return instance;
		}
		
		public static MarkerSearchSet DeserializeLengthDelimited(System.IO.Stream stream)
		{
			MarkerSearchSet instance = new MarkerSearchSet();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}
		
		public static MarkerSearchSet DeserializeLength(System.IO.Stream stream, int length)
		{
			MarkerSearchSet instance = new MarkerSearchSet();
			DeserializeLength(stream, length, instance);
			return instance;
		}
		
		public static MarkerSearchSet Deserialize(byte[] buffer)
		{
			var instance = new MarkerSearchSet();
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		public static MarkerSearchSet Deserialize(byte[] buffer, MarkerSearchSet instance)
		{
			using (var ms = new System.IO.MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		
		/// <summary>
		/// share and node_role are reset first, so a message without them gets Personal and
		/// Unknown. Other fields are not reset, so when an instance is reused, fields missing from
		/// the message keep their old values.
		/// </summary>
		public static MarkerSearchSet Deserialize(System.IO.Stream stream, MarkerSearchSet instance)
		{
			instance.share = ShareEnum.Personal;
			instance.node_role = NodeRole.Unknown;
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				switch (keyByte)
				{
					// 0xa is field 1 with wire type 2 (length-prefixed string); 0x22, 0x3a, 0x42
					// and 0x4a are fields 4, 7, 8 and 9 of the same type.
					case 0xa:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 0x10:
						// Ticks are turned back into a DateTime with Kind Unspecified, whatever
						// Kind was written.
						instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						break;
					case 0x18:
						instance.updated = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						break;
					case 0x22:
						instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 0x28:
						instance.share = (ShareEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x30:
						instance.node_role = (NodeRole)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x3a:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					// Field 8 is a nested length-prefixed message; when proto_set already exists
					// the new bytes are merged into it instead of replacing it.
					case 0x42:
						if (instance.proto_set == null)
							instance.proto_set = vim.SearchProto.Set.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.Set.DeserializeLengthDelimited(stream, instance.proto_set);
						break;
					case 0x4a:
						instance.name_storages = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					default:
						// Unknown keys are decoded in full and skipped, and field number 0 is
						// rejected as a corrupt stream.
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			
			// Rebuilds GUID and ParentGUID from the strings just read; without this the Guid
			// properties would still hold their old or empty values.
			instance.AfterDeserialize();
			return instance;
		}
		
		/// <summary>
		/// Same field handling as the reader above, bounded by a varint length prefix read from the
		/// stream.
		/// </summary>
		public static MarkerSearchSet DeserializeLengthDelimited(System.IO.Stream stream, MarkerSearchSet instance)
		{
			instance.share = ShareEnum.Personal;
			instance.node_role = NodeRole.Unknown;
			// limit is an absolute stream position; if a field overruns it, the check after the
			// loop throws.
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 0xa:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 0x10:
						instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						break;
					case 0x18:
						instance.updated = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						break;
					case 0x22:
						instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 0x28:
						instance.share = (ShareEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x30:
						instance.node_role = (NodeRole)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x3a:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 0x42:
						if (instance.proto_set == null)
							instance.proto_set = vim.SearchProto.Set.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.Set.DeserializeLengthDelimited(stream, instance.proto_set);
						break;
					case 0x4a:
						instance.name_storages = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			instance.AfterDeserialize();
			return instance;
		}
		
		
		/// <summary>
		/// Same as the length-delimited reader, but the caller passes the length.
		/// </summary>
		public static MarkerSearchSet DeserializeLength(System.IO.Stream stream, int length, MarkerSearchSet instance)
		{
			instance.share = ShareEnum.Personal;
			instance.node_role = NodeRole.Unknown;
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 0xa:
						instance.guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 0x10:
						instance.created = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						break;
					case 0x18:
						instance.updated = new System.DateTime((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						break;
					case 0x22:
						instance.parent_guid = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 0x28:
						instance.share = (ShareEnum)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x30:
						instance.node_role = (NodeRole)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						break;
					case 0x3a:
						instance.name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					case 0x42:
						if (instance.proto_set == null)
							instance.proto_set = vim.SearchProto.Set.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.Set.DeserializeLengthDelimited(stream, instance.proto_set);
						break;
					case 0x4a:
						instance.name_storages = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						break;
					default:
						SilentOrbit.ProtocolBuffers.Key key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						}
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			
			instance.AfterDeserialize();
			return instance;
		}
		
		/// <summary>
		/// Keys and encodings mirror the readers, so the bytes written here can be read back by
		/// Deserialize.
		/// </summary>
		public static void Serialize(System.IO.Stream stream, MarkerSearchSet instance)
		{
			// Refreshes the string ids from the Guid properties first, because only the strings
			// are written.
			instance.BeforeSerialize();
			
			// Null strings are left out entirely, and the readers then keep whatever the instance
			// already holds for them.
			if (instance.guid != null)
			{
				
				stream.WriteByte(0xa);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.guid);
			}
			
			{
				// Timestamps, share and role are always written, even when they are zero.
				stream.WriteByte(0x10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.created.Ticks);
			}
			
			{
				stream.WriteByte(0x18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.updated.Ticks);
			}
			
			if (instance.parent_guid != null)
			{
				
				stream.WriteByte(0x22);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.parent_guid);
			}
			
			{
				
				stream.WriteByte(0x28);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.share);
			}
			
			{
				
				stream.WriteByte(0x30);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.node_role);
			}
			
			if (instance.name != null)
			{
				
				stream.WriteByte(0x3a);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name);
			}
			
			// A length-delimited field needs its length before its bytes, so the body is
			// serialized into a temporary stream first, then its length is written, then its bytes
			// are copied across.
			if (instance.proto_set != null)
			{
				stream.WriteByte(0x42);

				using (var msTemp = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					vim.SearchProto.Set.Serialize(msTemp, instance.proto_set);
					uint msLen = (uint)msTemp.Length;
					
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)msLen);
					msTemp.WriteTo(stream);
				}
			}
			
			if (instance.name_storages != null)
			{
				stream.WriteByte(0x4a);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.name_storages);
			}
		}
		
		/// <summary>
		/// Serializes into a pooled stream and returns a copy of its bytes, so the result stays
		/// valid after the stream goes back to the pool.
		/// </summary>
		public static byte[] SerializeToBytes(MarkerSearchSet instance)
		{
			using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
	#endregion
}
