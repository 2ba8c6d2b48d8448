/*
 * Converts Guid to and from 16-byte arrays and JSON strings, with Guid.Empty meaning absent, and
 * compares string lists without regard to order.
 */
using System;
using System.Collections.Generic;

namespace Evvirel.Clashes
{
	public static class Utils
	{
		public static byte[] toBytes(Guid GUID)
		{
			if (GUID != Guid.Empty)
				return GUID.ToByteArray();
			return null;
		}

		public static Guid fromBytes(byte[] guid)
		{
			if (guid == null || guid.Length != 16)
				return Guid.Empty;

			return new Guid(guid);
		}

		/// <summary>
		/// Null JSON or an empty string gives Guid.Empty; any other text goes to Guid.Parse, which
		/// throws when it is not a GUID.
		/// </summary>
		public static Guid fromJson(LitJson.JsonData json)
		{
			if (json == null)
				return Guid.Empty;

			var str = json.GetString();
			if (string.IsNullOrEmpty(str))
				return Guid.Empty;

			return Guid.Parse(str);
		}

		/// <summary>
		/// Null and empty lists count as equal. Otherwise the counts must match and every l1 item
		/// must be in a set built from l0, so repeats are not counted: [a, a, b] equals [a, b, b].
		/// </summary>
		public static bool IsEquals(List<string> l0, List<string> l1, bool isIgnoreCase)
		{
			if (l0 == l1)
				return true;
			if (l0 == null || l0.Count == 0)
			{
				if (l1 == null || l1.Count == 0)
					return true;
				else
					return false;
			}
			if (l1 == null || l1.Count == 0)
				return false;

			if (l0.Count != l1.Count)
				return false;

			var l0Hs = new HashSet<string>(l0,
				isIgnoreCase ? StringComparer.InvariantCultureIgnoreCase : StringComparer.Ordinal);

			foreach (var s1 in l1)
			{
				if (!l0Hs.Contains(s1))
					return false;
			}

			return true;
		}
	}
}
