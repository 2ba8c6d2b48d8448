// Written from its callers: the reflection helpers the settings serializer and the options dump use,
// and small helpers of the stamps, issue filter and export callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using settings;
using UnityEngine;

namespace aux
{
    public static partial class TypeHelperShared
    {
        // The public instance fields and properties of the type; with onlySerializable those marked
        // [NonSerializedProperty] are left out.
        public static List<MemberInfo> GetMembers(Type type, bool onlySerializable)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public;
            return type.GetFields(flags).Cast<MemberInfo>()
                .Concat(type.GetProperties(flags).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
                .Where(m => !onlySerializable || !m.IsDefined(typeof(NonSerializedPropertyAttribute), true))
                .ToList();
        }

        // The key a member is stored under: its [PlayerPrefsKey], else its name.
        public static string GetPlayerPrefKey(MemberInfo member)
        {
            var attr = (PlayerPrefsKeyAttribute) member.GetCustomAttribute(typeof(PlayerPrefsKeyAttribute), true);
            return attr != null ? attr.Key : member.Name;
        }

        public static object GetFieldValue(MemberInfo member, object instance) =>
            member is FieldInfo f ? f.GetValue(instance) : ((PropertyInfo) member).GetValue(instance, null);

        public static void SetFieldValue(MemberInfo member, object instance, object value)
        {
            if (member is FieldInfo f)
                f.SetValue(instance, value);
            else
                ((PropertyInfo) member).SetValue(instance, value, null);
        }

        public static Type GetFieldType(MemberInfo member) =>
            member is FieldInfo f ? f.FieldType : ((PropertyInfo) member).PropertyType;

        // A generic wrapper implementing IEventedProperty<T>.
        public static bool IsEventedProperty(Type type) =>
            type.IsGenericType && type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEventedProperty<>));

        // Fills target with source's items, keeping the target instance; true when its contents changed.
        public static bool ReplaceHashSetInPlace<T>(HashSet<T> target, HashSet<T> source)
        {
            if (source == null ? target.Count == 0 : target.SetEquals(source))
                return false;
            target.Clear();
            if (source != null)
                target.UnionWith(source);
            return true;
        }

        // Scales size so its larger side is squareSize; scale is the factor used.
        public static Vector2 FitToSquare(Vector2 size, float squareSize, out float scale)
        {
            scale = squareSize / Mathf.Max(size.x, size.y);
            return size * scale;
        }

        // The current local time as a name a folder may take.
        public static string ConvertNowToFolderName() => DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        // Packs the colour as one int with alpha in the high byte and blue in the low one, so its
        // bytes in memory read B, G, R, A.
        public static int ToIntBGRA(this Color color)
        {
            Color32 c = color;
            return c.a << 24 | c.r << 16 | c.g << 8 | c.b;
        }

        public static bool IsEquals(ref Color32 a, ref Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;

        public static int FindIndex<T>(this IReadOnlyList<T> list, Func<T, bool> match)
        {
            for (int i = 0; i < list.Count; i++)
                if (match(list[i]))
                    return i;
            return -1;
        }

        public static int IndexOf<T>(IReadOnlyList<T> list, T item) => ReadOnlyListExtensions.IndexOf(list, item);

        // The public instance properties of the object's type.
        public static PropertyInfo[] GetProperties(object obj) => obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);

        public static string AllNames<T>(IEnumerable<T> items, Func<T, string> name) => string.Join(", ", items.Select(name));

        // Versions are dot-separated numbers, compared part by part; a missing part counts as 0.
        public static int CompareVersions(string a, string b)
        {
            var pa = a.Split('.');
            var pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length && int.TryParse(pa[i], out var xi) ? xi : 0;
                int y = i < pb.Length && int.TryParse(pb[i], out var yi) ? yi : 0;
                if (x != y)
                    return x.CompareTo(y);
            }
            return 0;
        }

        public static bool IsVersionBigger(string a, string b) => CompareVersions(a, b) > 0;

        public static bool IsVersionBiggerOrEqual(string a, string b) => CompareVersions(a, b) >= 0;

        public static string GetXZeroesString(int count) => new string('0', count);

        // As many zeroes as count has digits, to pad numbers up to count to one width.
        public static string GetZeroesStringForCount(int count) => GetXZeroesString(Math.Max(1, count).ToString().Length);

        // string.Format called on its format string.
        public static string Form(this string format, params object[] args) => string.Format(format, args);
    }
}
