/*
 * Adds to SMarker a status record and two private source-generated System.Text.Json contexts,
 * which supply metadata-only type information for serializing and deserializing lists of JWorkflow
 * and of JType.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace vim
{
    public partial class SMarker
    {
        public partial struct CustomStatus
        {
            /// <summary>
            /// GUID is a field, not a property, and System.Text.Json skips fields unless field
            /// inclusion is enabled.
            /// </summary>
            public Guid GUID;
            public string name { get; set; }
            public string description { get; set; }
            public int category { get; set; }
        }

        [JsonSerializable(typeof(List<SMarker.JWorkflow>), GenerationMode = JsonSourceGenerationMode.Metadata)]
        private partial class ListJWorkflowContext : JsonSerializerContext
        {
        }

        [JsonSerializable(typeof(List<SMarker.JType>), GenerationMode = JsonSourceGenerationMode.Metadata)]
        private partial class ListJTypeContext : JsonSerializerContext
        {
        }
    }
}
