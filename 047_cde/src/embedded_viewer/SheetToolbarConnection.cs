/*
 * Optional bindings for a sheet toolbar: page buttons, total and current page properties, a
 * handler for a typed page number, and zoom and fit buttons.
 */
using System;
using aux;

namespace embedded_viewer
{
    public class SheetToolbarConnection
    {
        public IconButtonConnection? prevPage, nextPage;
        public IGetEventedProperty<int?>? totalPages;
        public IGetEventedProperty<int>? currentPage;
        public Action<int>? UserEnteredPageHandler;
        public IconButtonConnection? zoomIn, fitToScreen, zoomOut;
    }
}
