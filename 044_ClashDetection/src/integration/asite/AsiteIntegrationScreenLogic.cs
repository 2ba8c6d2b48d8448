/*
 * Connects the Asite integration screen to FeaturesController. On each screen-state change it
 * shows or hides the singleton view, and it reports to the controller which transitions should
 * update history. Show and the close event pass straight through to the view.
 */
using System;
using application.logic;
using aux;
using UnityEngine;

namespace integration.asite
{
	public class AsiteIntegrationScreenLogic : IConnectAsiteIntegrationScreen
	{
		private static AsiteIntegrationScreen View => Singleton<AsiteIntegrationScreen>.Instance;
		private static bool IsViewExist => Singleton<AsiteIntegrationScreen>.IsInstantiated();

		public AsiteIntegrationScreenLogic()
		{
			Singleton<FeaturesController>.Instance.CurrentStateChanged += ProcessStateChanging;
			Singleton<FeaturesController>.Instance.UpdateHistoryValidators += IsNeedUpdateHistory;
		}

		public event Action OnCloseByInternalUserActions
		{
			add => View.OnCloseByInternalUserActions += value;
			remove => View.OnCloseByInternalUserActions -= value;
		}

		public void Show() => View.Show();

		private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
		{
			// Switching to a message box or modal box leaves the view as it is.
			if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
				return;

			bool isThisShown = IsViewExist && View.IsVisible.Value;
			bool needToShowThis = to == ScreensEnum.ASITE_INTEGRATION_SCREEN;
			// Enter or Exit runs only when the wanted visibility differs from the current one. A
			// view that does not exist counts as hidden.
			if (needToShowThis != isThisShown)
			{
				if (needToShowThis)
					View.Enter();
				else
					View.Exit();
			}
		}

		private bool IsNeedUpdateHistory(ScreensEnum from, ScreensEnum to)
		{
			// Returns false only when leaving ASITE_INTEGRATION_SCREEN for MODAL_SCREEN; every
			// other pair returns true.
			if (from != ScreensEnum.ASITE_INTEGRATION_SCREEN)
				return true;

			if (to == ScreensEnum.MODAL_SCREEN)
				return false;

			return true;
		}
	}
}
