/*
 * Sends two usage-statistics events for one export. The constructor records the UTC start time and
 * reports a start event right away. ReportFinish later reports a finish, failure or
 * plugin-exception event with the elapsed seconds. Both events use the same _statProps dictionary,
 * which is built at start and extended with result details at finish, so the start properties are
 * repeated in the final event.
 */
using System.Collections.Generic;
using System;
using amazon.lib;

namespace BribeRo
{
	// Export statistics
	class ExportStatisticsReporter
	{
		private Dictionary<string, string> _statProps = null;
		private readonly DateTime _startExportTime;

		private bool IsNight { get; set; } = false;

        public ExportStatisticsReporter(string appCadConfigCustom_id, DorviLin.AppType appCadConfigType, vim.ExportParams exportParams, int pointcloudType, bool isNight = false)
		{
			_startExportTime = DateTime.UtcNow;
            // Assigned before AddStatisticsStart because that call reads IsNight to fill the
            // "type" property: true gives "scheduled", false gives "manual".
            IsNight = isNight;

            AddStatisticsStart(appCadConfigCustom_id, appCadConfigType, exportParams, pointcloudType);
		}

		public void ReportFinish(DorviLin.RPC.Result rpcRes, ResultInfo resInfo)
		{
			AddStatisticsExportFinish(DateTime.UtcNow, rpcRes, resInfo);
		}

		private void AddStatisticsStart(string appCadConfigCustom_id, DorviLin.AppType appCadConfigType, vim.ExportParams exportParams, int pointcloudType)
		{
            // -1 selects the custom id. Any other value is cast to the point cloud source enum and
            // named, so a defined member X gives "ImportX", while an undefined value such as 7
            // gives "Import7".
            string cad = pointcloudType == -1 ? appCadConfigCustom_id : $"Import{(vimexp.MeshDesc.PointCloudSource)pointcloudType}";

            // Checks the flags in a fixed order and returns the first match, so flags with both
            // DWFX and DWF set report "DWFX". Null means no sheet format flag is set.
            string GetSheetFormat(vim.ExportParams.ExportFlags exportFlags)
			{
				if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.EF_EXPORT_DWFX))
                    return "DWFX";
                if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.DWF))
                    return "DWF";
                if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.EF_EXPORT_PDF_REVIT))
                    return "Revit PDF";
                if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.EF_EXPORT_PDF_ADOBE))
                    return "Adobe PDF";
                if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.EF_EXPORT_PDF_MS))
                    return "Bluebeam PDF";
                if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.EF_EXPORT_PDF_BULLZIP))
                    return "Bullzip PDF";
                if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.EF_EXPORT_PDF_CUTE))
                    return "CutePDF";

				return null;
			}

			#region properties
			if (exportParams != null) {
                _statProps = new Dictionary<string, string>() {
                    { "cad", cad },
                    { "model3d", exportParams.model3d.ToString() },
                    { "render_appearance", exportParams.render_appearance.ToString() },
                    { "sheets", exportParams.sheets.ToString() },
                    { "views", exportParams.views.ToString() },
                    { "rooms", exportParams.rooms.ToString() },
                    { "areas", exportParams.areas.ToString() },
                    { "grids", exportParams.grids.ToString() },
                    { "levels", exportParams.levels.ToString() },
                    { "positioning_type", exportParams.positioning_type.ToString() },
                    { "positioning_name", exportParams.positioning_name },
                    { "type", IsNight ? "scheduled" : "manual" },
				};

				// The sheet format is recorded only for Revit exports that include sheets and do
				// not carry IGNORE_REVIT_PDF. When GetSheetFormat returns null, the key is left
				// out.
				if (appCadConfigType == DorviLin.AppType.Revit && exportParams.sheets == true && !exportParams.HasExportFlag(vim.ExportParams.ExportFlags.IGNORE_REVIT_PDF))
				{
                    string format = GetSheetFormat(exportParams.exportFlags);
					if (format != null)
						_statProps["revit_sheet_format"] = format;
				}
			}
			else {
                // Without export parameters, only the cad source and the run type are recorded.
                _statProps = new Dictionary<string, string>() {
                    { "cad", cad },
                    { "type", IsNight ? "scheduled" : "manual" }
				};
			}
			#endregion

			// The start event has zero duration; the elapsed time is sent with the finish event.
			amazon.lib.Statistic.Add(vim.StatActionType.EXPORT_VIM, 0f, _statProps, null);
		}

		private void AddStatisticsExportFinish(DateTime finishTime, DorviLin.RPC.Result rpcRes, ResultInfo resInfo)
		{
			// Seconds between the UTC start and the finish; for example, a start at 10:00:00 and a
			// finish at 10:01:30 give 90.
			float duration = (float)((finishTime - _startExportTime).TotalSeconds);
			vim.StatActionType actionType;

			// An Ok RPC still counts as a failure when resInfo is not ok, and a PluginException
			// result gets its own action type. Any non-Ok RPC result is a failure and records
			// rpcRes. The extra keys use Dictionary.Add, which throws on an existing key, so each
			// failure path can add its key only once per instance.
			switch (rpcRes)
			{
				case DorviLin.RPC.Result.Ok:
					// resInfo is read only when the RPC itself returned Ok, so on every other RPC
					// result a null resInfo is never touched.
					if (!resInfo.IsOk)
					{
						_statProps.Add("resInfo", resInfo.ToString());
						actionType = resInfo.res == amazon.lib.Result.PluginException ? vim.StatActionType.PLUGIN_EXCEPTION : vim.StatActionType.EXPORT_VIM_FAIL;
					}
					else
					{
						actionType = vim.StatActionType.EXPORT_VIM_FINISH;
					}
					break;
				default:
					_statProps.Add("rpcRes", rpcRes.ToString());
					actionType = vim.StatActionType.EXPORT_VIM_FAIL;
					break;
			}

			amazon.lib.Statistic.Add(actionType, duration, _statProps, null);
		}
	}
}
