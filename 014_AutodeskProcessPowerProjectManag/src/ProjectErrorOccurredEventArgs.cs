/*
 * Error event data for a project, with a message and an exception, optionally wrapping a
 * data-links error.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	using Autodesk.ProcessPower.DataLinks;
	using System;

	public class ProjectErrorOccurredEventArgs(Project prj, string msg, Exception ex)
	{
		private Project m_prj = prj;

		private string m_msg = msg;

		private Exception m_ex = ex;

		private ErrorOccurredEventArgs m_dlargs = null;

		/// <summary>
		/// Takes the message and inner exception from args and keeps args itself as
		/// DLMErrorArguments; null args throws.
		/// </summary>
		public ProjectErrorOccurredEventArgs(Project prj, ErrorOccurredEventArgs args)
			: this(prj, args.ErrorMessage, args.InnerException) => m_dlargs = args;

		public Project Project => m_prj;

		public string Message => m_msg;

		public Exception Exception => m_ex;

		public ErrorOccurredEventArgs DLMErrorArguments => m_dlargs;
	}
}
