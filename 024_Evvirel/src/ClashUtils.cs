/*
 * Maps Navisworks model items to element identifiers from their source files, sorts models by the
 * application that created them, and writes status, assignee and comment changes back into clash
 * results. TryFindAT_ID needs a SceneType, such as the one GetModelType returns. It then picks the
 * property lookup that fits that source format, and most lookups climb parent items until a
 * property is found. UpdateClashes drives the write-back: it resolves each dictionary entry by
 * GUID through FindClashByGuid and passes it through SetUpClashAttributes to the per-attribute
 * editors, all of which act on the main document's clash data. MakeBoundingBigger and RunTests are
 * separate helpers that size a box around a clash and rerun selected tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using vim;



using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace Evvirel
{
    class ClashUtils
    {
        /// <summary>
        /// Returns null or an empty string when no identifier is found, and logs a warning in that
        /// case unless the item's class is LcRevitCollection. searchParent reaches the
        /// format-specific lookups, but the MDL_DGN path and the IFC fallback use
        /// GetRevitElementID, which climbs parents regardless.
        /// </summary>
        static public string TryFindAT_ID(SceneType st, ModelItem mi, bool searchParent = true)
        {
            string ATID;
            switch (st)
            {
                case SceneType.AUTOCAD:
                    ATID = GetAutoCADElementID(mi, searchParent);
                    break;
                case SceneType.DWF:
                    ATID = GetRevitElementID_in_DWF(mi, searchParent);
                    break;
                case SceneType.IFC:
                    // If none of the IFC GUID properties is found, the lookup falls back to the
                    // LcRevitId property used for Revit models.
                    ATID = GetRevitElementID_in_IFC(mi, searchParent)
                        ?? GetRevitElementID(mi, "LcRevitId", "LcOaNat64AttributeValue");
                    break;
                case SceneType.NWC:
                case SceneType.DGN:
                    ATID = GetRevitElementID_in_NWC(mi, searchParent);
                    break;
                case SceneType.MDL_DGN:
                    ATID = GetRevitElementID(mi, "LcDgnElementId", "LcOaNat64AttributeValue");
                    break;
                case SceneType.AVEVA:
                    // An AVEVA item with an empty display name takes the name of its nearest named
                    // ancestor through recursion. If no ancestor has a name, the root's empty name
                    // is returned.
                    ATID = string.IsNullOrEmpty(mi.DisplayName) && mi.Parent != null ? TryFindAT_ID(st, mi.Parent) : mi.DisplayName;
                    break;
                case SceneType.REVIT:
                case SceneType.Unknown:
                // Revit and unrecognised formats try three sources in turn and stop at the first
                // non-empty value: the LcRevitId property, then the Revit element-id property,
                // then the LcOaNodeGuid search used for NWC files.
                default:
                    ATID = GetRevitElementID(mi, "LcRevitId", "LcOaNat64AttributeValue");
                    if (String.IsNullOrEmpty(ATID))
                    {
                        ATID = GetRevitElementID(mi, "LcRevitData_Element", "LcRevitPropertyElementId");
                    }
                    if (String.IsNullOrEmpty(ATID))
                    {
                        ATID = GetRevitElementID_in_NWC(mi, searchParent);
                    }
                    break;
            }
            if (string.IsNullOrEmpty(ATID) && mi.ClassName != "LcRevitCollection")
            {
                DorviLin.SLog.Write(String.Format("Warning: Id for modelItem not found, name: {0}, class.name: {1}, scene type:{2}", mi.DisplayName, mi.ClassName, st));
            }
            return ATID;
        }

        /// <summary>
        /// On each item, checks three properties in order: IfcGUID in the Element category,
        /// GLOBALID in the IFC category, then a Revit parameter property. It moves to the parent
        /// only when all three are missing and searchParent is true, and returns null once the root
        /// is passed without a match.
        /// </summary>
        static private string GetRevitElementID_in_IFC(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty dataProperty;
            do
            {
                dataProperty = modelItem.PropertyCategories.FindPropertyByDisplayName("Element", "IfcGUID");
                if (dataProperty == null)
                    dataProperty = modelItem.PropertyCategories.FindPropertyByDisplayName("IFC", "GLOBALID");

                if (dataProperty == null)
                    dataProperty = modelItem.PropertyCategories.FindPropertyByName("LcRevitData_Element", "lcldrevit_parameter_-1019000");


                if (dataProperty != null || !searchParent) break;
                modelItem = modelItem.Parent;
            }
            while (modelItem != null);
            return dataProperty?.Value.ToDisplayString();
        }

        /// <summary>
        /// Returns the display string of the first LcOaNodeGuid property in the Item category,
        /// found on the item or, when searchParent is true, on its ancestors. Returns null if none
        /// carries it.
        /// </summary>
        static private string GetRevitElementID_in_NWC(ModelItem modelItem, bool searchParent = true)
        {
            while (true)
            {
                DataProperty dataProperty = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaNodeGuid");
                if (dataProperty != null)
                {
                    return dataProperty.Value.ToDisplayString();
                }
                if (searchParent && modelItem.Parent != null)
                    modelItem = modelItem.Parent;
                else break;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as the NWC variant, written as a do-while. With searchParent false only the
        /// item itself is checked; otherwise the loop climbs until the property is found or the
        /// parent chain ends.
        /// </summary>
        static private string GetRevitElementID_in_DWF(ModelItem modelItem, bool searchParent = true)
        {
            DataProperty dataProperty;

            do
            {
                dataProperty = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaNodeGuid");
                if (!searchParent)
                    break;
                modelItem = modelItem.Parent;
            }
            while (modelItem != null && dataProperty == null);

            return dataProperty?.Value.ToDisplayString();
        }


        /// <summary>
        /// Looks for the sName/sPropery property on the item and up to three ancestors. The counter
        /// reaches 4 after the fourth item is checked, so a great-grandparent is the highest level
        /// searched. Display-string values are returned as they are, Int32 values as decimal text,
        /// and any other value type as null.
        /// </summary>
        static public string GetRevitElementID(ModelItem modelItem, string sName, string sPropery)
        {
            int nNestLayer = 0;
            DataProperty dataProperty;
            do
            {
                dataProperty = modelItem.PropertyCategories.FindPropertyByName(sName, sPropery);
                // The item advances before the counter check, so after the loop modelItem is the
                // parent of the item where the property was found, not that item itself.
                modelItem = modelItem.Parent;
                if (modelItem == null)
                    break;
                ++nNestLayer;
            } while (dataProperty == null && nNestLayer < 4);

            if (dataProperty == null || modelItem == null)
                return null;

            // When that parent is an insert that itself carries the LcRevitId property, its value
            // is returned instead of the one found below it.
            if (sName == "LcRevitId" && modelItem.IsInsert) {
                DataProperty ins = modelItem.PropertyCategories.FindPropertyByName(sName, sPropery);
                if (ins != null) {
                    return ins.Value.ToDisplayString();
                }
            }

            if (dataProperty.Value.IsDisplayString)
                return dataProperty.Value.ToDisplayString();

            else if (dataProperty.Value.IsInt32)
                return dataProperty.Value.ToInt32().ToString();

            else return null;
        }

        /// <summary>
        /// Tries two sources on each item before moving up. The DWG entity attribute is returned as
        /// it is; failing that, the Item node GUID is returned with the Item user name appended
        /// when one exists, so a GUID A1 and user name Wall give A1Wall. With searchParent false
        /// only the item itself is tried.
        /// </summary>
        static private string GetAutoCADElementID(ModelItem modelItem, bool searchParent = true)
        {
            do
            {
                DataProperty dataProperty = modelItem.PropertyCategories.FindPropertyByName("LcOpDwgEntityAttrib", "LcOaNat64AttributeValue");
                if (dataProperty != null)
                {
                    return dataProperty.Value.ToDisplayString();
                }

                dataProperty = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaNodeGuid");
                if (dataProperty != null)
                {
                    string handle = dataProperty.Value.ToDisplayString();

                    dataProperty = modelItem.PropertyCategories.FindPropertyByName(PropertyCategoryNames.Item, "LcOaSceneBaseUserName");
                    if (dataProperty != null)
                    {
                        handle += dataProperty.Value.ToDisplayString();
                    }

                    return handle;
                }

                if (!searchParent)
                    break;
                modelItem = modelItem.Parent;

            } while (modelItem != null);

            return null;
        }

        /// <summary>
        /// A null item yields Unknown; otherwise the type comes from the item's owning model.
        /// </summary>
        static public SceneType GetModelType(ModelItem mi)
        {
            if (mi == null) return SceneType.Unknown;
            return GetModelType(mi.Model);
        }
        /// <summary>
        /// Classifies by a case-insensitive substring search of the model's Creator string, and the
        /// order of the tests settles overlaps. lcodpody is tested first and revit comes before
        /// dwg, so a creator containing both revit and dwg becomes REVIT. A creator matching none
        /// of the substrings gives Unknown.
        /// </summary>
        static public SceneType GetModelType(Model model)
        {
            String name = model.Creator.ToLower();
            if (name.Contains("lcodpody"))
                return SceneType.DGN;
            if (name.Contains("revit"))
                return SceneType.REVIT;
            else if (name.Contains("dwg") || name.Contains("dbx"))
                return SceneType.AUTOCAD;
            else if (name.Contains("dwf"))
                return SceneType.DWF;
            else if (name.Contains("ifc"))
                return SceneType.IFC;
            else if (name.Contains("nwcreate"))
                return SceneType.NWC;
            else if (name.Contains("lclddgn"))
                return SceneType.DGN;
            else if (name.Contains("lcldstep"))
                return SceneType.STEP;
            else if (name.Contains("lcldrhino"))
                return SceneType.RHINO;
            else if (name.Contains("lcldinvsrv"))
                return SceneType.Inventor;
            else if (name.Contains("lcldrvm"))
                return SceneType.AVEVA;
            else if (name.Contains("nwexportustn"))
                return SceneType.MDL_DGN;

            return SceneType.Unknown;
        }

        /// <summary>
        /// Returns null when the main document has no DocumentClash part or the text is not a valid
        /// GUID. Otherwise the clash tests data resolves the GUID to a saved item.
        /// </summary>
        static private SavedItem FindClashByGuid(string sguid)
        {
            DocumentClash dc = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (dc == null)
                return null;
            System.Guid guid;
            if (!System.Guid.TryParse(sguid, out guid))
                return null;
            return dc.TestsData.ResolveGuid(guid);
        }

        /// <summary>
        /// Only items that implement IClashResult are edited, and only their status is changed,
        /// through TestsEditResultStatus on the main document's clash data.
        /// </summary>
        static private void ChangeStatus(SavedItem si, ClashResultStatus status, string assignedTo)
        {

            DocumentClash dc = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (dc == null)
                return;
            var clash = si as IClashResult;
            if (clash != null)
                dc.TestsData.TestsEditResultStatus(clash, status);
        }

        /// <summary>
        /// Same pattern as ChangeStatus, but it writes the assignee instead of the status.
        /// </summary>
        static private void ChangeAssignedTo(SavedItem si, string assignedTo)
        {
            DocumentClash dc = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (dc == null)
                return;
            var clash = si as IClashResult;
            if (clash != null)
                dc.TestsData.TestsEditResultAssignedTo(clash, assignedTo);
        }

        /// <summary>
        /// Builds a box around the clash centre whose X and Y half-sizes are the clash box's own,
        /// scaled by clashBoxScale. Example: X from 0 to 2 with scale 1.5 gives centre 1, half-size
        /// 1 and a new range of -0.5 to 2.5. The Z range is either scaled the same way or, with
        /// boxHeightAsLevel, taken from the storey that contains the centre.
        /// </summary>
        static public BoundingBox3D MakeBoundingBigger(ClashResult clash, bool boxHeightAsLevel, float clashBoxScale)
        {
            //CLASH
            BoundingBox3D clash_bounding_box = clash.BoundingBox;
            var center = clash_bounding_box.Center;

            double dHalfSizeX = (clash_bounding_box.Max.X - clash_bounding_box.Min.X) * 0.5;
            double dHalfSizeY = (clash_bounding_box.Max.Y - clash_bounding_box.Min.Y) * 0.5;
            double dHalfSizeZ = (clash_bounding_box.Max.Z - clash_bounding_box.Min.Z) * 0.5;


            double h1 = 0, h2 = 0;
            //check if z is inside one of grid model levels
            foreach (var gridModel in Autodesk.Navisworks.Api.Application.MainDocument.Grids.Systems)
            {
                // Each pair of consecutive levels is tested as a storey. The break leaves only the
                // inner loop, so a later grid system that also brackets the centre overwrites h1
                // and h2. With no match both stay 0, and the scaled Z range is used even when
                // boxHeightAsLevel is true.
                for (int i = 0; i < gridModel.Levels.Count - 1; ++i)
                {
                    var lvl = gridModel.Levels[i];
                    var lvl2 = gridModel.Levels[i + 1];
                    if (center.Z >= lvl.Elevation && center.Z < lvl2.Elevation)
                    {
                        h1 = lvl.Elevation;
                        h2 = lvl2.Elevation;
                        break;
                    }
                }
            }
            // Half the storey height, so the level-based box is one storey tall and centred on the
            // clash. Example: levels at 0 and 3 with the centre at 1.2 give gridHeight 1.5 and a Z
            // range of -0.3 to 2.7.
            double gridHeight = (h2 - h1) * 0.5;

            if (boxHeightAsLevel && gridHeight > 0.0)
            {
                // From here on, h1 holds the top Z and h2 the bottom Z; the same variables earlier
                // held the level elevations.
                h1 = clash_bounding_box.Center.Z + gridHeight;
                h2 = clash_bounding_box.Center.Z - gridHeight;
            }
            else
            {
                h1 = clash_bounding_box.Center.Z + dHalfSizeZ * clashBoxScale;
                h2 = clash_bounding_box.Center.Z - dHalfSizeZ * clashBoxScale;
            }

            var maxPoint = new Point3D(
                center.X + dHalfSizeX * clashBoxScale,
                center.Y + dHalfSizeY * clashBoxScale,
                h1);

            clash_bounding_box = new BoundingBox3D(new Point3D(
                center.X - dHalfSizeX * clashBoxScale,
                center.Y - dHalfSizeY * clashBoxScale,
                h2), maxPoint);
            return clash_bounding_box;
        }

        /// <summary>
        /// Runs only the tests whose saved-item GUID is in the set, and other tests keep their
        /// results. If a run throws, the method logs it and returns false, and tests already run
        /// before the exception keep their new results.
        /// </summary>
        static public bool RunTests(HashSet<Guid> hash)
        {
            try
            {
                DocumentClash dc = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                foreach(Autodesk.Navisworks.Api.Clash.ClashTest test in dc.TestsData.Tests)
                {
                    if (hash.Contains(((SavedItem)test).Guid))
                        dc.TestsData.TestsRunTest(test);
                }
                return true;
            }
            catch (Exception exception)
            {
                DorviLin.SLog.Write("Exception during RunTests {0}", exception.ToString());
            }
            return false;
        }


        /// <summary>
        /// Appends the given comments to a clash result or result group, each with status New and
        /// with an author only when one is given. Existing comments are copied into a new
        /// collection first, because TestsEditResultComments receives the whole list. Items of any
        /// other type are left unchanged.
        /// </summary>
        static private void AddComment(SavedItem si, List<vim.SMarker.Comment> comments)
        {
            DocumentClash dc = Autodesk.Navisworks.Api.Application.MainDocument.Clash as DocumentClash;
            if (dc == null)
                return;

            var cc = new List<Comment>();
            foreach (var comm in comments)
            {
                Comment comment = string.IsNullOrEmpty(comm.author) ? new Comment(comm.text, CommentStatus.New) : new Comment(comm.text, CommentStatus.New, comm.author);
                cc.Add(comment);
            }
            var commentCollection = new CommentCollection();
            var ste = si as ClashResult;
            if (ste != null)
            {
                commentCollection.CopyFrom(ste.Comments);
                commentCollection.AddRange(cc);
                dc.TestsData.TestsEditResultComments(ste, commentCollection);
            }
            var group = si as ClashResultGroup;
            if (group != null)
            {
                commentCollection.CopyFrom(group.Comments);
                commentCollection.AddRange(cc);
                dc.TestsData.TestsEditResultComments(group, commentCollection);
            }
        }

        /// <summary>
        /// Translates the COM result status into the managed ClashResultStatus; any value without a
        /// match becomes Active.
        /// </summary>
        static private ClashResultStatus ToClashResultStatus(Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus st)
        {
            switch (st)
            {
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_ACTIVE:
                    return ClashResultStatus.Active;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_APPROVED:
                    return ClashResultStatus.Approved;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_NEW:
                    return ClashResultStatus.New;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_RESOLVED:
                    return ClashResultStatus.Resolved;
                case Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus.eTestResultStatus_REVIEWED:
                    return ClashResultStatus.Reviewed;
                default:
                    return ClashResultStatus.Active;
            }
        }
        /// <summary>
        /// Applies three attribute edits to the clash with the given GUID, each only when its input
        /// carries a value. A negative status, an empty assignee, or a null or empty comment list
        /// leaves that attribute alone, and a GUID that resolves to nothing is skipped silently.
        /// </summary>
        static private void SetUpClashAttributes(string sguid, int status, string assignedTo, List<vim.SMarker.Comment> comments)
        {
            var si = FindClashByGuid(sguid);
            if (si == null)
                return;

            // The integer is read as a COM nwETestResultStatus value before being mapped.
            if (status >= 0)
                ChangeStatus(si, ToClashResultStatus((Autodesk.Navisworks.Api.Interop.ComApi.nwETestResultStatus)status), assignedTo);

            if (!String.IsNullOrEmpty(assignedTo))
                ChangeAssignedTo(si, assignedTo);

            if (comments != null && comments.Count > 0)
                AddComment(si, comments);
        }

        /// <summary>
        /// Shows a progress window over the host's main window and applies each entry, keyed by
        /// clash GUID, through SetUpClashAttributes. The abort flag is checked after each entry,
        /// and opEnded receives true even when the user aborts part way. An exception stops the
        /// loop, is logged, and reports false; the window is closed in both cases.
        /// </summary>
        static public void UpdateClashes(Dictionary<string, vim.SMarker> setGuidClashes, Action<bool> opEnded)
        {
            ProgressBarClashes progress_bar = new ProgressBarClashes();
            try
            {
                progress_bar.Text = "Updating...";
                progress_bar.progressBarEx.Value = 0;
                progress_bar.bAbort = false;
                progress_bar.progressBarEx.Maximum = setGuidClashes.Count;
                progress_bar.progressBarEx.Value = 0;
                progress_bar.Show(System.Windows.Forms.Control.FromHandle(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle));
                foreach (var clash in setGuidClashes)
                {
                    SetUpClashAttributes(clash.Key, clash.Value.clash.navisworks_status, clash.Value.clash.assigned, clash.Value.comments);
                    progress_bar.PerformStep("Updating clashes...");
                    if (progress_bar.bAbort) break;
                }
                opEnded(true);
            }
            catch (Exception exeption)
            {
                DorviLin.SLog.Write("Setup Clash attributes failed: {0}, stack: {1}", exeption.Message, exeption.StackTrace);
                opEnded(false);
            }
            progress_bar.Close();
        }

    }
}
