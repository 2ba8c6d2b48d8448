/*
 * Keeps an ordered list of string key/value entries plus an optional SceneInfo, with lookup and
 * edit helpers, dictionary conversion, and protocol buffer reading and writing. Lookups search the
 * list linearly by key, and the first match wins. On the wire each entry is a repeated
 * length-delimited field 1 encoded by EntryStringString, and the scene info is field 2 encoded by
 * SceneInfo. Deserializing into an existing instance appends to its list instead of replacing it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using SilentOrbit.ProtocolBuffers;

namespace vim {
	///<summary>
	/// A key/value pair table used to store data on Objects.
	///</summary>
	public class ObjectDescripData {

		public List<EntryStringString> descriptions {
			get;
			set;
		}

		public SceneInfo sceneInfo {
			get;
			set;
		}

		public ObjectDescripData() {
			this.descriptions = new List<EntryStringString>();
		}

		/// <summary>
		/// Each entry is cloned through SerializableClone, so the copy shares no entry objects with
		/// other; a null list stays null and sceneInfo is left unset.
		/// </summary>
		public ObjectDescripData(ObjectDescripData other) {
			if (other == null) throw new ArgumentNullException(nameof(other));

			this.descriptions = other.descriptions
				?.Select(item => item.SerializableClone())
				.ToList();
		}

		/// <summary>
		/// A non-null value updates the first entry with this key or appends a new one. A null
		/// value removes the first entry with this key, if there is one, so this method cannot
		/// store null.
		/// </summary>
		public void SetDesc(string key, string value) {
			if (value != null) {
				if (this.descriptions == null)
					this.descriptions = new List<EntryStringString>();

				var entry = descriptions.Find(item => item.key == key);
				if (entry != null)
					entry.value = value;
				else
					descriptions.Add(new EntryStringString { key = key, value = value });
			}
			else {
				if (descriptions != null) {
					var index = descriptions.FindIndex(item => item.key == key);
					if (index >= 0)
						descriptions.RemoveAt(index);
				}
			}
		}

		public string GetDesc(string key) {
			// A null or empty key yields null even when an entry with an empty key exists.
			if (string.IsNullOrEmpty(key) || this.descriptions == null)
				return null;

			var entry = this.descriptions.Find(item => item.key == key);
			return entry?.value;
		}

		/// <summary>
		/// Returns null, not an empty map, when data or its list is null. For duplicate keys the
		/// later entry wins, and an entry with a null key makes the indexer throw.
		/// </summary>
		public static Dictionary<string, string> ToDictionary(ObjectDescripData data) {
			Dictionary<string, string> map = null;
			if (data?.descriptions != null) {
				map = new();
				foreach (var item in data.descriptions)
					map[item.key] = item.value;
			}

			return map;
		}

		///<summary>
		///This will take a dictionary of your specified format, and stores each KeyValuePair to the 
		///data member of an EntryStringString.
		///</summary> 
		///<param name="map">a Dictionary with KeyValuePairs to be added to a new EntryStringString</param>
		public static ObjectDescripData FromDictionary(Dictionary<string, string> map) {
			ObjectDescripData data = null;
			if (map != null) {
				data = new ObjectDescripData {
					descriptions = new List<EntryStringString>(),
				};
				foreach (var kvp in map) {
					data.descriptions.Add(new EntryStringString {
						key = kvp.Key,
						value = kvp.Value,
					});
				}
			}

			return data;
		}

		/// <summary>
		/// The lists match if they are the same reference, which includes both null, or if they
		/// hold entries that are pairwise equal by key and value in the same order. sceneInfo and
		/// entry groups are not compared.
		/// </summary>
		public bool Equals(ObjectDescripData other) {
			return other != null
				&& (descriptions == other.descriptions
					|| (descriptions != null
						&& other.descriptions != null
						&& descriptions.SequenceEqual(
							other.descriptions,
							EntryStringString.SerializableDataEqualityComparer.Instance)));
		}

		public static ObjectDescripData Deserialize(Stream stream) {
			var instance = new ObjectDescripData();
			Deserialize(stream, instance);
			return instance;
		}

		public static ObjectDescripData DeserializeLengthDelimited(Stream stream) {
			var instance = new ObjectDescripData();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ObjectDescripData DeserializeLength(Stream stream, int length) {
			var instance = new ObjectDescripData();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ObjectDescripData Deserialize(byte[] buffer) {
			var instance = new ObjectDescripData();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ObjectDescripData Deserialize(byte[] buffer, ObjectDescripData instance) {
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ObjectDescripData Deserialize(Stream stream, ObjectDescripData instance) {
			// The list must exist before reading because ReadField appends to it directly.
			if (instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();

			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				ReadField(stream, keyByte, instance);
			}

			return instance;
		}

		public static ObjectDescripData DeserializeLengthDelimited(Stream stream, ObjectDescripData instance) {
			if (instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();

			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			ReadUntil(stream, limit, instance);
			return instance;
		}

		public static ObjectDescripData DeserializeLength(Stream stream, int length, ObjectDescripData instance) {
			if (instance.descriptions == null)
				instance.descriptions = new List<EntryStringString>();

			ReadUntil(stream, stream.Position + length, instance);
			return instance;
		}

		private static void ReadUntil(Stream stream, long limit, ObjectDescripData instance) {
			while (stream.Position < limit) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				ReadField(stream, keyByte, instance);
			}

			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
		}

		private static void ReadField(Stream stream, int keyByte, ObjectDescripData instance) {
			switch (keyByte) {
				case 10:
					// Field 1 repeats, so each occurrence adds one entry after those already
					// present.
					instance.descriptions.Add(EntryStringString.DeserializeLengthDelimited(stream));
					break;
				case 18:
					// A second field 2 merges into the existing SceneInfo instead of replacing it.
					if (instance.sceneInfo == null)
						instance.sceneInfo = SceneInfo.DeserializeLengthDelimited(stream);
					else
						SceneInfo.DeserializeLengthDelimited(stream, instance.sceneInfo);
					break;
				default:
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}

		public static void Serialize(Stream stream, ObjectDescripData instance) {
			if (instance.descriptions != null) {
				foreach (var item in instance.descriptions) {
					stream.WriteByte(10);
					// Each entry is written to a scratch stream first because its byte length must
					// be written as a prefix before the entry bytes.
					using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
						EntryStringString.Serialize(ms, item);
						ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}

			// The scene is written only when present, so an absent scene reads back as null.
			var scene = instance.sceneInfo;
			if (scene != null) {
				stream.WriteByte(18);
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
					SceneInfo.Serialize(ms, scene);
					ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					ms.WriteTo(stream);
				}
			}
		}

		public static byte[] SerializeToBytes(ObjectDescripData instance) {
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		public static class Keys {
			public const string AutocadType = "ACAD_TYPE";
			public const string Plan3DProjectPath = "PLAN3D_PROJECT_PATH";
			public const string Plant3DActiveFile = "PLANT3D_ACTIVE_FILE";

			public const string AdditionalPropertySetPaths = "PROPERTY_SET_PATHS";

			public const string DefaultSheetExportFlags = "DEFAULT_SHEET_EXPORT_FLAGS";
		}
	}
}
