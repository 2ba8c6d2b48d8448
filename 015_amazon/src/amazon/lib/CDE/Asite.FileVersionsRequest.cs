// State of Asite.FileVersionsRequest and Asite.CachedFileVersions (CDE/Asite.SearchUrlsAndMAOTask.cs): the request for
// one file's versions, and the read of its versions from the project cache.
using System.Threading.Tasks;
using SQLite;

namespace amazon.lib.CDE
{
	public partial class Asite
	{
		private sealed class FileVersionsRequest
		{
			public Asite owner;
			public string hostName;
			public ralveto.CDE.Asite.ShortId workspaceId;
			public bool revertOrder;
			public ralveto.Project project;
			public bool from_cache;
			public File item;
			public UrlBuilder builder;

			public (ralveto.Project, ResultInfo, AnswerItemVersions) Answer(ResultInfo resInfo, AnswerItemVersions versions) => (project, resInfo, versions);

			// the versions request on the built URL (Asite.RequestItemVersionsAsync)
			public async Task<(ralveto.Project, ResultInfo, AnswerItemVersions)> RequestAsync() =>
				await owner.RequestItemVersionsAsync(hostName, project, builder, revertOrder).ConfigureAwait(false);
		}

		private sealed class CachedFileVersions
		{
			public FileVersionsRequest request;
			public AnswerItemVersions versions;

			public ResultInfo ReadVersions(SQLiteConnection dbc) =>
				ReadCachedItemVersions(dbc, request.item.id, request.hostName, request.workspaceId, request.revertOrder, ref versions);
		}
	}
}
