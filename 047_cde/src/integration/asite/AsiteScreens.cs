/*
 * Contracts for Asite screens that show a connection, log in and connect a project.
 */
using System;

namespace integration.asite {

	public interface IConnectAsiteIntegrationScreen {
		event Action OnCloseByInternalUserActions;
		void Show ();
	}

	public interface ISelectAsiteRegionScreen {
		event Action OnCancel;
		void TryLogIn ();
		void TryConnectProject ();
	}
}
