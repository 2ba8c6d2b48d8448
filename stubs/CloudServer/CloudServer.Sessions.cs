// The user's device sessions as the device-limit screen reads them: every sign-in records the device it
// came from; sessions/data lists them with the app's device limit, sessions/delete signs a device out.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		readonly Dictionary<string, List<JObject>> sessions = new Dictionary<string, List<JObject>>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, int> deviceLimits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		/// <summary>How many devices the user may have signed in at once (3 unless set).</summary>
		public void SetDeviceLimit(string login, int limit)
		{
			lock (sync) deviceLimits[login] = limit;
		}

		/// <summary>A sign-in of the user from another device.</summary>
		public void AddSession(string login, string deviceId)
		{
			lock (sync) addSession(login, deviceId);
		}

		void addSession(string login, string deviceId)
		{
			if (string.IsNullOrEmpty(deviceId)) deviceId = "unknown";
			if (!sessions.TryGetValue(login, out var list)) sessions[login] = list = new List<JObject>();
			var now = DateTime.UtcNow.ToString("o");
			var session = list.FirstOrDefault(x => (string)x["deviceId"] == deviceId);
			if (session == null)
				list.Add(new JObject { ["deviceId"] = deviceId, ["uuid"] = Guid.NewGuid().ToString(), ["createdAt"] = now, ["updatedAt"] = now, ["source"] = "app" });
			else
				session["updatedAt"] = now;
		}

		JObject sessionsData(User u)
		{
			if (u == null) return fail(INVALID_TICKET, "not signed in");
			sessions.TryGetValue(u.login, out var list);
			return ok(new JObject
			{
				["appLimit"] = deviceLimits.TryGetValue(u.login, out var limit) ? limit : 3,
				["currentSessions"] = new JArray((list ?? new List<JObject>()).Select(x => (JObject)x.DeepClone())),
			});
		}

		JObject sessionDelete(User u, string deviceId)
		{
			if (u == null) return fail(INVALID_TICKET, "not signed in");
			if (!sessions.TryGetValue(u.login, out var list) || list.RemoveAll(x => (string)x["deviceId"] == deviceId) == 0)
				return fail(OBJECT_NOT_EXISTS, "no session of that device");
			return ok(new JObject());
		}
	}
}
