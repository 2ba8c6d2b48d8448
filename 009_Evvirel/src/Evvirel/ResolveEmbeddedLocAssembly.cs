/*
 * Supplies an AssemblyResolve handler that loads Loc5Resources satellite assemblies from resources
 * embedded in the executing assembly. Resource names are built under the given namespace's
 * Resources folder, and the culture name is tried in a few spellings before the handler gives up.
 * Any other assembly request gets null, leaving it to other resolution.
 */
using System;
using System.Reflection;

namespace Evvirel
{
    public static class ResolveEmbeddedLocAssembly
    {
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            ResolveEventHandler onResolvePellaTiaAssembly = (o, args) =>
            {
                var assemblyName = new AssemblyName(args.Name).Name;
                // This is a prefix match, so every assembly whose name starts with Loc5Resources
                // is handled here.
                if (!assemblyName.StartsWith("Loc5Resources"))
                    return null;
                var execAssembly = Assembly.GetExecutingAssembly();
                var cultureInfo = new AssemblyName(args.Name).CultureInfo;
                var arrResourceNames = execAssembly.GetManifestResourceNames();
                string resourceName = null;
                var cultureName = cultureInfo.Name;
                // A neutral request, with an empty culture name, looks only for the file directly
                // under Resources.
                if (string.IsNullOrEmpty(cultureName))
                {
                    resourceName = namespaceName + ".Resources." + assemblyName + ".dll";
                }
                else
                {
                    resourceName = namespaceName + ".Resources." + cultureName + "." + assemblyName + ".dll";
                    // The fallback order for pt-BR is Resources.pt-BR.X.dll, then
                    // Resources.pt_BR.X.dll, then Resources.pt.X.dll; if none of them exists, the
                    // handler returns null.
                    if (!Array.Exists(arrResourceNames, s => s == resourceName))
                    {
                        cultureName = cultureName.Replace('-', '_');
                        resourceName = namespaceName + ".Resources." + cultureName + "." + assemblyName + ".dll";
                        if (!Array.Exists(arrResourceNames, s => s == resourceName))
                        {
                            cultureName = cultureInfo.TwoLetterISOLanguageName;
                            resourceName = namespaceName + ".Resources." + cultureName + "." + assemblyName + ".dll";
                            if (!Array.Exists(arrResourceNames, s => s == resourceName))
                                return null;
                        }
                    }
                }

                using (var ass = execAssembly.GetManifestResourceStream(resourceName))
                {
                    if (ass == null)
                        return null;
                    var buff = new byte[ass.Length];
                    ass.Read(buff, 0, buff.Length);
                    // The assembly is loaded from the bytes read from the resource, not from a
                    // file path.
                    return Assembly.Load(buff);
                }
            };
            return onResolvePellaTiaAssembly;
        }
    }
}
