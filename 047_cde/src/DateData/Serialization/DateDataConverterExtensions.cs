/*
 * Reads and writes the JSON fields of date data. Both kinds put their payload under "value": a
 * dd-MM-yyyy string for an absolute date, or an integer count for a relative one together with a
 * "units" field. The isRelative flag written beside them tells the converter which reader applies.
 */
using System;
using Date;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DateData.Serialization
{
    public static class DateDataConverterExtensions
    {
        public static void WriteIsRelative(this JsonWriter writer, bool value)
        {
            writer.WritePropertyName("isRelative");
            writer.WriteValue(value);
        }

        public static void WriteDateTime(this JsonWriter writer, DateTime value)
        {
            writer.WritePropertyName("value");
            // The dashes in this pattern are literal, so the text matches the exact format that
            // ReadDateTime sets.
            string valueAsString = value.ToString("dd-MM-yyyy");
            writer.WriteValue(valueAsString);
        }

        public static void WriteTimeOffset(this JsonWriter writer, int value)
        {
            writer.WritePropertyName("value");
            writer.WriteValue(value);
        }

        public static void WriteUnits(this JsonWriter writer, DateDataUnits units)
        {
            writer.WritePropertyName("units");
            // The read side parses units as an int and casts it back to DateDataUnits.
            writer.WriteValue(units);
        }

        public static IDateData ReadDerivativeDateData(this JObject reader)
        {
            int timeOffset = reader["value"].Value<int>();
            // An int without a matching enum member is kept as is, and a caption or conversion
            // later treats it as an unlisted unit.
            var timeOffsetUnits = (DateDataUnits) reader["units"].Value<int>();
            return new DerivativeDateData(timeOffset, timeOffsetUnits);
        }

        public static IDateData ReadAbsoluteDateData(this JObject reader)
        {
            JToken dateToken = reader.SelectToken("value");
            // A missing value gives null, which the converter logs as a failed read.
            if (dateToken is null)
            {
                return null;
            }

            IDateData dateData = null;

            DateTime? valueMaybe = dateToken.ReadDateTime();
            if (valueMaybe.HasValue)
            {
                dateData = new AbsoluteDateData(valueMaybe.Value);
            }


            return dateData;
        }
        
        static DateTime? ReadDateTime(this JToken token)
        {
            using (var reader = token.CreateReader())
            {
                // Automatic date detection is turned off so the token stays a string, and
                // ReadAsDateTime then parses it with the dd-MM-yyyy format set below.
                reader.DateParseHandling = DateParseHandling.None;
                reader.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
                reader.DateFormatString = "dd-MM-yyyy";
                // A null token gives null, and the AbsoluteDateData constructor relabels a parsed
                // day as Local without shifting it.
                return reader.ReadAsDateTime();
            }
        }
    }
}
