namespace amazon.lib
{
	/// <summary>
	/// RevisionControl.OnlineSsoUserLicenses's Project_RequestDownloadIndexes completes its Task&lt;Void&gt; with the
	/// outcome (Ok when the projects list worker ended, TASK_INTERRUPTED on cancellation); the value
	/// is kept here. It is not part of the message: Serialize still writes nothing.
	/// </summary>
	public partial struct Void
	{
		public readonly ResultInfo Info;

		public Void(ResultInfo info) { Info = info; }
	}
}
