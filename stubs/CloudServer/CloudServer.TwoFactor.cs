// The second factor of sign-in for users who have one set: auth/issue answers "second factor required" with a key and
// the method ("email": a code sent by mail, "google": the authenticator app's code); auth/2fa takes the key with the
// code and issues the ticket; auth/2fa/one_time sends a code by another method. The code the user would receive is
// read with SecondFactorCode.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
	public sealed partial class CloudServer
	{
		// the web API's codes (amazon.lib.Web.convertResult: TwoFactorRequired, TwoFactorInvalid)
		public const int TWO_FACTOR_REQUIRED = -1400, TWO_FACTOR_INVALID = -1401;

		class PendingSignIn { public User user; public string deviceId, code; }

		readonly Dictionary<string, string> secondFactors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, PendingSignIn> pendingSignIns = new Dictionary<string, PendingSignIn>();
		readonly Random codes = new Random();

		/// <summary>The user signs in with a second factor by this method.</summary>
		public void SetSecondFactor(string login, string method)
		{
			lock (sync) secondFactors[login] = method;
		}

		/// <summary>The code last sent to the user (null when none is waiting).</summary>
		public string SecondFactorCode(string login)
		{
			lock (sync) return pendingSignIns.Values.LastOrDefault(p => p.user.login.Equals(login, StringComparison.OrdinalIgnoreCase))?.code;
		}

		/// <summary>A sign-in waiting for its code: the key the client sends the code with.</summary>
		string sendCode(User u, string deviceId)
		{
			var key = Guid.NewGuid().ToString("N");
			pendingSignIns[key] = new PendingSignIn { user = u, deviceId = deviceId, code = codes.Next(0, 1000000).ToString("D6") };
			return key;
		}

		JObject askSecondFactor(User u, string deviceId) =>
			new JObject { ["result"] = TWO_FACTOR_REQUIRED, ["message"] = "second factor required",
				["data"] = new JObject { ["key"] = sendCode(u, deviceId), ["twoFactorMethod"] = secondFactors[u.login] } };

		/// <summary>auth/2fa/one_time: a code by the method asked (the user's credentials again), under a new key.</summary>
		JObject oneTimeCode(string login, string password, string deviceId)
		{
			if (login == null || !users.TryGetValue(login, out var u) || u.password != password) return fail(SECURITY_ERROR, "wrong password");
			return ok(new JObject { ["key"] = sendCode(u, deviceId) });
		}

		JObject checkSecondFactor(string key, string code)
		{
			if (key == null || !pendingSignIns.TryGetValue(key, out var pending)) return fail(INVALID_TICKET, "no sign-in waits for that key");
			if (pending.code != code) return fail(TWO_FACTOR_INVALID, "wrong code");
			pendingSignIns.Remove(key);
			return issue(pending.user, pending.deviceId);
		}
	}
}
