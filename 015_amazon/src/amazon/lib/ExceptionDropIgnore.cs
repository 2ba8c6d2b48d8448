// Written for the build: Exception.dropIgnore(), which Web.ProxyConnectionRequestStrings's connection check calls on an exception it
// means to drop; no file of the tree declares it. The exception is only written to the log.
using System;

namespace amazon.lib
{
    public static class ExceptionDropIgnore
    {
        public static void dropIgnore(this Exception exception)
        {
            if (exception != null)
                Log.Write("ignored: {0}: {1}", exception.GetType().Name, exception.Message);
        }
    }
}
