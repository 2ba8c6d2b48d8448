/*
 * Adapts a plain image success handler to IVersionImgHandler through the version-aware wrapper
 * base.
 */
using UnityEngine;

namespace loader
{
    public class CdeImageSuccessHandler : VersionSuccessHandlerWrapper<IImageSuccessHandler>, IVersionImgHandler
    {
        public CdeImageSuccessHandler(IImageSuccessHandler simpleHandler) : base(simpleHandler)
        {
        }
    }
}
