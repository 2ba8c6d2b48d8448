// Written from its callers: a file success handler for images.
namespace loader
{
    // Written from its callers: a file success handler for images (ImageSuccessHandler, CdeImageSuccessHandler).
    public interface IImageSuccessHandler : IFileSuccessHandler
    {
    }
}
