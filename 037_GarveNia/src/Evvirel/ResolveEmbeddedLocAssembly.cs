/*
 * Builds an assembly-resolve callback that serves satellite resource assemblies embedded as
 * manifest resources in the executing assembly. The caller passes the namespace prefix used in the
 * resource names. The handler picks a resource name from the requested culture and loads the
 * assembly from its raw bytes.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Evvirel {
    public static class ResolveEmbeddedLocAssembly {
        public static ResolveEventHandler GetEventHandler(string namespaceName) {
            return (_, args) => {
                var targetAsNameObj = new AssemblyName(args.Name);
                var targetAsName = targetAsNameObj.Name;
                // Any other assembly name returns null, so resolution is left to other handlers.
                if (!targetAsName.StartsWith("Loc5Resources")) {
                    return default;
                }
                var execute = Assembly.GetExecutingAssembly();
                var culture = (new AssemblyName(args.Name)).CultureInfo;
                var allEmbeddedResources = execute.GetManifestResourceNames();
                var candidateEmbededFileName = culture.Name;
                string resourceName;
                // The invariant culture has an empty Name, so the resource without a culture
                // segment is used.
                if (string.IsNullOrEmpty(candidateEmbededFileName)) {
                    resourceName = $"{namespaceName}.Resources.{targetAsName}.dll";
                }
                else {
                    // For culture "de-DE" the names tried are "{ns}.Resources.de-DE.{name}.dll",
                    // then "de_DE", then "de". If none exists, the handler returns null.
                    resourceName = $"{namespaceName}.Resources.{candidateEmbededFileName}.{targetAsName}.dll";
                    if (!allEmbeddedResources.Contains(resourceName)) {
                        candidateEmbededFileName = candidateEmbededFileName.Replace('-', '_');
                        resourceName = $"{namespaceName}.Resources.{candidateEmbededFileName}.{targetAsName}.dll";
                        if (!allEmbeddedResources.Contains(resourceName)) {
                            candidateEmbededFileName = culture.TwoLetterISOLanguageName;
                            resourceName = $"{namespaceName}.Resources.{candidateEmbededFileName}.{targetAsName}.dll";
                            if (!allEmbeddedResources.Contains(resourceName)) {
                                return default;
                            }
                        }
                    }
                }
                using var input = execute.GetManifestResourceStream(resourceName);
                if (input == null) {
                    return default;
                }
                var bytes = new byte[input.Length];
                _ = input.Read(bytes, 0, bytes.Length);
                return Assembly.Load(bytes);
            };
        }
    }
}
