/*
 * Supplies an AssemblyResolve handler that loads assemblies whose names start with Loc5Resources
 * from resources embedded in the assembly holding this class, named
 * namespace.Resources.[culture.]Name.dll; any other request returns null.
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
			return delegate(object sender, ResolveEventArgs args)
			{
				string assemblyName = new AssemblyName(args.Name).Name;
				if (!assemblyName.StartsWith("Loc5Resources"))
				{
					return null;
				}
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				CultureInfo cultureInfo = new AssemblyName(args.Name).CultureInfo;
				string[] resourceNames = executingAssembly.GetManifestResourceNames();
				string culture = cultureInfo.Name;
				string resourceName;
				// A neutral culture uses the name without a culture part and is not checked
				// against the resource list; a missing stream then returns null.
				if (string.IsNullOrEmpty(culture))
				{
					resourceName = namespaceName + ".Resources." + assemblyName + ".dll";
				}
				else
				{
					// For culture en-US the handler tries the name with en-US, then with en_US,
					// then with en; if none of them exists it returns null.
					resourceName = $"{namespaceName}.Resources.{culture}.{assemblyName}.dll";
					if (!resourceNames.Contains(resourceName))
					{
						culture = culture.Replace('-', '_');
						resourceName = $"{namespaceName}.Resources.{culture}.{assemblyName}.dll";
						if (!resourceNames.Contains(resourceName))
						{
							culture = cultureInfo.TwoLetterISOLanguageName;
							resourceName = $"{namespaceName}.Resources.{culture}.{assemblyName}.dll";
							if (!resourceNames.Contains(resourceName))
							{
								return null;
							}
						}
					}
				}
				using Stream stream = executingAssembly.GetManifestResourceStream(resourceName);
				if (stream == null) return null;
				byte[] buffer = new byte[stream.Length];
				stream.Read(buffer, 0, buffer.Length);
				return Assembly.Load(buffer);
			};
		}
	}
}
