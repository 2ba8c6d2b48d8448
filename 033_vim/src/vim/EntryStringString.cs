/*
 * Holds one key/value string pair with an optional group and converts it to and from protocol
 * buffer form, with key as field 1 and value as field 2. Every Deserialize overload ends in
 * ReadField, called either until the stream ends or, through ReadUntil, until a byte limit.
 * SerializableClone and the nested comparer look only at key and value, the two fields that are
 * written to the wire.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim {
	///<summary>
	///a pair of string objects 
	///</summary>
	public class EntryStringString{
		public string key0;

		public string key {
			get;
			set;
		}

		public string value {
			get;
			set;
		}

		public string group { get; set; }

		/// <summary>
		/// The group and a dot are prefixed only when group is non-empty: group "a", key "k", value
		/// "v" gives "a.k : v", and a null group gives "k : v".
		/// </summary>
		public override string ToString() {
			return (string.IsNullOrEmpty(group) ? "" : group + ".") + key + " : " + value;
		}

		/// <summary>
		/// Copies only key and value, so the clone serializes to the same bytes but carries no
		/// group.
		/// </summary>
		public EntryStringString SerializableClone() => new EntryStringString {
			key = key,
			value = value,
		};

		public static EntryStringString Deserialize(Stream stream) {
			var instance = new EntryStringString();
			Deserialize(stream, instance);
			return instance;
		}

		public static EntryStringString DeserializeLengthDelimited(Stream stream) {
			var instance = new EntryStringString();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static EntryStringString DeserializeLength(Stream stream, int length) {
			var instance = new EntryStringString();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static EntryStringString Deserialize(byte[] buffer) {
			var instance = new EntryStringString();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static EntryStringString Deserialize(byte[] buffer, EntryStringString instance) {
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Reads tags until ReadByte returns -1, so the rest of the stream is taken as one message;
		/// a repeated field overwrites the earlier one.
		/// </summary>
		public static EntryStringString Deserialize(Stream stream, EntryStringString instance) {
			while (true) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				ReadField(stream, keyByte, instance);
			}

			return instance;
		}

		public static EntryStringString DeserializeLengthDelimited(Stream stream, EntryStringString instance) {
			// The varint length prefix becomes an absolute end position: a length of 5 read when
			// Position is then 3 gives a limit of 8. The stream must support Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			ReadUntil(stream, limit, instance);
			return instance;
		}

		public static EntryStringString DeserializeLength(Stream stream, int length, EntryStringString instance) {
			ReadUntil(stream, stream.Position + length, instance);
			return instance;
		}

		private static void ReadUntil(Stream stream, long limit, EntryStringString instance) {
			while (stream.Position < limit) {
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();
				ReadField(stream, keyByte, instance);
			}

			// A field whose payload crossed the limit leaves Position past it, and this is
			// rejected rather than read into the next message.
			if (stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
		}

		private static void ReadField(Stream stream, int keyByte, EntryStringString instance) {
			// Protocol buffer tags are field number times 8 plus wire type, so 10 is field 1 and
			// 18 is field 2, both length-delimited. Any other tag is decoded and its payload
			// skipped; field 0 is never valid.
			switch (keyByte) {
				case 10:
					instance.key = ProtocolParser.ReadString(stream);
					break;
				case 18:
					instance.value = ProtocolParser.ReadString(stream);
					break;
				default:
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					if (key.Field == 0)
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
					ProtocolParser.SkipKey(stream, key);
					break;
			}
		}

		/// <summary>
		/// A null key or value is omitted, so after a round trip it reads back as null, not empty.
		/// </summary>
		public static void Serialize(Stream stream, EntryStringString instance) {
			var keyText = instance.key;
			if (keyText != null) {
				stream.WriteByte(10);
				ProtocolParser.WriteString(stream, keyText);
			}

			var valueText = instance.value;
			if (valueText != null) {
				stream.WriteByte(18);
				ProtocolParser.WriteString(stream, valueText);
			}
		}

		public static byte[] SerializeToBytes(EntryStringString instance) {
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream()) {
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		public class SerializableDataEqualityComparer : IEqualityComparer<EntryStringString> {
			private static SerializableDataEqualityComparer _instance;

			public static SerializableDataEqualityComparer Instance
				=> _instance ?? (_instance = new SerializableDataEqualityComparer());

			public bool Equals(
				EntryStringString lhs
				,
				EntryStringString rhs) {
				// The null-conditional reads make a null instance equal an entry whose key and
				// value are both null.
				return lhs?.key == rhs?.key && lhs?.value == rhs?.value;
			}

			/// <summary>
			/// A null key or value hashes as zero, matching how Equals accepts nulls.
			/// </summary>
			public int GetHashCode(EntryStringString value) {
				var hash = new ralveto.Hash.Fnv1AHash32();
				hash.Add(value.key?.GetHashCode() ?? 0);
				hash.Add(value.value?.GetHashCode() ?? 0);
				return hash.Get();
			}
		}
	}
}
