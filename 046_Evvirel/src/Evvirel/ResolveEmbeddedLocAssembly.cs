/*
 * Builds an assembly-resolve handler that serves localized resource assemblies from resources
 * embedded in the running assembly. A request whose simple name does not start with Loc5Resources
 * gets null, so the runtime keeps looking elsewhere. For a culture-specific request, the handler
 * tries three resource names in turn: the culture name, that name with underscores instead of
 * hyphens, and the two-letter language code. It loads the first match from its bytes.
 */
using System;
using System.Globalization;
using System.IO;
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
                var resourceName = new AssemblyName(args.Name);

                // This is a plain StartsWith test on the simple name, so any assembly whose name
                // merely begins with this prefix is also handled here.
                if (!resourceName.Name.StartsWith("Loc5Resources"))
                {
                    return null;
                }
                Assembly assembly = Assembly.GetExecutingAssembly();
                CultureInfo culture = new AssemblyName(args.Name).CultureInfo;
                string[] resourceNames = assembly.GetManifestResourceNames();

                string name = culture.Name;

                // Pick up the embedded resource dll matching the requested culture
                string resourceLocation = null;

                if (string.IsNullOrEmpty(name))
                {
                    // The invariant culture has an empty name, so a neutral request looks for the
                    // dll directly under the Resources prefix.
                    resourceLocation = namespaceName + ".Resources." + resourceName.Name + ".dll";
                }
                else
                {
                    // For example, with namespace N, culture en-US and name Loc5Resources, the
                    // candidates are N.Resources.en-US.Loc5Resources.dll, then
                    // N.Resources.en_US.Loc5Resources.dll, then N.Resources.en.Loc5Resources.dll.
                    resourceLocation = namespaceName + ".Resources." + name + "." + resourceName.Name + ".dll";

                    // For a locale like en-US the folder name may be en_US
                    if (!resourceNames.Contains(resourceLocation))
                    {
                        name = name.Replace('-', '_');
                        resourceLocation = namespaceName + ".Resources." + name + "." + resourceName.Name + ".dll";
                        if (!resourceNames.Contains(resourceLocation))
                        {
                            name = culture.TwoLetterISOLanguageName;
                            resourceLocation = namespaceName + ".Resources." + name + "." + resourceName.Name + ".dll";
                            if (!resourceNames.Contains(resourceLocation))
                            {
                                //In this case, the missing dll is NOT part of our resource dlls, so we should return null to force .net to trigger exceptions or find the reference elsewhere.
                                return null;
                            }
                        }
                    }
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceLocation))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    // The whole resource is read into a buffer sized from the stream length, and
                    // the assembly is loaded from those bytes rather than from a file on disk.
                    byte[] resourceData = new byte[stream.Length];
                    stream.Read(resourceData, 0, resourceData.Length);
                    Assembly baboon = Assembly.Load(resourceData);
                    return baboon;
                }
            };
        }
    }
}
