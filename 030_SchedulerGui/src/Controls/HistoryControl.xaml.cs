/*
 * Names the columns of a history table as a plain enum, not combinable flags.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorviLin;
using Scheduler.Gui.ViewModels;
using Scheduler.Library;

namespace Scheduler.Gui.Controls
{
    public enum HistoryTableColumns
    {
        /// <summary>
        /// Members number from zero in order, so StartedDateTime is 0 and Duration is 7.
        /// </summary>
        StartedDateTime,
        Status,
        Name,
        Project,
        TaskType,
        ScheduledDateTime,
        Delay,
        Duration,
    }
}
