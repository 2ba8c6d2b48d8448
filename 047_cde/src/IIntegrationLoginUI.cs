/*
 * Login entry points for several integrations; each reports success through a bool callback, and
 * forceReLogin defaults to false. The custom variants take a host name or a region key instead of
 * using the current project's.
 */
using System;

public interface IIntegrationLoginUI
{
	void LoginToProcore(Action<bool> finishCallback, bool forceReLogin = false);
	void LoginToBox(Action<bool> finishCallback, bool forceReLogin = false);
	void LoginToForge(Action<bool> finishCallback, bool forceReLogin = false);
	void LoginToSharepointWithCurrentProjectUrl(Action<bool> finishCallback, bool forceReLogin = false);
	void LoginToSharepointWithCustomUrl(string hostName, Action<bool> finishCallback, bool forceReLogin = false);
	void LoginToAsiteWithCurrentProjectRegion(Action<bool> callback, bool forceReLogin = false);
	void LoginToAsiteWithCustomRegion(string regionKey, Action<bool> callback, bool forceReLogin = false);
}
