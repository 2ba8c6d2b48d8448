/*
 * Error state shown when there is no internet connection. Its retry button raises the base
 * context's retry event.
 */
using aux;
using ralveto;

namespace cde.maingallery
{
	public class OfflineErrorContext : BaseErrorContext
	{
		public OfflineErrorContext(TableHeaderPresenter headerPresenter, string searchDescription, PathSource pathSource = null) : base(headerPresenter, searchDescription, pathSource)
		{
		}

		protected override string GetActionBtnMessage()
		{
			return UserText.Retry;
		}

		protected override string GetErrorMessage()
		{
			return UserText.NoInternetConnection;
		}
	}
}
