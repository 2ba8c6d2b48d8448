/*
 * Produces an AssemblyResolve handler that serves assemblies whose names start with
 * "Loc5Resources" from resources embedded in the executing assembly, trying several forms of the
 * culture name in turn. Returning null leaves the request to other resolvers or to the runtime.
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
                string name = new AssemblyName(args.Name).Name;
                if (!name.StartsWith("Loc5Resources")) return null;
                Assembly assem = Assembly.GetExecutingAssembly();
                CultureInfo ci = new AssemblyName(args.Name).CultureInfo;
                string[] names = assem.GetManifestResourceNames();
                // For the invariant culture the name is empty, so the culture-free resource name
                // is used.
                string locName = ci.Name;

                string rname;
                if (string.IsNullOrEmpty(locName))
                {
                    rname = namespaceName + ".Resources." + name + ".dll";
                }
                else
                {
                    // For culture pt-BR the lookups are Resources.pt-BR, then Resources.pt_BR,
                    // then Resources.pt, and if none is found the handler returns null.
                    rname = namespaceName + ".Resources." + locName + "." + name + ".dll";

                    if (!names.Contains(rname))
                    {
                        locName = locName.Replace('-', '_');
                        rname = namespaceName + ".Resources." + locName + "." + name + ".dll";

                        if (!names.Contains(rname))
                        {
                            locName = ci.TwoLetterISOLanguageName;
                            rname = namespaceName + ".Resources." + locName + "." + name + ".dll";

                            if (!names.Contains(rname))
                            {
                                return null;
                            }
                        }
                    }
                }

                using (Stream s = assem.GetManifestResourceStream(rname))
                {
                    if (s == null) return null;
                    // The whole stream is read into memory and the assembly is loaded from those
                    // bytes, so no file on disk is needed.
                    byte[] block = new byte[s.Length];
                    s.Read(block, 0, block.Length);
                    return Assembly.Load(block);
                }
            };
        }
    }
}
