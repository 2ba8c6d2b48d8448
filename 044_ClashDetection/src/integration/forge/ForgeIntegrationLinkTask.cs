/*
 * Shows the Forge integration screen and raises OnComplete when the user closes it. It
 * unsubscribes first, so a later Run does not complete twice.
 */
using System;
using aux;

namespace integration.forge
{
	public class ForgeIntegrationLinkTask : IIntegrationLinkTask
	{
		public event Action OnComplete;

		public void Run()
		{
			ForgeIntegrationScreen screen = Singleton<ForgeIntegrationScreen>.Instance;
			screen.OnClosedByInternalUserActions += Screen_OnClosedByInternalUserActions;
			screen.Show();
		}

		private void Screen_OnClosedByInternalUserActions()
		{
			Singleton<ForgeIntegrationScreen>.Instance.OnClosedByInternalUserActions -= Screen_OnClosedByInternalUserActions;
			OnComplete?.Invoke();
		}
	}
}
