using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using static ralveto.Utils;
using static ralveto.Utils.GlobalConfig;

namespace Scheduler.Library.Extensions;

/// <summary>
/// Reports which public fields and properties of the live settings differ from a freshly created
/// default instance, walking nested objects and comparing collections element by element.
/// </summary>
public static class GlobalSettingsHelper
{
    /// <summary>
    /// This method returns the full path to the <code>global_settings.txt</code>
    /// </summary>
    /// <returns>
    /// Returns the complete path to the file without checking if it exists.
    /// </returns>
    public static string GetConfigFilePath() => Path.Combine(GlobalConfig.WorkingFolder, "global_settings.txt");

    /// <summary>
    /// This method calculates the difference between the current settings and default settings and returns them
    /// in a preformatted string suitable for the logs.
    /// </summary>
    public static string GetChangesMessageString()
    {
        var changes = GetChanges().ToList();
        // No changes yields an empty string rather than a header with no lines, so callers can
        // skip logging.
        if (!changes.Any())
        {
            return string.Empty;
        }

        var sb = new StringBuilder();

        var filePath = GetConfigFilePath();
        var header = string.Format(PellaTia.Resources.Scheduler_GlobalSettings_SettingsModifiedMessage, filePath);
        sb.AppendLine(header);
        sb.AppendLine();

        var linePattern = PellaTia.Resources.Scheduler_GlobalSettings_CurrentAndDefaultValues;
        var linesToAppend = changes.Select(change => string.Format(linePattern, change.PropertyName, change.ActualValue, change.DefaultValue));

        foreach (var lineToAppend in linesToAppend)
        {
            sb.AppendLine(lineToAppend);
        }

        // AppendLine ends every line with a newline, so the last one is trimmed; with "\r\n"
        // endings a trailing '\r' stays because only '\n' is removed.
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>
    /// This method gets the difference between the current and default settings
    /// </summary>
    public static IEnumerable<ConfigFileChange> GetChanges()
    {
        var defaultSettings = ConfigFile.CreateDefault();
        return GetChanges(SettingsInstance, defaultSettings);
    }

    /// <summary>
    /// This method gets the difference between the expected and actual settings
    /// </summary>
    private static IEnumerable<ConfigFileChange> GetChanges(
        object actualSettings,
        object defaultSettings)
    {
        // Members are read from the default object's type first and from the actual one only when
        // the default is null, so both sides are read through the same FieldInfo set.
        var fields = (defaultSettings?.GetType().GetFields()
                      ?? actualSettings?.GetType().GetFields()
                      ?? Enumerable.Empty<FieldInfo>())
            .Where(f => f.IsPublic);
        var fieldChanges = GetChanges(
            actualSettings,
            defaultSettings,
            fields,
            (fi, i) => fi.GetValue(i),
            fi => fi.FieldType,
            fi => fi.Name);

        // Properties are not filtered by IsPublic here because GetProperties without binding flags
        // already returns only public ones.
        var properties = defaultSettings?.GetType().GetProperties()
            ?? actualSettings?.GetType().GetProperties()
            ?? Enumerable.Empty<PropertyInfo>();
        var propertyChanges = GetChanges(
            actualSettings,
            defaultSettings,
            properties,
            (pi, i) => pi.GetValue(i),
            pi => pi.PropertyType,
            pi => pi.Name);

        // Field changes are listed before property changes, and both are produced lazily.
        return fieldChanges.Concat(propertyChanges);
    }

    /// <summary>
    /// This method gets the difference between the expected and actual settings passed properties types, getter for values and names
    /// </summary>
    private static IEnumerable<ConfigFileChange> GetChanges<T>(
        object actualSettings,
        object defaultSettings,
        IEnumerable<T> props,
        Func<T, object, object> valueGetter,
        Func<T, Type> typeGetter,
        Func<T, string> nameGetter)
    {
        // Recursion happens through the non-generic overload, so a null side at a nested level
        // means the members are taken from the other side's type.
        foreach (var fieldOrProp in props)
        {
            var defaultValue = defaultSettings == null ? null : valueGetter(fieldOrProp, defaultSettings);
            var actualValue = actualSettings == null ? null : valueGetter(fieldOrProp, actualSettings);
            // Both sides null counts as equal; one null side still reaches the checks below.
            if (defaultValue == null && actualValue == null)
            {
                continue;
            }

            var type = typeGetter(fieldOrProp);
            if (IsSimple(type))
            {
                // The static object.Equals is used so a null on one side compares as different
                // without throwing, and boxed values compare by value.
                if (!Equals(defaultValue, actualValue))
                {
                    yield return new ConfigFileChange(nameGetter(fieldOrProp), actualValue, defaultValue);
                }

                continue;
            }

            if (IsCollection(type))
            {
                var actualCollection = GetEnumerable(actualValue, type).ToList();
                var defaultCollection = GetEnumerable(defaultValue, type).ToList();
                // Collections compare element by element in order, so the same items in a
                // different order count as a change.
                if (actualCollection.SequenceEqual(defaultCollection))
                {
                    continue;
                }

                // Items are joined for display, so elements without a ToString override show their
                // type names.
                var actual = string.Join(", ", actualCollection);
                var @default = string.Join(", ", defaultCollection);

                yield return new ConfigFileChange(
                    nameGetter(fieldOrProp),
                    $"[{actual}]",
                    $"[{@default}]");

                continue;
            }

            // Anything neither simple nor a collection is walked member by member, and its changes
            // are reported under the nested member names only.
            foreach (var change in GetChanges(actualValue, defaultValue))
            {
                yield return change;
            }
        }
    }

    /// <summary>
    /// This method checks if passed type is simple, where under <i>simple</i> we can assume <see cref="char"/>,
    /// <see cref="string"/>, <see cref="decimal"/>, etc.
    /// </summary>
    private static bool IsSimple(Type? type)
    {
        if (type == null)
        {
            return false;
        }

        // Nullable wrappers are unwrapped so that int? is treated like int.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            return IsSimple(type.GetGenericArguments()[0]);
        }

        return type.IsPrimitive
               || type.IsEnum
               || type == typeof(char)
               || type == typeof(string)
               || type == typeof(decimal);
    }

    /// <summary>
    /// This method checks if passed type is a collection, aka <see cref="IEnumerable{T}"/>,
    /// <see cref="IList{T}"/>, <see cref="ISet{T}"/>, <see cref="ICollection{T}"/>, etc.
    /// </summary>
    private static bool IsCollection(Type type)
    {
        // Check if the type itself is a non-generic IEnumerable
        if (typeof(IEnumerable).IsAssignableFrom(type))
        {
            return true;
        }

        // Check if the type is a generic IEnumerable or any collection type implementing IEnumerable<T>
        if (type.IsGenericType)
        {
            var interfaces = type.GetInterfaces();
            if (interfaces.Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// This method converts IEnumerable{T} to list of objects
    /// </summary>
    private static IEnumerable<object?> GetEnumerable(object? value, Type type)
    {
        if (value == null)
        {
            yield break;
        }

        // Check if the type itself is a non-generic IEnumerable
        if (!typeof(IEnumerable).IsAssignableFrom(type))
        {
            yield break;
        }

        // Check if the type is a generic IEnumerable or any collection type implementing IEnumerable<T>
        if (type.IsGenericType)
        {
            var interfaces = type.GetInterfaces();
            if (!interfaces.Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)))
            {
                yield break;
            }

        }

        foreach (var item in (IEnumerable)value)
        {
            yield return item;
        }
    }
}
