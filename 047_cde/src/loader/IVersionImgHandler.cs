// Written from its callers (BaseImagePresenter.LoadCde, CdeImageSuccessHandler): an image success
// handler that also learns the CDE version it loaded and tells it to the handlers added with
// AddVersionSuccessHandler (like ISheetVersionSuccessHandler for sheets).
using System;

namespace loader
{
    public interface IVersionImgHandler : IImageSuccessHandler, IVersionTarget
    {
        void AddVersionSuccessHandler(Action<string, string> onReady);
    }
}
