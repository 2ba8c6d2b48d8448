/*
 * Error state for a signed-out user, where the action button starts a forced login instead of
 * retrying straight away. A retry fires only when the login attempt reports success. While the
 * attempt is pending, the context reports a non-whitelist state.
 */
using System;
using aux;

namespace cde.maingallery
{
	public class LoggedOutErrorContext : BaseErrorContext
	{
		public delegate void TryLoginDelegate(Action<bool> onLoginDone, bool forceLogin);

		readonly TryLoginDelegate tryLoginAction;
		readonly string errorMessage;
		bool isWaitingForLogin = false;

		public override bool IsWhitelistState => base.IsWhitelistState && !isWaitingForLogin;

		public LoggedOutErrorContext(TableHeaderPresenter headerPresenter, TryLoginDelegate tryLoginAction, string errorMessage, PathSource pathSource, string searchDescription) : base(headerPresenter, searchDescription, pathSource)
		{
			this.tryLoginAction = tryLoginAction;
			this.errorMessage = errorMessage;
		}

		protected override string GetActionBtnMessage()
		{
			return UserText.LogInTitle;
		}

		protected override string GetErrorMessage()
		{
			return errorMessage;
		}

		public override void HandleActionRequested()
		{
			// The flag is set before the delegate runs, so it is already true if the login
			// finishes synchronously.
			isWaitingForLogin = true;
			tryLoginAction(HandleLoginAttemptDone, forceLogin: true);
		}

		private void HandleLoginAttemptDone(bool isLoggedIn)
		{
			// A failed login triggers no retry. The flag is cleared either way.
			if (isLoggedIn)
			{
				CallRetry();
			}

			isWaitingForLogin = false;
		}
	}
}
