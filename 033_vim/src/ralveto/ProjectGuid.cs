/*
 * Accepts a GUID only as 32 hex digits without hyphens ("N" format).
 */
using System;

namespace ralveto
{

	public static class ProjectGuid
	{
		/// <summary>Project GUID parser</summary>
		public static bool TryParse(string guidStr, out Guid guid) => Guid.TryParseExact(guidStr, "N", out guid);
	}
}
