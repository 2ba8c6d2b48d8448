/*
 * Starts the integration's connect flow through AsiteHelper and raises OnComplete when the user
 * cancels region selection or the connect screen closes itself.
 */
using System;
using aux;

namespace integration.asite
{
	public class AsiteIntegrationLinkTask : IIntegrationLinkTask
	{
		public event Action OnComplete;

		public void Run()
		{
			// Handlers are attached before the connect call, so a close raised while it runs is
			// still caught.
			Subscribe();
			global::AsiteHelper.TryConnectIntegration();
		}

		private void Subscribe()
		{
			global::AsiteHelper.selectRegionScreen.OnCancel += AnyScreen_OnCancelOrComplete;
			global::AsiteHelper.connectIntegrationScreen.OnCloseByInternalUserActions += AnyScreen_OnCancelOrComplete;
		}

		private void Unsubscribe()
		{
			global::AsiteHelper.selectRegionScreen.OnCancel -= AnyScreen_OnCancelOrComplete;
			global::AsiteHelper.connectIntegrationScreen.OnCloseByInternalUserActions -= AnyScreen_OnCancelOrComplete;
		}

		private void AnyScreen_OnCancelOrComplete()
		{
			// Detaching first stops a later close of either screen from completing this task a
			// second time.
			Unsubscribe();
			OnComplete?.Invoke();
		}
	}
}
