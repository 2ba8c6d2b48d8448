// Project.CDEsCache.FileExt as the CDE download answers pass it (CDE/SharePoint.cs, CDE/Asite.FileAndWorkspaceRequests.cs):
// besides the cached timestamps, a download answer tells how the cached file came about
// (GetCachedFile flags) and whether it is a .dwg file.
namespace ralveto
{
	public partial class Project
	{
		public partial class CDEsCache
		{
			public partial class FileExt
			{
				public int cached_file_flags { get; set; }

				public bool HasFlag(int flag) => (cached_file_flags & flag) == flag;

				public static class GetCachedFile
				{
					public const int FromDownloadingTask = 1;
					public const int NetworkSideIssue = 2;
					public const int NotFoundInCDE = 4;
					public const int Dwg = 8;
					public const int Ignore = 16;

					public static FileExt SetFlag(int flag) => new FileExt() { cached_file_flags = flag };
				}

				// a downloaded .dwg file
				public static FileExt dwg => GetCachedFile.SetFlag(GetCachedFile.Dwg);

				// a downloaded file of any other type
				public static FileExt Ignore => GetCachedFile.SetFlag(GetCachedFile.Ignore);
			}
		}
	}
}
