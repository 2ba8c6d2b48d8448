/*
 * Builds an AssemblyResolve handler that serves assemblies whose names start with "Loc5Resources"
 * from manifest resources of the executing assembly. The name tried is built from the requested
 * culture, falling back step by step from the exact culture to an underscore form and then to the
 * two-letter language. The chosen resource is loaded from a byte array. Every other request gets
 * null, leaving resolution to other handlers.
 */
namespace Evvirel
{
    using System;
    using System.Linq;
    using System.Reflection;

    public static class ResolveEmbeddedLocAssembly
    {
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return (object _, ResolveEventArgs args) =>
            {
                var assemblyName = new AssemblyName(args.Name).Name;

                // The prefix check makes the handler pass on every other assembly.
                if (!assemblyName.StartsWith("Loc5Resources")) return null;

                var thisAssembly = Assembly.GetExecutingAssembly();
                var culture = new AssemblyName(args.Name).CultureInfo;
                var resources = thisAssembly.GetManifestResourceNames();

                // first try direct culture match: Loc5Resources.Resources.{culture}.Loc5Resources.dll
                var resName = culture.Name;
                string resourceName;

                // An invariant-culture request has no culture part, so only the plain name is
                // tried, and a missing resource ends in the null-stream check below.
                if (string.IsNullOrEmpty(resName))
                {
                    resourceName = $"{namespaceName}.Resources.{assemblyName}.dll";
                }
                else
                {
                    resourceName = $"{namespaceName}.Resources.{resName}." + assemblyName + ".dll";
                    if (!resources.Contains(resourceName))
                    {
                        // try to replace '-' with '_' for equivalent culture: Loc5Resources.Resources.{culture with '_'}.Loc5Resources.dll
                        resName = resName.Replace('-', '_');
                        resourceName = $"{namespaceName}.Resources.{resName}." + assemblyName + ".dll";

                        if (!resources.Contains(resourceName))
                        {
                            // try to fall back to only language match: Loc5Resources.Resources.{language}.Loc5Resources.dll
                            resName = culture.TwoLetterISOLanguageName;
                            resourceName = $"{namespaceName}.Resources.{resName}." + assemblyName + ".dll";
                            // When the exact culture, the underscore form and the language all
                            // miss, null is returned.
                            if (!resources.Contains(resourceName))
                                return null;
                        }
                    }
                }

                using (var stream = thisAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null) return null;
                    var assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    // Loaded from the bytes read out of the stream, not from a file on disk.
                    return Assembly.Load(assemblyData);
                }
            };
        }
    }
}
