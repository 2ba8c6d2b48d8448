// State of Asite.FileInfoRequest (CDE/Asite.InfoSearchDownloadRequests.cs): the request for one file's details and what
// its answer is cached under.
using System;

namespace amazon.lib.CDE
{
	public partial class Asite
	{
		private sealed partial class FileInfoRequest
		{
			public Asite owner;
			public string hostName;
			public string workspace;
			public ralveto.Project project;
			public File item;
			public UrlBuilder builder;
			// whether a failed request may be answered from the cached body
			public Func<ResultInfo, bool> useCache;
		}
	}
}
