// Stand-in for the Asite side the viewer's document gallery reaches: the server's asite/token/information (the Asite
// token of a user whose Asite account is connected) and Asite's API under asite/<host>/api/workspace/ (the workspace
// list, a workspace's folder tree, a folder's documents, a document's revisions, a revision's content), answering the
// asiteDataList XML documents for what was stored. Ids are full ids ("<short>$$<suffix>") as Asite gives them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		/// <summary>Asite's root path here; a client's Asite URL format is AsiteUrl (the host name in place of {0}).</summary>
		public const string AsitePrefix = "asite/";
		public string AsiteUrl => BaseUrl + AsitePrefix + "{0}";

		class AsiteFolder { public string id, name, parentId; }
		class AsiteDoc { public string id, name, folderId; public readonly List<(string id, byte[] content, DateTime at)> revisions = new List<(string, byte[], DateTime)>(); }

		readonly Dictionary<string, string> asiteTokens = new Dictionary<string, string>();
		string asiteWorkspace, asiteWorkspaceName;
		readonly List<AsiteFolder> asiteFolders = new List<AsiteFolder>();
		readonly List<AsiteDoc> asiteDocs = new List<AsiteDoc>();
		int nextAsiteId = 9000;

		string asiteId() => nextAsiteId++ + "$$" + Guid.NewGuid().ToString("N").Substring(0, 6);

		/// <summary>Connects the user's Asite account to a workspace (its root folder made); returns the workspace's full id.</summary>
		public string ConnectAsite(string login, string workspaceName)
		{
			lock (sync)
			{
				asiteTokens["asite-" + Guid.NewGuid().ToString("N")] = login;
				asiteWorkspace = asiteId();
				asiteWorkspaceName = workspaceName;
				asiteFolders.Add(new AsiteFolder { id = asiteId(), name = workspaceName });
				return asiteWorkspace;
			}
		}

		/// <summary>Adds a folder under the parent (the workspace's root when none); returns its full id.</summary>
		public string AddAsiteFolder(string name, string parentId = null)
		{
			lock (sync)
			{
				var f = new AsiteFolder { id = asiteId(), name = name, parentId = parentId ?? asiteFolders[0].id };
				asiteFolders.Add(f);
				return f.id;
			}
		}

		/// <summary>Adds a document, or a new revision of the folder's document of that name; returns the document's full id.</summary>
		public string AddAsiteDocument(string name, string folderId, byte[] content)
		{
			lock (sync)
			{
				var d = asiteDocs.FirstOrDefault(x => x.folderId == folderId && x.name == name);
				if (d == null) asiteDocs.Add(d = new AsiteDoc { id = asiteId(), name = name, folderId = folderId });
				d.revisions.Add((asiteId(), content, DateTime.UtcNow));
				return d.id;
			}
		}

		JObject asiteToken(User u)
		{
			if (u == null) return fail(INVALID_TICKET, "not signed in");
			var token = asiteTokens.Where(kv => string.Equals(kv.Value, u.login, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).FirstOrDefault();
			if (token == null) return fail(OBJECT_NOT_EXISTS, "no asite account connected");
			return ok(new JObject { ["token"] = token, ["login"] = u.login });
		}

		static string x(string s) => SecurityElement.Escape(s ?? "");

		string asiteFolderXml(AsiteFolder f) =>
			"<folderVO><FolderID>" + x(f.id) + "</FolderID><FolderName>" + x(f.name) + "</FolderName>" + (f.parentId == null ? "" : "<ParentFolderID>" + x(f.parentId) + "</ParentFolderID>")
			+ "<IsActive>true</IsActive>" + string.Concat(asiteFolders.Where(c => c.parentId == f.id).Select(asiteFolderXml)) + "</folderVO>";

		static string asiteRevisionXml(AsiteDoc d, int n) =>
			"<DocInfo_RevisionDetailsVO><DocumentId>" + x(d.id) + "</DocumentId><ParentFolderID>" + x(d.folderId) + "</ParentFolderID><Revision_ID>" + x(d.revisions[n].id)
			+ "</Revision_ID><Revision_Counter>" + (n + 1) + "</Revision_Counter><File_Name>" + x(d.name) + "</File_Name><File_Size>" + d.revisions[n].content.Length + "</File_Size></DocInfo_RevisionDetailsVO>";

		static void writeAsite(HttpListenerContext ctx, int status, string xml)
		{
			var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><asiteDataList>" + xml + "</asiteDataList>");
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/xml";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.OutputStream.Close();
		}

		static void writeAsiteError(HttpListenerContext ctx, int status, ushort code, string message) =>
			writeAsite(ctx, status, "<errorCode>" + code + "</errorCode><errorMessage>" + x(message) + "</errorMessage>");

		/// <summary>Answers one Asite route (after asite/&lt;host&gt;/); runs under the store lock.</summary>
		void asiteApi(HttpListenerContext ctx, string route)
		{
			var auth = ctx.Request.Headers["Authorization"] ?? "";
			if (!auth.StartsWith("Bearer ") || !asiteTokens.ContainsKey(auth.Substring("Bearer ".Length)))
			{
				writeAsiteError(ctx, 401, 401, "unauthorized");
				return;
			}
			var p = route.Split('/').Select(Uri.UnescapeDataString).ToArray();
			if (p.Length < 3 || p[0] != "api" || p[1] != "workspace")
			{
				writeAsiteError(ctx, 404, 404, "unknown route " + route);
				return;
			}
			if (p.Length == 3 && p[2] == "workspacelist")
			{
				writeAsite(ctx, 200, "<workspaceVO><Workspace_Id>" + x(asiteWorkspace) + "</Workspace_Id><Workspace_Name>" + x(asiteWorkspaceName) + "</Workspace_Name></workspaceVO>");
				return;
			}
			if (p[2] != asiteWorkspace)
			{
				writeAsiteError(ctx, 404, 299, "no such workspace");
				return;
			}
			if (p.Length == 4 && p[3] == "folders")
			{
				writeAsite(ctx, 200, asiteFolderXml(asiteFolders[0]));
				return;
			}
			var folder = p.Length >= 6 && p[3] == "folder" ? asiteFolders.FirstOrDefault(f => f.id == p[4]) : null;
			var doc = folder != null && p.Length == 7 && p[5] == "commentinfo" ? asiteDocs.FirstOrDefault(d => d.id == p[6] && d.folderId == folder.id) : null;
			var revision = folder != null && p.Length == 7 && p[5] == "downloadDocument" ? asiteDocs.Where(d => d.folderId == folder.id).SelectMany(d => d.revisions).FirstOrDefault(r => r.id == p[6]) : default;
			if (folder != null && p.Length == 6 && p[5] == "firstpage_doclist")
				writeAsite(ctx, 200, string.Concat(asiteDocs.Where(d => d.folderId == folder.id).Select(d => "<documentVO><DocumentId>" + x(d.id) + "</DocumentId><FolderId>" + x(folder.id)
					+ "</FolderId><FileName>" + x(d.name) + "</FileName><RevisionId>" + x(d.revisions.Last().id) + "</RevisionId><RevNo>" + d.revisions.Count + "</RevNo><FileSize>"
					+ d.revisions.Last().content.Length + "</FileSize><PublishedDate>" + d.revisions.Last().at.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "</PublishedDate></documentVO>")));
			else if (doc != null)
				writeAsite(ctx, 200, string.Concat(Enumerable.Range(0, doc.revisions.Count).Reverse().Select(n => asiteRevisionXml(doc, n))));
			else if (revision.content != null)
			{
				ctx.Response.StatusCode = 200;
				ctx.Response.ContentType = "application/octet-stream";
				ctx.Response.ContentLength64 = revision.content.Length;
				ctx.Response.OutputStream.Write(revision.content, 0, revision.content.Length);
				ctx.Response.OutputStream.Close();
			}
			else
				writeAsiteError(ctx, 404, 299, "not found");
		}
	}
}
