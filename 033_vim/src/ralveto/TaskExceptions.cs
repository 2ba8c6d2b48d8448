/*
 * Defines two exceptions, and TaskRunException passes a message and an optional description, empty
 * by default, to LocalizedMessageExceptionBase.
 */
using System;

namespace ralveto
{
	public class TaskInternalException : Exception
	{
		public TaskInternalException()
		{

		}

		public TaskInternalException(string message) : base(message)
		{

		}
	}

	public class TaskRunException : LocalizedMessageExceptionBase
	{
		public TaskRunException(string message, string description = "") : base(message, description)
		{
		}
	}
}
