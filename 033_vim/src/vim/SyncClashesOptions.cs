/*
 * Holds the clash-sync settings and a five-by-five status translation table, and reads and writes
 * both in the protocol buffer wire format through ProtocolParser. Each StatusRRow in the table
 * belongs to one StatusREnum row and holds two lists, N2R and R2N, indexed by StatusNEnum value.
 * checkStatusRRows runs after every top-level deserialize and again in Load, and it sets the whole
 * table to null when its shape is wrong. After that, the getters return Ignore and the setters do
 * nothing. Create or SetDefault must build the table before SetN2R or SetR2N have any effect. Save
 * and Load wrap the options in a SyncClashesOptionsFile that is stamped with an ident and a
 * version.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	//A protocol buffer message
	public class SyncClashesOptions
	{
		/// <summary>
		/// Save writes this into the file wrapper and Load compares it exactly; a mismatch makes
		/// Load throw.
		/// </summary>
		public const string FileIdend = "SyncClashesOptions";
		/// <summary>
		/// Load accepts only this major version.
		/// </summary>
		public const int FileVersionMajor = 1;
		public const int FileVersionMinor = 0;

		/// <summary>
		/// When valid, holds five rows, one per StatusREnum value from Open to Ignore, in that
		/// order. It is null when missing or malformed after deserialization, and the accessors
		/// then behave as if there is no table.
		/// </summary>
		public List<StatusRRow> statusRRows { get; set; }
		public bool advanced { get; set; } //У групповых тестов добавление флажка статус_стоп
		public bool test_repeat { get; set; } //Обнаруживать клаши: В начале: открытие клаша
		public bool AndvacedSearchClashGroups { get; set; } //Поиск групп смежных клашей
		public bool ClashBoxHeightAsLevel { get; set; } //Высота клаша равна основному уровню
		/// <summary>
		/// Round-trips through an unsigned varint: Serialize casts the int to ulong and the readers
		/// cast the value back to int. SetDefaultAdvanced sets 100.
		/// </summary>
		public int ClashBoxScale { get; set; } //Increase clashBox and screensot by
		public bool not_close_missing { get; set; } //Не закрывать отсутствующие
		public bool MatchTestsByGUIDorName { get; set; } //Соответствие Тестов по GUID или Имени
		/// <summary>
		/// Stored as an int but holds UpdateClashPreviewEnum values, as SetDefaultAdvanced shows.
		/// </summary>
		public int UpdateClashPreview { get; set; } //Обновлять предварительные снимки клашей

		/// <summary>
		/// Row index into statusRRows. NUM is the row count (5), and the upper-case names are
		/// aliases that share the same values.
		/// </summary>
		public enum StatusREnum
		{
			Open = 0,
			InProgress = 1,
			Solved = 2,
			Closed = 3,
			Ignore = 4,
			NUM = 5,
			// 042's sync options window names
			OPEN = Open, IN_PROGRESS = InProgress, CLOSED = Closed, IGNORED = Ignore,
		}
		/// <summary>
		/// Column index into each row's N2R and R2N lists. The lists hold only NEW to REVIEWED, so
		/// their length is Ignore (5), not NUM (6). Ignore is never used as an index and instead
		/// serves as the fallback value.
		/// </summary>
		public enum StatusNEnum
		{
			NEW = 0,
			ACTIVE = 1,
			APPROVED = 2,
			RESOLVED = 3,
			REVIEWED = 4,
			Ignore = 5,
			NUM = 6,
			IGNORED = Ignore, // 042's sync options window
		}
		public enum UpdateClashPreviewEnum
		{
			IfClashChanged = 0,      //Если клаш изменился
			AllExceptManual = 1,      //Кроме дополнительных видов
			All = 2,                  //Всегда
			No = 3,                   //Никогда
		}

		// Static methods 
		public static SyncClashesOptions Deserialize(Stream stream)
		{
			// Reads until the stream ends, so the stream must hold only this message.
			SyncClashesOptions instance = new SyncClashesOptions();
			Deserialize(stream, instance);
			return instance;
		}

		public static SyncClashesOptions DeserializeLengthDelimited(Stream stream)
		{
			// Expects a varint byte length before the message, in the same form the parent writes
			// for nested rows.
			SyncClashesOptions instance = new SyncClashesOptions();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SyncClashesOptions DeserializeLength(Stream stream, int length)
		{
			// Reads exactly length bytes from the current position; the caller supplies the size
			// instead of a prefix.
			SyncClashesOptions instance = new SyncClashesOptions();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SyncClashesOptions Deserialize(byte[] buffer)
		{
			SyncClashesOptions instance = new SyncClashesOptions();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SyncClashesOptions Deserialize(byte[] buffer, SyncClashesOptions instance)
		{
			// Fills the given instance, and existing rows are kept while new ones are appended. If
			// the buffer also carries rows, an already filled instance ends with more than five
			// rows, and the shape check then drops the table.
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SyncClashesOptions Deserialize(Stream stream, SyncClashesOptions instance)
		{
			// Created here so row fields can be appended. A message with no rows leaves the list
			// empty, and AfterDeserialize then sets it to null because the count is not five.
			if (instance.statusRRows == null)
				instance.statusRRows = new List<StatusRRow>();
			while (true)
			{
				// One key byte per iteration. Here -1 marks the normal end of this unbounded
				// variant.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
				{
					break;
				}
				// Fast path on a single-byte protobuf key, which is the field number times 8 plus
				// the wire type. For example, 10 is field 1 length-delimited, and 16, 24, 32, 48,
				// 56, 64, 72 and 80 are varint fields 2, 3, 4, 6, 7, 8, 9 and 10.
				switch (keyByte)
				{
					case 10:
						// Each row arrives as its own length-prefixed submessage, so rows are
						// appended in stream order and their position becomes the StatusREnum
						// index.
						instance.statusRRows.Add(StatusRRow.DeserializeLengthDelimited(stream));
						continue;
					case 16:
						instance.advanced = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.test_repeat = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.AndvacedSearchClashGroups = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.ClashBoxHeightAsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						// The varint is read as 64 bits and cast to int, which undoes the ulong
						// cast in Serialize.
						instance.ClashBoxScale = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 64:
						instance.not_close_missing = ProtocolParser.ReadBool(stream);
						continue;
					case 72:
						instance.MatchTestsByGUIDorName = ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.UpdateClashPreview = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				// Any other key is decoded fully and its value skipped. This includes multi-byte
				// keys and field numbers not listed above, such as 5.
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						// Field 0 is not a valid protobuf field number, so a zero field means the
						// reader has lost its place in the stream.
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
				}
				ProtocolParser.SkipKey(stream, key);
			}
			// Validates the table shape only after all fields are read, because rows may arrive in
			// any order relative to the scalar fields.
			instance.AfterDeserialize();
			return instance;
		}

		public static SyncClashesOptions DeserializeLengthDelimited(Stream stream, SyncClashesOptions instance)
		{
			if (instance.statusRRows == null)
				instance.statusRRows = new List<StatusRRow>();
			// The length prefix counts from the position just after it. For example, a prefix of
			// 12 whose read ends at position 40 gives a limit of 52. The stream must report
			// Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (true)
			{
				// Stops exactly at the limit. Overshooting means a field ran past the declared
				// message length.
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				// Inside a declared length, reaching the end of the stream is an error rather than
				// a normal end.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.statusRRows.Add(StatusRRow.DeserializeLengthDelimited(stream));
						continue;
					case 16:
						instance.advanced = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.test_repeat = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.AndvacedSearchClashGroups = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.ClashBoxHeightAsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.ClashBoxScale = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 64:
						instance.not_close_missing = ProtocolParser.ReadBool(stream);
						continue;
					case 72:
						instance.MatchTestsByGUIDorName = ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.UpdateClashPreview = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
				}
				ProtocolParser.SkipKey(stream, key);
			}
			instance.AfterDeserialize();
			return instance;
		}

		public static SyncClashesOptions DeserializeLength(Stream stream, int length, SyncClashesOptions instance)
		{
			if (instance.statusRRows == null)
				instance.statusRRows = new List<StatusRRow>();
			// Same bounded loop as the length-delimited variant, but the limit comes from the
			// argument instead of a prefix.
			long limit = stream.Position + length;
			while (true)
			{
				if (stream.Position >= limit)
				{
					if (stream.Position == limit)
						break;
					else
						throw new InvalidOperationException("Read past max limit");
				}
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.statusRRows.Add(StatusRRow.DeserializeLengthDelimited(stream));
						continue;
					case 16:
						instance.advanced = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.test_repeat = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.AndvacedSearchClashGroups = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.ClashBoxHeightAsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.ClashBoxScale = (int)ProtocolParser.ReadUInt64(stream);
						continue;
					case 64:
						instance.not_close_missing = ProtocolParser.ReadBool(stream);
						continue;
					case 72:
						instance.MatchTestsByGUIDorName = ProtocolParser.ReadBool(stream);
						continue;
					case 80:
						instance.UpdateClashPreview = (int)ProtocolParser.ReadUInt64(stream);
						continue;
				}
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0:
						throw new IOException("Invalid field id: 0, something went wrong in the stream");
				}
				ProtocolParser.SkipKey(stream, key);
			}
			instance.AfterDeserialize();
			return instance;
		}

		public static void Serialize(Stream stream, SyncClashesOptions instance)
		{
			instance.BeforeSerialize();
			// A null table writes no row fields. A reader turns that into an empty list and then
			// back into null.
			if (instance.statusRRows != null)
			{
				foreach (var statusRRowsItem in instance.statusRRows)
				{
					stream.WriteByte(0xa);
					// Each row is serialized to a pooled buffer first, because its length prefix
					// must precede the row bytes and is not known until the row is written.
					using (var msField = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
					{
						StatusRRow.Serialize(msField, statusRRowsItem);
						uint size = (uint)msField.Length;
						ProtocolParser.WriteUInt32(stream, size);
						msField.WriteTo(stream);
					}
				}
			}
			// Every scalar field is written each time, even when false or zero, in field-number
			// order. No field 5 is written.
			stream.WriteByte(0x10);
			ProtocolParser.WriteBool(stream, instance.advanced);
			stream.WriteByte(0x18);
			ProtocolParser.WriteBool(stream, instance.test_repeat);
			stream.WriteByte(0x20);
			ProtocolParser.WriteBool(stream, instance.AndvacedSearchClashGroups);
			stream.WriteByte(0x30);
			ProtocolParser.WriteBool(stream, instance.ClashBoxHeightAsLevel);
			stream.WriteByte(0x38);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.ClashBoxScale);
			stream.WriteByte(0x40);
			ProtocolParser.WriteBool(stream, instance.not_close_missing);
			stream.WriteByte(0x48);
			ProtocolParser.WriteBool(stream, instance.MatchTestsByGUIDorName);
			stream.WriteByte(0x50);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.UpdateClashPreview);
		}

		/// <summary>
		/// Returns the message without a length prefix, matching what Deserialize(byte[]) reads.
		/// </summary>
		public static byte[] SerializeToBytes(SyncClashesOptions instance)
		{
			using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

		public static void Save(Stream stream, SyncClashesOptionsFile optionsFile)
		{
			// Overwrites the wrapper's ident and version before writing, so callers need not set
			// them.
			optionsFile.Ident = FileIdend;
			optionsFile.VersionMajor = FileVersionMajor;
			optionsFile.VersionMinor = FileVersionMinor;
			SyncClashesOptionsFile.Serialize(stream, optionsFile);
		}

		public static SyncClashesOptionsFile Load(Stream stream)
		{
			SyncClashesOptionsFile optionsFile = SyncClashesOptionsFile.Deserialize(stream);
			if (optionsFile.Ident != FileIdend)
				throw new Exception($"Unknown File Ident: {optionsFile.Ident}");
			// An older or equal minor version is accepted. For example, a file stamped 1.0 loads,
			// while 1.1 or 2.0 throws.
			if (optionsFile.VersionMajor != FileVersionMajor || optionsFile.VersionMinor > FileVersionMinor)
				throw new Exception($"Unknown File Version: {optionsFile.VersionMajor}.{optionsFile.VersionMinor}");
			// Runs the shape check on the loaded options, so a malformed table reaches the caller
			// as null.
			optionsFile.Options.checkStatusRRows();
			return optionsFile;
		}


		public void BeforeSerialize()
		{
		}

		public void AfterDeserialize()
		{
			checkStatusRRows();
		}

		/// <summary>
		/// A table is valid only with exactly five rows, where every row has non-null N2R and R2N
		/// lists of exactly five entries. Anything else discards the whole table rather than
		/// repairing it. Entry values are not range-checked.
		/// </summary>
		private void checkStatusRRows()
		{
			if (statusRRows != null)
			{
				bool valid = true;
				// The loop body runs once; it exists so that break can leave the checks early.
				while (true)
				{
					if (statusRRows.Count != (int)StatusREnum.NUM)
					{
						valid = false;
						break;
					}
					for (int i = 0; i < (int)StatusREnum.NUM; i++)
					{
						if (statusRRows[i].N2R == null || statusRRows[i].N2R.Count != (int)StatusNEnum.Ignore)
						{
							valid = false;
							// This break leaves only the for loop. The break after that loop then
							// leaves the outer loop with valid already false.
							break;
						}
						if (statusRRows[i].R2N == null || statusRRows[i].R2N.Count != (int)StatusNEnum.Ignore)
						{
							valid = false;
							break;
						}
					}
					break;
				}
				if (!valid) statusRRows = null;
			}
		}

		/// <summary>
		/// Builds a fresh five-by-five table with every N2R entry set to StatusREnum.Ignore and
		/// every R2N entry set to StatusNEnum.Ignore. It replaces any existing table and its lists.
		/// </summary>
		private void createStatusRRows()
		{
			statusRRows = new List<StatusRRow>((int)StatusREnum.NUM);
			for (int r = 0; r < (int)StatusREnum.NUM; r++)
			{
				statusRRows.Add(new StatusRRow());
				statusRRows[r].N2R = new List<StatusREnum>((int)StatusNEnum.Ignore);
				for (int n = 0; n < (int)StatusNEnum.Ignore; n++) statusRRows[r].N2R.Add(StatusREnum.Ignore);
				statusRRows[r].R2N = new List<StatusNEnum>((int)StatusNEnum.Ignore);
				for (int n = 0; n < (int)StatusNEnum.Ignore; n++) statusRRows[r].R2N.Add(StatusNEnum.Ignore);
			}
		}

		/// <summary>
		/// Returns options with a table of Ignore entries and all other fields at their type
		/// defaults; SetDefault fills in real mappings.
		/// </summary>
		public static SyncClashesOptions Create()
		{
			SyncClashesOptions options = new SyncClashesOptions();
			options.createStatusRRows();
			return options;
		}

		/// <summary>
		/// Copies settings from other. With all false, only the table, test_repeat,
		/// not_close_missing and advanced are copied, and the remaining fields keep their values.
		/// </summary>
		public void Set(SyncClashesOptions other, bool all = true)
		{
			// statusRRows
			if (other.statusRRows != null)
			{
				// A new table is built before copying, so this instance never shares lists with
				// other. The table in other must have the full five-by-five shape, or the indexing
				// throws.
				createStatusRRows();
				for (int r = 0; r < (int)StatusREnum.NUM; r++)
				{
					for (int n2r = 0; n2r < (int)StatusNEnum.Ignore; n2r++) statusRRows[r].N2R[n2r] = other.statusRRows[r].N2R[n2r];
					for (int r2n = 0; r2n < (int)StatusNEnum.Ignore; r2n++) statusRRows[r].R2N[r2n] = other.statusRRows[r].R2N[r2n];
				}
			}
			else
			{
				statusRRows = null;
			}
			// test_repeat
			test_repeat = other.test_repeat;
			// not_close_missing
			not_close_missing = other.not_close_missing;
			// advanced
			advanced = other.advanced;
			if (all)
			{
				// AndvacedSearchClashGroups
				AndvacedSearchClashGroups = other.AndvacedSearchClashGroups;
				// UpdateClashPreview
				UpdateClashPreview = other.UpdateClashPreview;
				// ClashBoxHeightAsLevel
				ClashBoxHeightAsLevel = other.ClashBoxHeightAsLevel;
				// ClashBoxScale
				ClashBoxScale = other.ClashBoxScale;
				// MatchTestsByGUIDorName
				MatchTestsByGUIDorName = other.MatchTestsByGUIDorName;
			}
		}

		/// <summary>
		/// Copies exactly the five fields that Set skips when all is false, so Set(o, false)
		/// followed by SetAndvaced(o) gives the same result as Set(o).
		/// </summary>
		public void SetAndvaced(SyncClashesOptions other)
		{
			// AndvacedSearchClashGroups
			AndvacedSearchClashGroups = other.AndvacedSearchClashGroups;
			// UpdateClashPreview
			UpdateClashPreview = other.UpdateClashPreview;
			// ClashBoxHeightAsLevel
			ClashBoxHeightAsLevel = other.ClashBoxHeightAsLevel;
			// ClashBoxScale
			ClashBoxScale = other.ClashBoxScale;
			// MatchTestsByGUIDorName
			MatchTestsByGUIDorName = other.MatchTestsByGUIDorName;
		}

		/// <summary>
		/// Two null references are equal and one null is not. The basic fields are compared first,
		/// then the table entry by entry, and with all true the IsEqualsAndvaced fields last.
		/// </summary>
		public static bool IsEquals(SyncClashesOptions o0, SyncClashesOptions o1, bool all = true)
		{
			if (o0 == null) return o1 == null ? true : false;
			else if (o1 == null) return false;
			// test_repeat
			if (o0.test_repeat != o1.test_repeat) return false;
			// not_close_missing
			if (o0.not_close_missing != o1.not_close_missing) return false;
			// advanced
			if (o0.advanced != o1.advanced) return false;
			// statusRRows
			if (o0.statusRRows == null) return o1.statusRRows == null ? true : false;
			else if (o1.statusRRows == null) return false;
			// Both tables are indexed as five-by-five, so they must have passed the shape check.
			// Entries are compared by value, not by list identity.
			for (int r = 0; r < (int)StatusREnum.NUM; r++)
			{
				for (int n2r = 0; n2r < (int)StatusNEnum.Ignore; n2r++) if (o0.statusRRows[r].N2R[n2r] != o1.statusRRows[r].N2R[n2r]) return false;
				for (int r2n = 0; r2n < (int)StatusNEnum.Ignore; r2n++) if (o0.statusRRows[r].R2N[r2n] != o1.statusRRows[r].R2N[r2n]) return false;
			}
			if (all)
			{
				return IsEqualsAndvaced(o0, o1);
			}
			else
				return true;
		}

		/// <summary>
		/// Compares only the five fields that SetAndvaced copies.
		/// </summary>
		public static bool IsEqualsAndvaced(SyncClashesOptions o0, SyncClashesOptions o1)
		{
			if (o0 == null) return o1 == null ? true : false;
			else if (o1 == null) return false;
			// AndvacedSearchClashGroups
			if (o0.AndvacedSearchClashGroups != o1.AndvacedSearchClashGroups) return false;
			// UpdateClashPreview
			if (o0.UpdateClashPreview != o1.UpdateClashPreview) return false;
			// ClashBoxHeightAsLevel
			if (o0.ClashBoxHeightAsLevel != o1.ClashBoxHeightAsLevel) return false;
			// ClashBoxScale
			if (o0.ClashBoxScale != o1.ClashBoxScale) return false;
			// MatchTestsByGUIDorName
			if (o0.MatchTestsByGUIDorName != o1.MatchTestsByGUIDorName) return false;
			return true;
		}

		/// <summary>
		/// Only the upper bounds are checked: r must be below NUM and n below Ignore, so passing
		/// Ignore or NUM as n is out of range. A null table makes every pair invalid.
		/// </summary>
		private bool isValid(StatusREnum r, StatusNEnum n) { return statusRRows == null ? false : r < StatusREnum.NUM && n < StatusNEnum.Ignore; }

		//Public
		public StatusREnum GetN2R(StatusREnum r, StatusNEnum n) { return isValid(r, n) ? statusRRows[(int)r].N2R[(int)n] : StatusREnum.Ignore; }
		/// <summary>
		/// An out-of-range pair or a missing table returns Ignore instead of throwing.
		/// </summary>
		public StatusNEnum GetR2N(StatusREnum r, StatusNEnum n) { return isValid(r, n) ? statusRRows[(int)r].R2N[(int)n] : StatusNEnum.Ignore; }
		/// <summary>
		/// The setters silently ignore invalid pairs and a null table, so calling them before
		/// Create or SetDefault has no effect.
		/// </summary>
		public void SetN2R(StatusREnum r, StatusNEnum n, StatusREnum val) { if (!isValid(r, n)) return; statusRRows[(int)r].N2R[(int)n] = val; }
		public void SetR2N(StatusREnum r, StatusNEnum n, StatusNEnum val) { if (!isValid(r, n)) return; statusRRows[(int)r].R2N[(int)n] = val; }

		/// <summary>
		/// Rebuilds the table, writes a base mapping, then lets TranslateSimpleToAdvanced overwrite
		/// much of it. With all false, the advanced fields are left untouched.
		/// </summary>
		public void SetDefault(bool all = true)
		{
			createStatusRRows();

			// Several of these entries are replaced later by TranslateSimpleToAdvanced. For
			// example, the Ignore row's APPROVED entry is set to Closed here but ends as Ignore.
			SetN2R(StatusREnum.Ignore, StatusNEnum.NEW, StatusREnum.Open);
			SetN2R(StatusREnum.Ignore, StatusNEnum.ACTIVE, StatusREnum.Open);
			SetN2R(StatusREnum.Ignore, StatusNEnum.REVIEWED, StatusREnum.InProgress);
			SetN2R(StatusREnum.Ignore, StatusNEnum.APPROVED, StatusREnum.Closed);
			SetN2R(StatusREnum.Ignore, StatusNEnum.RESOLVED, StatusREnum.Closed);

			SetN2R(StatusREnum.Open, StatusNEnum.NEW, StatusREnum.Open);
			SetN2R(StatusREnum.Open, StatusNEnum.ACTIVE, StatusREnum.Open);
			SetN2R(StatusREnum.Open, StatusNEnum.REVIEWED, StatusREnum.InProgress);
			SetN2R(StatusREnum.Open, StatusNEnum.APPROVED, StatusREnum.Closed);
			SetN2R(StatusREnum.Open, StatusNEnum.RESOLVED, StatusREnum.Closed);
			SetR2N(StatusREnum.Open, StatusNEnum.NEW, StatusNEnum.ACTIVE);
			SetR2N(StatusREnum.Open, StatusNEnum.ACTIVE, StatusNEnum.ACTIVE);
			SetR2N(StatusREnum.Open, StatusNEnum.REVIEWED, StatusNEnum.ACTIVE);
			SetR2N(StatusREnum.Open, StatusNEnum.APPROVED, StatusNEnum.ACTIVE);
			SetR2N(StatusREnum.Open, StatusNEnum.RESOLVED, StatusNEnum.ACTIVE);

			SetN2R(StatusREnum.InProgress, StatusNEnum.NEW, StatusREnum.Open);
			SetN2R(StatusREnum.InProgress, StatusNEnum.ACTIVE, StatusREnum.Open);
			SetN2R(StatusREnum.InProgress, StatusNEnum.REVIEWED, StatusREnum.InProgress);
			SetN2R(StatusREnum.InProgress, StatusNEnum.APPROVED, StatusREnum.Closed);
			SetN2R(StatusREnum.InProgress, StatusNEnum.RESOLVED, StatusREnum.Closed);

			SetR2N(StatusREnum.InProgress, StatusNEnum.NEW, StatusNEnum.REVIEWED);
			SetR2N(StatusREnum.InProgress, StatusNEnum.ACTIVE, StatusNEnum.REVIEWED);
			SetR2N(StatusREnum.InProgress, StatusNEnum.REVIEWED, StatusNEnum.REVIEWED);
			SetR2N(StatusREnum.InProgress, StatusNEnum.APPROVED, StatusNEnum.REVIEWED);
			SetR2N(StatusREnum.InProgress, StatusNEnum.RESOLVED, StatusNEnum.REVIEWED);

			SetN2R(StatusREnum.Solved, StatusNEnum.NEW, StatusREnum.Open);
			SetN2R(StatusREnum.Solved, StatusNEnum.ACTIVE, StatusREnum.Open);
			SetN2R(StatusREnum.Solved, StatusNEnum.REVIEWED, StatusREnum.InProgress);
			SetN2R(StatusREnum.Solved, StatusNEnum.APPROVED, StatusREnum.Closed);
			SetN2R(StatusREnum.Solved, StatusNEnum.RESOLVED, StatusREnum.Closed);

			SetR2N(StatusREnum.Solved, StatusNEnum.NEW, StatusNEnum.NEW);
			SetR2N(StatusREnum.Solved, StatusNEnum.ACTIVE, StatusNEnum.NEW);
			SetR2N(StatusREnum.Solved, StatusNEnum.REVIEWED, StatusNEnum.NEW);
			SetR2N(StatusREnum.Solved, StatusNEnum.APPROVED, StatusNEnum.NEW);
			SetR2N(StatusREnum.Solved, StatusNEnum.RESOLVED, StatusNEnum.NEW);

			SetN2R(StatusREnum.Closed, StatusNEnum.NEW, StatusREnum.Open);
			SetN2R(StatusREnum.Closed, StatusNEnum.ACTIVE, StatusREnum.Open);
			SetN2R(StatusREnum.Closed, StatusNEnum.REVIEWED, StatusREnum.InProgress);
			SetN2R(StatusREnum.Closed, StatusNEnum.APPROVED, StatusREnum.Closed);
			SetN2R(StatusREnum.Closed, StatusNEnum.RESOLVED, StatusREnum.Closed);

			SetR2N(StatusREnum.Closed, StatusNEnum.NEW, StatusNEnum.APPROVED);
			SetR2N(StatusREnum.Closed, StatusNEnum.ACTIVE, StatusNEnum.APPROVED);
			SetR2N(StatusREnum.Closed, StatusNEnum.REVIEWED, StatusNEnum.APPROVED);
			SetR2N(StatusREnum.Closed, StatusNEnum.APPROVED, StatusNEnum.APPROVED);
			// TranslateSimpleToAdvanced sets this same value again after spreading the Closed row.
			SetR2N(StatusREnum.Closed, StatusNEnum.RESOLVED, StatusNEnum.Ignore);

			test_repeat = true;
			not_close_missing = false;

			// Must run after the entries above, because it reads the Open row's N2R values and
			// each row's R2N ACTIVE entry as its sources.
			TranslateSimpleToAdvanced();

			if (all) SetDefaultAdvanced();
		}

		public void SetDefaultAdvanced()
		{
			AndvacedSearchClashGroups = true; //Поиск групп смежных клашей
			UpdateClashPreview = (int)SyncClashesOptions.UpdateClashPreviewEnum.IfClashChanged; //Обновлять предварительные снимки клашей
			ClashBoxHeightAsLevel = false; //Высота клаша равна основному уровню
			ClashBoxScale = 100; //Увеличить масштаб и снимок экрана на
			MatchTestsByGUIDorName = false; //Соответствие Тестов по GUID и по Имени
		}

		/// <summary>
		/// Derives the full table from a few source entries. First the Open row's N2R values spread
		/// to every row, then Closed results in the Ignore row become Ignore. Next each row's R2N
		/// ACTIVE value spreads across that row, and fixed RESOLVED and Ignore-row entries are
		/// applied last. On a null table every get returns Ignore and every set is dropped.
		/// </summary>
		public void TranslateSimpleToAdvanced()
		{
			// Covers only the NEW, ACTIVE, APPROVED and REVIEWED columns; RESOLVED is set
			// separately below. With defaults, Open maps APPROVED to Closed, so every row's
			// APPROVED entry becomes Closed.
			for (int i = 0; i <= (int)StatusNEnum.REVIEWED; i++)
			{
				if (i == (int)StatusNEnum.RESOLVED) continue;
				StatusREnum value = GetN2R(StatusREnum.Open, (StatusNEnum)i);
				for (int j = 0; j <= (int)StatusREnum.Ignore; j++)
				{
					SetN2R((StatusREnum)j, (StatusNEnum)i, value);
				}
			}

			// Must follow the spread above. For example, the Ignore row's APPROVED entry goes from
			// Closed to Ignore, while APPROVED in the other rows stays Closed.
			for (int i = 0; i <= (int)StatusNEnum.REVIEWED; i++)
			{
				if (i == (int)StatusNEnum.RESOLVED) continue;
				StatusREnum newValue = GetN2R(StatusREnum.Ignore, (StatusNEnum)i);
				if (newValue == StatusREnum.Closed) SetN2R(StatusREnum.Ignore, (StatusNEnum)i, StatusREnum.Ignore);
			}

			// Covers rows Open to Closed; the Ignore row is set explicitly afterwards. With
			// defaults, the Closed row's ACTIVE value APPROVED fills all five columns, and its
			// RESOLVED column is then reset to Ignore below.
			for (int i = 0; i < (int)StatusREnum.Ignore; i++)
			{
				StatusNEnum n2r = GetR2N((StatusREnum)i, StatusNEnum.ACTIVE);
				for (int j = 0; j <= (int)StatusNEnum.REVIEWED; j++)
				{
					SetR2N((StatusREnum)i, (StatusNEnum)j, n2r);
				}
			}
			// The Closed row's N2R RESOLVED entry is not set here, so it keeps whatever the table
			// already held.
			SetN2R(StatusREnum.Ignore, StatusNEnum.RESOLVED, StatusREnum.Ignore);
			SetN2R(StatusREnum.Open, StatusNEnum.RESOLVED, StatusREnum.Closed);
			SetN2R(StatusREnum.InProgress, StatusNEnum.RESOLVED, StatusREnum.Closed);
			SetN2R(StatusREnum.Solved, StatusNEnum.RESOLVED, StatusREnum.Closed);

			SetR2N(StatusREnum.Closed, StatusNEnum.RESOLVED, StatusNEnum.Ignore);
			// Every R2N entry in the Ignore row ends as Ignore, whatever the earlier steps wrote.
			SetR2N(StatusREnum.Ignore, StatusNEnum.NEW, StatusNEnum.Ignore);
			SetR2N(StatusREnum.Ignore, StatusNEnum.ACTIVE, StatusNEnum.Ignore);
			SetR2N(StatusREnum.Ignore, StatusNEnum.REVIEWED, StatusNEnum.Ignore);
			SetR2N(StatusREnum.Ignore, StatusNEnum.APPROVED, StatusNEnum.Ignore);
			SetR2N(StatusREnum.Ignore, StatusNEnum.RESOLVED, StatusNEnum.Ignore);
		}

		//
		// Nested Message Classes implementing Child
		//
		public class StatusRRow
		{
			/// <summary>
			/// One StatusREnum per StatusNEnum column, with five entries when valid. The list index
			/// is the StatusNEnum value.
			/// </summary>
			public List<StatusREnum> N2R { get; set; }
			/// <summary>
			/// Same length and indexing as N2R, but holding StatusNEnum values.
			/// </summary>
			public List<StatusNEnum> R2N { get; set; }

			// Static methods 
			public static StatusRRow Deserialize(Stream stream)
			{
				StatusRRow instance = new StatusRRow();
				Deserialize(stream, instance);
				return instance;
			}

			public static StatusRRow DeserializeLengthDelimited(Stream stream)
			{
				StatusRRow instance = new StatusRRow();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static StatusRRow DeserializeLength(Stream stream, int length)
			{
				StatusRRow instance = new StatusRRow();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static StatusRRow Deserialize(byte[] buffer)
			{
				StatusRRow instance = new StatusRRow();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static StatusRRow Deserialize(byte[] buffer, StatusRRow instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static StatusRRow Deserialize(Stream stream, StatusRRow instance)
			{
				// Lists are created if absent and entries are appended, so values already present
				// stay at the front and shift the indexes of new ones.
				if (instance.N2R == null)
					instance.N2R = new List<StatusREnum>();
				if (instance.R2N == null)
					instance.R2N = new List<StatusNEnum>();
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
					{
						break;
					}
					switch (keyByte)
					{
						// Key 8 is field 1 as a varint and key 16 is field 2 as a varint. Each
						// repeated element arrives with its own key, in list order.
						case 8:
							// The varint is cast straight to the enum; the parent checks only the
							// list lengths later.
							instance.N2R.Add((StatusREnum)ProtocolParser.ReadUInt64(stream));
							continue;
						case 16:
							instance.R2N.Add((StatusNEnum)ProtocolParser.ReadUInt64(stream));
							continue;
					}
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
				}
				return instance;
			}

			public static StatusRRow DeserializeLengthDelimited(Stream stream, StatusRRow instance)
			{
				if (instance.N2R == null)
					instance.N2R = new List<StatusREnum>();
				if (instance.R2N == null)
					instance.R2N = new List<StatusNEnum>();
				// Nested rows from the parent are read here, and the prefix gives this row's byte
				// length.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.N2R.Add((StatusREnum)ProtocolParser.ReadUInt64(stream));
							continue;
						case 16:
							instance.R2N.Add((StatusNEnum)ProtocolParser.ReadUInt64(stream));
							continue;
					}
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
				}

				return instance;
			}

			public static StatusRRow DeserializeLength(Stream stream, int length, StatusRRow instance)
			{
				if (instance.N2R == null)
					instance.N2R = new List<StatusREnum>();
				if (instance.R2N == null)
					instance.R2N = new List<StatusNEnum>();
				// Same bounded loop as above, with the limit taken from the argument.
				long limit = stream.Position + length;
				while (true)
				{
					if (stream.Position >= limit)
					{
						if (stream.Position == limit)
							break;
						else
							throw new InvalidOperationException("Read past max limit");
					}
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();
					switch (keyByte)
					{
						case 8:
							instance.N2R.Add((StatusREnum)ProtocolParser.ReadUInt64(stream));
							continue;
						case 16:
							instance.R2N.Add((StatusNEnum)ProtocolParser.ReadUInt64(stream));
							continue;
					}
					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0:
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
					}
					ProtocolParser.SkipKey(stream, key);
				}

				return instance;
			}

			public static void Serialize(Stream stream, StatusRRow instance)
			{
				// Writes each entry with its own tag and varint, unpacked, so N2R and R2N entries
				// can be read back in list order. The parent reads this row through
				// DeserializeLengthDelimited.
				if (instance.N2R != null)
				{
					foreach (var nItem in instance.N2R)
					{
						stream.WriteByte(0x8);
						ProtocolParser.WriteUInt64(stream, (ulong)nItem);
					}
				}
				if (instance.R2N != null)
				{
					foreach (var rItem in instance.R2N)
					{
						stream.WriteByte(0x10);
						ProtocolParser.WriteUInt64(stream, (ulong)rItem);
					}
				}
			}

			public static byte[] SerializeToBytes(StatusRRow instance)
			{
				// Returns the row bytes without the length prefix the parent adds.
				using (var ms = ProtocolParser.RecyclableMemoryStreamManager.GetStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

		}
	}
} // end namespace vim
