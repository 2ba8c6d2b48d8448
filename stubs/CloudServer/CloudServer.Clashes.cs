// A project's clash tests (the viewer's ClashesAPI.WebApi routes under project/<puid>/clash-test/): a test is created
// with its first revision (create), locked and unlocked by the signed-in user (lock, unlock; force takes another's
// lock away), given a new revision by the user who holds its lock, which lets it go (<id>/commit, over its latest
// revision only), its header fields changed unless another user holds it (<id>/update). A revision's customization
// and result come as base64 content and are kept by their uuids; the list answers each test with its latest revision,
// revisions/customizations/results list what is asked by uuid, revisions/history the revisions newest first, the
// page after a revision's createdAt when one is given. A result's file goes to the project's storage, not here.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		const int NOT_ALLOWED = -1601, CONFLICT_DETECTED = -1602;
		const int ClashPageLimit = 20;
		int clashStamp;

		/// <summary>A project's clash tests (their revisions under "revisions"), as the server keeps them.</summary>
		public JObject[] ClashTests(string projectUuid)
		{
			lock (sync) return (project(projectUuid)?["clashTests"] as JArray ?? new JArray()).Cast<JObject>().Select(t => (JObject)t.DeepClone()).ToArray();
		}

		/// <summary>Locks a project's clash test as that user (another client's lock).</summary>
		public void LockClashTest(string projectUuid, string testUuid, string login)
		{
			lock (sync)
			{
				var test = ((JArray)project(projectUuid)["clashTests"]).Cast<JObject>().First(t => (string)t["uuid"] == testUuid);
				test["lockedByUserEmail"] = users[login].login;
				test["lockedAt"] = clashTime();
				test["stamp"] = ++clashStamp;
			}
		}

		static string clashTime() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff");

		/// <summary>The test as the client reads it (SClashesTestExtensions.FromJson), for the asking user.</summary>
		static JObject clashTestJson(JObject test, User user)
		{
			var o = new JObject();
			foreach (var key in new[] { "uuid", "title", "visibility", "authorEmail", "createdAt", "lockedByUserEmail", "lockedAt", "lastItSynced", "tags", "members" })
				o[key] = test[key]?.DeepClone();
			o["isMyLock"] = user != null && string.Equals((string)test["lockedByUserEmail"], user.login, StringComparison.OrdinalIgnoreCase);
			o["isRemoved"] = (int)test["revisions"].Last["isRemoved"] != 0 ? 1 : 0;
			o["latestRevisionUuid"] = test["revisions"].Last["uuid"];
			return o;
		}

		/// <summary>A revision as the client sends it ({customization: {uuid, content}, result: ...}) kept with its parts' uuids.</summary>
		JObject keepRevision(JObject project, JObject revision, User author, int number)
		{
			foreach (var part in new[] { "customization", "result" })
				if (revision[part] is JObject p)
				{
					if (p["content"] != null) ((JObject)project["clashParts"])[(string)p["uuid"]] = p["content"];
					revision[part] = p["uuid"];
				}
			revision["number"] = number;
			revision["reporter"] = author.login;
			revision["createdAt"] = clashTime();
			return revision;
		}

		JObject clashTestsApi(JObject proj, string[] path, NameValueCollection prms, NameValueCollection headers)
		{
			var user = signedIn(prms, headers);
			if (user == null) return fail(INVALID_TICKET, "not signed in");
			var tests = proj["clashTests"] as JArray ?? (JArray)(proj["clashTests"] = new JArray());
			if (proj["clashParts"] == null) proj["clashParts"] = new JObject();
			JObject find(string uuid) => tests.Cast<JObject>().FirstOrDefault(t => (string)t["uuid"] == uuid);
			JArray entities() => JArray.Parse(prms["entities"] ?? "[]");
			bool heldByOther(JObject t) => !string.IsNullOrEmpty((string)t["lockedByUserEmail"]) && !string.Equals((string)t["lockedByUserEmail"], user.login, StringComparison.OrdinalIgnoreCase);
			void changed(JObject t) => t["stamp"] = ++clashStamp;

			switch (string.Join("/", path))
			{
				case "list":
				{
					int since = int.TryParse(prms["synchronized"], out var s) ? s : 0, page = int.TryParse(prms["page"], out var p) ? p : 0;
					var listed = tests.Cast<JObject>().Where(t => (int)t["stamp"] > since).ToList();
					return ok(new JObject { ["limit"] = ClashPageLimit, ["total"] = listed.Count, ["page"] = page, ["synchronized"] = clashStamp.ToString(),
						["entities"] = new JArray(listed.Skip(page * ClashPageLimit).Take(ClashPageLimit).Select(t => clashTestJson(t, user))) });
				}
				case "revisions/list":
				case "customizations/list":
				case "results/list":
				{
					var found = new JObject();
					foreach (var e in entities())
					{
						var revision = find((string)e["clashTestUuid"])?["revisions"].FirstOrDefault(r => (string)r["uuid"] == (string)e["revisionUuid"]);
						if (revision == null) continue;
						if (path[0] == "revisions")
							found[(string)e["clashTestUuid"]] = revision.DeepClone();
						else if (proj["clashParts"][(string)(path[0] == "results" ? e["resultUuid"] : e["customizationUuid"])] is JToken content)
							found[(string)e["clashTestUuid"]] = new JObject { ["content"] = content };
					}
					return ok(new JObject { ["ok"] = found });
				}
				case "revisions/history":
				{
					var asked = entities().Select(g => (string)g).ToList();
					var since = prms["synchronized"];
					var history = tests.Cast<JObject>().Where(t => asked.Count == 0 || asked.Contains((string)t["uuid"]))
						.SelectMany(t => t["revisions"].Select(r => (test: t, revision: (JObject)r)))
						.Where(x => string.IsNullOrEmpty(since) || string.CompareOrdinal((string)x.revision["createdAt"], since) < 0)
						.OrderByDescending(x => (string)x.revision["createdAt"]).ToList();
					var entries = history.Take(ClashPageLimit).Select(x => { var o = clashTestJson(x.test, user); o["revision"] = x.revision.DeepClone(); return o; });
					return ok(new JObject { ["limit"] = ClashPageLimit, ["total"] = history.Count, ["page"] = 0, ["entities"] = new JArray(entries) });
				}
				case "create":
				{
					var entity = JObject.Parse(prms["entity"]);
					if (find((string)entity["uuid"]) != null) return fail(CONFLICT_DETECTED, "the clash test exists");
					var test = new JObject { ["uuid"] = entity["uuid"], ["title"] = entity["title"], ["visibility"] = entity["visibility"], ["tags"] = entity["tags"],
						["members"] = entity["members"], ["authorEmail"] = user.login, ["createdAt"] = clashTime(), ["lockedByUserEmail"] = "", ["lastItSynced"] = "",
						["revisions"] = new JArray(keepRevision(proj, (JObject)entity["revision"], user, 1)) };
					tests.Add(test);
					changed(test);
					return ok(clashTestJson(test, user));
				}
				case "lock":
				case "unlock":
				{
					var asked = entities().Select(g => find((string)g)).ToList();
					if (asked.Contains(null)) return fail(OBJECT_NOT_EXISTS, "clash test not found");
					if (prms["force"] != "1" && asked.Any(heldByOther)) return fail(NOT_ALLOWED, "the clash test is locked by another user");
					foreach (var t in asked)
					{
						t["lockedByUserEmail"] = path[0] == "lock" ? user.login : "";
						t["lockedAt"] = path[0] == "lock" ? clashTime() : null;
						changed(t);
					}
					return ok(new JObject());
				}
			}
			if (path.Length == 2 && find(path[0]) is JObject held)
			{
				if (heldByOther(held)) return fail(NOT_ALLOWED, "the clash test is locked by another user");
				var entity = JObject.Parse(prms["entity"] ?? "{}");
				if (path[1] == "update")
				{
					foreach (var kv in entity) held[kv.Key] = kv.Value;
					changed(held);
					return ok(clashTestJson(held, user));
				}
				if (path[1] == "commit")
				{
					var revisions = (JArray)held["revisions"];
					if ((string)held["lockedByUserEmail"] != user.login) return fail(NOT_ALLOWED, "the clash test is not locked");
					if (prms["latestRevisionUuid"] != (string)revisions.Last["uuid"]) return fail(CONFLICT_DETECTED, "not over the latest revision");
					foreach (var key in new[] { "title", "visibility", "tags", "members" }) held[key] = entity[key];
					revisions.Add(keepRevision(proj, (JObject)entity["revision"], user, revisions.Count + 1));
					held["lockedByUserEmail"] = "";
					changed(held);
					return ok(clashTestJson(held, user));
				}
			}
			return fail(OBJECT_NOT_EXISTS, "unknown clash test route " + string.Join("/", path));
		}
	}
}
