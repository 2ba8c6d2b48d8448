using System.Windows;
using vim;

namespace SharedGui.Cads.Sheets.Helpers
{
	/// <summary>
	/// Width and option blocks of the sheet picker for one host, worked out from the host's sheet
	/// capabilities (HostApp.IsSheetsSupport*); a provider may switch a block on afterwards.
	/// </summary>
	public class VisualSettings
	{
		public HostApp.Id HostID { get; private set; }
		public double WindowWidth { get; set; }
		public Visibility SupportExpand { get; set; }
		public Visibility SupportCategory { get; set; }
		public Visibility SupportMultithreadedExport { get; set; }
		public Visibility SupportExportSheetCoordinatesOnly { get; set; }
		public Visibility SupportMatch { get; set; }
		public Visibility SupportAdditionalFiles { get; set; }

		private VisualSettings()
		{
		}

		public static VisualSettings GetByHost(HostApp.Id hostId)
		{
			return new VisualSettings
			{
				HostID = hostId,
				WindowWidth = HostApp.SheetsWindowWidth(hostId),
				SupportExpand = ToVisibility(HostApp.IsSheetsSupportExpand(hostId)),
				SupportCategory = ToVisibility(HostApp.IsSheetsSupportCategory(hostId)),
				SupportMultithreadedExport = ToVisibility(HostApp.IsSheetsSupportMultithreadedExport(hostId)),
				SupportExportSheetCoordinatesOnly = ToVisibility(HostApp.IsSheetsSupportExportSheetCoordinatesOnly(hostId)),
				SupportMatch = ToVisibility(HostApp.IsSheetsSupportMatch(hostId)),
				SupportAdditionalFiles = ToVisibility(HostApp.IsSheetsSupportSupportAdditionalFiles(hostId))
			};
		}

		private static Visibility ToVisibility(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
	}
}
