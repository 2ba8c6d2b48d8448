// Written for the build: the reply Web.ProxyConnectionRequestStrings's checkConnectDo forwards from its ping request (Web.EvvirelDomainPing)
// and the check of that reply; no file of the tree declares them.
namespace amazon.lib
{
    public partial class Web
    {
        /// <summary>One HTTP reply as the connection check sees it.</summary>
        public class Response
        {
            public int HttpCode;
            public string ContentType;
            public byte[] Content;
        }

        /// <summary>The ping server answers every request, so any 2xx reply means the internet (and the server) is reachable.</summary>
        static bool ParseInternetCheckResponse(Response response)
        {
            return response != null && response.HttpCode >= 200 && response.HttpCode < 300;
        }
    }
}
