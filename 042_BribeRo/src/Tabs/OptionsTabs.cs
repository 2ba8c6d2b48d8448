/*
 * Holds what the option tabs share. It defines the argument classes passed when a tab is shown: a
 * common base, plus an export variant and an import variant. It also provides a helper that fills
 * a combo box of views and picks the one to select, and the status values and callback type a tab
 * uses to report its result together with the export parameters.
 */
using System;
using System.Windows.Controls;
using PellaTia;
using DorviLin;
using vim;

namespace BribeRo.Tabs;

public static class OptionsTabs
{
    internal class ShowArgs
    {
        public string ExportTo;
        public ExportParams ExportParams;
        public int PointCloudType;
        /// <summary>
        /// A negative PointCloudType means the import is not a point cloud; zero or above means it
        /// is.
        /// </summary>
        public bool IsPointCloudImport => PointCloudType >= 0;
    }

    internal class ShowExportArgs : ShowArgs
    {
        public CadMergeData cadMergeData = null;
        public ExportNightViewsAndWorksets ExportViews;

        public bool Enable3d = false;
        public bool Enable2d = false;
        public bool EnableView = false;
        public AppCadMirrorClient AppCad = null;
    }

    internal class ShowImportArgs : ShowArgs
    {
        public Vector3d? FarSceneOffset = null;
        public AppType AppCadType;
        public string AppCadDocumentActive = null;
    }

    internal static void SetupViewsComboBox(ref ExportNightViewsAndWorksets fakeViews, ExportNightViewsAndWorksets exportViewsAndWorksets, ExportNightViewsAndWorksets newExportViews,
        ExportParams exportParams, string defaultView,
        ComboBox comboBox)
    {
        comboBox.Items.Clear();
        // If no views list is given but the parameters already name a view, a one-entry list is
        // built from that name and uuid so the saved choice can still be shown; that list is
        // handed back through fakeViews.
        if (newExportViews == null && !string.IsNullOrEmpty(exportParams.view))
        {
            newExportViews = new ExportNightViewsAndWorksets() { views = new() { new ExportWorkset() { name = exportParams.view, uuid = exportParams.view_uuid } } };
            fakeViews = newExportViews;
        }

        if (newExportViews?.views != null)
        {
            // The sort happens in place, so the caller's views list is reordered as well.
            newExportViews.views.Sort(MarkersWindow.viewsCompare);

            var index = 0;
            var selIndex = -1;

            // The view to select comes from the saved parameter, then from the list's current
            // view, then from defaultView.
            var view = exportParams.view;
            if (string.IsNullOrEmpty(view) && newExportViews.current_view != null)
                view = newExportViews.current_view.name;
            if (string.IsNullOrEmpty(view))
                view = defaultView;

            foreach (var workSetName in newExportViews.views)
            {
                comboBox.Items.Add(workSetName.name);
                // Names are compared without regard to case; if several names match, the last one
                // wins because selIndex is overwritten.
                if (string.Compare(workSetName.name, view, true) == 0)
                    selIndex = index;
                index++;
            }

            if (selIndex >= 0)
            {
                comboBox.SelectedIndex = selIndex;
            }
            else
            {
                // If nothing matched, the first item is selected, but only when
                // exportViewsAndWorksets holds any views; otherwise the box is left with no
                // selection.
                if (exportViewsAndWorksets.views.Count > 0)
                    comboBox.SelectedIndex = 0;
            }
        }
    }

    internal enum ExportOptionsStatus
    {
        Cancel,
        Ok,
        Close,
        Relink,
    }

    internal delegate void AnswerDelegate(ExportOptionsStatus status, ExportParams exportParams);
}
