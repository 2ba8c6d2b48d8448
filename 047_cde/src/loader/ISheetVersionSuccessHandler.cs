// Written from its callers: a sheet success handler that also learns the CDE version it loaded and
// tells it to the handlers added with AddVersionSuccessHandler (CdeSheetSuccessHandler).
using System;

namespace loader
{
	public interface ISheetVersionSuccessHandler : ISheetSuccessHandler, IVersionTarget
	{
		void AddVersionSuccessHandler(Action<string, string> onReady);
	}
}
