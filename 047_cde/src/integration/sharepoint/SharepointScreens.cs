/*
 * Contracts for SharePoint screens that connect or edit libraries, log in and connect a project.
 */
using System;

namespace integration.sharepoint {

	public interface IConnectSharepointLibrariesScreen {
		event Action OnComplete;
		void ShowConnect (string hostName);
		void ShowEdit ();
	}

	public interface IEnterSharepointURLScreen {
		event Action OnCancel;
		void TryLogIn ();
		void TryConnectProject ();
	}
}
