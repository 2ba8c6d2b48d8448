// Box login state as AccountManager sets it (Box.setLogged beside Procore.setLogged and
// Forge.setLogged): the Box provider is BoxInstance, a CDEBase that keeps the logins itself.
using Notifier.protocol;

namespace amazon.lib
{
	static class Box
	{
		internal static void setLogged(bool In, string name, string login)
		{
			// logged out: every Box login goes (AccountManager passes no name then)
			if (In) BoxInstance.Instance.setLogged(ExternalServiceOperation.Status.ACTIVE, name, login);
			else BoxInstance.Instance.ResetAllLogins();
		}
	}
}
