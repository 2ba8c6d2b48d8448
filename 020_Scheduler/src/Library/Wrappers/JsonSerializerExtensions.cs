/*
 * Deserializes JSON so that failures become default values instead of exceptions; parse errors are
 * logged and swallowed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Scheduler.Library.Wrappers;

public static class JsonSerializerExtensions
{
    public static T TryDeserialize<T>(string input, JsonSerializerOptions options)
    {
        // An empty string or the literal "[]" returns default, which is null for reference types,
        // without trying to parse.
        if (string.IsNullOrEmpty(input) || input == "[]")
        {
            return default;
        }
        try
        {
            return JsonSerializer.Deserialize<T>(input, options);
        }
        catch (Exception e)
        {
            amazon.lib.Log.WriteOnce(e.ToString());
        }
        return default;
    }
    /// <summary>
    /// Unlike the string overload, every failure path here, including a JSON null literal, yields a
    /// new T() instead of null.
    /// </summary>
    public static T TryDeserialize<T>(JsonNode? input, JsonSerializerOptions options) where T : new()
    {
        if (input == null) {
            return new();
        }
        try
        {
            var task = JsonSerializer.Deserialize<T>(input, options);
            return task ?? new();
        }
        catch (Exception e)
        {
            amazon.lib.Log.WriteOnce(e.ToString());
        }
        return new();
    }
}
