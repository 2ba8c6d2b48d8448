// Project settings transferred between projects (TransferSettings of the core, the viewer's settings/transfer screens):
// each project keeps its settings as lists under the option keys the requests use ("tags", "stampsTemplates", ...).
// transfer/settings/show gives the signed-in user's rights in each named project (the owner may transfer every
// option, anyone else none); transfer/settings/request copies the source project's lists into each target for the
// options asked for and allowed there (a conflict key of 1 replaces the target's list, else both are kept), and
// answers each target's rights.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		static readonly string[] transferOptions = { "members", "filterPresets", "tags", "stampsTemplates", "clashSyncs", "dashboards", "reports",
			"searchSets", "favoritePropertySet", "customPropertySet", "viewpoints", "appearSets", "issueWorkflows" };

		/// <summary>Sets a project's list of one option's settings.</summary>
		public void SetProjectSettings(string projectUuid, string option, params string[] items)
		{
			lock (sync) settingsOf(project(projectUuid))[option] = new JArray(items);
		}

		/// <summary>A project's list of one option's settings.</summary>
		public string[] ProjectSettings(string projectUuid, string option)
		{
			lock (sync) return (settingsOf(project(projectUuid))[option] as JArray ?? new JArray()).Select(t => (string)t).ToArray();
		}

		static JObject settingsOf(JObject project) => (JObject)(project["settings"] ?? (project["settings"] = new JObject()));

		static JObject rightsIn(JObject project, User user)
		{
			var right = (int?)project["owner"]?["id"] == user.id ? 1 : 0;
			return new JObject(transferOptions.Select(o => new JProperty(o, right)));
		}

		JObject transfer(JObject source, string action, System.Collections.Specialized.NameValueCollection prms, System.Collections.Specialized.NameValueCollection headers)
		{
			var user = signedIn(prms, headers);
			if (user == null) return fail(INVALID_TICKET, "not signed in");
			var answer = new JObject();
			if (action == "show")
			{
				foreach (var uuid in JArray.Parse(prms["uuids"] ?? "[]").Select(t => (string)t))
					if (project(uuid) is JObject target) answer[uuid] = rightsIn(target, user);
				return ok(answer);
			}
			foreach (var request in JArray.Parse(prms["projects"] ?? "[]").OfType<JObject>())
			{
				var target = project((string)request["projectUuid"]);
				if (target == null) continue;
				var rights = rightsIn(target, user);
				foreach (var option in transferOptions.Where(o => (int?)request[o] > 0 && (int)rights[o] > 0))
				{
					var items = (settingsOf(source)[option] as JArray ?? new JArray()).Select(t => (string)t);
					var replace = (int?)request[option + "Conflict"] == 1 || option == "members" && (int?)request["membersExists"] == 1;
					var kept = replace ? new List<string>() : (settingsOf(target)[option] as JArray ?? new JArray()).Select(t => (string)t).ToList();
					settingsOf(target)[option] = new JArray(kept.Concat(items.Where(i => !kept.Contains(i))));
				}
				answer[(string)target["uuid"]] = rights;
			}
			return ok(answer);
		}
	}
}
