/*
 * Lets Json.NET read and write IDateData: writing hands off to the object's own Serializer, and
 * reading uses the isRelative flag to choose the relative or absolute reader.
 */
using System;
using Date;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DateData.Serialization
{
    public class DateDataConverter : JsonConverter<IDateData> {
        public override void WriteJson(JsonWriter writer, IDateData value, JsonSerializer serializer) {
            value.Serializer(writer);
        }

        public override IDateData ReadJson(JsonReader reader, Type objectType, IDateData existingValue,
            bool hasExistingValue, JsonSerializer serializer) {

            // The whole object is loaded first so that the flag can be checked before the other
            // fields are read.
            JObject readerObject = JObject.Load(reader);
            JToken isRelativeToken = readerObject["isRelative"];
            if (isRelativeToken == null) {
                Debug.LogWarning("Failed to read date data for filter rule. No isRelative key found");
                // A missing flag produces null with a warning instead of an exception.
                return null;
            }

            bool isRelative = isRelativeToken.Value<bool>();
		    // The absolute reader returns null for a missing or unparsable value, and that null is
		    // passed on after the warning.
		    IDateData data = isRelative ? readerObject.ReadDerivativeDateData() : readerObject.ReadAbsoluteDateData();
            if (data == null) {
                Debug.LogWarning("Failed to read date data for filter rule");
            }
		    return data;
        }
    }
}
