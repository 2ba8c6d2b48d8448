// Written from its callers: the IUserMessage members of TaskRunMessage, read from the wrapped proto.
using System;
using Scheduler.Library.Tasks.UserMessages;
using ralveto;

namespace Scheduler.Library.Tasks;

public partial class TaskRunMessage
{
    public DateTime When => _proto.When;
    public MessageLevel Level => _proto.Level;
    public ILocalizedString Message => new LocalizedString(_proto.Message ?? string.Empty);
    public ILocalizedString Description => new LocalizedString(_proto.Description ?? string.Empty);
}
