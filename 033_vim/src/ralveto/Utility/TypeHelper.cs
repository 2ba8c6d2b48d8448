/*
 * Reflection helpers that check whether a type implements an interface, set a property or a
 * non-public static field by name, wrap one item in a list, and find a type by its full name
 * across loaded assemblies. SetProperty and SetStaticFieldValue do nothing when the named member
 * is not found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ralveto.Utility
{
	public static class TypeHelper
	{
		public static bool HasImplemented<T>(this Type checkingType)
		{
			var interfaces = checkingType.GetInterfaces();
			return interfaces.Any(i => i == typeof(T));
		}

		public static void SetProperty(this object instance, string propertyName, object propertyValue)
		{
			var propInfo = instance.GetType().GetProperty(propertyName);
			propInfo?.SetValue(instance, propertyValue);
		}		
		
		public static List<T> AsList<T>(this T item)
		{
			return new List<T>() { item };
		}
		
		public static T GetStaticFieldValue<T>(this Type type, string fieldName)
		{
			// Only non-public static fields are searched, so a public field of that name is not
			// found.
			var field = type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Static);
			return (T) field?.GetValue(null);
		}

		public static void SetStaticFieldValue(this Type type, string fieldName, object value)
		{
			var field = type.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Static);
			field?.SetValue(null, value);
		}

		private static readonly Dictionary<string, Type> CachedTypeFullNames = new Dictionary<string, Type>();

		public static Type FindCustomType(string typeFullName)
		{
			if (CachedTypeFullNames.TryGetValue(typeFullName, out var type))
				return type;

			// Assemblies whose full name begins with System or Microsoft, ignoring case, are
			// skipped. The first matching type in assembly order wins.
			var result = AppDomain.CurrentDomain.GetAssemblies()
				.Where(x => !x.FullName.StartsWith("System", StringComparison.OrdinalIgnoreCase))
				.Where(x => !x.FullName.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase))
				.SelectMany(assembly => assembly.GetTypes())
				.FirstOrDefault(type => type.FullName == typeFullName);

			// Only hits are cached, so an unknown name rescans every assembly on each call.
			if (result == null)
				return null;

			CachedTypeFullNames[typeFullName] = result;
			return result;
		}
	}
}
