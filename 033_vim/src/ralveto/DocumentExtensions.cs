/*
 * Stores a document's description as an entry under one fixed key in its description list, and
 * reads it back. It also builds display names from the last path element plus that description,
 * and for sheets adds the revision in brackets. Setting a description creates any missing
 * containers, then overwrites or appends the entry before saving.
 */
using System.Collections.Generic;
using vim;

namespace ralveto
{
	/// <summary>Extension methods for Project.Document.</summary>
	public static class DocumentExtensions
	{
		/// <summary>
		/// Shared key that SetDescription writes and GetDescription looks up.
		/// </summary>
		static string descKey = "descriptionTitle";

		public static void SetDescription(this Project.Document doc, string desc)
		{
			if (doc.desc == null)
				doc.desc = new ObjectDescripData();

			if (doc.desc.descriptions == null)
				doc.desc.descriptions = new List<EntryStringString>();

			// FindIndex returns -1 when no entry has the key, so a new entry is appended;
			// otherwise the existing one is overwritten.
			var idx = doc.desc.descriptions.FindIndex(d => d.key == descKey);
			if (idx >= 0)
				doc.desc.descriptions[idx].value = desc;
			else
			{
				var e = new EntryStringString() { key = descKey, value = desc };
				doc.desc.descriptions.Add(e);
			}

			// Changes are saved only when the document reports itself changed.
			if (doc.IsChanged())
				doc.SaveChanges();
		}

		/// <summary>Return document name and description for sheets.</summary>
		public static string GetFullName(this Project.Document doc)
		{
			var name = doc.Name();
			var desc = doc.GetDescription();

			// For example, name "A-101" and description "Plan" give "A-101 - Plan".
			if (!string.IsNullOrEmpty(desc))
				name += " - " + desc;

			return name;
		}

		/// <summary>Return sheet name and description for sheets. Sheet and revision.</summary>
		public static string GetFullNameWithRevision(this Project.Sheet sheet)
		{
			var name = sheet.GetFullName();
			// With no inner sheet there is no revision to append.
			if (sheet.sheet == null) return name;

			var rev = sheet.sheet.GetRevision();
			if (!string.IsNullOrEmpty(rev))
				name += " [" + rev + "]";

			return name;
		}

		public static string Name(this Project.Document doc)
		{
			// A null or empty path yields an empty name.
			if (doc.path == null || doc.path.Count == 0) return string.Empty;
			return doc.path[doc.path.Count - 1];
		}

		public static string GetDescription(this Project.Document doc)
		{
			if (doc.desc == null || doc.desc.descriptions == null)
				return string.Empty;

			var idx = doc.desc.descriptions.FindIndex(d => d.key == descKey);
			if (idx >= 0)
				return doc.desc.descriptions[idx].value;

			return string.Empty;
		}

		public static string GetDescription(this Project.Sheet sheet, string key)
		{
			var descDict = sheet?.GetDescriptions();
			// A null sheet, null dictionary or absent key all give an empty string.
			if (descDict == null) return string.Empty;

			var desc = string.Empty;
			if (!descDict.TryGetValue(key, out desc))
				return string.Empty;

			return desc;
		}
	}

}
