// Stand-in for the product's cloud server: a loopback HTTP listener that answers the web API v5 routes
// amazon.lib.Web calls (see Web.methodDict) and relays notifier websocket messages between clients.
// Everything the clients send is kept in memory and answers are built from what was stored.
// Sign-in is plain (login + password; a second factor for users who have one set, no SSO); every licence request is refused.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	/// <summary>One request as the server received it.</summary>
	public class ReceivedRequest
	{
		public string HttpMethod;
		public string Route;
		public NameValueCollection Params;
		public string Body;
	}

	public sealed partial class CloudServer : IDisposable
	{
		// Result codes of the web API (amazon.lib.Web.WebAPIResult).
		public const int OK = 0, INVALID_PARAMS = -1, OBJECT_NOT_EXISTS = -10, USER_NOT_EXISTS = -11,
			PROJECT_NOT_EXISTS = -12, MARKER_NOT_EXISTS = -13, SECURITY_ERROR = -20, INVALID_TICKET = -21,
			LICENCE_NOT_AVAILABLE = -52;
		public const string ApiPrefix = "v5/";
		public const string RegionId = "local";

		class User { public int id; public string uuid, login, password, fullname; }

		readonly HttpListener listener = new HttpListener();
		readonly object sync = new object();
		readonly Dictionary<string, User> users = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, User> tickets = new Dictionary<string, User>();
		readonly List<JObject> projects = new List<JObject>();
		readonly Dictionary<int, List<JObject>> revisions = new Dictionary<int, List<JObject>>();
		readonly List<JObject> issues = new List<JObject>(), deletedIssues = new List<JObject>();
		readonly List<ReceivedRequest> requests = new List<ReceivedRequest>();
		readonly List<JObject> events = new List<JObject>();
		readonly ConcurrentDictionary<NotifierConnection, byte> sockets = new ConcurrentDictionary<NotifierConnection, byte>();
		TcpListener notifierListener;
		readonly List<byte[]> relayed = new List<byte[]>();
		int nextId = 1;

		public int Port { get; private set; }
		public int NotifierPort { get; private set; }
		/// <summary>host:port, as a region's api host.</summary>
		public string Host => "localhost:" + Port;
		public string BaseUrl => "http://" + Host + "/";
		public string NotifierUrl => "ws://localhost:" + NotifierPort + "/notifier";

		public IReadOnlyList<ReceivedRequest> Requests { get { lock (sync) return requests.ToList(); } }
		/// <summary>Usage events posted to events/&lt;pid&gt; and stats/events.</summary>
		public IReadOnlyList<JObject> Events { get { lock (sync) return events.ToList(); } }
		/// <summary>Notifier messages passed from one client to the others.</summary>
		public IReadOnlyList<byte[]> Relayed { get { lock (sync) return relayed.ToList(); } }

		public CloudServer Start()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			listener.Prefixes.Add(BaseUrl);
			listener.Start();
			Task.Run(acceptLoop);
			notifierListener = new TcpListener(IPAddress.Loopback, 0);
			notifierListener.Start();
			NotifierPort = ((IPEndPoint)notifierListener.LocalEndpoint).Port;
			Task.Run(notifierAcceptLoop);
			return this;
		}

		public void Dispose()
		{
			try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
			try { notifierListener?.Stop(); } catch (SocketException) { }
			foreach (var c in sockets.Keys) c.Close();
		}

		public void AddUser(string login, string password, string fullname)
		{
			lock (sync)
			{
				var id = nextId++;
				users[login] = new User { id = id, uuid = Guid.NewGuid().ToString(), login = login, password = password, fullname = fullname };
			}
		}

		/// <summary>
		/// The region list (vim.ServerNodes.FromJson format: an array of nodes, the automatic one first)
		/// with one node whose services all point here; written as custom-regions.json in the client's
		/// working folder it replaces the regions server.
		/// </summary>
		public string RegionsJson()
		{
			JObject service(string protocol) => new JObject { ["host"] = protocol == "ws" ? "ws://localhost" : Host, ["port"] = protocol == "ws" ? NotifierPort : Port, ["id"] = RegionId, ["protocol"] = protocol,
				["buckets"] = new JArray(new JObject { ["id"] = "projects", ["name"] = "projects" }) };
			JObject node(string id, string name) => new JObject { ["id"] = id, ["name"] = name,
				["services"] = new JObject { ["api"] = service("http"), ["notifier"] = service("ws"), ["ntp"] = service("http"), ["storage"] = service("http") } };
			return new JArray(node("auto", "Auto-detect"), node(RegionId, "Local")).ToString();
		}

		/// <summary>Sets a project's issue statuses, workflows and types (JSON arrays as the client writes them).</summary>
		public void SetIssueWorkflows(string projectUuid, string statuses, string workflows, string types)
		{
			lock (sync) project(projectUuid)["issueWorkflows"] = new JObject { ["statuses"] = JArray.Parse(statuses), ["workflows"] = JArray.Parse(workflows), ["types"] = JArray.Parse(types) };
		}

		public string WriteRegionsFile(string folder)
		{
			var path = Path.Combine(folder, "custom-regions.json");
			File.WriteAllText(path, RegionsJson());
			return path;
		}

		async Task acceptLoop()
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
				catch (Exception) { return; }
				_ = Task.Run(() => handle(ctx));
			}
		}

		async Task handle(HttpListenerContext ctx)
		{
			try
			{
				string body;
				using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
					body = reader.ReadToEnd();
				var route = ctx.Request.Url.AbsolutePath.TrimStart('/');
				var prms = HttpUtility.ParseQueryString(ctx.Request.Url.Query);
				bool isJson = (ctx.Request.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase);
				if ((ctx.Request.ContentType ?? "").StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
					prms.Add(formFields(body, ctx.Request.ContentType));
				else if (!isJson && body.Length > 0)
					prms.Add(HttpUtility.ParseQueryString(body));
				var rec = new ReceivedRequest { HttpMethod = ctx.Request.HttpMethod, Route = route, Params = prms, Body = body };
				lock (sync) requests.Add(rec);

				JObject answer;
				if (route == "" || route == "regions")
				{
					write(ctx, 200, RegionsJson());
					return;
				}
				if (route.StartsWith(BoxApiPrefix))
				{
					lock (sync) boxApi(ctx, route.Substring(BoxApiPrefix.Length).TrimEnd('/'), prms, body);
					return;
				}
				if (route.StartsWith(ProcorePrefix))
				{
					lock (sync) procoreApi(ctx, route.Substring(ProcorePrefix.Length).TrimEnd('/'), prms);
					return;
				}
				if (route.StartsWith(AsitePrefix) && route.IndexOf('/', AsitePrefix.Length) is int host && host > 0)
				{
					lock (sync) asiteApi(ctx, route.Substring(host + 1).TrimEnd('/'));
					return;
				}
				if (route.StartsWith(ForgePrefix))
				{
					lock (sync) forgeApi(ctx, route.Substring(ForgePrefix.Length).TrimEnd('/'));
					return;
				}
				if (route.StartsWith(SharePointPrefix))
				{
					lock (sync) sharePointApi(ctx, route.Substring(SharePointPrefix.Length).TrimEnd('/'), prms);
					return;
				}
				if (!route.StartsWith(ApiPrefix))
					answer = fail(OBJECT_NOT_EXISTS, "unknown route " + route);
				else
				{
					lock (sync)
						answer = api(route.Substring(ApiPrefix.Length).TrimEnd('/'), rec, isJson ? parse(body) : null, ctx.Request.Headers);
				}
				write(ctx, 200, answer.ToString(Newtonsoft.Json.Formatting.None));
			}
			catch (Exception e)
			{
				try { write(ctx, 500, fail(INVALID_PARAMS, e.Message).ToString()); } catch { }
			}
		}

		/// <summary>The text fields of a multipart form (file parts, such as an issue's preview, are not kept).</summary>
		static NameValueCollection formFields(string body, string contentType)
		{
			var fields = new NameValueCollection();
			var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase) + 9).Trim('"');
			foreach (var part in body.Split(new[] { boundary }, StringSplitOptions.None))
			{
				var split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				if (split < 0) continue;
				var head = part.Substring(0, split);
				var name = System.Text.RegularExpressions.Regex.Match(head, "name=\"?([^\";\r\n]+)");
				if (!name.Success || head.Contains("filename=")) continue;
				var value = part.Substring(split + 4);
				fields.Add(name.Groups[1].Value, value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value);
			}
			return fields;
		}

		static JToken parse(string body)
		{
			try { return JToken.Parse(body); } catch { return null; }
		}

		static void write(HttpListenerContext ctx, int status, string json)
		{
			var bytes = Encoding.UTF8.GetBytes(json);
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "application/json";
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.OutputStream.Close();
		}

		static JObject ok(JToken data) => new JObject { ["result"] = OK, ["data"] = data };
		static JObject fail(int code, string message) => new JObject { ["result"] = code, ["message"] = message };

		static JObject paramsObject(NameValueCollection prms, JToken json)
		{
			var o = json as JObject ?? new JObject();
			foreach (string k in prms.AllKeys)
			{
				if (k == null || k == "signature" || k == "nonce" || k == "device_id" || k == "ticket" || o[k] != null) continue;
				o[k] = prms[k];
			}
			return o;
		}

		ReceivedRequest current;

		User signedIn(NameValueCollection prms, NameValueCollection headers)
		{
			var t = prms["ticket"] ?? headers["ticket"] ?? headers["Authorization"]?.Replace("Bearer ", "");
			if (t != null) return tickets.TryGetValue(t, out var u) ? u : null;
			// Web signs each request with the ticket's token (Web.getSignature): the user is the ticket whose signature matches
			string sig = prms["signature"] ?? headers["signature"], nonce = prms["nonce"] ?? headers["nonce"] ?? "",
				device = prms["device_id"] ?? headers["device-id"] ?? "";
			if (sig == null || current == null) return null;
			var path = "/" + current.Route;
			return tickets.Where(kv => signature(nonce + kv.Key + path + device, nonce) == sig).Select(kv => kv.Value).FirstOrDefault();
		}

		static string signature(string text, string nonce)
		{
			using (var sha1 = System.Security.Cryptography.SHA1.Create())
			{
				string hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));
				var first = hex(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)));
				return hex(sha1.ComputeHash(Encoding.UTF8.GetBytes(first + nonce))).Substring(0, 32);
			}
		}

		/// <summary>A signed-in user's ticket (auth/issue's answer), the device's session recorded.</summary>
		JObject issue(User u, string deviceId)
		{
			var token = Guid.NewGuid().ToString("N");
			tickets[token] = u;
			addSession(u.login, deviceId);
			var expires = DateTime.UtcNow.AddDays(1).ToString("o");
			return ok(new JObject
			{
				["expiration"] = expires,
				["token"] = new JObject
				{
					["expires"] = expires,
					["key"] = token,
					["user"] = new JObject { ["id"] = u.id.ToString(), ["uuid"] = u.uuid, ["email"] = u.login, ["fullname"] = u.fullname, ["role"] = "user" },
				},
			});
		}

		JObject project(string id) => projects.FirstOrDefault(p => (string)p["id"] == id || (string)p["uuid"] == id);

		/// <summary>Answers one API route (without the version prefix); runs under the store lock.</summary>
		JObject api(string route, ReceivedRequest rec, JToken json, NameValueCollection headers)
		{
			var prms = rec.Params;
			current = rec;
			var parts = route.Split('/');

			// licences: always refused
			if (route.StartsWith("license") || route == "user/licenses" || route.StartsWith("auth/sso/additional"))
				return fail(LICENCE_NOT_AVAILABLE, "licence refused by the stand-in server");

			switch (route)
			{
				case "user/region":
				{
					var login = prms["login"];
					if (login == null || !users.ContainsKey(login)) return fail(USER_NOT_EXISTS, "user not found");
					return ok(RegionId);
				}
				case "sessions/data":
					return sessionsData(signedIn(prms, headers));
				case "sessions/delete":
					return sessionDelete(signedIn(prms, headers), prms["deviceIdToRemove"]);
				case "box/token/information":
					return boxToken(signedIn(prms, headers));
				case "procore/token/information":
					return procoreToken(signedIn(prms, headers));
				case "forge/token/information":
					return forgeToken(signedIn(prms, headers));
				case "sharepoint/token/information":
					return sharePointToken(signedIn(prms, headers), prms["resourceIdentifier"]);
				case "asite/token/information":
					return asiteToken(signedIn(prms, headers));
				case "check-connect":
					return new JObject { ["result"] = OK, ["data"] = new JObject { ["environment"] = "production" }, ["message"] = "Success" };
				case "region/services":
				{
					// the services of the region asked (its id, as the nearest-region lookup reads it, and the notifier/ntp/storage
					// servers, as the signed-in user's capabilities read them: vim.ServersInfo)
					var local = (JObject)JArray.Parse(RegionsJson()).Last;
					var services = (JObject)local["services"].DeepClone();
					services["id"] = RegionId;
					return ok(services);
				}
				case "auth/issue":
				{
					var login = prms["login"];
					if (login == null || !users.TryGetValue(login, out var u)) return fail(USER_NOT_EXISTS, "user not found");
					if (u.password != prms["password"]) return fail(SECURITY_ERROR, "wrong password");
					return secondFactors.ContainsKey(u.login) ? askSecondFactor(u, prms["device_id"]) : issue(u, prms["device_id"]);
				}
				case "auth/2fa":
					return checkSecondFactor(prms["key"], prms["code"]);
				case "auth/2fa/one_time":
					return oneTimeCode(prms["login"], prms["password"], prms["device_id"]);
				case "auth/withdraw":
				{
					var u = signedIn(prms, headers);
					foreach (var k in tickets.Where(kv => kv.Value == u).Select(kv => kv.Key).ToList()) tickets.Remove(k);
					return ok(new JObject());
				}
				case "auth/check":
				case "user":
				case "user/data":
				{
					var u = signedIn(prms, headers) ?? users.Values.FirstOrDefault(x => x.id.ToString() == prms["id"]);
					if (u == null) return fail(INVALID_TICKET, "not signed in");
					return ok(new JObject { ["id"] = u.id, ["uuid"] = u.uuid, ["email"] = u.login, ["fullname"] = u.fullname });
				}
				case "project/create":
				{
					var p = paramsObject(prms, json);
					// form values come as text: the project record carries the licence id and author as numbers and is_local as a flag
					foreach (var key in new[] { "license_id", "madeby" })
						if (p[key]?.Type == JTokenType.String && int.TryParse((string)p[key], out var number)) p[key] = number;
					if (p["is_local"]?.Type == JTokenType.String) p["is_local"] = (string)p["is_local"] == "true";
					p["id"] = nextId++;
					p["uuid"] = Guid.NewGuid().ToString();
					p["created"] = p["updated"] = DateTime.UtcNow.ToString("o");
					var owner = signedIn(prms, headers);
					p["owner"] = new JObject { ["id"] = owner?.id ?? 0, ["fullname"] = owner?.fullname ?? "" };
					p["role"] = new JObject { ["class"] = "owner" };
					p["revision"] = null;
					projects.Add(p);
					revisions[(int)p["id"]] = new List<JObject>();
					return ok(p);
				}
				case "project/list/paged":
				{
					int page = int.TryParse(prms["page"], out var pg) ? pg : 0, limit = int.TryParse(prms["limit"], out var l) && l > 0 ? l : 100;
					var items = projects.Skip(page * limit).Take(limit).ToList();
					return ok(new JObject { ["count"] = projects.Count, ["pages"] = (projects.Count + limit - 1) / limit, ["limit"] = limit, ["data"] = new JArray(items) });
				}
				case "stats/events":
				{
					// usage events (Web.Stats.TrackEvent): an array of event objects
					if (!(json is JArray list)) return fail(INVALID_PARAMS, "events expected");
					foreach (var e in list.OfType<JObject>()) events.Add(e);
					return ok(new JObject { ["count"] = list.Count });
				}
				case "issue/add":
				{
					var i = paramsObject(prms, json);
					var pid = (string)i["project_id"] ?? (string)i["projectId"];
					if (pid != null && project(pid) == null) return fail(PROJECT_NOT_EXISTS, "project not found");
					// the issue's fields as the client writes them ({"title": {"value": ...}, ...}) are kept as its own
					if (i["fields"]?.Type == JTokenType.String && parse((string)i["fields"]) is JObject issueFields)
					{
						i.Remove("fields");
						foreach (var kv in issueFields) i[kv.Key] = kv.Value;
					}
					var reporter = signedIn(prms, headers);
					if (reporter != null) i["author"] = new JObject { ["id"] = reporter.id, ["email"] = reporter.login, ["fullname"] = reporter.fullname };
					i["id"] = nextId++;
					i["uuid"] = (string)i["uuid"] ?? Guid.NewGuid().ToString();
					if (i["created"] == null) i["created"] = new JObject { ["value"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") };
					issues.Add(i);
					return ok(i);
				}
				case "comment/add":
				{
					// an issue's comments (as the client writes them), kept with it; each answered with itself
					var commented = issues.FirstOrDefault(i => (string)i["uuid"] == prms["issue_uuid"]);
					if (commented == null) return fail(MARKER_NOT_EXISTS, "issue not found");
					if (!(parse(prms["comments"] ?? "") is JArray added)) return fail(INVALID_PARAMS, "comments expected");
					var kept = commented["commentList"] as JArray ?? new JArray();
					foreach (var c in added) kept.Add(c);
					commented["commentList"] = kept;
					return ok(new JArray(added.Select(c => new JObject { ["result"] = OK, ["data"] = c })));
				}
			}

			// routes with ids
			if (route.StartsWith("procore/project/") && parts.Length == 4)
				return procoreProject(project(parts[2]), parts[3], prms, headers);
			if (parts[0] == "project" && parts.Length >= 2)
			{
				if (parts.Length == 4 && parts[1] == "revision" && (parts[3] == "commit" || parts[3] == "commit_and_transfer"))
				{
					// ClouderProject commits by the revision's uuid (its branch uuid); a project id/uuid commits its last revision
					var p = project(parts[2]) ?? projects.FirstOrDefault(x => revisions[(int)x["id"]].Any(r => (string)r["uuid"] == parts[2]));
					if (p == null) return fail(PROJECT_NOT_EXISTS, "project not found");
					var list = revisions[(int)p["id"]];
					if (list.Count == 0) return fail(INVALID_PARAMS, "no revision to commit");
					var last = list.FirstOrDefault(r => (string)r["uuid"] == parts[2]) ?? list[list.Count - 1];
					last["committed"] = true;
					foreach (var kv in paramsObject(prms, json)) last[kv.Key] = kv.Value;
					p["revision"] = new JObject { ["number"] = last["number"], ["project_version"] = last["project_version"], ["description"] = last["description"],
						["created"] = last["created"], ["author"] = last["author"] };
					p["updated"] = DateTime.UtcNow.ToString("o");
					return ok(last);
				}
				var proj = project(parts[1]);
				if (proj == null) return fail(PROJECT_NOT_EXISTS, "project not found");
				if (parts.Length > 3 && parts[2] == "clash-test")
					return clashTestsApi(proj, parts.Skip(3).ToArray(), prms, headers);
				var revs = revisions[(int)proj["id"]];
				var rest = string.Join("/", parts.Skip(2));
				bool ofProject(JObject i) => (string)i["project_id"] == (string)proj["id"] || (string)i["project_id"] == (string)proj["uuid"]
					|| (string)i["projectId"] == (string)proj["id"];
				if (parts.Length >= 4 && parts[2] == "search-sets")
					return searchSets(proj, parts, prms, headers);
				switch (rest)
				{
					case "": return ok(proj);
					case "revision/add":
					{
						var r = paramsObject(prms, json);
						r["number"] = revs.Count + 1;
						r["uuid"] = (string)r["uuid"] ?? Guid.NewGuid().ToString();
						r["created"] = DateTime.UtcNow.ToString("o");
						var author = signedIn(prms, headers);
						r["author"] = new JObject { ["id"] = author?.id ?? 0, ["fullname"] = author?.fullname ?? "", ["email"] = author?.login ?? "" };
						revs.Add(r);
						return ok(r);
					}
					case "revisions":
					{
						// paged as Web's WebPaginatedRequestHandler reads it: { pages, data: [...] } for page/limit of the from..to range
						int from = int.TryParse(prms["from"], out var f) ? f : 0, to = int.TryParse(prms["to"], out var t) ? t : int.MaxValue;
						int page = int.TryParse(prms["page"], out var pg) ? pg : 0, limit = int.TryParse(prms["limit"], out var l) && l > 0 ? l : 1000;
						var range = revs.Where(r => (int)r["number"] >= from && (int)r["number"] <= to).ToList();
						return ok(new JObject { ["count"] = range.Count, ["pages"] = Math.Max(1, (range.Count + limit - 1) / limit), ["limit"] = limit,
							["data"] = new JArray(range.Skip(page * limit).Take(limit)) });
					}
					case "issues":
						return ok(new JArray(issues.Where(ofProject)));
					case "issue-filter/filter_all":
					case "issue-filter/filter_all_deleted":
						// the issue list's sync (MarkerWebAPI.SyncList): the ids of the project's issues, or of those deleted
						// (each time all of them: the store keeps no change times)
						return ok(new JObject { ["synchronized"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), ["entities"] = new JArray(
							(rest.EndsWith("deleted") ? deletedIssues : issues).Where(ofProject).Select(i => new JObject { ["id"] = i["id"], ["uuid"] = i["uuid"] })) });
					case "edit":
						foreach (var kv in paramsObject(prms, json)) proj[kv.Key] = kv.Value;
						return ok(proj);
					case "issue-workflow/settings":
						// the project's issue statuses, workflows and types (SetIssueWorkflows), none until set
						return ok(proj["issueWorkflows"] ?? new JObject { ["statuses"] = new JArray(), ["workflows"] = new JArray(), ["types"] = new JArray() });
					case "issues/procore/create":
						return createRfi(proj, prms, headers);
					case "transfer/settings/show":
					case "transfer/settings/request":
						return transfer(proj, parts[4], prms, headers);
				}
				return fail(OBJECT_NOT_EXISTS, "unknown route " + route);
			}
			if (parts[0] == "issue" && parts.Length >= 2)
			{
				var issue = issues.FirstOrDefault(i => (string)i["id"] == parts[1] || (string)i["uuid"] == parts[1]);
				if (issue == null) return fail(MARKER_NOT_EXISTS, "issue not found");
				var rest = string.Join("/", parts.Skip(2));
				switch (rest)
				{
					case "": return ok(issue);
					case "sync":
						foreach (var kv in paramsObject(prms, json)) if (kv.Key != "id") issue[kv.Key] = kv.Value;
						issue["updated"] = DateTime.UtcNow.ToString("o");
						return ok(issue);
					case "delete":
						issues.Remove(issue);
						deletedIssues.Add(issue);
						return ok(issue);
				}
			}
			if (parts[0] == "events" && parts.Length == 2)
			{
				var e = paramsObject(prms, json);
				e["project"] = parts[1];
				events.Add(e);
				return ok(new JObject());
			}
			return fail(OBJECT_NOT_EXISTS, "unknown route " + route);
		}

		async Task notifierAcceptLoop()
		{
			while (true)
			{
				TcpClient client;
				try { client = await notifierListener.AcceptTcpClientAsync().ConfigureAwait(false); }
				catch (Exception) { return; }
				_ = Task.Run(() => notifier(client));
			}
		}

		/// <summary>
		/// Notifier socket: an empty message is the client's keep-alive and is echoed back to it;
		/// any other message is passed to every other connected client.
		/// </summary>
		async Task notifier(TcpClient client)
		{
			var conn = new NotifierConnection(client);
			try
			{
				if (!conn.Handshake()) return;
				sockets[conn] = 0;
				while (true)
				{
					var data = conn.ReadMessage();
					if (data == null) break;
					if (data.Length == 0)
						conn.Send(data);
					else if (operation(data) is byte[] answer)
						conn.Send(answer);
					else
					{
						lock (sync) relayed.Add(data);
						foreach (var other in sockets.Keys.Where(c => c != conn))
							other.Send(data);
					}
				}
			}
			catch (Exception) { }
			finally
			{
				sockets.TryRemove(conn, out _);
				conn.Close();
			}
			await Task.CompletedTask;
		}

		/// <summary>The server side of one RFC 6455 web socket over a TCP connection.</summary>
		sealed class NotifierConnection
		{
			readonly TcpClient client;
			readonly NetworkStream stream;
			readonly object sendLock = new object();

			public NotifierConnection(TcpClient client) { this.client = client; stream = client.GetStream(); }

			public bool Handshake()
			{
				var header = new StringBuilder();
				while (!header.ToString().EndsWith("\r\n\r\n"))
				{
					int b = stream.ReadByte();
					if (b < 0) return false;
					header.Append((char)b);
				}
				string key = null;
				foreach (var line in header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
					if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
						key = line.Substring(line.IndexOf(':') + 1).Trim();
				if (key == null) return false;
				string accept;
				using (var sha = System.Security.Cryptography.SHA1.Create())
					accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
				var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
				stream.Write(reply, 0, reply.Length);
				return true;
			}

			void readExactly(byte[] buffer, int count)
			{
				int read = 0;
				while (read < count)
				{
					int n = stream.Read(buffer, read, count - read);
					if (n <= 0) throw new IOException("connection closed");
					read += n;
				}
			}

			/// <summary>The next data message (fragments joined), or null when the client closes.</summary>
			public byte[] ReadMessage()
			{
				using (var message = new MemoryStream())
				{
					while (true)
					{
						var head = new byte[2];
						readExactly(head, 2);
						bool fin = (head[0] & 0x80) != 0;
						int opcode = head[0] & 0x0F;
						bool masked = (head[1] & 0x80) != 0;
						long length = head[1] & 0x7F;
						if (length == 126) { var l = new byte[2]; readExactly(l, 2); length = (l[0] << 8) | l[1]; }
						else if (length == 127) { var l = new byte[8]; readExactly(l, 8); length = 0; for (int i = 0; i < 8; i++) length = (length << 8) | l[i]; }
						var mask = new byte[4];
						if (masked) readExactly(mask, 4);
						var payload = new byte[length];
						readExactly(payload, (int)length);
						if (masked) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
						switch (opcode)
						{
							case 0x8: sendFrame(0x8, payload); return null;
							case 0x9: sendFrame(0xA, payload); continue;
							case 0xA: continue;
						}
						message.Write(payload, 0, payload.Length);
						if (fin) return message.ToArray();
					}
				}
			}

			public void Send(byte[] data)
			{
				try { sendFrame(0x2, data); } catch (Exception) { }
			}

			void sendFrame(int opcode, byte[] payload)
			{
				lock (sendLock)
				{
					var head = new List<byte> { (byte)(0x80 | opcode) };
					if (payload.Length < 126) head.Add((byte)payload.Length);
					else if (payload.Length <= 0xFFFF) { head.Add(126); head.Add((byte)(payload.Length >> 8)); head.Add((byte)payload.Length); }
					else { head.Add(127); for (int i = 7; i >= 0; i--) head.Add((byte)((long)payload.Length >> (8 * i))); }
					stream.Write(head.ToArray(), 0, head.Count);
					stream.Write(payload, 0, payload.Length);
				}
			}

			public void Close()
			{
				try { client.Close(); } catch (Exception) { }
			}
		}
	}
}
