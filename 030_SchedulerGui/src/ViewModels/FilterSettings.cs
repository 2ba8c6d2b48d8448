/*
 * Declares the filters a table can offer as bit flags, with a preset for each table built from
 * them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Threading;
using DorviLin;
using SharedGui.Helpers;

namespace Scheduler.Gui.ViewModels
{
    [Flags]
    public enum FilterSettings
    {
        None = 0,
        Project = 1<<0,
        Alerts = 1<<1,
        TaskType = 1<<2,
        Status = 1<<3,

        /// <summary>
        /// MasterTable is 1|4|2 = 7, UpcomingTable is 5 and HistoryTable is 13, so only
        /// HistoryTable includes Status.
        /// </summary>
        MasterTable = Project | TaskType | Alerts,
        UpcomingTable = Project | TaskType,
        HistoryTable = Project | TaskType | Status,
    }
}
