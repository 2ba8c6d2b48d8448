/*
 * Names the upcoming table's columns as a plain enum.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorviLin;
using Scheduler.Gui.ViewModels;

namespace Scheduler.Gui.Controls
{
    public enum UpcomingTableColumns
    {
        /// <summary>
        /// ScheduledDateTime is 0, and later members count up to AverageDuration at 4.
        /// </summary>
        ScheduledDateTime,
        Name,
        Project,
        TaskType,
        AverageDuration,
    }
}
