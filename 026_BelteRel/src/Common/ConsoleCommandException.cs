/*
 * Exception type carrying a console command error message, with an optional inner exception.
 */
using System;

namespace BelteRel.Common
{
    public class ConsoleCommandException : Exception
    {
        public ConsoleCommandException(string message) : base(message) { }
        public ConsoleCommandException(string message, Exception inner) : base(message, inner) { }
    }
}
