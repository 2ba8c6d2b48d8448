// Stand-in for JsonFx's JsonFx.Json (the JSON reader/writer the viewer's json.cs builds): the reader settings take
// type converters, the data reader reads a value of the asked type (a converted type's object goes to its converter as
// a dictionary), the data writer writes a value (pretty-printed if asked). Reading and writing hand on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace JsonFx.Json
{
    public abstract class JsonConverter
    {
        public abstract bool CanConvert(Type t);

        public abstract Dictionary<string, object> WriteJson(Type type, object value);

        public abstract object ReadJson(Type type, Dictionary<string, object> value);

        protected float CastFloat(object o)
        {
            return o == null ? 0f : Convert.ToSingle(o, CultureInfo.InvariantCulture);
        }
    }

    public class JsonReaderSettings
    {
        internal readonly List<JsonConverter> Converters = new List<JsonConverter>();

        public void AddTypeConverter(JsonConverter converter)
        {
            Converters.Add(converter);
        }
    }

    public class JsonWriterSettings
    {
        public bool PrettyPrint { get; set; }
    }

    public class JsonDataReader
    {
        private readonly Newtonsoft.Json.JsonSerializer serializer = new Newtonsoft.Json.JsonSerializer();

        public JsonDataReader(JsonReaderSettings settings)
        {
            foreach (JsonConverter converter in settings.Converters)
                serializer.Converters.Add(new Adapter(converter));
        }

        public object Deserialize(TextReader input, Type type)
        {
            using (var reader = new Newtonsoft.Json.JsonTextReader(input))
                return serializer.Deserialize(reader, type);
        }

        // a JsonFx converter inside Newtonsoft's reading: the object is read as a dictionary and handed over
        private class Adapter : Newtonsoft.Json.JsonConverter
        {
            private readonly JsonConverter converter;

            public Adapter(JsonConverter converter)
            {
                this.converter = converter;
            }

            public override bool CanConvert(Type objectType) => converter.CanConvert(objectType);

            public override bool CanWrite => false;

            public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue,
                Newtonsoft.Json.JsonSerializer serializer)
            {
                return converter.ReadJson(objectType, JObject.Load(reader).ToObject<Dictionary<string, object>>());
            }

            public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }
        }
    }

    public class JsonDataWriter
    {
        private readonly JsonWriterSettings settings;

        public JsonDataWriter(JsonWriterSettings settings)
        {
            this.settings = settings;
        }

        public void Serialize(TextWriter output, object value)
        {
            var serializer = new Newtonsoft.Json.JsonSerializer
            {
                Formatting = settings.PrettyPrint ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None
            };
            serializer.Serialize(output, value);
        }
    }
}
