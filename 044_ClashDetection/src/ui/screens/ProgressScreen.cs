/*
 * Static front end for running enumerables on the progress screen. OperationName and Information
 * are stored statically and are also copied onto the controller's current process when that
 * process is an EnumerableProcess. Run wraps the enumerable with the current texts and queues it
 * on the controller. It returns null when the controller rejects the process.
 */
using System;
using System.Collections.Generic;
using @async;

namespace ui.screens
{
	public static class ProgressScreen
	{
		private static EnumerableProcess CurrentProcess => ProgressScreenController.Instance.CurrentProcess as EnumerableProcess;
		
		private static string _operationName;
		public static string OperationName
		{
			get => _operationName;
			set
			{
				_operationName = value;
				if (CurrentProcess != null)
					CurrentProcess.Operation = _operationName;
			}
		}

		private static string _information;
		public static string Information
		{
			get => _information;
			set
			{
				_information = value;
				if (CurrentProcess != null)
					CurrentProcess.Details = _information;
			}
		}
		
		public static IEnumerableProcess Run(IEnumerable<float> enumerable, Action<UserDecisionEnum> errorHandler, Action<IEnumerableProcess> finishAction, bool isCloseButtonEnabled = true)
		{
			// The wrapper takes information before operation, which matches the order of its
			// constructor parameters.
			var process = new EnumerableProcessAPI3Wrapper(enumerable, errorHandler, finishAction, isCloseButtonEnabled, Information, OperationName);
			return ProgressScreenController.Instance.QueueProcess(process) ? process : null;
		}
	}
}
