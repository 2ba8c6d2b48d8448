/*
 * Copies the selected scenes to the clipboard as a plain-text table aligned with spaces. StartSave
 * first sizes each column by walking the whole scene tree: the name column from the Name caption
 * and every scene's indented name, the other columns from their captions and every value.
 * BuildData then writes a header row and, through AppendScene, one line per selected scene in tree
 * order, padding each cell to its column width and separating columns with two spaces. The widths
 * stay in a static array between those two steps, and the StringBuilder is kept and cleared
 * between calls.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Text;
using aux;

namespace ui.screens.SceneAndScheduler
{

    public static class CopyColumnHelper
    {
        /// <summary>
        /// Character widths per column: index 0 is the scene name column, and index i + 1 is
        /// columns[i].
        /// </summary>
        static int[] columnsWidth;

        /// <summary>
        /// Indent added in front of a scene name for each hierarchy level.
        /// </summary>
        const string hierarchySeparator = "  ";
        const string columnSeparator = "  ";
        static StringBuilder sb; //such object in order not to allocate memory each time
        public static void StartSave(ColumnType[] columns, List<ScenePresenter> scenes)
        {
            columnsWidth = new int[columns.Length + 1]; //+ scene name
            columnsWidth[0] = UserText.Name.Length;
            for (int i = 0; i < columns.Length; i++)
            {
                columnsWidth[i + 1] = GetColumnName(columns[i]).Length; //exclude name header
            }
            // Widths are measured over every scene and child, including unselected ones, so the
            // table width does not depend on the selection.
            foreach (var s in scenes)
            {
                CalculateWidth(columns, s);
            }
            BuildData(columns, scenes);
        }

        static void BuildData(ColumnType[] columns, List<ScenePresenter> scenes)
        {
            if (sb == null)
            {
                sb = new StringBuilder();
            } else
            {
                sb.Clear();
            }
            sb.Append(UserText.Name);
            // Pads the Name caption to the name column width; a width of 10 and a 4-letter caption
            // give 6 spaces.
            int countSpace = columnsWidth[0] - UserText.Name.Length;
            AppendSymb(sb, " ", countSpace); //make empty space
            sb.Append(columnSeparator);
            for (int i = 0; i < columns.Length; i++)
            {
                string columnName = GetColumnName(columns[i]);
                sb.Append(columnName);
                int count = columnsWidth[i + 1] - columnName.Length; //count of space between current and next header name
                // The last column gets no padding or trailing separator, so each line ends right
                // after its value.
                if (i != columns.Length - 1)
                {
                    AppendSymb(sb, " ", count); //make empty space between headers
                    sb.Append(columnSeparator);
                }
            }
            sb.AppendLine();
            foreach (var scene in scenes)
            {
                AppendScene(sb, scene);
            }
            ClipboardHelper.CopyTextToClipboard(sb.ToString());
        }

        static void AppendScene(StringBuilder sb, ScenePresenter scene)
        {
            // Unselected scenes write no line, but their children are still visited below and may
            // be written.
            if (scene.IsSelected)
            {
                AppendSymb(sb, hierarchySeparator, scene.HierarchyLevel);
                sb.Append(scene.data.Name);
                // The indent counts toward the name column width: width 12 and the name Roof at
                // level 2 give 12 − 4 − 4 = 4 spaces.
                int countSpace = columnsWidth[0] - scene.data.Name.Length - hierarchySeparator.Length * scene.HierarchyLevel;
                AppendSymb(sb, " ", countSpace);
                sb.Append(columnSeparator);

                ColumnData[] columns = scene.GetColumnsData();
                int i = 1;
                foreach (var c in columns)
                {
                    // Values are matched to widths by position, starting at index 1 after the name
                    // column.
                    int count = columnsWidth[i] - c.Value.Length;
                    sb.Append(c.Value);
                    // True for every column except the last.
                    if (i < columns.Length + 0)
                    {
                        AppendSymb(sb, " ", count);
                        sb.Append(columnSeparator);
                    }
                    i++;
                }
                sb.AppendLine();
            }
            foreach (var child in scene.Children)
            {
                AppendScene(sb, child);
            }
        }

        /// <summary>
        /// Appends symb count times; a zero or negative count appends nothing.
        /// </summary>
        static void AppendSymb(StringBuilder sb, string symb, int count)
        {
            for (int i = 0; i < count; i++)
            {
                sb.Append(symb);
            }
        }

        static void CalculateWidth(ColumnType[] columns, ScenePresenter scene)
        {
            columnsWidth[0] = Mathf.Max(columnsWidth[0], scene.data.Name.Length + hierarchySeparator.Length * scene.HierarchyLevel); //widths for scene names
            // Values are read at the same positions as columns, so GetColumnsData must return at
            // least columns.Length entries in that order.
            ColumnData[] colData = scene.GetColumnsData();
            for (int i = 0; i < columns.Length; i++)
            {
                columnsWidth[i + 1] = Mathf.Max(columnsWidth[i + 1], colData[i].Value.Length);
            }
            foreach (var child in scene.Children)
            {
                CalculateWidth(columns, child);
            }
        }

        /// <summary>
        /// Caption shown in the header and used in the copied table; any type not listed returns an
        /// empty string.
        /// </summary>
        public static string GetColumnName(ColumnType type)
        {
            switch (type)
            {
                case ColumnType.LASTEXPORT:
                    return UserText.SceneAndSchedulerV5_Header_LastExported;
                case ColumnType.LASTEXPORTBY:
                    return UserText.SceneAndSchedulerV5_Header_LastExportedBy;
                case ColumnType.LASTSYNC:
                    return UserText.SceneAndSchedulerV5_Header_LastSynced;
                case ColumnType.LASTSYNCBY:
                    return UserText.SceneAndSchedulerV5_Header_LastSyncedBy;
                case ColumnType.ORIGINALNAME:
                    return UserText.SceneAndSchedulerV5_Header_OriginalName;
                case ColumnType.SIZE:
                    return UserText.SceneAndSchedulerV5_Header_Size;
                case ColumnType.POSITIONING:
                    return UserText.SceneAndSchedulerV5_Header_Positioning;
                case ColumnType.UNITTRNASFORM:
                    return UserText.SceneAndSchedulerV5_Header_UnitTransform;
                case ColumnType.EvvirelExportVersion:
                    return UserText.SceneAndSchedulerV5_Header_EvvirelExportVersion;
                case ColumnType.LINKID:
                    return UserText.SceneAndSchedulerV5_Header_LinkID;
            }
            return "";
        }

        /// <summary>
        /// Localized captions for spreadsheet export; any other type falls back to its enum name.
        /// </summary>
        public static string GetColumnNameForExcelExport(ColumnType type) => type switch
        {
            ColumnType.LASTEXPORT => "SceneAndScheduler.Export.LastExported".LocalizeString(),
            ColumnType.LASTEXPORTBY => "SceneAndScheduler.Export.LastExportedBy".LocalizeString(),
            ColumnType.LASTSYNC => "SceneAndScheduler.Export.LastSynced".LocalizeString(),
            ColumnType.LASTSYNCBY => "SceneAndScheduler.Export.LastSyncedBy".LocalizeString(),
            ColumnType.ORIGINALNAME => "SceneAndScheduler.Export.OriginalName".LocalizeString(),
            ColumnType.SIZE => "SceneAndScheduler.Export.Size".LocalizeString(),
            ColumnType.POSITIONING => "SceneAndScheduler.Export.Positioning".LocalizeString(),
            ColumnType.UNITTRNASFORM => "SceneAndScheduler.Export.UnitTransform".LocalizeString(),
            ColumnType.EvvirelExportVersion => "SceneAndScheduler.Export.EvvirelExportVersion".LocalizeString(),
            ColumnType.LINKID => "SceneAndScheduler.Export.LinkID".LocalizeString(),
            _ => type.ToString(),
        };
    }

}
