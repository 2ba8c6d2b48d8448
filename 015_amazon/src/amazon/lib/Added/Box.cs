// Box as the cloud-project code calls it: login state as AccountManager sets it (Box.setLogged
// beside Procore.setLogged and Forge.setLogged; the provider is BoxInstance, a CDEBase that keeps
// the logins itself), the file description cached in boxFileInfo.body (Box API JSON) and where a
// downloaded version lies in the CDE cache (ClouderProject.2).
using Notifier.protocol;

namespace amazon.lib
{
	static class Box
	{
		public const string ExternalServiceName = "box";

		internal static void setLogged(bool In, string name, string login)
		{
			// logged out: every Box login goes (AccountManager passes no name then)
			if (In) BoxInstance.Instance.setLogged(ExternalServiceOperation.Status.ACTIVE, name, login);
			else BoxInstance.Instance.ResetAllLogins();
		}

		public class File
		{
			public string id;
			public string name;
			public FileVersion file_version;
		}

		public class FileVersion
		{
			public string id;
		}

		// like Procore's cache files: <cache>/box/<file id>_<version id>
		public static string GetCachedFilePath(ralveto.Project.CDEsCache cache, string file_id, string version_id)
		{
			return System.IO.Path.Combine(cache.Folder, ExternalServiceName, $"{file_id}_{version_id}");
		}
	}
}
