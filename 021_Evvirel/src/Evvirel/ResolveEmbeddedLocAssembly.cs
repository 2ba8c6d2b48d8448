/*
 * Creates an assembly-resolve handler that serves "Loc5Resources" satellite assemblies from
 * resources embedded in the executing assembly. It tries the full culture name, then the name with
 * underscores, then the two-letter language.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Evvirel
{
	public static class ResolveEmbeddedLocAssembly
	{
		/// <summary>
		/// For namespace "Evvirel" and culture "pt-BR", it tries
		/// "Evvirel.Resources.pt-BR.Loc5Resources.dll", then "pt_BR", then "pt".
		/// </summary>
		public static ResolveEventHandler GetEventHandler(string namespaceName)
		{
			return (_, args) =>
			{
				var resName = new AssemblyName(args.Name).Name;
				// For any other assembly it returns null, so other resolvers and default probing
				// stay in charge.
				if (resName.StartsWith("Loc5Resources") == false)
					return null;

				var assembly = Assembly.GetExecutingAssembly();

				var cultureInfo = new AssemblyName(args.Name).CultureInfo;

				var manifestResourceNames = assembly.GetManifestResourceNames();

				var cNameWithDashes = cultureInfo.Name;

				string manifestResourceName;

				// The invariant culture has an empty name and maps to the resource without a
				// culture segment.
				if (string.IsNullOrEmpty(cNameWithDashes))
				{
					manifestResourceName = $"{namespaceName}.Resources.{resName}.dll";
				}
				else
				{
					manifestResourceName = $"{namespaceName}.Resources.{cNameWithDashes}.{resName}.dll";

					if (!manifestResourceNames.Contains(manifestResourceName))
					{
						// now try with underscored
						var cNameWithUnderscores = cNameWithDashes.Replace('-', '_');
						manifestResourceName = $"{namespaceName}.Resources.{cNameWithUnderscores}.{resName}.dll";

						if (!manifestResourceNames.Contains(manifestResourceName))
						{
							// now try with without extension of country region
							var cNameBaseLanguage = cultureInfo.TwoLetterISOLanguageName;

							manifestResourceName = $"{namespaceName}.Resources.{cNameBaseLanguage}.{resName}.dll";

							if (!manifestResourceNames.Contains(manifestResourceName))
								return null;
						}
					}
				}

				using (var stream = assembly.GetManifestResourceStream(manifestResourceName))
				{
					if (stream == null)
						return null;

					var buf = new byte[stream.Length];
					// The whole resource is read into memory and loaded from bytes.
					stream.Read(buf, 0, buf.Length);

					return Assembly.Load(buf);
				}
			};
		}
	}
}
