/*
 * Read-only task message giving its time, level, localized text and description, linked to a run
 * by string id.
 */
using ralveto;

namespace Scheduler.Library.Tasks.UserMessages
{
    public interface IUserMessage
    {
        DateTime When { get; }
        MessageLevel Level { get; }
        ILocalizedString Message { get; }
        ILocalizedString Description { get; }

        string TaskRunUuid { get; }
    }
}
