/*
 * Stores bools, enums and floats in Unity PlayerPrefs using only the int slot. Bools are stored as
 * 1 or 0, enums as their int value, and floats as their raw 32-bit pattern.
 */
using System;
using UnityEngine;

namespace Common
{
	public static class PlayerPrefsHelper
	{
		public static void SaveBool(string key, bool value)
		{
			PlayerPrefs.SetInt(key, value ? 1 : 0);
		}

		public static bool LoadBool(string key, bool defaultValue)
		{
			// Only a stored 1 reads as true; any other int, for example 2, reads as false.
			return PlayerPrefs.GetInt(key, defaultValue ? 1 : 0) == 1;
		}

		public static void SaveEnum<TEnum>(string key, TEnum tEnum) where TEnum : Enum
		{
			PlayerPrefs.SetInt(key, Convert.ToInt32(tEnum));
		}

		public static T LoadEnum<T>(string key, T defaultValue) where T : Enum
		{
			T IntToEnum(int value)
			{
				return (T) Enum.ToObject(typeof(T), value);
			}

			return IntToEnum(PlayerPrefs.GetInt(key, Convert.ToInt32(defaultValue)));
		}

		public static void SaveFloatAsInt(string key, float floatValue)
		{
			// The float bits are reinterpreted as an int, so 1.0f is stored as 1065353216 and
			// reads back exactly.
			var intValue = BitConverter.ToInt32(BitConverter.GetBytes(floatValue), 0);
			PlayerPrefs.SetInt(key, intValue);
		}

		public static float LoadIntAsFloat(string key)
		{
			// A missing key gives GetInt's default of 0, which decodes to 0f.
			return BitConverter.ToSingle(BitConverter.GetBytes(UnityEngine.PlayerPrefs.GetInt(key)), 0);
		}
	}
}
