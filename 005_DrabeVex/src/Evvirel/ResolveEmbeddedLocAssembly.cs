/*
 * Builds an AssemblyResolve handler that loads "Loc5Resources" assemblies from resources embedded
 * in the executing assembly. Resource names are namespaceName.Resources.[culture.]name.dll. Any
 * other assembly, or an unmatched culture, returns null.
 */
using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Globalization;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return (object _, ResolveEventArgs args) =>
            {
                string name = new AssemblyName(args.Name).Name;
                if (!name.StartsWith("Loc5Resources"))
                    return null;

                Assembly assembly = Assembly.GetExecutingAssembly();
                CultureInfo culture = new AssemblyName(args.Name).CultureInfo;
                string[] resources = assembly.GetManifestResourceNames();
                string cultureName = culture.Name;
                string resourceName;
                if (string.IsNullOrEmpty(cultureName))
                {
                    resourceName = namespaceName + ".Resources." + name + ".dll";
                }
                else
                {
                    // Tries the full culture name, then with dashes changed to underscores, then
                    // the two-letter language. For example, pt-BR is tried as "pt-BR", then
                    // "pt_BR", then "pt".
                    resourceName = $"{namespaceName}.Resources.{cultureName}.{name}.dll";
                    if (!resources.Contains(resourceName))
                    {
                        cultureName = cultureName.Replace('-', '_');
                        resourceName = $"{namespaceName}.Resources.{cultureName}.{name}.dll";
                        if (!resources.Contains(resourceName))
                        {
                            cultureName = culture.TwoLetterISOLanguageName;
                            resourceName = $"{namespaceName}.Resources.{cultureName}.{name}.dll";
                            if (!resources.Contains(resourceName))
                                return null;
                        }
                    }
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    return Assembly.Load(data);
                }
            };
        }
    }
}
