/*
 * Resolves localisation satellite assemblies by loading them from resources embedded in the
 * executing assembly. Only names starting with "Loc5Resources" are handled; all other names return
 * null so normal resolution continues. For a culture such as "pt-BR" it tries
 * "{ns}.Resources.pt-BR.{name}.dll", then "pt_BR", then "pt", returning null if none exists; an
 * empty culture name uses "{ns}.Resources.{name}.dll". The chosen resource is read into a byte
 * array and loaded with Assembly.Load(byte[]).
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Evvirel {
    public static class ResolveEmbeddedLocAssembly {
        public static ResolveEventHandler GetEventHandler(string namespaceName) {
            return (_, args) => {
                var name = new AssemblyName(args.Name).Name;
                if(!name.StartsWith("Loc5Resources"))
                    return null;

                var thisAssembly = Assembly.GetExecutingAssembly();
                var culture = new AssemblyName(args.Name).CultureInfo;
                var resNames = thisAssembly.GetManifestResourceNames();

                var cultureName = culture.Name;
                string resName = namespaceName + ".Resources." + name + ".dll";
                if(!string.IsNullOrEmpty(cultureName)) {
                    resName = $"{namespaceName}.Resources.{cultureName}.{name}.dll";
                    if(!resNames.Contains(resName)) {
                        cultureName = cultureName.Replace('-', '_');
                        resName = $"{namespaceName}.Resources.{cultureName}.{name}.dll";
                        if(!resNames.Contains(resName)) {
                            cultureName = culture.TwoLetterISOLanguageName;
                            resName = $"{namespaceName}.Resources.{cultureName}.{name}.dll";
                            if(!resNames.Contains(resName))
                                return null;
                        }
                    }
                }
                using(var stream = thisAssembly.GetManifestResourceStream(resName)) {
                    if(stream == null)
                        return null;
                    byte[] assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
        }
    }
}
