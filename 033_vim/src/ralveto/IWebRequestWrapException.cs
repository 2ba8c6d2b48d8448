// Written for the build: ralveto.IWebRequestWrapException, the mark amazon.lib.WebRequestWrapException
// carries so ExceptionSubmit can tell failed web requests from other crashes (it skips them in stage).
namespace ralveto
{
    public interface IWebRequestWrapException
    {
    }
}
