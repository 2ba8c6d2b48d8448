/*
 * Extracts time zone identifiers from a JSON response whose data property holds an object keyed by
 * id, an array of name/offset objects or an array of plain strings. The shapes are tried in that
 * order, and null is returned when the matching JSON kind fails to deserialize.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ralveto.JsonParser
{
    public record TimeZoneItem(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("offset")]  string Offset);
    
    public static class WebResponseParser
    {

        public static List<string> ParseWebTimeZoneIds(string response)
        {
            using var document = JsonDocument.Parse(response);
            // GetProperty throws when the root has no data property.
            var data = document.RootElement.GetProperty("data");

            if (data.ValueKind == JsonValueKind.Object)
            {
                try 
                {
                    // Any value that is not a string, such as a number, makes this throw, and the
                    // method then returns null.
                    var dictResult = data.Deserialize<Dictionary<string, string>>();
                    return dictResult.Keys.ToList();
                }
                catch
                {
                    // ignored
                }
                    
                return null;
            }
                
            if (data.ValueKind == JsonValueKind.Array)
            {
                try
                {
                    // Offset must also be a JSON string; with a numeric offset both this and the
                    // string-list attempt fail, giving null.
                    return data.Deserialize<List<TimeZoneItem>>().Select(t => t.Name).ToList();
                }
                catch 
                { 
                    // ignored
                }

                try
                {
                    // Example: ["UTC","Asia/Tokyo"] fails the object-list attempt above and is
                    // returned here as it is.
                    return data.Deserialize<List<string>>();
                }
                catch 
                { 
                    // ignored
                }

                return null;
            }
                
            // Any other kind of data, such as null or a bare string, is treated as an error
            // instead of returning null.
            throw new System.Exception("Invalid timezones response payload: " + response);
        }
    }
}
