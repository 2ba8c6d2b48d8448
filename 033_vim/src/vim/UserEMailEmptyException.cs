/*
 * An exception type that only passes its message to the base Exception.
 */
using System;

namespace vim
{
    public class UserEMailEmptyException : Exception
    {
        public UserEMailEmptyException(string message)
            : base(message)
        {
        }

    }
}
