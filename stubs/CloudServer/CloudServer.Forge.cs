// Stand-in for the Forge side the viewer's document gallery reaches: the server's forge/token/information (the
// Forge token of a user whose Forge account is connected) and Forge's data API under forge/ (a hub project's
// topFolders, data/v1 folders/<id>, their contents, items/<id>, their versions; a version's storage link is its
// content under forge/content/<version id>), answering Forge's JSON API documents for what was stored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		/// <summary>Forge's root path here; a client's Forge URL is BaseUrl + this.</summary>
		public const string ForgePrefix = "forge/";
		public string ForgeUrl => BaseUrl + ForgePrefix;

		class ForgeItem
		{
			public string id, name, parentId;
			public bool folder;
			public DateTime created = DateTime.UtcNow;
			public readonly List<(string id, byte[] content, DateTime at)> versions = new List<(string, byte[], DateTime)>();
		}

		readonly Dictionary<string, (string login, string hub, string project)> forgeTokens = new Dictionary<string, (string, string, string)>();
		readonly Dictionary<string, ForgeItem> forgeItems = new Dictionary<string, ForgeItem>();
		int nextForgeId = 7000;

		/// <summary>Connects the user's Forge account to the hub's project; returns the id of its top folder.</summary>
		public string ConnectForge(string login, string hubId, string projectId, string topFolder = "Project Files")
		{
			lock (sync)
			{
				forgeTokens["forge-" + Guid.NewGuid().ToString("N")] = (login, hubId, projectId);
				var top = new ForgeItem { id = "urn:adsk.wipprod:fs.folder:" + nextForgeId++, name = topFolder, folder = true };
				forgeItems[top.id] = top;
				return top.id;
			}
		}

		public string AddForgeFolder(string name, string parentId)
		{
			lock (sync)
			{
				var item = new ForgeItem { id = "urn:adsk.wipprod:fs.folder:" + nextForgeId++, name = name, folder = true, parentId = parentId };
				forgeItems[item.id] = item;
				return item.id;
			}
		}

		/// <summary>Adds a file, or a new version of the file of that name in the folder; returns the file's id.</summary>
		public string AddForgeFile(string name, string parentId, byte[] content)
		{
			lock (sync)
			{
				var item = forgeItems.Values.FirstOrDefault(i => !i.folder && i.parentId == parentId && i.name == name);
				if (item == null)
					forgeItems[(item = new ForgeItem { id = "urn:adsk.wipprod:dm.lineage:" + nextForgeId++, name = name, parentId = parentId }).id] = item;
				item.versions.Add(("urn:adsk.wipprod:fs.file:vf." + nextForgeId++, content, DateTime.UtcNow));
				return item.id;
			}
		}

		JObject forgeToken(User u)
		{
			if (u == null) return fail(INVALID_TICKET, "not signed in");
			var token = forgeTokens.Where(kv => string.Equals(kv.Value.login, u.login, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).FirstOrDefault();
			if (token == null) return fail(OBJECT_NOT_EXISTS, "no forge account connected");
			return ok(new JObject { ["token"] = token });
		}

		JObject forgeParent(ForgeItem i) => i.parentId == null ? new JObject()
			: new JObject { ["parent"] = new JObject { ["data"] = new JObject { ["type"] = "folders", ["id"] = i.parentId } } };

		JObject forgeData(ForgeItem i) => new JObject
		{
			["type"] = i.folder ? "folders" : "items", ["id"] = i.id,
			["attributes"] = new JObject { ["name"] = i.name, ["displayName"] = i.name, ["createTime"] = iso(i.created), ["lastModifiedTime"] = iso(i.versions.Count > 0 ? i.versions.Last().at : i.created), ["hidden"] = false },
			["relationships"] = forgeParent(i),
		};

		JObject forgeVersion(ForgeItem i, int n) => new JObject
		{
			["type"] = "versions", ["id"] = i.versions[n].id,
			["attributes"] = new JObject { ["name"] = i.name, ["displayName"] = i.name, ["versionNumber"] = n + 1, ["storageSize"] = i.versions[n].content.Length, ["createTime"] = iso(i.versions[n].at), ["lastModifiedTime"] = iso(i.versions[n].at) },
			["relationships"] = new JObject
			{
				["item"] = new JObject { ["data"] = new JObject { ["type"] = "items", ["id"] = i.id } },
				["storage"] = new JObject { ["meta"] = new JObject { ["link"] = new JObject { ["href"] = ForgeUrl + "content/" + Uri.EscapeDataString(i.versions[n].id) } } },
			},
		};

		static void writeForge(HttpListenerContext ctx, int status, JToken json) => write(ctx, status, json.ToString(Newtonsoft.Json.Formatting.None));

		static JObject forgeError(int status, string detail) => new JObject { ["jsonapi"] = new JObject { ["version"] = "1.0" }, ["errors"] = new JArray(new JObject { ["status"] = status.ToString(), ["detail"] = detail }) };

		/// <summary>Answers one Forge route (after forge/); runs under the store lock.</summary>
		void forgeApi(HttpListenerContext ctx, string route)
		{
			var auth = ctx.Request.Headers["Authorization"] ?? "";
			if (!auth.StartsWith("Bearer ") || !forgeTokens.TryGetValue(auth.Substring("Bearer ".Length), out var account))
			{
				writeForge(ctx, 401, forgeError(401, "unauthorized"));
				return;
			}
			var parts = route.Split('/').Select(Uri.UnescapeDataString).ToArray();
			if (parts.Length == 2 && parts[0] == "content")
			{
				var version = forgeItems.Values.SelectMany(i => i.versions).FirstOrDefault(v => v.id == parts[1]);
				if (version.content == null) { writeForge(ctx, 404, forgeError(404, "not found")); return; }
				ctx.Response.StatusCode = 200;
				ctx.Response.ContentType = "application/octet-stream";
				ctx.Response.ContentLength64 = version.content.Length;
				ctx.Response.OutputStream.Write(version.content, 0, version.content.Length);
				ctx.Response.OutputStream.Close();
				return;
			}
			var links = new JObject { ["self"] = new JObject { ["href"] = ForgeUrl + route } };
			// project/v1/hubs/<hub>/projects/<project>/topFolders, for the connected hub's project only
			if (parts.Length == 7 && parts[0] == "project" && parts[6] == "topFolders")
			{
				if (parts[3] != account.hub || parts[5] != account.project) { writeForge(ctx, 403, forgeError(403, "no access to the project")); return; }
				writeForge(ctx, 200, new JObject { ["links"] = links, ["data"] = new JArray(forgeItems.Values.Where(i => i.folder && i.parentId == null).Select(forgeData)) });
				return;
			}
			// data/v1/projects/<project>/(folders|items)/<id>[/contents|/versions]
			if (parts.Length < 6 || parts[0] != "data" || parts[3] != account.project)
			{
				writeForge(ctx, 404, forgeError(404, "not found"));
				return;
			}
			if (!forgeItems.TryGetValue(parts[5], out var item) || item.folder != (parts[4] == "folders"))
			{
				writeForge(ctx, 404, forgeError(404, "not found"));
				return;
			}
			switch (parts.Length == 6 ? "" : parts[6])
			{
				case "":
					var one = new JObject { ["links"] = links, ["data"] = forgeData(item) };
					if (!item.folder) one["included"] = new JArray(forgeVersion(item, item.versions.Count - 1));
					writeForge(ctx, 200, one);
					return;
				case "contents" when item.folder:
					var inside = forgeItems.Values.Where(c => c.parentId == item.id).OrderBy(c => c.folder ? 0 : 1).ThenBy(c => c.name).ToList();
					writeForge(ctx, 200, new JObject
					{
						["links"] = links, ["data"] = new JArray(inside.Select(forgeData)),
						["included"] = new JArray(inside.Where(c => !c.folder).Select(c => forgeVersion(c, c.versions.Count - 1))),
					});
					return;
				case "versions" when !item.folder:
					writeForge(ctx, 200, new JObject { ["links"] = links, ["data"] = new JArray(Enumerable.Range(0, item.versions.Count).Reverse().Select(n => forgeVersion(item, n))) });
					return;
			}
			writeForge(ctx, 404, forgeError(404, "not found"));
		}
	}
}
