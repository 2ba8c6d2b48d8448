/*
 * Event data for document-file downloads. The downloading args carry the project file, the
 * document file, the resolved local path and the related check-out files, and a handler can set
 * Cancel. The progress args carry a window handle that starts as zero.
 */
namespace Autodesk.ProcessPower.ProjectManager
{
	using System;
	using System.Collections.Generic;

	public class DocFileDownloadingEventArgs
	{
		private PnPProjectFile m_pfile;

		private DocFile m_dfile;

		private string m_localPath;

		private bool m_bCancel;

		private List<RelatedCheckOutFile> m_relFiles = [];

		public PnPProjectFile ProjectFile => m_pfile;

		public DocFile DocumentFile => m_dfile;

		public string ResolvedPath => m_localPath;

		public List<RelatedCheckOutFile> RelatedFiles => m_relFiles;

		public bool Cancel
		{
			get => m_bCancel;
			set => m_bCancel = value;
		}

		internal DocFileDownloadingEventArgs(PnPProjectFile pfile, DocFile dfile, string localPath, List<RelatedCheckOutFile> relFiles)
		{
			m_pfile = pfile;
			m_dfile = dfile;
			m_localPath = localPath;
			m_bCancel = false;
			// The caller's list replaces the empty default, so RelatedFiles is null when null is
			// passed in.
			m_relFiles = relFiles;
		}
	}

	public class DownloadProgressEventArgs
	{
		public IntPtr Handle { get; set; }

		internal DownloadProgressEventArgs() => Handle = IntPtr.Zero;
	}
}
