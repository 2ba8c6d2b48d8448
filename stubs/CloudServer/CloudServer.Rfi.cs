// Procore RFIs of a cloud project (MarkerWebAPI's procore routes the create-RFI dialog calls): a project connected to a
// Procore project (ConnectProcore) answers the signed-in user's RFI permissions (its owner may create drafts and open
// RFIs and respond, anyone else nothing) and its RFI managers; an RFI is made from issues uploaded to the project
// (named by their uuids) with the manager asked for or the project's default one, numbered in the project, each issue
// linked to it; the answer carries the RFI's link (here on this server).
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		const int PROCORE_EXCEPTION = -1400, PROCORE_CREATING_RFI_EXCEPTION = -1401, EXTERNAL_CONNECTION_NOT_ENOUGHT_RIGHTS = -1403;

		/// <summary>Connects a project to Procore with these users (logins) as its RFI managers, the first one its default (if asked).</summary>
		public void ConnectProcore(string projectUuid, bool firstIsDefault, params string[] managers)
		{
			lock (sync)
			{
				var list = new JArray(managers.Select(login => users[login]).Select(u => new JObject { ["id"] = u.id, ["login"] = u.login, ["name"] = u.fullname }));
				project(projectUuid)["procore"] = new JObject { ["managers"] = list, ["default"] = firstIsDefault && list.Count > 0 ? list[0]["id"] : null, ["rfis"] = new JArray() };
			}
		}

		/// <summary>The RFIs made in a project.</summary>
		public JObject[] Rfis(string projectUuid)
		{
			lock (sync) return (project(projectUuid)?["procore"]?["rfis"] as JArray ?? new JArray()).Cast<JObject>().ToArray();
		}

		/// <summary>The uuids of a project's issues on this server.</summary>
		public string[] Issues(string projectUuid)
		{
			lock (sync)
			{
				var p = project(projectUuid);
				return issues.Where(i => (string)i["project_id"] == (string)p["id"] || (string)i["project_id"] == (string)p["uuid"]).Select(i => (string)i["uuid"]).ToArray();
			}
		}

		static bool ownerOf(JObject project, User user) => user != null && (int?)project["owner"]?["id"] == user.id;

		JObject procoreProject(JObject proj, string action, NameValueCollection prms, NameValueCollection headers)
		{
			var user = signedIn(prms, headers);
			if (user == null) return fail(INVALID_TICKET, "not signed in");
			if (proj == null) return fail(PROJECT_NOT_EXISTS, "project not found");
			if (!(proj["procore"] is JObject procore)) return fail(PROCORE_EXCEPTION, "the project is not connected to Procore");
			switch (action)
			{
				case "get_rfi_permissions":
				{
					var owner = ownerOf(proj, user);
					return ok(new JObject { ["add_response"] = owner, ["create_draft"] = owner, ["create_open"] = owner });
				}
				case "get_rfi_managers":
					return ok(procore["managers"].DeepClone());
			}
			return fail(OBJECT_NOT_EXISTS, "unknown route procore/project/" + action);
		}

		JObject createRfi(JObject proj, NameValueCollection prms, NameValueCollection headers)
		{
			var user = signedIn(prms, headers);
			if (user == null) return fail(INVALID_TICKET, "not signed in");
			if (!(proj["procore"] is JObject procore)) return fail(PROCORE_EXCEPTION, "the project is not connected to Procore");
			if (!ownerOf(proj, user)) return fail(EXTERNAL_CONNECTION_NOT_ENOUGHT_RIGHTS, "no rights to create RFIs in Procore");
			string subject = prms["subject"], question = prms["question"];
			var uuids = JArray.Parse(prms["issues"] ?? "[]").Select(t => (string)t).ToList();
			if (string.IsNullOrEmpty(subject) || string.IsNullOrEmpty(question) || uuids.Count == 0) return fail(INVALID_PARAMS, "subject, question and issues expected");
			var linked = uuids.Select(id => issues.FirstOrDefault(i => (string)i["uuid"] == id && ((string)i["project_id"] == (string)proj["id"] || (string)i["project_id"] == (string)proj["uuid"]))).ToList();
			if (linked.Contains(null)) return fail(MARKER_NOT_EXISTS, "issue not found");
			var manager = long.TryParse(prms["manager"], out var m) ? m : (long?)procore["default"];
			if (manager == null || !procore["managers"].Any(x => (long)x["id"] == manager)) return fail(PROCORE_CREATING_RFI_EXCEPTION, "no RFI manager");
			var rfis = (JArray)procore["rfis"];
			var rfi = new JObject { ["id"] = nextId++, ["number"] = (rfis.Count + 1).ToString(), ["subject"] = subject, ["question"] = question, ["manager"] = manager,
				["issueUuids"] = new JArray(uuids), ["attachmentUploadUuids"] = new JArray() };
			rfis.Add(rfi);
			foreach (var issue in linked) issue["rfi"] = rfi["id"];
			return ok(new JObject { ["procoreLink"] = BaseUrl + "procore/rfi/" + rfi["id"] });
		}
	}
}
