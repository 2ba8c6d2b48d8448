/*
 * Builds an assembly-resolve handler that loads assemblies whose names start with "Loc5Resources"
 * from resources embedded in the executing assembly. For a culture-neutral request it looks for
 * "{namespace}.Resources.{name}.dll". For a culture-specific request it tries the full culture
 * name, then the same name with underscores, then the two-letter language code. It returns null
 * when no resource matches, so the runtime goes on with its normal failure path.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        /// <summary>
        /// namespaceName is the prefix of the embedded resource names, not necessarily the
        /// requesting code's namespace.
        /// </summary>
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            const string assemblyName = "Loc5Resources";
            return (_, args) =>
            {
                var fullAssemblyName = new AssemblyName(args.Name).Name;
                // Any other assembly request gets null, so this handler ignores it.
                if (!fullAssemblyName.StartsWith(assemblyName)) return null;

                var thisAssembly = Assembly.GetExecutingAssembly();
                var cultureInfo = new AssemblyName(args.Name).CultureInfo;
                var resourceNames = thisAssembly.GetManifestResourceNames();

                var cultureInfoName = cultureInfo.Name;

                string resource;
                if (string.IsNullOrEmpty(cultureInfoName))
                {
                    resource = namespaceName + ".Resources." + fullAssemblyName + ".dll";
                }
                else
                {
                    // For example, namespace "Evvirel" and culture "de-DE" gives
                    // "Evvirel.Resources.de-DE.Loc5Resources.dll".
                    resource = $"{namespaceName}.Resources.{cultureInfoName}.{fullAssemblyName}.dll";
                    if (!resourceNames.Contains(resource))
                    {
                        // Second try: "de-DE" becomes "de_DE"; if that is also missing, the third
                        // try uses "de".
                        cultureInfoName = cultureInfoName.Replace('-', '_');
                        resource = $"{namespaceName}.Resources.{cultureInfoName}.{fullAssemblyName}.dll";
                        if (!resourceNames.Contains(resource))
                        {
                            cultureInfoName = cultureInfo.TwoLetterISOLanguageName;
                            resource = $"{namespaceName}.Resources.{cultureInfoName}.{fullAssemblyName}.dll";
                            if (!resourceNames.Contains(resource))
                            {
                                return null;
                            }
                        }
                    }
                }

                // Open a stream
                using var streamObj = thisAssembly.GetManifestResourceStream(resource);
                // A null stream also ends resolution with null.
                if (streamObj == null) return null;
                var byteArr = new byte[streamObj.Length];
                streamObj.Read(byteArr, 0, byteArr.Length);
                // The assembly is loaded from an in-memory byte array, not from a file path.
                return Assembly.Load(byteArr);
            };
        }
    }
}
