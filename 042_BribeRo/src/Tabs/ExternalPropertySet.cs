/*
 * Pairs a property-set file path with a display name taken from its file name; the shared None
 * instance has an empty path and a resource-string name.
 */
using System.IO;

namespace BribeRo.Tabs
{
    public class ExternalPropertySet
    {
        public string Name { get; }
        public string Path { get; }

        private ExternalPropertySet()
        {
            Path = string.Empty;
            Name = PellaTia.Resources.Export_AdditionalPropertySets_None;
        }

        public ExternalPropertySet(string path) {
            Path = path;
            // For example, a path ending in "sets/extra.txt" gets the name "extra.txt".
            Name = System.IO.Path.GetFileName(path);
        }

        public static readonly ExternalPropertySet None = new ExternalPropertySet();
    }
}
