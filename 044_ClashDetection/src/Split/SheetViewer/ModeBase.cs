/*
 * Base class for sheet-viewer modes. It keeps the shared logic data, a markups container owned by
 * the mode, and a set of evented boolean flags. Subclasses write these flags, and callers read
 * them only through read-only IGetEventedProperty views. Only the two open-data queries and Exit
 * are abstract. Every other hook (activation, ticking, subscription, input consumption, log
 * filling, sheet reload) has an empty virtual default, so a mode overrides only what it uses.
 */
using System;
using System.Collections.Generic;
using aux;
using input2;
using iGUI;
using ui.screens;
using UnityEngine.Pool;
using static ralveto.Project;
using vim;
using ralveto;

namespace Split.SheetViewer
{
    public abstract class ModeBase : IMode, IConsumer
    {
        /// <summary>
        /// Derived classes cannot invoke this event directly, so they raise it through
        /// CallOnMarkupsChanged.
        /// </summary>
        public event Action OnMarkupsChanged;
        public SheetMarkupsData markupsData { get; private set; }

        /// <summary>
        /// These writable flags are paired one-to-one with the public read-only views further down;
        /// only the mode itself changes them.
        /// </summary>
        protected EventedProperty<bool> _IsCompareControlsCouldBeVisible = new EventedProperty<bool>();
        protected EventedProperty<bool> _IsViewportsVisible = new EventedProperty<bool>();
        protected EventedProperty<bool> _IsLinksVisible = new EventedProperty<bool>();
        protected EventedProperty<bool> _IsIssuesVisible = new EventedProperty<bool>();
        protected EventedProperty<bool> _Is3WayToggleVisible = new EventedProperty<bool>();
        protected EventedProperty<bool> _IsHalftoneAllowed = new EventedProperty<bool>();
        protected EventedProperty<bool> _IsShowIssueIdsAllowed = new EventedProperty<bool>();

        /// <summary>
        /// Exposed only through the explicit IMode.ShowUserPosition implementation, so it is not
        /// reachable from a ModeBase reference.
        /// </summary>
        protected readonly EventedProperty<bool> _ShowUserPosition = new EventedProperty<bool>();

        protected SheetViewerComponent view => shared.view;

        protected SheetViewerComponentLogic.SharedData shared;

        protected ModeBase(SheetViewerComponentLogic.SharedData shared)
        {
            this.shared = shared;
            // Each mode instance starts with its own empty markups data; the private setter keeps
            // outside code from replacing it.
            markupsData = new SheetMarkupsData();
        }

        protected void CallOnMarkupsChanged()
        {
            OnMarkupsChanged?.Invoke();
        }


        public virtual void Activate()
        {

        }

        public virtual void Tick()
        {

        }

        protected virtual void Subscribe()
        {
            // Detaching before attaching lets Subscribe run more than once without doubling
            // handlers, as long as an override of Unsubscribe removes everything its Subscribe
            // adds.
            Unsubscribe();
        }

        protected virtual void Unsubscribe()
        {

        }

        /// <summary>
        /// Returns a new empty list on each call; modes with interactive content override this.
        /// </summary>
        public virtual List<IGestureHandler2> GetGestureHandlers()
        {
            return new List<IGestureHandler2>();
        }

        public abstract SheetViewerOpenData GetCurrentOpenData();
        public abstract SheetViewerOpenData GetSheetLinkOpenData(Sheet2SheetLinks.SheetLinkOpenData linkOpenData);
        public abstract void Exit();

        protected Sheet sheetDocument => shared.SheetDoc;

        public IGetEventedProperty<bool> IsCompareControlsCouldBeVisible => _IsCompareControlsCouldBeVisible;
        public IGetEventedProperty<bool> IsViewportsVisible => _IsViewportsVisible;
        public IGetEventedProperty<bool> IsLinksVisible => _IsLinksVisible;
        public IGetEventedProperty<bool> IsIssuesVisible => _IsIssuesVisible;
        public IGetEventedProperty<bool> Is3WayToggleVisible => _Is3WayToggleVisible;
        public IGetEventedProperty<bool> IsHalftoneAllowed => _IsHalftoneAllowed;
        public IGetEventedProperty<bool> IsShowIssuesIdAllowed => _IsShowIssueIdsAllowed;

        IGetEventedProperty<bool> IMode.ShowUserPosition => _ShowUserPosition;

        /// <summary>
        /// Visible by default; MinimizedMode overrides this to false.
        /// </summary>
        public virtual bool IsVisible => true;

        /// <summary>
        /// Both are static and resolved on each access, so every mode sees the same issue tracker
        /// and markers list.
        /// </summary>
        protected static IssueTrackerScreen issueTracker => Singleton<IssueTrackerScreen>.Instance; 
        protected static GUIMarkersList6 markersList => IssueTrackerScreen.markersList;

        public virtual void RefreshMarkupsOnVisibleMarkersChanged()
        {

        }

        #region IConsumer

        public virtual void Consume(IReusableData inputData)
        {

        }

        public virtual void Fill(Input2Log log)
        {

        }
        
        public virtual void HandleSheetReload()
        {
            
        }

        #endregion
    }
}
