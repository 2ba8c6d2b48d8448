using System;

using PellaTia;

using Scheduler.Proto;

namespace Scheduler.Library.Tasks.Extensions;

/// <summary>
///     Task Scheduler excetion
/// </summary>
public class TaskUnsupportedException : Exception
{
    /// <summary>
    /// Leaves Fields as default; the public constructors always set it.
    /// </summary>
    protected TaskUnsupportedException()
    {
    }

    /// <summary>
    ///     Constructor
    /// </summary>
    /// <param name="fields"></param>
    public TaskUnsupportedException(TaskDefinitionFields fields, string message) : base(message)
    {
        // Keeps the offending task definition fields so callers can report which settings are
        // unsupported.
        Fields = fields;
    }

    public TaskUnsupportedException(TaskDefinitionFields fields, string message, Exception inner) : base(message, inner)
    {
        Fields = fields;
    }

    /// <summary>
    ///     Gets the provided <see cref="TaskDefinitionFields" />
    /// </summary>
    public TaskDefinitionFields Fields { get; }
}
