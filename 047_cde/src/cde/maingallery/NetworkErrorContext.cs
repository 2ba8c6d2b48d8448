/*
 * Error state for a network failure. The message inserts the failure reason into the network-error
 * text, and the reason may be empty. The button offers a retry.
 */
using aux;

namespace cde.maingallery
{
	public class NetworkErrorContext : BaseErrorContext
	{
		string reason;

		public NetworkErrorContext(TableHeaderPresenter headerPresenter, string reason, string searchDescription, PathSource pathSource = null) : base(headerPresenter, searchDescription, pathSource)
		{
			this.reason = reason;
		}

		protected override string GetActionBtnMessage()
		{
			return UserText.Retry;
		}

		protected override string GetErrorMessage()
		{
			return string.Format(UserText.NetworkErrorFormat, reason);
		}
	}
}
