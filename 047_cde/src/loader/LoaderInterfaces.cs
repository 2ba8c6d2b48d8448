/*
 * Loader contracts with callback-based loading, an optional cache check and cancel, and results
 * that pair a CdeResult code with data passed out through a parameter. Success handlers collect
 * callbacks and fire them with file or sheet results.
 */
using System;

namespace loader {

	/// <summary>
	/// UNKNOWN_ERROR is first and so is 0, the default of any unset CdeResult field; SUCCESS is 1.
	/// </summary>
	public enum CdeResult {
		UNKNOWN_ERROR,
		SUCCESS,
		OFFLINE,
		NO_ACCESS,
		SERVER_ERROR,
		SHEET_BODY_NULL,
		NO_LOGIN
	}

	public interface ILoader<DATA> {
		void Load (Action<DATA> loadHandler);
	}

	public interface ILoader<DATA, ERROR> {
		void Load (Action<DATA, ERROR> loadHandler);
	}

	public interface ICacheLoader<DATA> : ILoader<DATA> {
		bool HasCache ();
	}

	public interface ICancelable {
		void Cancel ();
	}

	public interface ILoaderProcess {
		void Load ();
	}

	public interface IHasDataOrCdeResult<DATA> {
		CdeResult GetResult (out DATA info);
		string GetExtraErrorText ();
	}

	public interface ICdeFileWithVersionResult : ICdeFileResult, IHasDataOrCdeResult<FileLoadResult?> {
		string version { get; }
		string versionLabel { get; }
	}

	public interface IFileSuccessHandler {
		void AddSuccessHandler (Action<FileLoadResult> onReady);
		void FireReady (FileLoadResult path);
	}

	public interface ISheetSuccessHandler {
		AnySheetPresenter.FocusCommand FocusCommand { get; }
		UnityEngine.RectOffset GetMargins ();
		void AddSuccessHandler (Action<SheetFileLoadResult> onReady);
		void FireReady (SheetFileLoadResult data);
	}

	public interface IVersionTarget {
		void HandleLoadedVersion (string version, string versionLabel);
	}
}
