// Stand-in for the Box side the viewer's document gallery reaches: the server's box/token/information
// (the Box token of a user whose Box account is connected) and the Box API 2.0 item routes under
// box/2.0/ (folders, files, versions, content, search) answering Box's JSON for what was stored.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		/// <summary>Box API root path; a client's Box API URL is BaseUrl + this.</summary>
		public const string BoxApiPrefix = "box/2.0/";
		public string BoxApiUrl => BaseUrl + BoxApiPrefix;

		class BoxItem
		{
			public string id, name, type, parentId;
			public DateTime created = DateTime.UtcNow, modified = DateTime.UtcNow;
			public readonly List<(string id, byte[] content, DateTime at)> versions = new List<(string, byte[], DateTime)>();
		}

		readonly Dictionary<string, string> boxTokens = new Dictionary<string, string>(); // token -> login
		readonly Dictionary<string, BoxItem> boxItems = new Dictionary<string, BoxItem> { ["0"] = new BoxItem { id = "0", name = "All Files", type = "folder" } };
		int nextBoxId = 1000;

		/// <summary>Connects the user's Box account: from then on the server hands out a Box token for the user.</summary>
		public void ConnectBox(string login)
		{
			lock (sync) boxTokens["box-" + Guid.NewGuid().ToString("N")] = login;
		}

		public string AddBoxFolder(string name, string parentId = "0")
		{
			lock (sync)
			{
				var item = new BoxItem { id = (nextBoxId++).ToString(), name = name, type = "folder", parentId = parentId };
				boxItems[item.id] = item;
				return item.id;
			}
		}

		public string AddBoxFile(string name, string parentId, byte[] content)
		{
			lock (sync)
			{
				var item = new BoxItem { id = (nextBoxId++).ToString(), name = name, type = "file", parentId = parentId };
				item.versions.Add(((nextBoxId++).ToString(), content, DateTime.UtcNow));
				boxItems[item.id] = item;
				return item.id;
			}
		}

		/// <summary>Uploads a new version of a file; returns the version id.</summary>
		public string AddBoxFileVersion(string fileId, byte[] content)
		{
			lock (sync)
			{
				var item = boxItems[fileId];
				var id = (nextBoxId++).ToString();
				item.versions.Add((id, content, DateTime.UtcNow));
				item.modified = DateTime.UtcNow;
				return id;
			}
		}

		JObject boxToken(User u)
		{
			if (u == null) return fail(INVALID_TICKET, "not signed in");
			var token = boxTokens.Where(kv => string.Equals(kv.Value, u.login, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).FirstOrDefault();
			if (token == null) return fail(OBJECT_NOT_EXISTS, "no box account connected");
			return ok(new JObject { ["token"] = token, ["login"] = u.login });
		}

		static string iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

		JObject boxUser(string login) => new JObject { ["type"] = "user", ["id"] = "1", ["name"] = login, ["login"] = login };

		JObject boxMini(BoxItem i)
		{
			var o = new JObject { ["type"] = i.type, ["id"] = i.id, ["name"] = i.name, ["etag"] = i.versions.Count.ToString(), ["sequence_id"] = i.versions.Count.ToString() };
			if (i.type == "file")
			{
				o["size"] = i.versions.Last().content.Length;
				o["content_modified_at"] = iso(i.versions.Last().at);
				o["file_version"] = new JObject { ["type"] = "file_version", ["id"] = i.versions.Last().id };
			}
			else
				o["content_modified_at"] = iso(i.modified);
			return o;
		}

		JObject boxFull(BoxItem i, string login)
		{
			var o = boxMini(i);
			var path = new List<BoxItem>();
			for (var p = i.parentId; p != null && boxItems.TryGetValue(p, out var pi); p = pi.parentId) path.Insert(0, pi);
			o["path_collection"] = new JObject { ["total_count"] = path.Count, ["entries"] = new JArray(path.Select(boxMini)) };
			o["parent"] = i.parentId != null && boxItems.TryGetValue(i.parentId, out var parent) ? boxMini(parent) : null;
			o["created_at"] = iso(i.created);
			o["modified_at"] = iso(i.modified);
			o["created_by"] = o["modified_by"] = boxUser(login);
			if (i.type == "file")
			{
				var dot = i.name.LastIndexOf('.');
				o["extension"] = dot >= 0 ? i.name.Substring(dot + 1) : "";
			}
			else
			{
				var children = boxItems.Values.Where(c => c.parentId == i.id).OrderBy(c => c.type == "folder" ? 0 : 1).ThenBy(c => c.name).ToList();
				o["item_collection"] = new JObject { ["total_count"] = children.Count, ["offset"] = 0, ["limit"] = 1000, ["entries"] = new JArray(children.Select(boxMini)) };
			}
			return o;
		}

		static void writeBox(HttpListenerContext ctx, int status, JToken json) => write(ctx, status, json.ToString(Newtonsoft.Json.Formatting.None));

		static JObject boxError(int status, string code) => new JObject { ["type"] = "error", ["status"] = status, ["code"] = code };

		/// <summary>Answers one Box API route (after box/2.0/); runs under the store lock.</summary>
		void boxApi(HttpListenerContext ctx, string route, NameValueCollection prms, string body)
		{
			var auth = ctx.Request.Headers["Authorization"] ?? "";
			if (!auth.StartsWith("Bearer ") || !boxTokens.TryGetValue(auth.Substring("Bearer ".Length), out var login))
			{
				writeBox(ctx, 401, boxError(401, "unauthorized"));
				return;
			}
			var parts = route.Split('/');
			if (parts[0] == "search")
			{
				var query = prms["query"] ?? "";
				var exts = (prms["file_extensions"] ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				var found = boxItems.Values.Where(i => i.type == "file"
					&& (exts.Length == 0 || exts.Any(e => i.name.EndsWith("." + e, StringComparison.OrdinalIgnoreCase)))
					&& (i.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
						|| Encoding.UTF8.GetString(i.versions.Last().content).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
				writeBox(ctx, 200, new JObject { ["total_count"] = found.Count, ["offset"] = 0, ["limit"] = 100, ["entries"] = new JArray(found.Select(boxMini)) });
				return;
			}
			if (parts.Length < 2 || !boxItems.TryGetValue(parts[1], out var item) || (parts[0] == "folders") != (item.type == "folder"))
			{
				writeBox(ctx, 404, boxError(404, "not_found"));
				return;
			}
			var rest = string.Join("/", parts.Skip(2));
			switch (rest)
			{
				case "":
					writeBox(ctx, 200, boxFull(item, login));
					return;
				case "versions" when item.type == "file":
					// earlier versions, newest first (the current one is the file's file_version)
					var older = item.versions.Take(item.versions.Count - 1).Reverse().Select(v => new JObject
					{
						["type"] = "file_version", ["id"] = v.id, ["name"] = item.name, ["size"] = v.content.Length,
						["created_at"] = iso(v.at), ["modified_at"] = iso(v.at), ["modified_by"] = boxUser(login),
					}).ToList();
					writeBox(ctx, 200, new JObject { ["total_count"] = older.Count, ["entries"] = new JArray(older) });
					return;
				case "content" when item.type == "file":
					var versionId = prms["version"];
					var version = versionId == null ? item.versions.Last() : item.versions.FirstOrDefault(v => v.id == versionId);
					if (version.content == null)
					{
						writeBox(ctx, 404, boxError(404, "not_found"));
						return;
					}
					ctx.Response.StatusCode = 200;
					ctx.Response.ContentType = "application/octet-stream";
					ctx.Response.ContentLength64 = version.content.Length;
					ctx.Response.OutputStream.Write(version.content, 0, version.content.Length);
					ctx.Response.OutputStream.Close();
					return;
			}
			writeBox(ctx, 404, boxError(404, "not_found"));
		}
	}
}
