/*
 * Set of toolbar bindings that a viewer mode fills and the toolbar reads. The evented properties
 * carry state to display, such as the name, the latest and offline flags, and panel visibility.
 * The connection fields carry the button actions and their enabled state.
 */
using System;
using aux;

namespace embedded_viewer
{
    public class DependentUIConnection
    {
        public IGetEventedProperty<string> text;
        public IGetEventedProperty<bool?> isLatestRevision;
        public IGetEventedProperty<bool> isOffline;
        public IGetEventedProperty<DateTime?> offlineSyncDate;
        public IGetEventedProperty<bool> revisionsPanelVisible;

        /// <summary>
        /// Typed as an interface, so this field accepts any export connection implementation,
        /// unlike the concrete button fields below.
        /// </summary>
        public IIconButtonConnection export;
        public IconButtonConnection refresh;
        public IconButtonConnection turnInto2d;
        public IconButtonConnection showAs2d;
        public IconButtonConnection showInCdeGallery;
        public IconToggleButtonConnection revisions;
        public IconToggleButtonConnection makeAvaliableOffline;

        public ImageToolbarConnection imageToolbarConnection;
        public ImageToolbar360Connection imageToolbar360Connection;
        public SheetToolbarConnection sheetToolbarConnection;
    }
}
