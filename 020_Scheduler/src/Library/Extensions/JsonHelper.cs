using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scheduler.Library.Extensions;

/// <summary>
/// Property lookups on JsonDocument that return false instead of throwing when the root is not an
/// object.
/// </summary>
public static class JsonHelper
{
    public static bool HasProperty(this JsonDocument json, string propertyName)
    {
        return TryGetPropertySafe(json.RootElement, propertyName, out _);
    }

    // Written for the build (callers check for a settings key under either spelling).
    public static bool HasAnyOfProperties(this JsonDocument json, params string[] propertyNames) =>
        propertyNames.Any(json.HasProperty);

    public static bool TryGetPropertyValue<T>(this JsonDocument json, string propertyName, out T value)
    {
        if (TryGetPropertySafe(json.RootElement, propertyName, out var element))
        {
            // A JSON null is deserialized into the default of T and still returns true.
            value = JsonSerializer.Deserialize<T>(element, Constants.SerializerOptions)!;
            return true;
        }
        value = default!;
        return false;
    }

    public static bool TryGetPropertySafe(this JsonElement json, string propertyName, out JsonElement property)
    {
        // JsonElement.TryGetProperty throws InvalidOperationException for non-object kinds, so
        // those are reported as not found.
        if (json.ValueKind != JsonValueKind.Object)
        {
            property = default;
            return false;
        }

        // Matching is case sensitive, as JsonElement.TryGetProperty is.
        return json.TryGetProperty(propertyName, out property);
    }

    // this is a workaround for common manual management of the versions
    public static int? TryReadVersion(this JsonDocument publicBody)
    {
        // The lowercase key wins; the capitalized key is read only when the lowercase one is
        // missing or not an Int32.
        if (TryGetPropertySafe(publicBody.RootElement, "version", out var lowerJe) && lowerJe.TryGetInt32(out var lowerVersion))
        {
            return lowerVersion;
        }

        if (TryGetPropertySafe(publicBody.RootElement, "Version", out var upperJe) && upperJe.TryGetInt32(out var upperVersion))
        {
            return upperVersion;
        }

        return null;
    }

    /// <summary>
    /// This method returns name of the type property defined in <see cref="JsonPropertyNameAttribute"/>.
    /// An exception is thrown if the property doesn't exist or has no such attribute.
    ///
    /// If you just need a non-exceptional version to try to get the definition, use
    /// <see cref="TryGetJsonPropertyName"/> instead.
    /// </summary>
    public static string GetJsonPropertyName(this Type type, string typePropertyName) =>
        TryGetJsonPropertyName(type, typePropertyName) ??
        throw new InvalidOperationException($"Json property name not found in {type.Name} for {typePropertyName}");

    /// <summary>
    /// This method returns name of the type property defined in <see cref="JsonPropertyNameAttribute"/> and if it
    /// is not defined it returns null. No exception is thrown in any scenario and it returns just a simple
    /// null if the property or the attribute is not defined.
    ///
    /// If you need an exception to be thrown if the property does not exist, use
    /// <see cref="GetJsonPropertyName"/> instead.
    /// </summary>
    public static string? TryGetJsonPropertyName(this Type type, string typePropertyName)
    {
        var property = type.GetProperty(typePropertyName);
        if (property == null)
        {
            return null;
        }

        return property
            .GetCustomAttribute<JsonPropertyNameAttribute>()?
            .Name;
    }
}
