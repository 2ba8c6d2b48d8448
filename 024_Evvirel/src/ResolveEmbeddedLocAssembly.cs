/*
 * Builds an assembly-resolve handler that serves assemblies whose names start with "Loc5Resources"
 * from resources embedded in the executing assembly. It returns null for other names so they are
 * left to other resolvers.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return (_, args) =>
            {
                var name = new AssemblyName(args.Name).Name;
                if (!name.StartsWith("Loc5Resources"))
                {
                    return null;
                }

                var currentAssembly = Assembly.GetExecutingAssembly();
                var culture = new AssemblyName(args.Name).CultureInfo;
                var manifestResourceNames = currentAssembly.GetManifestResourceNames();

                // A neutral culture uses "<ns>.Resources.<name>.dll"; otherwise three embedded
                // names are tried in order, e.g. for pt-BR: "pt-BR", then "pt_BR", then "pt".
                var cultureName = culture.Name;

                var resourceName = namespaceName + ".Resources." + name + ".dll";


                if (!string.IsNullOrEmpty(cultureName))
                {
                    resourceName = namespaceName + ".Resources." + cultureName + "." + name + ".dll";

                    if (!manifestResourceNames.Contains(resourceName))
                    {
                        cultureName = cultureName.Replace('-', '_');

                        resourceName = namespaceName + ".Resources." + cultureName + "." + name + ".dll";

                        if (!manifestResourceNames.Contains(resourceName))
                        {
                            cultureName = culture.TwoLetterISOLanguageName;

                            resourceName = namespaceName + ".Resources." + cultureName + "." + name + ".dll";
                            if (!manifestResourceNames.Contains(resourceName))
                            {
                                // None of the culture-specific names exists, so the request is
                                // left unresolved.
                                return null;
                            }
                        }
                    }
                }

                // The neutral name is not checked against the resource list above, so a missing
                // resource shows up here as a null stream.
                using (var stream = currentAssembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    // The whole resource is read into memory and loaded from bytes, so the loaded
                    // assembly has no file location.
                    var bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    return Assembly.Load(bytes);
                }
            };
        }
    }
}
