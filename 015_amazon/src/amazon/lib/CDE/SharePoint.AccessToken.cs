// SharePoint.requestAccessTokenWithCache as CDE/SharePoint.FilesAndGC.cs calls it: the bearer token for the
// host, taken from the token cache (CDEBase.Token) when one is held, else asked for again
// (CDEBase.requestToken).
using System;

namespace amazon.lib.CDE
{
	public partial class SharePoint
	{
		// site: the site the token is for; the token is per host, so it isn't part of the request
		void requestAccessTokenWithCache(ralveto.Project project, string hostName, string site, Action<ResultInfo, string> answer)
		{
			requestToken(CreateTokenParams(hostName), null, answer);
		}
	}
}
