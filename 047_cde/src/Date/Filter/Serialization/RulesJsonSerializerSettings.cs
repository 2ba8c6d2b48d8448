/*
 * Shared Json.NET settings for date filter rules: they register the rule and date data converters
 * and turn off embedded type names, so the converters' own type tags decide the concrete classes.
 */
using System.Collections.Generic;
using DateData;
using DateData.Serialization;
using Newtonsoft.Json;

namespace Date.Filter.Serialization
{
    public static class RulesJsonSerializerSettings
    {
        public static JsonSerializerSettings Settings { get; } = new JsonSerializerSettings()
        {
            TypeNameHandling = TypeNameHandling.None,
            Converters = new List<JsonConverter>()
            {
                new RuleConverter(),
                new DateDataConverter(),
            }
        };
    }
}
