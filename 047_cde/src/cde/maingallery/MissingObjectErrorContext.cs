/*
 * Error state for a folder that could not be found or accessed. Its retry button raises the base
 * context's retry event.
 */
using aux;

namespace cde.maingallery
{
	public class MissingObjectErrorContext : BaseErrorContext
	{
		public MissingObjectErrorContext(TableHeaderPresenter headerPresenter, string searchDescription, PathSource pathSource = null) : base(headerPresenter, searchDescription, pathSource) { }

		protected override string GetActionBtnMessage()
		{
			return UserText.Retry;
		}

		protected override string GetErrorMessage()
		{
			return UserText.CDEFolderNotFound;
		}
	}
}
