// A cloud project's search sets (MarkerWebAPI's search-set routes, the issue store's upload of its logged set
// operations): sets are kept as the client writes them (uuid, parentUuid, title, nodeRole, visibility, headers, ...);
// search-sets/add and search-sets/<uuid>/edit store each set of their "entities" (an edit of a set not stored is
// refused) and answer the stored sets, search-sets/remove drops the sets named by "uuids", search-sets/list answers a
// page ("page", from 0) of them with the page size and total.
using System.Collections.Specialized;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		const int SearchSetsPage = 200;

		/// <summary>A project's search sets as stored here.</summary>
		public JObject[] SearchSets(string projectUuid)
		{
			lock (sync) return setsOf(project(projectUuid)).Cast<JObject>().ToArray();
		}

		static JArray setsOf(JObject project) => (JArray)(project["searchSets"] ?? (project["searchSets"] = new JArray()));

		JObject searchSets(JObject proj, string[] route, NameValueCollection prms, NameValueCollection headers)
		{
			if (signedIn(prms, headers) == null) return fail(INVALID_TICKET, "not signed in");
			var sets = setsOf(proj);
			JObject stored(string uuid) => sets.OfType<JObject>().FirstOrDefault(s => (string)s["uuid"] == uuid);
			var action = route.Last();
			if (action == "list")
			{
				int page = int.TryParse(prms["page"], out var p) ? p : 0;
				return ok(new JObject { ["entities"] = new JArray(sets.Skip(page * SearchSetsPage).Take(SearchSetsPage)), ["limit"] = SearchSetsPage, ["total"] = sets.Count });
			}
			if (action == "remove")
			{
				var uuids = JArray.Parse(prms["uuids"] ?? "[]").Select(t => (string)t).ToList();
				var removed = sets.OfType<JObject>().Where(s => uuids.Contains((string)s["uuid"])).ToList();
				foreach (var s in removed) sets.Remove(s);
				return ok(new JArray(removed));
			}
			if (!(parse(prms["entities"] ?? "") is JArray entities)) return fail(INVALID_PARAMS, "entities expected");
			var answer = new JArray();
			foreach (var set in entities.OfType<JObject>())
			{
				var old = stored((string)set["uuid"]);
				if (action == "edit" && old == null) return fail(OBJECT_NOT_EXISTS, "search set not found");
				if (old != null) sets.Remove(old);
				sets.Add(set);
				answer.Add(set);
			}
			return ok(answer);
		}
	}
}
