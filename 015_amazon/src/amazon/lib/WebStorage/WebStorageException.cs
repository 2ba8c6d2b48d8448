/*
 * Exception that carries a separate Info string alongside its message.
 */
using System;

namespace amazon.lib.WebStorage
{
    public class WebStorageException : Exception
    {
        public string Info { get; private set; }

        public WebStorageException(string msg, string info)
          : base(msg)
        {
            Info = info;
        }
    }
}
