// SharePoint.GetGCItems / GetProjectMarkers as SharePoint.GarbageCollect (CDE/SharePoint.FilesAndGC.cs) calls
// them: the cached SharePoint files found on disk (the same scan SharePoint.GC does) and the markers
// loaded for the open project.
using System;
using System.Collections.Generic;
using System.IO;
using vim;

namespace amazon.lib.CDE
{
	public partial class SharePoint
	{
		// every cached file of "<cache folder>/sharepoint" whose name parses; names that don't
		// parse are deleted, as in GC
		static Dictionary<string, GCItem> GetGCItems(ralveto.Project.CDEsCache cdesCache)
		{
			var fileMap = new Dictionary<string, GCItem>();
			string sharepointFolder = Path.Combine(cdesCache.Folder, ExternalServiceName);
			if (!Directory.Exists(sharepointFolder))
				return fileMap;

			foreach (var file in new DirectoryInfo(sharepointFolder).GetFiles())
			{
				if (ParseCachedFileName(file.Name, out var hostName, out var site, out var file_id, out var file_version_id))
				{
					fileMap.Add(file.Name, new GCItem() { file = file, host_name_id = hostName, site_id = site, file_id = file_id, version_id = file_version_id });
				}
				else
				{
					try
					{
						file.Delete();
					}
					catch (Exception e)
					{
						Log.Write(e.ToString());
					}
				}
			}
			return fileMap;
		}

		// the loaded markers, or none when the marker store is not open
		static List<Marker> GetProjectMarkers(ralveto.Project project)
		{
			var api = Marker.api;
			if (project == null || api == null || !api.IsOpen())
				return new List<Marker>();
			api.GetAllLoaded(out List<Marker> markers);
			return markers ?? new List<Marker>();
		}
	}
}
