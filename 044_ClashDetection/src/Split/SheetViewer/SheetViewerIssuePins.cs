/*
 * Shows clustered issue pins on a sheet and lets them be clicked. Init stores the filter-mode
 * setting that Subscribe and RefreshInternal read. A refresh keeps the sheet's markers that were
 * created on that sheet, narrows them to those still visible in the markers list, and hands the
 * result to the clusters view. A refresh is triggered when the visible marker or clash list
 * changes, or when the filter mode changes. As a gesture handler, it takes only clicks and
 * double-clicks while visible; every other gesture returns false or does nothing, so the input
 * goes to other handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using static ralveto.Project;
using ralveto;

namespace Split.SheetViewer
{
    public class SheetViewerIssuePins : BaseSheetIssuePins, IGestureHandler2
    {
        static GUIMarkersList6 markersList => Singleton<GUIMarkersList6>.Instance;
        static Markers2 markers2 => Singleton<Markers2>.Instance;


        /// <summary>
        /// The 2D filter mode; pins are drawn only while it is MarkupsFilterMode.All.
        /// </summary>
        IGetEventedProperty<MarkupsFilterMode> settingsPyre2dMode;

        public void Init(IGetEventedProperty<bool> settingsShowIssueIdProp,
                         IGetEventedProperty<MarkupsFilterMode> settingsPyre2dMode)
        {
            InitInternal(settingsShowIssueIdProp);

            this.settingsPyre2dMode = settingsPyre2dMode;
        }

        protected override void Subscribe()
        {
            base.Subscribe();

            markersList.OnStateChanged += MarkersList_OnStateChanged;
            settingsPyre2dMode.OnChanged += SettingsPyre2dMode_OnChanged;
        }
        
        /// <summary>
        /// Detaches in the reverse order of Subscribe before the base class detaches its own
        /// handlers.
        /// </summary>
        protected override void Unsubscribe()
        {
            settingsPyre2dMode.OnChanged -= SettingsPyre2dMode_OnChanged;
            markersList.OnStateChanged -= MarkersList_OnStateChanged;

            base.Unsubscribe();
        }

        protected override void RefreshInternal(Sheet sheet, in Rect currentRect, bool delayClusterisationResults)
        {
            // Any mode other than All hides the pins. Clearing the clusters view, instead of just
            // returning, leaves no stale pins on screen.
            bool isVisible = settingsPyre2dMode.Value == MarkupsFilterMode.All;
            if (sheet == null || isVisible == false)
            {
                clustersView.Clear();
                return;
            }
            // Markers the list has filtered out are left out of the pins.
            List<MarkerElement6> visibleMarkers = markersList.MarkersList
                .FindAll(m => !m.isFiltered);

            // ToList builds a new list, so RemoveAll below changes only this list.
            List<IssueSheetCache.MarkerCreateData> sheetMarkers = markers2.GetSheetMarkers(sheet).ToList();
            // Drops markers whose data shows they were not created on this sheet's UUID.
            sheetMarkers.RemoveAll(mcd => 
                !MarkersHelperShared.IsMarkerCreatedOnSheet(mcd.marker.data, sheet.UUID));

            // Narrows the sheet markers against the visible markers, using a key taken from
            // IssueInfo.GetId of the marker component.
            BaseSheetIssuePins.IntersectLists(sheetMarkers, visibleMarkers, (m2) => IssueInfo.GetId(m2.markerComponent));
            clustersView.Refresh(sheetMarkers, currentRect, delayClusterisationResults);
            // Selection is reset on every refresh that draws pins.
            clustersView.ClearSelection();
        }

        void MarkersList_OnStateChanged(GUIMarkersList6.ChangeData change)
        {
            // Other kinds of list change do not trigger a redraw.
            if(change.visibleMarkersListChanged || change.visibleClashListChanged)
            {
                Refresh();
            }
        }

        void SettingsPyre2dMode_OnChanged(MarkupsFilterMode pyre2dMode)
        {
            Refresh();
        }


        public bool Click(Vector2 mouse)
        {
            // Hidden pins never take a click; the short-circuit keeps the clusters view from being
            // asked.
            return Visible && clustersView.ClickAction(mouse);
        }

        public bool DoubleClick(Vector2 mouse)
        {
            return Visible && clustersView.DoubleClickAction(mouse);
        }

        public bool ZoomGesture(Vector2 center, float value)
        {
            // Zoom is handled as a wheel event, and Wheel returns false, so zoom passes through to
            // other handlers.
            return Wheel(center, value);
        }

        public bool Wheel(Vector2 center, float value)
        {
            return false;
        }

        public bool BlockMouseDown(Vector2 lastMouseDownPos)
        {
            return false;
        }

        public bool Hover(Vector2 mouse)
        {
            return false;
        }

        public bool DragStart(Vector2 mouseFrom, Vector2 delta)
        {
            return false;
        }

        public void Drag(Vector2 mouseFrom, Vector2 delta)
        {
        }

        bool IGestureHandler2.RightClick(Vector2 mouse)
        {
            return false;
        }

        bool IGestureHandler2.PressPrimary(Vector2 mouse)
        {
            return false;
        }

        void IGestureHandler2.PressUpPrimary()
        {
        }

        bool IGestureHandler2.PanStart(Vector2 mouseFrom, Vector2 delta)
        {
            // Pan and secondary drag reuse DragStart, Drag and FinishDrag, which do nothing here.
            return DragStart(mouseFrom, delta);
        }

        void IGestureHandler2.Pan(Vector2 mouseFrom, Vector2 delta)
        {
            Drag(mouseFrom, delta);
        }

        void IGestureHandler2.FinishPan()
        {
            // Finishing a pan is treated as a drag that was not canceled.
            FinishDrag(false);
        }

        bool IGestureHandler2.DragStartSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            return DragStart(mouseFrom, delta);
        }

        void IGestureHandler2.DragSecondary(Vector2 mouseFrom, Vector2 delta)
        {
            Drag(mouseFrom, delta);
        }

        void IGestureHandler2.FinishDragSecondary(bool canceled)
        {
            FinishDrag(canceled);
        }

        public void FinishDrag(bool canceled)
        {
        }
    }
}
