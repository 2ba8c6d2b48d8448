/*
 * Turns string element ids into Revit elements by searching the host document first and then each
 * loaded linked document. Ids that do not parse as integers are skipped. Each id yields at most
 * one element, the first one found, so an id present in several documents resolves to the host or
 * to the earliest link.
 */
using System;
using System.Collections.Generic;

namespace GarveNia
{
    using amazon.lib;
    using Autodesk.Revit.DB;
    using System;
    using System.Collections.Generic;

    public static class RvFilter
    {
        private static List<Document> GetLinkedDocuments(Document document)
        {
            FilteredElementCollector links = new FilteredElementCollector(document);
            links.OfCategory(BuiltInCategory.OST_RvtLinks);
            // The host goes first, so its elements take precedence over linked elements with the
            // same id.
            List<Document> linkedDocuments = new List<Document>() { document };
            foreach (Element l in links)
            {
                RevitLinkInstance link = l as RevitLinkInstance;
                if (link != null)
                {
                    Autodesk.Revit.DB.Document linkDoc = link.GetLinkDocument();
                    // Links that are not loaded return no document and are left out.
                    if (linkDoc != null)
                    {
                        linkedDocuments.Add(linkDoc);
                    }
                }
            }
            return linkedDocuments;
        }

        public static List<Element> SelectedToElements(ICollection<string> atids, Document doc)
        {
            List<Element> elements = new List<Element>();
            // Any exception is logged, and the elements gathered so far are returned, so callers
            // receive a partial list rather than an error.
            try
            {
                var linkedDocuments = GetLinkedDocuments(doc);
                if (atids != null && atids.Count > 0)
                {
                    foreach (string atid in atids)
                    {
                        if (!int.TryParse(atid, out int intId))
                            continue;
                        ElementId id = new ElementId(intId);
                        foreach (var d in linkedDocuments)
                        {
                            Element e = d.GetElement(id);
                            if (e != null)
                            {
                                elements.Add(e);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException($"Exception occurred in Filters during creating list of elements elements", ex);
            }
            return elements;
        }
    }
}
