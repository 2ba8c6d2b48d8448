/*
 * Tests the main window title to tell whether the active view is a viewport.
 */
using Autodesk.Revit.DB;
using System.Diagnostics;

namespace GarveNia
{
    public static class ForUi
    {

        public static bool ActiveViewIsViewPort(Document doc)
        {
            // == Detect, is active view a viewport/view in layout?
            var wndTitle = Process.GetCurrentProcess().MainWindowTitle;
            // Returns false only when the title contains both the view title and the document
            // title.
            return wndTitle.Contains(doc.ActiveView.Title) == false || wndTitle.Contains(doc.Title) == false;
        }
    }
}
