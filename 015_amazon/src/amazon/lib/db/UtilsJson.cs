/*
 * Converts location byte arrays to and from Base64 text; null passes through both ways, and text
 * that fails to decode is logged and returned as null.
 */
using System;
using System.Text.Json;

namespace amazon.lib.db;

public static class UtilsJson
{
	public static string? LocationToString(byte[]? location)
	{
		if (location == null)
		{
			return null;
		}
		return Convert.ToBase64String(location);
	}

	public static byte[]? LocationToBytes(string? location)
	{
		if (location == null)
		{
			return null;
		}
		try
		{
			return Convert.FromBase64String(location);
		}
		catch (Exception ex)
		{
			Log.Write(ex.ToString());
			// Callers cannot tell a bad string from a null one.
			return null;
		}
	}
}
