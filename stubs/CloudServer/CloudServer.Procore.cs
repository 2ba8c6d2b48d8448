// Stand-in for the Procore side the viewer's document gallery reaches: the server's procore/token/information
// (the Procore token of a user whose Procore account is connected) and Procore's documents API under procore/
// (rest/v1.0/folders, folders/<id>, files/<id>, each for the connected company's project; a version's url is its
// content under procore/content/<version id>), answering Procore's JSON for what was stored.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		/// <summary>Procore's root path here; a client's Procore URL is BaseUrl + this.</summary>
		public const string ProcorePrefix = "procore/";
		public string ProcoreUrl => BaseUrl + ProcorePrefix;

		class ProcoreItem
		{
			public long id;
			public long? parentId;
			public string name;
			public bool folder;
			public DateTime updated = DateTime.UtcNow;
			public readonly List<(long id, byte[] content, DateTime at)> versions = new List<(long, byte[], DateTime)>();
		}

		readonly Dictionary<string, (string login, long company, long project)> procoreTokens = new Dictionary<string, (string, long, long)>();
		readonly Dictionary<long, ProcoreItem> procoreItems = new Dictionary<long, ProcoreItem>();
		long nextProcoreId = 5000;

		/// <summary>Connects the user's Procore account to the company's project; returns its root folder's id.</summary>
		public long ConnectProcore(string login, long companyId, long projectId)
		{
			lock (sync)
			{
				procoreTokens["procore-" + Guid.NewGuid().ToString("N")] = (login, companyId, projectId);
				var root = new ProcoreItem { id = nextProcoreId++, name = "Documents", folder = true };
				procoreItems[root.id] = root;
				return root.id;
			}
		}

		public long AddProcoreFolder(string name, long parentId)
		{
			lock (sync)
			{
				var item = new ProcoreItem { id = nextProcoreId++, name = name, folder = true, parentId = parentId };
				procoreItems[item.id] = item;
				return item.id;
			}
		}

		public long AddProcoreFile(string name, long parentId, byte[] content)
		{
			lock (sync)
			{
				var item = new ProcoreItem { id = nextProcoreId++, name = name, parentId = parentId };
				item.versions.Add((nextProcoreId++, content, DateTime.UtcNow));
				procoreItems[item.id] = item;
				return item.id;
			}
		}

		JObject procoreToken(User u)
		{
			if (u == null) return fail(INVALID_TICKET, "not signed in");
			var token = procoreTokens.Where(kv => string.Equals(kv.Value.login, u.login, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).FirstOrDefault();
			if (token == null) return fail(OBJECT_NOT_EXISTS, "no procore account connected");
			return ok(new JObject { ["token"] = token });
		}

		string procorePath(ProcoreItem i)
		{
			var names = new List<string>();
			for (var p = i; p?.parentId != null; p = procoreItems.TryGetValue(p.parentId.Value, out var pi) ? pi : null)
				names.Insert(0, p.name);
			return string.Join("/", names);
		}

		JObject procoreFile(ProcoreItem i) => new JObject
		{
			["id"] = i.id, ["name"] = i.name, ["parent_id"] = i.parentId, ["name_with_path"] = procorePath(i),
			["size"] = i.versions.Last().content.Length, ["updated_at"] = iso(i.updated), ["created_at"] = iso(i.versions[0].at),
			["file_versions"] = new JArray(i.versions.Select((v, n) => new JObject
			{
				["file_id"] = i.id, ["id"] = v.id, ["number"] = n + 1, ["size"] = v.content.Length, ["created_at"] = iso(v.at),
				["url"] = ProcoreUrl + "content/" + v.id,
			})),
		};

		JObject procoreFolder(ProcoreItem i, bool children)
		{
			var o = new JObject { ["id"] = i.id, ["name"] = i.name, ["parent_id"] = i.parentId, ["name_with_path"] = procorePath(i), ["updated_at"] = iso(i.updated) };
			var inside = procoreItems.Values.Where(c => c.parentId == i.id).OrderBy(c => c.name).ToList();
			o["has_children"] = inside.Any(c => c.folder);
			if (children)
			{
				o["folders"] = new JArray(inside.Where(c => c.folder).Select(c => procoreFolder(c, false)));
				o["files"] = new JArray(inside.Where(c => !c.folder).Select(procoreFile));
			}
			return o;
		}

		/// <summary>Answers one Procore route (after procore/); runs under the store lock.</summary>
		void procoreApi(HttpListenerContext ctx, string route, NameValueCollection prms)
		{
			var auth = ctx.Request.Headers["Authorization"] ?? "";
			if (!auth.StartsWith("Bearer ") || !procoreTokens.TryGetValue(auth.Substring("Bearer ".Length), out var account))
			{
				write(ctx, 401, new JObject { ["errors"] = "unauthorized" }.ToString());
				return;
			}
			var parts = route.Split('/');
			if (parts[0] == "content" && parts.Length == 2)
			{
				var version = procoreItems.Values.SelectMany(i => i.versions).FirstOrDefault(v => v.id.ToString() == parts[1]);
				if (version.content == null) { write(ctx, 404, "{\"errors\":\"not found\"}"); return; }
				ctx.Response.StatusCode = 200;
				ctx.Response.ContentType = "application/octet-stream";
				ctx.Response.ContentLength64 = version.content.Length;
				ctx.Response.OutputStream.Write(version.content, 0, version.content.Length);
				ctx.Response.OutputStream.Close();
				return;
			}
			// rest/v1.0/folders[/<id>] and rest/v1.0/files/<id>, for the connected company's project only
			var kind = parts.Length > 2 ? parts[2] : null;
			ProcoreItem item = null;
			if (ctx.Request.Headers["Procore-Company-Id"] != account.company.ToString() || prms["project_id"] != account.project.ToString())
				{ write(ctx, 403, "{\"errors\":\"no access to the project\"}"); return; }
			if (kind == "folders" && parts.Length == 3)
				item = procoreItems.Values.FirstOrDefault(i => i.folder && i.parentId == null);
			else if ((kind == "folders" || kind == "files") && parts.Length == 4 && long.TryParse(parts[3], out var id))
				procoreItems.TryGetValue(id, out item);
			if (item == null || item.folder != (kind == "folders"))
			{
				write(ctx, 404, "{\"errors\":\"not found\"}");
				return;
			}
			write(ctx, 200, (item.folder ? procoreFolder(item, true) : procoreFile(item)).ToString(Newtonsoft.Json.Formatting.None));
		}
	}
}
