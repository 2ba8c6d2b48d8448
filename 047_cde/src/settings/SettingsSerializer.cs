/*
 * Copies the members of a settings object to and from Unity PlayerPrefs by reflection. Save and
 * Load get T's members and a key for each from TypeHelperShared; SetPref and GetPref then convert
 * by member type. Floats go through PlayerPrefsHelper as ints, bools are stored as 1 or 0, enums
 * as ints, and strings as strings. Evented-property wrappers are handled by their one generic
 * argument. Failures are logged per member, so one bad member does not stop the others.
 */
using System;
using System.Reflection;
using aux;
using Common;
using UnityEngine;

namespace settings
{
    public static class SettingsSerializer
    {
        /// <summary>
        /// A type that matches no branch falls through, and nothing is written or logged.
        /// </summary>
        private static void SetPref(string key, Type type, object value)
        {
            if (type == typeof(float))
                PlayerPrefsHelper.SaveFloatAsInt(key, (float) value);
            else if (type == typeof(int))
                PlayerPrefs.SetInt(key, (int) value);
            else if (type == typeof(string))
                PlayerPrefs.SetString(key, value as string);
            else if (type == typeof(bool))
                PlayerPrefs.SetInt(key, (bool) value ? 1 : 0);
            else if (type.IsEnum)
                PlayerPrefs.SetInt(key, (int) value);
            else if (TypeHelperShared.IsEventedProperty(type))
            {
                // A cast to IEventedProperty<X> throws if the value does not implement it. The
                // exception is logged and nothing is stored under this key.
                try
                {
                    var secondType = type.GetGenericArguments()[0];
                    if (secondType == typeof(float))
                        PlayerPrefsHelper.SaveFloatAsInt(key, ((IEventedProperty<float>) value).Value);
                    else if (secondType == typeof(int))
                        PlayerPrefs.SetInt(key, ((IEventedProperty<int>) value).Value);
                    else if (secondType == typeof(string))
                        PlayerPrefs.SetString(key, ((IEventedProperty<string>) value).Value);
                    else if (secondType == typeof(bool))
                        PlayerPrefs.SetInt(key, ((IEventedProperty<bool>) value).Value ? 1 : 0);
                    else if (secondType.IsEnum)
                    {
                        // For an enum argument, the Value getter is found by reflection using the
                        // enum as its return type. The boxed enum is then unboxed directly to int.
                        var prop = type.GetProperty("Value", secondType);
                        var val = prop.GetValue(value, null);
                        PlayerPrefs.SetInt(key, (int) val);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Returns null when the key is missing or the type is unsupported, and Load then leaves
        /// that member untouched. The HasKey check comes first so PlayerPrefs defaults never
        /// overwrite existing values.
        /// </summary>
        private static object GetPref(string key, Type type)
        {
            if (!PlayerPrefs.HasKey(key))
                return null;
            if (type == typeof(float))
                return PlayerPrefsHelper.LoadIntAsFloat(key);
            if (type == typeof(int))
                return PlayerPrefs.GetInt(key);
            if (type == typeof(string))
                return PlayerPrefs.GetString(key);
            // Any stored int other than 1 reads back as false, for example 0 or 2.
            if (type == typeof(bool))
                return PlayerPrefs.GetInt(key) == 1;
            // Returns a boxed int, not a value of the enum type.
            if (type.IsEnum)
                return PlayerPrefs.GetInt(key);
            // A wrapper recurses on its single generic argument, so an evented float is read
            // exactly like a plain float.
            if (TypeHelperShared.IsEventedProperty(type))
            {
                var genTypes = type.GetGenericArguments();
                if (genTypes == null || genTypes.Length != 1)
                    return null;
                return GetPref(key, genTypes[0]);
            }

            return null;
        }

        /// <summary>
        /// Members are taken from typeof(T), not from the runtime type. Members that only a derived
        /// instance declares are therefore never saved.
        /// </summary>
        public static void Save<T>(T instance)
        {
            try
            {
                var members = TypeHelperShared.GetMembers(typeof(T), true);
                foreach (var member in members)
                {
                    try
                    {
                        var key = TypeHelperShared.GetPlayerPrefKey(member);
                        var value = TypeHelperShared.GetFieldValue(member, instance);
                        SetPref(key, TypeHelperShared.GetFieldType(member), value);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Returns false only when getting the member list fails. If individual members fail, they
        /// are logged and the result is still true.
        /// </summary>
        public static bool Load<T>(T instance)
        {
            try
            {
                var members = TypeHelperShared.GetMembers(typeof(T), true);
                foreach (var member in members)
                {
                    try
                    {
                        var key = TypeHelperShared.GetPlayerPrefKey(member);
                        var type = TypeHelperShared.GetFieldType(member);
                        var value = GetPref(key, type);
                        // With no stored value, the member keeps whatever it held before loading.
                        if (value == null)
                            continue;
                        var info = (MemberInfo) member;
                        // For a wrapper, the existing wrapper object is read from the member and
                        // only its public Value property is set. The wrapper itself is not
                        // replaced.
                        if (TypeHelperShared.IsEventedProperty(type))
                        {
                            var property =
                                type.GetProperty("Value",
                                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.SetProperty);
                            var theObject = TypeHelperShared.GetFieldValue(member, instance);
                            info = property;
                            TypeHelperShared.SetFieldValue(info, theObject, value);
                        }
                        else
                            TypeHelperShared.SetFieldValue(info, instance, value);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
                
                LogAfterAppStarts.Log(instance.ToString());
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }

            return true;
        }
    }
}
