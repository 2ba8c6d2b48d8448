/*
 * Loads and saves the IFC type mapping, a JSON list of type mappings plus an AssignTypes flag,
 * from a fixed text file in the global working folder. FromText converts the older SkipTyping
 * field into AssignTypes, and serialization never writes SkipTyping back.
 */
using Newtonsoft.Json;
using ralveto;

namespace ExportToIFC.Common.Mapping;

public class IfcTypeMappingFile
{
    public IfcTypeMappingFile()
    {
        AssignTypes = true;
    }

    /// <summary>
    /// Should the IFC Type be assigned once all types were determined? If true, it's done because it is supported by specific implementer.
    /// Otherwise, it should be skipped.
    /// </summary>
    [JsonProperty]
    public bool AssignTypes { get; set; }

    [JsonProperty]
    public List<TypeMapping> TypeMappings { get; } = [ ];

    [JsonProperty]
    [Obsolete("Will be removed in the future versions")]
    public bool? SkipTyping
    {
        get;
        set;
    }

    private const string MappingFileName = "ifc_type_mapping.txt";

    private static string SourcePath => Path.Combine(Utils.GlobalConfig.WorkingFolder, MappingFileName);


    public static IfcTypeMappingFile FromFile()
    {
        // Returns null rather than an empty mapping when the file is absent, so callers must check
        // for null.
        if (!File.Exists(SourcePath))
            return null;
        return FromText(File.ReadAllText(SourcePath));
    }

    public static IfcTypeMappingFile FromText(string text)
    {
        var mappingFile = JsonConvert.DeserializeObject<IfcTypeMappingFile>(text);
        if (mappingFile == null)
            return new IfcTypeMappingFile();
        // Example: SkipTyping true in the text gives AssignTypes false; when SkipTyping is absent,
        // AssignTypes keeps its JSON value or the constructor default of true.
        if (mappingFile.SkipTyping != null)
            mappingFile.AssignTypes = !mappingFile.SkipTyping.Value;
        mappingFile.SkipTyping = null;
        return mappingFile;
    }

    public void ToFile()
    {
        var json = JsonConvert.SerializeObject(this, Formatting.Indented);
        File.WriteAllText(SourcePath, json);
    }

    /// <summary>
    /// Json.NET finds this method by its ShouldSerialize naming convention, and returning false
    /// keeps SkipTyping out of ToFile output.
    /// </summary>
    public bool ShouldSerializeSkipTyping()
    {
        return false;
    }
}
