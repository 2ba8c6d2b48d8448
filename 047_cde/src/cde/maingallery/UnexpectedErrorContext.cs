/*
 * Error state that shows the supplied info text as its message. It returns null as the
 * action-button text.
 */
using aux;

namespace cde.maingallery
{
	public class UnexpectedErrorContext : BaseErrorContext
	{
		string info;
		
		public UnexpectedErrorContext(TableHeaderPresenter headerPresenter, string info, string searchDescription, PathSource pathSource = null) : base(headerPresenter, searchDescription, pathSource)
		{
			this.info = info;
		}

		protected override string GetActionBtnMessage()
		{
			return null;
		}

		protected override string GetErrorMessage()
		{
			return this.info;
		}
		
	}
}
