// Box as the cloud-project code calls it: login state as AccountManager sets it (Box.setLogged
// beside Procore.setLogged and Forge.setLogged; the provider is BoxInstance, a CDEBase that keeps
// the logins itself), the file description cached in boxFileInfo.body (Box API JSON) and where a
// downloaded version lies in the CDE cache (ClouderProject.2).
using System;
using System.Collections.Generic;
using System.IO;
using Notifier.protocol;
using vim;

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

		// ClouderProject.2 downloads a Box link like a Procore or Forge one; the provider is BoxInstance.
		public static void RequestLinkDownload(ralveto.Project project, Marker.CDELink link, Action<ralveto.Project, ResultInfo, string, string, CDE.CDEBase.IVersionInfo, ralveto.Project.CDEsCache.FileExt> answer, ralveto.Project.CDELink.FileDownloadSrc src, bool answerToMainThread, int timeout, ralveto.ProgressAsyncInterface progress, int numAttemps, int priority, long max_size)
			=> BoxInstance.Instance.RequestLinkDownload(project, link, answer, src, answerToMainThread, timeout, progress, numAttemps, priority, max_size);

		// Box's part of ClouderProject's cache cleaning: with document cleaning on, cached Box files
		// last used before the settings' age are deleted; none of them is a last-open file to report.
		public static List<ralveto.Project.GCLastOpenFile> GC(ralveto.Project project, MarkerAPI marker_api, LoadFullCahceAndGCSettings settings, List<ralveto.Project.IContent> all_content)
		{
			var res = new List<ralveto.Project.GCLastOpenFile>();
			var dir = new DirectoryInfo(System.IO.Path.Combine(project.cdesCache.Folder, ExternalServiceName));
			if (!settings.cde.IsDocsCleaningEnabled() || !dir.Exists)
				return res;
			foreach (var file in dir.GetFiles())
			{
				if (!settings.cde.IsShouldRemoveDocByLastUsingDate(file.LastAccessTime))
					continue;
				try { file.Delete(); }
				catch (IOException e) { Log.Write("Box.GC: " + e.Message); }
			}
			return res;
		}
	}
}
