/*
 * Base for gallery states that show an error message and an optional action button instead of
 * items. GetGenericContextByResult chooses the concrete error context from a load result. ShowIn
 * renders the error and registers the context as the view's path-source provider. The action
 * button goes through HandleActionRequested to OnRetryRequested, and subscribers to that event
 * perform the reload. Every item-specific path-source query returns the context's own path source.
 */
using System;
using aux;
using amazon.lib;
using loader;
using ralveto;

namespace cde.maingallery
{
	public abstract class BaseErrorContext : IMainGalleryContext, IActionHandler, IPathSourceProvider
	{
		PathSource pathSource;
		TableHeaderPresenter headerPresenter;

		readonly string _searchDescription;

		/// <summary>
		/// The checks run in order, so a project mismatch beats any result code: an offline result
		/// from a different project still produces the wrong-project UnexpectedErrorContext. Result
		/// codes -14 and -5 produce a NetworkErrorContext, and anything else produces an
		/// UnexpectedErrorContext. A null UserInfo becomes empty text.
		/// </summary>
		public static BaseErrorContext GetGenericContextByResult(TableHeaderPresenter headerPresenter, Project project, ResultInfo resultInfo, string searchDescription, PathSource pathSource = null)
		{
			if (LoadedProject.Instance != project) return new UnexpectedErrorContext(headerPresenter, UserText.CDELoadedFromWrongProject, searchDescription, pathSource);
			if (Helper.IsOfflineResult(resultInfo.res)) return new OfflineErrorContext(headerPresenter, searchDescription, pathSource);
			if (Helper.IsNoAccessResult(resultInfo.res)) return new MissingObjectErrorContext(headerPresenter, searchDescription, pathSource);
			if ((int)resultInfo.res is -14 or -5) return new NetworkErrorContext(headerPresenter, resultInfo.UserInfo ?? "", searchDescription, pathSource);
			return new UnexpectedErrorContext(headerPresenter, resultInfo.UserInfo ?? "", searchDescription, pathSource);
		}

		public event Action OnRetryRequested;

		/// <summary>
		/// Defaults to true. LoggedOutErrorContext narrows it while a login attempt is pending.
		/// </summary>
		public virtual bool IsWhitelistState => true;

		protected BaseErrorContext(TableHeaderPresenter headerPresenter, string searchDescription, PathSource pathSource = null)
		{
			this.pathSource = pathSource;
			this.headerPresenter = headerPresenter;
			_searchDescription = searchDescription;
		}

		public void ShowIn(MainGalleryModeView view)
		{
			// The button text comes from the subclass and may be null, as in
			// UnexpectedErrorContext.
			view.ShowError(headerPresenter, GetErrorMessage(), GetActionBtnMessage());
			view.SetTreeTraceDataProvider(this);
			view.SetSecondaryContextData(null, false, _searchDescription);
		}

		public virtual void HandleActionRequested()
		{
			CallRetry();
		}

		protected void CallRetry()
		{
			OnRetryRequested?.Invoke();
		}

		/// <summary>
		/// Clearing the event drops every retry subscriber, so a disposed context can no longer
		/// request a reload.
		/// </summary>
		public void Dispose()
		{
			OnRetryRequested = null;
		}

		public PathSource GetOwnPathSource()
		{
			return pathSource;
		}

		public PathSource GetPathSourceForItem(BoxItemModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(IProcoreItemModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(ForgeFileModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(ForgeFolderModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(ISharepointItemModel item)
		{
			return GetOwnPathSource();
		}

		public PathSource GetPathSourceForItem(IAsiteItemModel item)
		{
			return GetOwnPathSource();
		}

		protected abstract string GetErrorMessage();

		protected abstract string GetActionBtnMessage();
	}
}
