/*
 * Holds a marker filter preset (an identifier, a title, a sharing level, a list of rules and
 * optional sorting) and converts it to and from JSON through LitJson and to and from protobuf
 * bytes through SilentOrbit's ProtocolParser. In JSON, rules and sorting travel as base64 strings
 * of protobuf bytes. The Guid field and the string guid property carry the same identifier: writes
 * call BeforeSerialize to copy the Guid into the string, and protobuf reads end in
 * AfterDeserialize to parse it back. The static IsEquals overloads compare presets field by field,
 * ignoring the order of rules and of rule items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class MarkerFilterPreset
	{
		/// <summary>
		/// The parsed form of the identifier. It is kept in step with the string guid, which is the
		/// only form actually written or read.
		/// </summary>
		public Guid GUID;

		/// <summary>
		/// An empty Guid leaves the string untouched, so a preset whose identifier is unset keeps
		/// whatever string it already had.
		/// </summary>
		public void update_guid() { if (GUID != Guid.Empty) guid = GUID.ToString(); }
		/// <summary>
		/// A null, empty or unparsable string maps to Guid.Empty instead of throwing, so a bad
		/// identifier in stored data cannot abort a read.
		/// </summary>
		public void update_GUID()
		{
			if (string.IsNullOrEmpty(guid)) GUID = Guid.Empty;
			else
			{
				try { GUID = new Guid(guid); } catch { GUID = Guid.Empty; }
			}
		}

		public void BeforeSerialize() { update_guid(); }
		public void AfterDeserialize() { update_GUID(); }

		/// <summary>
		/// Rules are matched by RuleType, not by position, so [A,B] equals [B,A]. Find returns the
		/// first rule with a matching type. When nothing matches, r1 is null and Rule.IsEquals
		/// returns false.
		/// </summary>
		public static bool IsEquals(List<MarkerFilterPreset.Rule> rules0, List<MarkerFilterPreset.Rule> rules1)
		{
			if (rules0 == rules1) return true;
			if (rules0 == null || rules1 == null) return false;

			if (rules0.Count != rules1.Count) return false;

			foreach (var r0 in rules0)
			{
				var r1 = rules1.Find(r => r0.RuleType == r.RuleType);
				if (!MarkerFilterPreset.Rule.IsEquals(r0, r1)) return false;
			}

			return true;
		}

		/// <summary>
		/// Option is a struct, so Primary and Secondary cannot be null and can be compared field by
		/// field without checks.
		/// </summary>
		public static bool IsEquals(MarkerFilterPreset.SortingPreset sorting0, MarkerFilterPreset.SortingPreset sorting1)
		{
			if (sorting0 == sorting1) return true;
			if (sorting0 == null || sorting1 == null) return false;

			// Checks each of the four fields: Type and IsAscending of both the primary and the
			// secondary option.
			if (sorting0.Primary.Type != sorting1.Primary.Type || sorting0.Primary.IsAscending != sorting1.Primary.IsAscending || sorting0.Secondary.Type != sorting1.Secondary.Type || sorting0.Secondary.IsAscending != sorting1.Secondary.IsAscending)
				return false;
			if (sorting0.UnreadFirst != sorting1.UnreadFirst)
				return false;

			return true;
		}


		/// <summary>
		/// Compares the parsed GUID rather than the guid string, so two presets whose strings
		/// differ only in letter case still count as equal.
		/// </summary>
		public static bool IsEquals(MarkerFilterPreset preset0, MarkerFilterPreset preset1)
		{
			if (preset0 == preset1) return true;
			if (preset0 == null || preset1 == null) return false;

			if (preset0.GUID != preset1.GUID) return false;
			if (!string.Equals(preset0.Name, preset1.Name)) return false;
			if (preset0.Share != preset1.Share) return false;
			if (!IsEquals(preset0.Rules, preset1.Rules)) return false;
			if (!IsEquals(preset0.Sorting, preset1.Sorting)) return false;

			return true;
		}

		/// <summary>
		/// Sets both forms of the identifier at once, so they agree even before any serialization.
		/// </summary>
		public void AssignNewGuid()
		{
			GUID = Guid.NewGuid();
			update_guid();
		}
		/// <summary>
		/// Deep copy: each Rule is rebuilt with its copy constructor, and Sorting is rebuilt
		/// through SortingPreset.New. A null Rules list on the source becomes an empty list, so the
		/// copy always has a list.
		/// </summary>
		public MarkerFilterPreset(MarkerFilterPreset other)
		{
			GUID = other.GUID;
			guid = other.guid;
			Name = other.Name;
			Share = other.Share;

			if (other.Rules != null)
			{
				Rules = new List<MarkerFilterPreset.Rule>(other.Rules.Count);
				foreach (var r in other.Rules)
				{
					Rules.Add(new MarkerFilterPreset.Rule(r));
				}
			}
			else
			{
				Rules = new List<MarkerFilterPreset.Rule>();
			}

			// New returns null for a null source, so a preset without sorting stays without
			// sorting.
			Sorting = MarkerFilterPreset.SortingPreset.New(other.Sorting);
		}

		/// <summary>
		/// Always gets a fresh GUID. A null Rules argument makes the List constructor throw
		/// ArgumentNullException.
		/// </summary>
		public MarkerFilterPreset(
			  string Name
			, MarkerFilterPreset.ShareEnum Share
			, List<MarkerFilterPreset.Rule> Rules
			, SortingPreset Sorting = null )
		{
			GUID = Guid.NewGuid();
			update_guid();
			this.Name = Name;
			this.Share = Share;
			// Only the list is copied. The Rule objects inside it are shared with the caller.
			this.Rules = new List<MarkerFilterPreset.Rule>(Rules);
			// Stored by reference, so later changes to the caller's SortingPreset show through.
			this.Sorting = Sorting;

		}
		/// <summary>
		/// Leaves Rules null. Every protobuf Deserialize entry point and FromJson fill it in before
		/// returning.
		/// </summary>
		internal MarkerFilterPreset() { }

		/// <summary>
		/// Writes a single JSON object. Rules and sorting are encoded as protobuf bytes and then
		/// base64, not as nested JSON.
		/// </summary>
		public void ToJson(LitJson.JsonWriter w)
		{
			// update prerequisites
			BeforeSerialize();

			w.WriteObjectStart();

			w.WritePropertyName("uuid");
			w.Write(guid);

			// Without a Name, the object holds only "uuid", and the title, visibility, filters and
			// sorting are all left out.
			if (Name != null)
			{
				w.WritePropertyName("title");
				w.Write(Name);

				w.WritePropertyName("visibility");
				// Anything other than Everyone, including Personal, is written as 0.
				w.Write(Share == ShareEnum.Everyone ? 1 : 0);

				// Wraps the list so it can be encoded as one protobuf message. A null Rules is
				// passed through as it is.
				var protoRules = new MarkerFilterPresetRules() { Rules = Rules };

				w.WritePropertyName("filters");
				w.Write(Convert.ToBase64String(MarkerFilterPresetRules.SerializeToBytes(protoRules)));

				if (Sorting != null)
				{
					w.WritePropertyName("sorting");
					w.Write(Convert.ToBase64String(MarkerFilterPreset.SortingPreset.SerializeToBytes(Sorting)));
				}
			}

			w.WriteObjectEnd();
		}
		/// <summary>
		/// Null entries are skipped, so the array can be shorter than the list.
		/// </summary>
		public static void ListToJson(List<MarkerFilterPreset> list, LitJson.JsonWriter w)
		{
			w.WriteArrayStart();
			foreach (var p in list)
				if (p != null) p.ToJson(w);
			w.WriteArrayEnd();
		}

		public static string ListToJson(List<MarkerFilterPreset> list)
		{
			var w = new LitJson.JsonWriter();
			ListToJson(list, w);
			return w.ToString();
		}


		/// <summary>
		/// Every key is optional. Missing keys leave the defaults from the internal constructor,
		/// except for Rules, which always ends up as a list.
		/// </summary>
		public static MarkerFilterPreset FromJson(LitJson.JsonData json)
		{
			var preset = new MarkerFilterPreset();

			string str;
			// Without "uuid", guid stays null and update_GUID turns that into Guid.Empty.
			if (json.TryGetValue("uuid", out str)) preset.guid = str;
			preset.update_GUID();

			if (json.TryGetValue("title", out str)) preset.Name = str;

			int idx;
			// Only the value 1 gives Everyone. Any other integer, for example 7, gives Personal. A
			// missing key leaves the default, which is 0, that is, Personal.
			if (json.TryGetValue("visibility", out idx)) preset.Share = idx == (int)ShareEnum.Everyone ? ShareEnum.Everyone : ShareEnum.Personal;

			// Bad base64 or bad protobuf is logged and skipped, so the preset is still returned,
			// with an empty rule list.
			if (json.TryGetValue("filters", out str) && !string.IsNullOrEmpty(str))
			{
				try
				{
					var protoRules = MarkerFilterPresetRules.Deserialize(System.Convert.FromBase64String(str));
					preset.Rules = protoRules.Rules;
				}
				catch (Exception e)
				{
					amazon.lib.Log.Write("Error parsing MarkerFilterPreset.Rules : {0}", e.Message);
				}
			}
			// Covers a missing key, an empty string and a failed decode alike.
			if (preset.Rules == null)
			{
				preset.Rules = new List<MarkerFilterPreset.Rule>();
			}

			// A decode failure is logged and Sorting stays null, as if the key were absent.
			if (json.TryGetValue("sorting", out str) && !string.IsNullOrEmpty(str))
			{
				try
				{
					preset.Sorting = MarkerFilterPreset.SortingPreset.Deserialize(Convert.FromBase64String(str));
				}
				catch (Exception e)
				{
					amazon.lib.Log.Write("Error parsing MarkerFilterPreset.Sorting : {0}", e.Message);
				}

			}

			return preset;
		}

		/// <summary>
		/// Accepts a plain array of preset objects or an array of response wrappers, and returns
		/// null for anything that is not an array.
		/// </summary>
		public static List<MarkerFilterPreset> ListFromJson(LitJson.JsonData json)
		{
			if (!json.IsArray)
				return null;

			try
			{
				int count = json.Count;
				var list = new List<MarkerFilterPreset>(count);

				for (int i = 0; i < count; i++)
				{
					var o = json[i];

					LitJson.JsonData data;
					// A wrapper is an object with a "data" member. Its "data" is parsed only when
					// "result" is present and equals 0. Any other result, or a missing one, drops
					// the element without an error.
					if (o.IsObject && o.TryGetValue("data", out data))
					{
						// get data from response wrapper

						int result;
						if (o.TryGetValue("result", out result))
						{
							if (result == 0)
								list.Add(FromJson(data));
						}
					}
					else
						list.Add(FromJson(o));
				}

				return list;
			}
			catch (Exception e)
			{
				// One failing element discards the whole list: the caller gets null, not a partial
				// result.
				amazon.lib.Log.Write("Error parsing MarkerFilterPresets : {0}", e.Message);
				return null;
			}


		}

		/// <summary>
		/// The identifier in string form. This is the value that reaches JSON and protobuf.
		/// </summary>
		public string guid { get; set; }
		public string Name { get; set; }
		public ShareEnum Share { get; set; }
		public List<Rule> Rules { get; set; }
		public SortingPreset Sorting { get; set; }

		/// <summary>The preset's rules without the null entries a stored list may hold.</summary>
		public List<Rule> notNullRules() => Rules == null ? new List<Rule>() : Rules.FindAll(r => r != null);

		/// <summary>
		/// The key is a varint whose first byte has already been consumed. ReadKey decodes the
		/// field number and wire type, and SkipKey steps over the value according to that wire
		/// type.
		/// </summary>
		static void SkipUnknown(Stream stream, int keyByte)
		{
			var key = ProtocolParser.ReadKey((byte)keyByte, stream);
			// Protobuf field numbers start at 1, so field 0 means the stream is out of sync.
			if (key.Field == 0)
				throw new IOException("Invalid field id: 0, something went wrong in the stream");
			ProtocolParser.SkipKey(stream, key);
		}

		/// <summary>
		/// In a protobuf key byte, the field number sits above three bits of wire type. 10 is field
		/// 1, length-delimited (1&lt;&lt;3 | 2); 18 is field 2, length-delimited; 24 is field 3,
		/// varint; 34 is field 4, length-delimited; 42 is field 5, length-delimited.
		/// </summary>
		static void ReadField(Stream stream, int keyByte, MarkerFilterPreset instance)
		{
			switch (keyByte)
			{
				case 10:
					instance.guid = ProtocolParser.ReadString(stream);
					break;
				case 18:
					instance.Name = ProtocolParser.ReadString(stream);
					break;
				// The varint is cast through int, so values outside ShareEnum are stored without
				// being checked.
				case 24:
					instance.Share = (ShareEnum)(int)ProtocolParser.ReadUInt64(stream);
					break;
				// Repeated field: each occurrence appends one rule. Rules must already be
				// non-null, which the Deserialize entry points ensure.
				case 34:
					instance.Rules.Add(Rule.DeserializeLengthDelimited(stream));
					break;
				// A second field 5 is merged into the existing sorting rather than replacing it,
				// following protobuf's merge rule for embedded messages.
				case 42:
					if (instance.Sorting == null)
						instance.Sorting = SortingPreset.DeserializeLengthDelimited(stream);
					else
						SortingPreset.DeserializeLengthDelimited(stream, instance.Sorting);
					break;
				default:
					SkipUnknown(stream, keyByte);
					break;
			}
		}

		/// <summary>
		/// Reads fields until the stream reaches limit. Landing exactly on limit ends the message.
		/// Passing it throws, and so does the stream ending early.
		/// </summary>
		static MarkerFilterPreset ReadUntil(Stream stream, long limit, MarkerFilterPreset instance)
		{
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
				ReadField(stream, keyByte, instance);
			}
			// Turns the guid string that was just read into GUID.
			instance.AfterDeserialize();
			return instance;
		}

		public static MarkerFilterPreset Deserialize(Stream stream)
		{
			var instance = new MarkerFilterPreset();
			Deserialize(stream, instance);
			return instance;
		}

		public static MarkerFilterPreset DeserializeLengthDelimited(Stream stream)
		{
			var instance = new MarkerFilterPreset();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static MarkerFilterPreset DeserializeLength(Stream stream, int length)
		{
			var instance = new MarkerFilterPreset();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static MarkerFilterPreset Deserialize(byte[] buffer)
		{
			var instance = new MarkerFilterPreset();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static MarkerFilterPreset Deserialize(byte[] buffer, MarkerFilterPreset instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads until the end of the stream, so the message must fill the rest of the stream.
		/// Existing field values are overwritten or appended to, not cleared.
		/// </summary>
		public static MarkerFilterPreset Deserialize(Stream stream, MarkerFilterPreset instance)
		{
			// Share is reset so that a message without field 3 reads as Personal rather than
			// keeping an older value.
			instance.Share = ShareEnum.Personal;
			// An existing list is kept, so rules that are read are appended after any rules
			// already in it.
			if (instance.Rules == null) instance.Rules = new List<Rule>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				ReadField(stream, keyByte, instance);
			}
			instance.AfterDeserialize();
			return instance;
		}

		/// <summary>
		/// The message is preceded by its byte length as a varint. For example, at position 0 a
		/// prefix byte of 5 moves the position to 1, so the limit becomes 6.
		/// </summary>
		public static MarkerFilterPreset DeserializeLengthDelimited(Stream stream, MarkerFilterPreset instance)
		{
			instance.Share = ShareEnum.Personal;
			if (instance.Rules == null) instance.Rules = new List<Rule>();
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			return ReadUntil(stream, limit, instance);
		}

		/// <summary>
		/// Like the length-delimited form, except that the caller supplies the length instead of
		/// reading a prefix.
		/// </summary>
		public static MarkerFilterPreset DeserializeLength(Stream stream, int length, MarkerFilterPreset instance)
		{
			instance.Share = ShareEnum.Personal;
			if (instance.Rules == null) instance.Rules = new List<Rule>();
			long limit = stream.Position + length;
			return ReadUntil(stream, limit, instance);
		}

		/// <summary>
		/// Writes fields in number order and syncs guid from GUID first. guid and Name are left out
		/// when null.
		/// </summary>
		public static void Serialize(Stream stream, MarkerFilterPreset instance)
		{
			instance.BeforeSerialize();
			if (instance.guid != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, instance.guid);
			}
			if (instance.Name != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, instance.Name);
			}
			// Share is always written, even as 0, because the reader treats a missing field 3 as
			// Personal anyway.
			stream.WriteByte(24);
			ProtocolParser.WriteUInt64(stream, (ulong)(int)instance.Share);
			if (instance.Rules != null)
			{
				foreach (var rule in instance.Rules)
				{
					stream.WriteByte(34);
					// Each rule is encoded into a pooled stream first, so that its length is known
					// before the length prefix is written.
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Rule.Serialize(ms, rule);
						ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}
			// Read once into a local, so the null check and the use see the same object.
			var sorting = instance.Sorting;
			if (sorting != null)
			{
				stream.WriteByte(42);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					SortingPreset.Serialize(ms, sorting);
					ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					ms.WriteTo(stream);
				}
			}
		}

		public static byte[] SerializeToBytes(MarkerFilterPreset instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		public static readonly Guid AllIssuesGUID = new Guid("5C60F693-BEF5-E011-A485-80EE7300C695");
		public static readonly Guid CurrentIssuesGUID = new Guid("5C60F693-BEF5-E011-A485-80EE7300C696");

		/// <summary>
		/// One filter rule: a rule type, a filter set and a list of string items.
		/// </summary>
		public class Rule
		{
			/// <summary>
			/// Equal counts, plus every item of l1 appearing somewhere in l0. Order does not
			/// matter: ["x","y"] matches ["y","x"].
			/// </summary>
			static bool isEquals(List<string> l0, List<string> l1)
			{
				if (l0 == l1) return true;
				if (l0 == null || l1 == null) return false;

				if (l0.Count != l1.Count) return false;

				// map0 is a single static set reused by every call, so it is cleared before being
				// filled.
				map0.Clear();
				foreach (var s in l0)
					if (!map0.Contains(s)) map0.Add(s);

				foreach (var s in l1)
					if (!map0.Contains(s)) return false;

				return true;
			}

			/// <summary>
			/// RuleType and FilterSet must match exactly. Items are compared without regard to
			/// order.
			/// </summary>
			public static bool IsEquals(MarkerFilterPreset.Rule rule0, MarkerFilterPreset.Rule rule1)
			{
				if (rule0 == rule1) return true;
				if (rule0 == null || rule1 == null) return false;

				if (rule0.RuleType != rule1.RuleType) return false;
				if (rule0.FilterSet != rule1.FilterSet) return false;

				return isEquals(rule0.Items, rule1.Items);
			}


			/// <summary>
			/// Copies the Items strings into a new list. other.Items must be non-null.
			/// </summary>
			public Rule(MarkerFilterPreset.Rule other)
			{
				RuleType = other.RuleType;
				FilterSet = other.FilterSet;
				Items = new List<string>(other.Items.Count);
				foreach (var s in other.Items)
					Items.Add(s);
			}
			public Rule()
			{}

			public int RuleType { get; set; }
			public int FilterSet { get; set; }
			public List<string> Items { get; set; }

			/// <summary>
			/// Key bytes: 8 is field 1, varint; 16 is field 2, varint; 26 is field 3,
			/// length-delimited.
			/// </summary>
			static void ReadField(Stream stream, int keyByte, Rule instance)
			{
				switch (keyByte)
				{
					// The cast back to int restores negative values. A RuleType of -1 is written
					// as the ulong 18446744073709551615 and reads back as -1.
					case 8:
						instance.RuleType = (int)ProtocolParser.ReadUInt64(stream);
						break;
					case 16:
						instance.FilterSet = (int)ProtocolParser.ReadUInt64(stream);
						break;
					// Repeated field: each string is appended, so Items must be non-null, which
					// the entry points ensure.
					case 26:
						instance.Items.Add(ProtocolParser.ReadString(stream));
						break;
					default:
						SkipUnknown(stream, keyByte);
						break;
				}
			}

			/// <summary>
			/// Same limit rule as the preset's ReadUntil, but without a GUID step afterwards.
			/// </summary>
			static Rule ReadUntil(Stream stream, long limit, Rule instance)
			{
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
					ReadField(stream, keyByte, instance);
				}
				return instance;
			}

			public static Rule Deserialize(Stream stream)
			{
				var instance = new Rule();
				Deserialize(stream, instance);
				return instance;
			}

			public static Rule DeserializeLengthDelimited(Stream stream)
			{
				var instance = new Rule();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static Rule DeserializeLength(Stream stream, int length)
			{
				var instance = new Rule();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Rule Deserialize(byte[] buffer)
			{
				var instance = new Rule();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Rule Deserialize(byte[] buffer, Rule instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream. It appends to any Items already present and does not
			/// reset RuleType or FilterSet if they are absent.
			/// </summary>
			public static Rule Deserialize(Stream stream, Rule instance)
			{
				if (instance.Items == null) instance.Items = new List<string>();
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					ReadField(stream, keyByte, instance);
				}
				return instance;
			}

			/// <summary>
			/// The varint length prefix is added to the current position to give the end of this
			/// rule.
			/// </summary>
			public static Rule DeserializeLengthDelimited(Stream stream, Rule instance)
			{
				if (instance.Items == null) instance.Items = new List<string>();
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				return ReadUntil(stream, limit, instance);
			}

			public static Rule DeserializeLength(Stream stream, int length, Rule instance)
			{
				if (instance.Items == null) instance.Items = new List<string>();
				long limit = stream.Position + length;
				return ReadUntil(stream, limit, instance);
			}

			/// <summary>
			/// RuleType and FilterSet are always written, even when 0. Null Items writes no field 3
			/// at all.
			/// </summary>
			public static void Serialize(Stream stream, Rule instance)
			{
				stream.WriteByte(8);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.RuleType);
				stream.WriteByte(16);
				ProtocolParser.WriteUInt64(stream, (ulong)instance.FilterSet);
				if (instance.Items != null)
				{
					foreach (var s in instance.Items)
					{
						stream.WriteByte(26);
						ProtocolParser.WriteString(stream, s);
					}
				}
			}

			public static byte[] SerializeToBytes(Rule instance)
			{
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// The scratch set shared by every isEquals call.
			/// </summary>
			static HashSet<string> map0 = new HashSet<string>();
		}

		/// <summary>
		/// Primary and secondary sort options plus a flag. Each option is a struct and is always
		/// present.
		/// </summary>
		public class SortingPreset
		{
			public Option Primary;
			public Option Secondary;

			/// <summary>
			/// Null-tolerant copy: returns null for null and a new instance otherwise.
			/// </summary>
			public static SortingPreset New(SortingPreset other)
			{
				if (other == null) return null;
				return new SortingPreset(other);
			}
			/// <summary>
			/// Option is a struct, so assigning it copies the values. The copy shares no state with
			/// other.
			/// </summary>
			public SortingPreset(SortingPreset other)
			{
				Primary = other.Primary;
				Secondary = other.Secondary;
				UnreadFirst = other.UnreadFirst;
			}

			public SortingPreset()
			{}

			public bool UnreadFirst { get; set; }

			/// <summary>
			/// 10 and 18 are the two length-delimited options, fields 1 and 2. 24 is the bool
			/// UnreadFirst, field 3, as a varint.
			/// </summary>
			static void ReadField(Stream stream, int keyByte, SortingPreset instance)
			{
				switch (keyByte)
				{
					case 10:
						// Passed by ref, so the option is filled in place inside this instance
						// rather than in a copy.
						Option.DeserializeLengthDelimited(stream, ref instance.Primary);
						break;
					case 18:
						Option.DeserializeLengthDelimited(stream, ref instance.Secondary);
						break;
					case 24:
						instance.UnreadFirst = ProtocolParser.ReadBool(stream);
						break;
					default:
						SkipUnknown(stream, keyByte);
						break;
				}
			}

			static SortingPreset ReadUntil(Stream stream, long limit, SortingPreset instance)
			{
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
					ReadField(stream, keyByte, instance);
				}
				return instance;
			}

			public static SortingPreset Deserialize(Stream stream)
			{
				var instance = new SortingPreset();
				Deserialize(stream, instance);
				return instance;
			}

			public static SortingPreset DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SortingPreset();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SortingPreset DeserializeLength(Stream stream, int length)
			{
				var instance = new SortingPreset();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SortingPreset Deserialize(byte[] buffer)
			{
				var instance = new SortingPreset();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SortingPreset Deserialize(byte[] buffer, SortingPreset instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream. Fields that are absent keep their current values,
			/// because nothing is reset first.
			/// </summary>
			public static SortingPreset Deserialize(Stream stream, SortingPreset instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;
					ReadField(stream, keyByte, instance);
				}
				return instance;
			}

			/// <summary>
			/// Reads the varint length prefix, then ReadUntil stops exactly at prefix plus the
			/// current position.
			/// </summary>
			public static SortingPreset DeserializeLengthDelimited(Stream stream, SortingPreset instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				return ReadUntil(stream, limit, instance);
			}

			public static SortingPreset DeserializeLength(Stream stream, int length, SortingPreset instance)
			{
				long limit = stream.Position + length;
				return ReadUntil(stream, limit, instance);
			}

			/// <summary>
			/// Both options are always written, even when default, each with its own length prefix
			/// taken from a pooled stream.
			/// </summary>
			public static void Serialize(Stream stream, SortingPreset instance)
			{
				stream.WriteByte(10);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Option.Serialize(ms, instance.Primary);
					ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					ms.WriteTo(stream);
				}
				stream.WriteByte(18);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Option.Serialize(ms, instance.Secondary);
					ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					ms.WriteTo(stream);
				}
				stream.WriteByte(24);
				ProtocolParser.WriteBool(stream, instance.UnreadFirst);
			}

			public static byte[] SerializeToBytes(SortingPreset instance)
			{
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

			/// <summary>
			/// A value type, so it is never null and copies on assignment. The ref overloads exist
			/// so a field of a SortingPreset can be filled in place.
			/// </summary>
			public struct Option
			{
				public int Type { get; set; }
				public bool IsAscending { get; set; }

				/// <summary>
				/// 8 is field 1, varint (Type); 16 is field 2, varint (IsAscending as a bool).
				/// </summary>
				static void ReadField(Stream stream, int keyByte, ref Option instance)
				{
					switch (keyByte)
					{
						case 8:
							instance.Type = (int)ProtocolParser.ReadUInt64(stream);
							break;
						case 16:
							instance.IsAscending = ProtocolParser.ReadBool(stream);
							break;
						default:
							SkipUnknown(stream, keyByte);
							break;
					}
				}

				/// <summary>
				/// Works on the caller's value through ref and returns a copy of the result once
				/// limit is reached exactly.
				/// </summary>
				static Option ReadUntil(Stream stream, long limit, ref Option instance)
				{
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
						ReadField(stream, keyByte, ref instance);
					}
					return instance;
				}

				public static Option Deserialize(Stream stream)
				{
					var instance = default(Option);
					Deserialize(stream, ref instance);
					return instance;
				}

				public static Option DeserializeLengthDelimited(Stream stream)
				{
					var instance = default(Option);
					DeserializeLengthDelimited(stream, ref instance);
					return instance;
				}

				public static Option DeserializeLength(Stream stream, int length)
				{
					var instance = default(Option);
					DeserializeLength(stream, length, ref instance);
					return instance;
				}

				public static Option Deserialize(byte[] buffer)
				{
					var instance = default(Option);
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}

				public static Option Deserialize(byte[] buffer, ref Option instance)
				{
					using (var ms = new MemoryStream(buffer))
						Deserialize(ms, ref instance);
					return instance;
				}

				/// <summary>
				/// Reads to the end of the stream. The return value is a copy, and the filled value
				/// is the ref argument itself.
				/// </summary>
				public static Option Deserialize(Stream stream, ref Option instance)
				{
					while (true)
					{
						int keyByte = stream.ReadByte();
						if (keyByte == -1)
							break;
						ReadField(stream, keyByte, ref instance);
					}
					return instance;
				}

				public static Option DeserializeLengthDelimited(Stream stream, ref Option instance)
				{
					long limit = ProtocolParser.ReadUInt32(stream);
					limit += stream.Position;
					return ReadUntil(stream, limit, ref instance);
				}

				public static Option DeserializeLength(Stream stream, int length, ref Option instance)
				{
					long limit = stream.Position + length;
					return ReadUntil(stream, limit, ref instance);
				}

				/// <summary>
				/// Both fields are always written, so a default Option still produces four bytes:
				/// key 8, value 0, key 16, value 0.
				/// </summary>
				public static void Serialize(Stream stream, Option instance)
				{
					stream.WriteByte(8);
					ProtocolParser.WriteUInt64(stream, (ulong)instance.Type);
					stream.WriteByte(16);
					ProtocolParser.WriteBool(stream, instance.IsAscending);
				}

				public static byte[] SerializeToBytes(Option instance)
				{
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						Serialize(ms, instance);
						return ms.ToArray();
					}
				}
			}
		}

		/// <summary>
		/// Powers of two, so fields combine as bits. For example, Name | Rules is 5.
		/// </summary>
		[Flags]
		public enum Field
		{
			None = 0,
			Name = 1,
			Share = 2,
			Rules = 4,
			Sorting = 8
		}

		/// <summary>
		/// The numeric values are the ones written to protobuf field 3, and Everyone is the value
		/// that becomes 1 in JSON.
		/// </summary>
		public enum ShareEnum
		{
			Personal = 0,
			Everyone = 1,
			OPEN = Everyone, // the viewer's (047) name for a preset shared with everyone
		}
	}

}
