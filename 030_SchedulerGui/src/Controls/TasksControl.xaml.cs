/*
 * Defines task table columns as bit flags so that several columns can be held in one value.
 */
using Scheduler.Gui.ViewModels;
using Scheduler.Library;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DorviLin;

namespace Scheduler.Gui.Controls
{
    [Flags]
    public enum TasksTableColumns
    {
        None = 0,
        Name = 1,
        Project = 2,
        TaskType = 4,
        Schedule = 8,
        AverageDuration = 16,
        NextRun = 32,
        LastRun = 64,
        LastRunStatus = 128,
        /// <summary>
        /// Default combines five flags, 1+2+4+8+16 = 31, leaving out NextRun, LastRun and
        /// LastRunStatus.
        /// </summary>
        Default = Name | Project | TaskType | Schedule | AverageDuration
    }
}
