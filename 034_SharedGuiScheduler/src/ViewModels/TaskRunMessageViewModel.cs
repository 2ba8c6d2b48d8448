/*
 * Turns a scheduler run message into display values. The constructor copies the level and splits
 * the text into a title and a description. It also maps a DateTime.MinValue timestamp to null, so
 * the tooltip stays empty when no time was recorded.
 */
using System;
using SharedGui.ViewModels;
using ralveto;

namespace SharedGui.Scheduler.ViewModels
{
    public class TaskRunMessageViewModel : BaseViewModel
    {
        public TaskRunMessageViewModel (global::Scheduler.Proto.TaskRunMessage message)
        {
            Level = message.Level;

            (var title, var description) = GetMessageTitleAndDescription(message);
            Title = title;
            Description = description;
            When = message.When == DateTime.MinValue ? null : message.When;
        }

        public MessageLevel Level { get; }
        public string Title { get; }
        public string Description { get; }
        public DateTime? When { get; }
        /// <summary>
        /// Empty when there is no timestamp; otherwise the resource format gets the time in the
        /// current culture's "G" pattern, which is the date plus the long time.
        /// </summary>
        public string MessageTooltip => When == null
            ? string.Empty
            : string.Format(PellaTia.Resources.Scheduler_TaskRunDetails_RunMessageTooltip, When.Value.ToString("G"));

        /// <summary>
        /// When only one of Message or Description is set, that text becomes the description and
        /// the title comes from the level; when both are set, Message becomes the title. For
        /// example, Level Error with Message "Disk full" and an empty Description gives the Error
        /// title resource and the description "Disk full".
        /// </summary>
        private static (string, string) GetMessageTitleAndDescription(global::Scheduler.Proto.TaskRunMessage message)
        {
            string title;
            string description;

            // This branch also runs when both texts are null or empty, so the description is then
            // the null or empty Message.
            if (string.IsNullOrEmpty(message.Description))
            {
                description = message.Message;

                // Levels with no resource title fall back to the enum member name.
                title = message.Level switch
                {
                    MessageLevel.Error => PellaTia.Resources.Scheduler_TaskRunMessageTitle_Error,
                    MessageLevel.Info => PellaTia.Resources.Scheduler_TaskRunMessageTitle_Info,
                    MessageLevel.Warning => PellaTia.Resources.Scheduler_TaskRunMessageTitle_Warning,
                    MessageLevel.Success => PellaTia.Resources.Scheduler_TaskRunMessageTitle_Success,
                    _ => message.Level.ToString()
                };
            }
            else if (string.IsNullOrEmpty(message.Message))
            {
                description = message.Description;

                title = message.Level switch
                {
                    MessageLevel.Error => PellaTia.Resources.Scheduler_TaskRunMessageTitle_Error,
                    MessageLevel.Info => PellaTia.Resources.Scheduler_TaskRunMessageTitle_Info,
                    MessageLevel.Warning => PellaTia.Resources.Scheduler_TaskRunMessageTitle_Warning,
                    MessageLevel.Success => PellaTia.Resources.Scheduler_TaskRunMessageTitle_Success,
                    _ => message.Level.ToString()
                };
            }
            else
            {
                title = message.Message;
                description = message.Description;
            }

            return (title, description);
        }
    }
}
