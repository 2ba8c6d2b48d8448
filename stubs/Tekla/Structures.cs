// Stand-in for the Tekla.Structures root namespace (Tekla Open API): identifiers, program info and advanced options.
using System;
using System.Collections.Generic;

namespace Tekla.Structures
{
    public class Identifier
    {
        public int ID;
        public Guid GUID;
        public Identifier() { }
        public Identifier(int id) { ID = id; }
        public Identifier(Guid guid) { GUID = guid; }
        /// <summary>A GUID string or a numeric id, as Tekla accepts.</summary>
        public Identifier(string id)
        {
            if (Guid.TryParse(id, out var g)) GUID = g;
            else int.TryParse(id, out ID);
        }
        public bool IsValid() => ID != 0 || GUID != Guid.Empty;
    }

    public enum PropertyTypeEnum { TYPE_INT, TYPE_DOUBLE, TYPE_STRING, TYPE_DATE }

    public static class TeklaStructuresInfo
    {
        /// <summary>The running program version; the host sets it.</summary>
        public static string ProgramVersion = "2023.0";
        public static string GetCurrentProgramVersion() => ProgramVersion;
    }

    public static class TeklaStructuresSettings
    {
        /// <summary>Advanced options (XS_* variables); the host fills them.</summary>
        public static readonly Dictionary<string, string> AdvancedOptions = new Dictionary<string, string>();
        public static bool GetAdvancedOption(string name, ref string value)
        {
            if (!AdvancedOptions.TryGetValue(name, out var v)) return false;
            value = v;
            return true;
        }
    }
}
