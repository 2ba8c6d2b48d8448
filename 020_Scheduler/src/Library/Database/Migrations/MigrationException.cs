/*
 * Exception type the migration code throws for an invalid migration set and for a failed
 * migration, with the cause kept as the inner exception.
 */
using System;

namespace Scheduler.Library.Database.Migrations
{
    public class MigrationException : Exception
    {
        public MigrationException()
        {
        }

        public MigrationException(string message)
            : base(message)
        {
        }

        public MigrationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
