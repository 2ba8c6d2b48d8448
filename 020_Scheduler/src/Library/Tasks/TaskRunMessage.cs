/*
 * Wraps a Proto.TaskRunMessage, a leveled user-facing message tied to one task run, as an
 * IUserMessage. An instance either wraps an existing proto or builds a new one with a fresh Guid
 * and the local time. ToString renders it as level, message and optional description joined by " |
 * ".
 */
using System;
using System.Text;
using Scheduler.Library.Tasks.UserMessages;
using Scheduler.Proto;
using ralveto;

namespace Scheduler.Library.Tasks;

public partial class TaskRunMessage : IUserMessage
{
    private readonly Proto.TaskRunMessage _proto;

    public string TaskRunUuid
    {
        get => _proto.TaskRunUuid;
        init => _proto.TaskRunUuid = value;
    }

    public TaskRunMessage(Proto.TaskRunMessage proto)
    {
        _proto = proto;
    }

    /// <summary>
    /// A missing description is stored as LocalizedString.Empty's value rather than null.
    /// </summary>
    public TaskRunMessage(string taskRunUuid, MessageLevel level, LocalizedString message, LocalizedString? description = null)
    {
        _proto = new Proto.TaskRunMessage
        {
            TaskRunUuid = taskRunUuid,
            Uuid = Guid.NewGuid().ToString(),
            Level = level,
            Message = message.Value,
            Description = (description ?? LocalizedString.Empty).Value,
            When = DateTime.Now
        };
    }

    public Proto.TaskRunMessage ToProto() => _proto;

    public override string ToString()
    {
        var sb = new StringBuilder()
            .AppendJoin(" | ", Level, Message);
        // The description and its separator are left out when the description is empty.
        if (!string.IsNullOrEmpty(Description.Value))
        {
            sb.Append(" | ").Append(Description.Value);
        }
        return sb.ToString();
    }
}
