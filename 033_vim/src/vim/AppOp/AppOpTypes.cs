// Types of vim.AppOp that no file of the tree holds, written from their callers
// (vim.AppOp.cs, Exec.cs, vim.AppOpQueue.cs, 001_DorviLin RPC.cs and the apps). The design follows
// the earlier forms kept in src/prototype (AppOpContext*, ResourceGuard1, AppOp.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace vim.AppOp
{
	/// <summary>
	/// An application operation: its name (sent along with RPC requests) and the token that
	/// cancels it. A struct, so a copy can get its own token without touching the caller's.
	/// </summary>
	public struct Context
	{
		public string AppOpName;
		public CancellationToken CancellationToken;

		public Context(string appOpName)
		{
			AppOpName = appOpName;
			CancellationToken = CancellationToken.None;
		}

		public Context(string appOpName, CancellationToken cancellationToken)
		{
			AppOpName = appOpName;
			CancellationToken = cancellationToken;
		}

		/// <summary>A context no one can cancel, for calls made outside any app operation.</summary>
		public static Context Unsafe => new Context(nameof(Unsafe));

		public override string ToString() => AppOpName ?? string.Empty;
	}

	/// <summary>
	/// Receives progress commands of one part of an operation (see ProgressReporter).
	/// </summary>
	public interface IProgressReporter
	{
		IProgressReporter Parent { get; }
		float Progress { get; }
		long CompleteBytes { get; }
		long TotalBytes { get; }
		bool IsComputeProgressFromComplete { get; }
		IProgressMiddle ProgressMiddle { get; }
		ProgressReporterCmd.CmdEnum CmdMask { get; }

		IProgressReporter ComputeProgressFromComplete();
		IProgressReporter SetCmdMask(ProgressReporterCmd.CmdEnum mask);
		void Report(ProgressReporterCmd cmd);
		IProgressReporter CreateChild(float scale);
	}

	/// <summary>
	/// A reporter that can also ask the user (the progress dialogs implement it).
	/// </summary>
	public interface IInteractableProgressReporter : IProgressReporter
	{
	}

	/// <summary>
	/// Sits between the reporters and the GUI presenter (ProgressMiddleBase).
	/// </summary>
	public interface IProgressMiddle : IDisposable
	{
		IProgressReporter CreateReporter(IProgressReporter parent = null, float scale = 1f);
	}

	/// <summary>
	/// The GUI side of a progress display.
	/// </summary>
	public interface IProgressPresenter : IDisposable
	{
		string LocalizedOperationName { get; set; }
		float Progress { get; set; }
		string LocalizedInformation { get; set; }
	}

	/// <summary>
	/// Known operations whose name the GUI shows from its own texts.
	/// </summary>
	public enum ProgressCustomOperation
	{
		Default = 0,
		None = Default,
		Update,
		Commit,
		Prepare,
		ProjectLoading,
		UpdateProjectDB,
		Uploading,
		OldAppExit, // 042's markers window shows its bar indeterminate while this runs
		// the viewer's (047/044) steps: the core's prepare/update/commit under the names its texts use, and its own steps
		ProjectPrepare = Prepare, ProjectUpdate = Update, ProjectCommit = Commit,
		ProjectPrepareCommit = 100, ProjectPrepareService, GetSheets, DownloadIssues, UploadIssues, ExportingFiles, ExportingIssuesAndFiles,
		BuildingScene, Cloud, DownloadingSheets, LoadMarkers, LoadingProjectFromCloud, ReadMetaBackup, move,
	}

	/// <summary>
	/// Answer to "skip this content?": ProgressReporter.ToBool maps Skip to true, Retry to null,
	/// Cancel to false.
	/// </summary>
	public enum SkipEnum
	{
		Cancel = 0,
		Skip,
		Retry,
		SkipAll = Skip, // the viewer's open flow once the user chose to skip every error
	}

	// The viewer's message box hands icons and hotkeys on to its own (async) prompt by their integer
	// values: the icons are numbered as the viewer's IconTypeEnum, the keys as Unity's KeyCode.
	public enum IconTypeEnum
	{
		Information,
		Error,
		Warning,
		Confirmation,
		Success,
		None,
		// the viewer's (047/044) names
		noIcon = None, INFO = Information, Info = Information, ICON_INFO = Information, Warn = Warning, QUESTION = Confirmation, Question = Confirmation,
		ICON_INFORMATION = Information, ICON_WARNING = Warning, ICON_ERROR = Error, ICON_CONFIRMATION = Confirmation, ICON_NONE = None,
		Download = Information, // the chat attachment edit notice (an information header)
	}

	public enum KeyCodeEnum
	{
		None = 0,
		Return = 13,
		Escape = 27,
		Space = 32,
		KEY_ENTER = Return, VKEY_RETURN = Return, A_return = Return, key_code_enter_key = Return, key_code_escape_key = Escape, // the viewer's (047/044) names
		RETURN = Return, ENTER = Return, ReturnKey = Return, ESCAPE = Escape,
	}
}

namespace vim.AppOp
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Threading;

	/// <summary>
	/// `await AsyncUtil.SynchronizationContextUI;` continues on the GUI thread. The program sets
	/// SynchronizationContextUI at start; while it is null (no GUI), the await continues in place.
	/// </summary>
	public static class AsyncUtil
	{
		private static SynchronizationContext synchronizationContextUI;

		public static SynchronizationContext SynchronizationContextUI
		{
			get => synchronizationContextUI;
			set
			{
				synchronizationContextUI = value;
				SynchronizationContextManagedThreadId = Thread.CurrentThread.ManagedThreadId;
			}
		}

		/// <summary>
		/// The thread that set SynchronizationContextUI (the GUI thread).
		/// </summary>
		public static int SynchronizationContextManagedThreadId { get; private set; } = -1;

		public static SynchronizationContextAwaiter UI => GetAwaiter(SynchronizationContextUI);

		public static SynchronizationContextAwaiter SwitchToMainThreadAwaiter() => GetAwaiter(SynchronizationContextUI);

		public static SynchronizationContextAwaiter GetAwaiter(this SynchronizationContext context) => new SynchronizationContextAwaiter(context);

		public readonly struct SynchronizationContextAwaiter : INotifyCompletion
		{
			private readonly SynchronizationContext context;

			public SynchronizationContextAwaiter(SynchronizationContext context)
			{
				this.context = context;
			}

			public SynchronizationContextAwaiter GetAwaiter() => this;

			public bool IsCompleted => context == null || context == SynchronizationContext.Current;

			public void OnCompleted(Action continuation)
			{
				if (context == null)
					continuation();
				else
					context.Post(state => ((Action)state)(), continuation);
			}

			public void GetResult() { }
		}
	}
}
