/*
 * Per-row state for a Box folder shortcut. Id and title come from the shortcut, while the list
 * view sets the loading, error and disconnect flags.
 */
using vim;
using amazon.lib;

namespace integration.box
{
	public class BoxListSubviewElementModel
	{
		public vim.ProjectExternalLinks.Shortcut Shortcut { get; }
		public string Id => Shortcut.path_id;
		public string Title => Shortcut.name;
		public bool IsDisconnectable { get; set; }
		public bool IsLoading { get; set; }
		/// <summary>
		/// Null means no error.
		/// </summary>
		public ResultInfo? ErrorResult { get; set; }

		public BoxListSubviewElementModel(vim.ProjectExternalLinks.Shortcut shortcut)
		{
			Shortcut = shortcut;
		}
	}
}
