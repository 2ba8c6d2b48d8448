/*
 * Declares a progress-bar contract with step count, cancel flag, step and info messages and commit
 * percentage, plus a holder exposing a ProgressBar and app exit.
 */
using System.Collections.Concurrent;
using System.Windows;

namespace Evvirel
{
	public interface IProgressBar
	{
		public int Maximum { get; set; }
		public bool isCanceled { get; set; }
		bool PerformStep(string message);
		string GetInfo();
		void SetInfo(string prevMessage, bool forceUpdate);
		void updateCommitSceneMsg(float percent, string text);
	}

	public interface IProgressBarHolder 
	{ 
		public ProgressBar exportProgress { get; set; }
		public void ExitApp(bool isOk); 
	}
}
