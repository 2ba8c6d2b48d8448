/*
 * Maps a vim.SMarker to the name of an issue identification kind. Clash data is checked first,
 * then the BCF flag, then a non-3D sheet, then a camera. A marker matching none of these is
 * reported as Issue.
 */
namespace BribeRo
{
	public static class SMarkersHelper
	{
		public static string GetIdentificationType(vim.SMarker smarker)
		{
			var issueTypeIdentification = vim.Marker.IssueTypeIdentification.Issue;
			// Order decides ties: a clash marker that is also BCF or has a camera still reports
			// ClashTest.
			if (IsClash(smarker))
				issueTypeIdentification = vim.Marker.IssueTypeIdentification.ClashTest;
			else if (smarker.IsBCF)
				issueTypeIdentification = vim.Marker.IssueTypeIdentification.BCF;
			else if (IsMarkerCreatedOnSheet(smarker))
				issueTypeIdentification = vim.Marker.IssueTypeIdentification.Plan;
			else if (smarker.camera is not null)
				issueTypeIdentification = vim.Marker.IssueTypeIdentification.Camera;

			return issueTypeIdentification.ToString();
		}

		public static bool IsClash(this vim.SMarker smarker)
		{
			return smarker.clash is not null || smarker.rclash is not null;
		}

		public static bool IsMarkerCreatedOnSheet(vim.SMarker smarker)
		{
			return smarker.sheet is not null && !smarker.sheet.is3d;
		}
	}
}
