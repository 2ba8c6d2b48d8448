/*
 * Wraps JsonFx reading and writing in static calls. Each read builds fresh reader settings and
 * registers converters so that Vector3, Vector2 and Quaternion values are read from objects with
 * x, y, z and w fields. The generic overload casts the untyped result to T. Writing sets only
 * pretty-printing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JsonFx.Json;
using UnityEngine;

public static class Json
{
    /// <summary>
    /// Casts the object that was read for typeof(T). A null result throws when T is a non-nullable
    /// value type.
    /// </summary>
    public static T Deserialize<T>(string value)
    {
        return (T) Json.Deserialize(value, typeof (T));
    }

    public static object Deserialize(string value, Type type)
    {
        // The settings are rebuilt on every call, so a converter registered here applies to every
        // read made through this class.
        JsonReaderSettings settings = new JsonReaderSettings();
        settings.AddTypeConverter(new UnityEngineVector3Converter());
        settings.AddTypeConverter(new UnityEngineVector2Converter());
        settings.AddTypeConverter(new UnityEngineQuaternionConverter());
        StringReader input = new StringReader(value);
        return new JsonDataReader(settings).Deserialize(input, type);
    }

    public static string Serialize(object value, bool prettyPrint)
    {
        StringWriter contents = new StringWriter();
        // Within this class, the writer settings get no converters; the converters below are
        // registered only for reading.
        new JsonDataWriter(new JsonWriterSettings() { PrettyPrint = prettyPrint }).Serialize( contents, value);
        return contents.ToString();
    }
    
    /// <summary>
    /// Converts a Quaternion to and from a JSON object with x, y, z and w; CanConvert matches only
    /// that exact type.
    /// </summary>
    public class UnityEngineQuaternionConverter : JsonConverter
    {
        public override bool CanConvert(System.Type t)
        {
            return t == typeof (Quaternion);
        }

        public override Dictionary<string, object> WriteJson(System.Type type, object value)
        {
            Quaternion v = (Quaternion) value;
            return new Dictionary<string, object>()
            {
                {
                    "x",
                    (object) v.x
                },
                {
                    "y",
                    (object) v.y
                },
                {
                    "z",
                    (object) v.z
                },
                {
                    "w",
                    (object) v.w
                }
            };
        }

        public override object ReadJson(System.Type type, Dictionary<string, object> value)
        {
            // All four keys must be present, because the dictionary indexer throws
            // KeyNotFoundException when a key is missing.
            return (object) new Quaternion(base.CastFloat(value["x"]), base.CastFloat(value["y"]),
                base.CastFloat(value["z"]), base.CastFloat(value["w"]));
        }
    }

    /// <summary>
    /// Same pattern for Vector3 with x, y and z; a missing key throws on read.
    /// </summary>
    public class UnityEngineVector3Converter : JsonConverter
    {
        public override bool CanConvert(System.Type t)
        {
            return t == typeof (Vector3);
        }

        public override Dictionary<string, object> WriteJson(System.Type type, object value)
        {
            Vector3 v = (Vector3) value;
            return new Dictionary<string, object>()
            {
                {
                    "x",
                    (object) v.x
                },
                {
                    "y",
                    (object) v.y
                },
                {
                    "z",
                    (object) v.z
                }
            };
        }

        public override object ReadJson(System.Type type, Dictionary<string, object> value)
        {
            return (object) new Vector3(base.CastFloat(value["x"]), base.CastFloat(value["y"]),
                base.CastFloat(value["z"]));
        }
    }
    /// <summary>
    /// Same pattern for Vector2 with x and y.
    /// </summary>
    public class UnityEngineVector2Converter : JsonConverter
    {
        public override bool CanConvert(System.Type t)
        {
            return t == typeof (Vector2);
        }

        public override Dictionary<string, object> WriteJson(System.Type type, object value)
        {
            Vector2 v = (Vector2) value;
            return new Dictionary<string, object>()
            {
                {
                    "x",
                    (object) v.x
                },
                {
                    "y",
                    (object) v.y
                }
            };
        }

        public override object ReadJson(System.Type type, Dictionary<string, object> value)
        {
            return (object) new Vector2(base.CastFloat(value["x"]), base.CastFloat(value["y"]));
        }
    }
}
