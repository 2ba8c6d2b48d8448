/*
 * Treats the active view as a viewport when the main window title lacks the view's title or the
 * document's title.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace GarveNia;

public static class ForUi
{
    public static bool ActiveViewIsViewPort(Document doc)
    {
        var title = Process.GetCurrentProcess().MainWindowTitle;
        return !title.Contains(doc.ActiveView.Title) ||
               !title.Contains(doc.Title);
    }
}
