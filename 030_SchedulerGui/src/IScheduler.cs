/*
 * Declares the delegate type for events that carry a sender and a task name.
 */
using System.Linq;

namespace Scheduler.Gui
{
    public delegate void TaskEventHandler(DorviLin.AppCommon from, string taskName);
}
