/*
 * Routes actions to one WPF dispatcher stored by Init. Invoke runs the action inline when no
 * dispatcher is set or the caller is already on its thread, and otherwise blocks on the dispatcher
 * until the action finishes.
 */
using System;
using System.Windows.Threading;

namespace SharedGui.Cads.Sheets.Helpers
{
	public class DispatcherHelper
	{
		private static Dispatcher DispatchObject { get; set; }

		public static void Init(Dispatcher dispatcher)
		{
			DispatchObject = dispatcher;
		}

		public static void Invoke(Action action)
		{
			if (DispatchObject is null || DispatchObject.CheckAccess())
			{
				action();
			}
			else
			{
				DispatchObject.Invoke(action);
			}
		}

		public static DispatcherOperation BeginInvoke(Action action, DispatcherPriority dispatcherPriority)
		{
			// When Init has not run, this returns null and the action never runs.
			return DispatchObject?.BeginInvoke(action, dispatcherPriority);
		}

		public static DispatcherOperation BeginInvoke(Action<double> action, DispatcherPriority dispatcherPriority, double value)
		{
			return DispatchObject?.BeginInvoke(action, dispatcherPriority, value);
		}
	}
}
