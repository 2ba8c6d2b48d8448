// Stand-in for the SharePoint side the viewer's document gallery reaches: the server's sharepoint/token/information
// (the SharePoint token of a user whose account is connected to the site's host, asked by resourceIdentifier) and a
// site's REST routes under sharepoint-site/<host>/<site>/_api/web/ (the document libraries of lists, GetFolderById
// with its files and subfolders, GetFileById with its properties, versions and content), answering SharePoint's
// verbose OData JSON for what was stored. The client reaches a site as https://<host>/...; a test maps that address
// to SharePointUrl + <host>/....
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		public const string SharePointPrefix = "sharepoint-site/";
		public string SharePointUrl => BaseUrl + SharePointPrefix;

		class SharePointItem
		{
			public string id, name, parentId, library;
			public bool folder;
			public DateTime created = DateTime.UtcNow;
			public readonly List<(byte[] content, DateTime at, string by)> versions = new List<(byte[], DateTime, string)>();
		}

		readonly Dictionary<string, (string login, string host)> sharePointTokens = new Dictionary<string, (string, string)>();
		readonly Dictionary<string, SharePointItem> sharePointItems = new Dictionary<string, SharePointItem>();

		/// <summary>Connects the user's SharePoint account at the host (e.g. contoso.sharepoint.com).</summary>
		public void ConnectSharePoint(string login, string host)
		{
			lock (sync) sharePointTokens["sp-" + Guid.NewGuid().ToString("N")] = (login, host);
		}

		/// <summary>Adds a document library; returns its root folder's id.</summary>
		public string AddSharePointLibrary(string title) => addSharePoint(title, null, true, null, title);

		public string AddSharePointFolder(string name, string parentId) => addSharePoint(name, parentId, true, null, null);

		/// <summary>Adds a file, or a new version of the file of that name in the folder, by the user named (SharePoint's
		/// own account when none is); returns the file's id.</summary>
		public string AddSharePointFile(string name, string parentId, byte[] content, string by = "System Account") => addSharePoint(name, parentId, false, content, null, by);

		string addSharePoint(string name, string parentId, bool folder, byte[] content, string library, string by = null)
		{
			lock (sync)
			{
				var item = folder ? null : sharePointItems.Values.FirstOrDefault(i => !i.folder && i.parentId == parentId && i.name == name);
				if (item == null)
					sharePointItems[(item = new SharePointItem { id = Guid.NewGuid().ToString(), name = name, parentId = parentId, folder = folder,
						library = library ?? sharePointItems[parentId].library }).id] = item;
				if (!folder) item.versions.Add((content, DateTime.UtcNow, by));
				return item.id;
			}
		}

		JObject sharePointToken(User u, string resourceIdentifier)
		{
			if (u == null) return fail(INVALID_TICKET, "not signed in");
			var host = new Uri(resourceIdentifier ?? "https://").Host;
			var token = sharePointTokens.Where(kv => string.Equals(kv.Value.login, u.login, StringComparison.OrdinalIgnoreCase) && kv.Value.host == host)
				.Select(kv => kv.Key).FirstOrDefault();
			return token == null ? fail(OBJECT_NOT_EXISTS, "no sharepoint account connected at " + host) : ok(new JObject { ["token"] = token });
		}

		string sharePointPath(SharePointItem i) => i.parentId == null ? "/" + i.library : sharePointPath(sharePointItems[i.parentId]) + "/" + i.name;

		JObject sharePointData(SharePointItem i, string site, string apiUrl)
		{
			var path = site + sharePointPath(i);
			var at = i.versions.Count > 0 ? i.versions.Last().at : i.created;
			var data = new JObject
			{
				["__metadata"] = new JObject { ["id"] = i.id, ["uri"] = apiUrl + (i.folder ? "GetFolderById('" : "GetFileById('") + i.id + "')", ["type"] = i.folder ? "SP.Folder" : "SP.File" },
				["Exists"] = true, ["Name"] = i.parentId == null ? i.library : i.name, ["ServerRelativeUrl"] = path, ["UniqueId"] = i.id,
				["TimeCreated"] = iso(i.created), ["TimeLastModified"] = iso(at),
			};
			if (i.folder)
				data["ItemCount"] = sharePointItems.Values.Count(c => c.parentId == i.id);
			else
			{
				data["Length"] = i.versions.Last().content.Length;
				data["UIVersion"] = data["MajorVersion"] = i.versions.Count * 512;
				data["UIVersionLabel"] = i.versions.Count + ".0";
				data["Properties"] = new JObject { ["vti_x005f_parentid"] = "{" + i.parentId + "}" };
				data["Author"] = sharePointUser(i.versions[0].by);
				data["ModifiedBy"] = sharePointUser(i.versions.Last().by);
			}
			return data;
		}

		static JObject sharePointUser(string name) => new JObject { ["__metadata"] = new JObject { ["type"] = "SP.User" }, ["Title"] = name, ["LoginName"] = name };

		static void writeSharePoint(HttpListenerContext ctx, int status, JToken json) => write(ctx, status, json.ToString(Newtonsoft.Json.Formatting.None));

		static JObject sharePointError(string message) => new JObject { ["error"] = new JObject { ["code"] = "-2147024894, System.IO.FileNotFoundException", ["message"] = new JObject { ["lang"] = "en-US", ["value"] = message } } };

		/// <summary>Answers one site route (after sharepoint-site/); runs under the store lock.</summary>
		void sharePointApi(HttpListenerContext ctx, string route, NameValueCollection prms)
		{
			var at = route.IndexOf("/_api/web/", StringComparison.OrdinalIgnoreCase);
			var auth = ctx.Request.Headers["Authorization"] ?? "";
			if (at < 0 || !auth.StartsWith("Bearer ") || !sharePointTokens.TryGetValue(auth.Substring("Bearer ".Length), out var account)
				|| route.Substring(0, route.IndexOf('/')) != account.host)
			{
				writeSharePoint(ctx, 401, sharePointError("unauthorized"));
				return;
			}
			var site = route.Substring(route.IndexOf('/'), at - route.IndexOf('/'));
			var apiUrl = "https://" + route.Substring(0, at) + "/_api/web/";
			var call = Uri.UnescapeDataString(route.Substring(at + "/_api/web/".Length));
			if (call.Equals("lists", StringComparison.OrdinalIgnoreCase))
			{
				int.TryParse(prms["$top"], out var top);
				int.TryParse(prms["$skip"], out var skip);
				var roots = sharePointItems.Values.Where(i => i.parentId == null).OrderBy(i => i.library).ToList();
				var page = roots.Skip(skip).Take(top > 0 ? top : roots.Count).Select(i =>
				{
					var root = sharePointData(i, site, apiUrl);
					root["Properties"] = new JObject { ["vti_x005f_listtitle"] = i.library };
					return new JObject { ["Id"] = i.id, ["Title"] = i.library, ["Created"] = iso(i.created), ["LastItemModifiedDate"] = iso(i.created),
						["ListItemEntityTypeFullName"] = "SP.Data.DocumentsItem", ["RootFolder"] = root };
				});
				var d = new JObject { ["results"] = new JArray(page) };
				if (top > 0 && skip + top < roots.Count)
					d["__next"] = apiUrl + "lists?$skip=" + (skip + top);
				writeSharePoint(ctx, 200, new JObject { ["d"] = d });
				return;
			}
			var m = Regex.Match(call, @"^Get(Folder|File)ById\('([^']*)'\)(?:/(\$value|Versions)(?:/GetById\((\d+)\)/\$value)?)?$", RegexOptions.IgnoreCase);
			if (!m.Success || !sharePointItems.TryGetValue(m.Groups[2].Value, out var item) || item.folder != (m.Groups[1].Value == "Folder"))
			{
				writeSharePoint(ctx, 404, sharePointError("File Not Found."));
				return;
			}
			var data = sharePointData(item, site, apiUrl);
			if (item.folder)
			{
				var inside = sharePointItems.Values.Where(c => c.parentId == item.id).OrderBy(c => c.name).ToList();
				data["Files"] = new JObject { ["results"] = new JArray(inside.Where(c => !c.folder).Select(c => sharePointData(c, site, apiUrl))) };
				data["Folders"] = new JObject { ["results"] = new JArray(inside.Where(c => c.folder).Select(c => sharePointData(c, site, apiUrl))) };
				data["Properties"] = new JObject { ["vti_x005f_listtitle"] = item.library };
				if (item.parentId != null)
					data["ParentFolder"] = sharePointData(sharePointItems[item.parentId], site, apiUrl);
				writeSharePoint(ctx, 200, new JObject { ["d"] = data });
				return;
			}
			if (m.Groups[3].Value.Equals("Versions", StringComparison.OrdinalIgnoreCase) && !m.Groups[4].Success)
			{
				// the earlier versions (the current one is the file itself)
				writeSharePoint(ctx, 200, new JObject { ["d"] = new JObject { ["results"] = new JArray(Enumerable.Range(1, item.versions.Count - 1).Select(n => new JObject
				{
					["ID"] = n * 512, ["VersionLabel"] = n + ".0", ["Url"] = "_vti_history/" + n * 512 + sharePointPath(item), ["Created"] = iso(item.versions[n - 1].at),
					["IsCurrentVersion"] = false, ["CreatedBy"] = sharePointUser(item.versions[n - 1].by), ["Size"] = item.versions[n - 1].content.Length, ["Length"] = item.versions[n - 1].content.Length.ToString(),
				})) } });
				return;
			}
			if (m.Groups[3].Success)
			{
				var n = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) / 512 : item.versions.Count;
				if (n < 1 || n > item.versions.Count) { writeSharePoint(ctx, 404, sharePointError("Version Not Found.")); return; }
				var content = item.versions[n - 1].content;
				ctx.Response.StatusCode = 200;
				ctx.Response.ContentType = "application/octet-stream";
				ctx.Response.ContentLength64 = content.Length;
				ctx.Response.OutputStream.Write(content, 0, content.Length);
				ctx.Response.OutputStream.Close();
				return;
			}
			writeSharePoint(ctx, 200, new JObject { ["d"] = data });
		}
	}
}
