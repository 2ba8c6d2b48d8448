/*
 * Pairs a MeshComponent with two Revit element ids, an instance id and an element id, as settable
 * properties.
 */
using System.Diagnostics;
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using static ralveto.Utils;
using vim;
using vimexp;
using Log = amazon.lib.Log;

namespace GarveNia
{
    internal class MeshSource
    {
        internal MeshComponent Mesh { get; set; }
        internal ElementId InstId { get; set; }
        internal ElementId ElemId { get; set; }
    }
}
