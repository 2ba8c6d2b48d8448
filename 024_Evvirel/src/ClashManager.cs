/*
 * Collects Navisworks clash tests and their results, pairs each .NET API test and result with its
 * COM counterpart, and builds ClashTest, ClashGroup and ClashIT objects with camera viewpoints and
 * JPEG pictures, which it hands to a callback. ExportClashes drives the run. It disables the main
 * window, picks tests with GetClashTests, and on a Full pass may read an XML report that maps
 * group guids to image files. PrepareForTest then resets the temp picture folder and image
 * options, and GetClashListForIT walks every result inside a transaction, matching COM results
 * through the per-test cache in findCOMClash. Group pictures then come either from the report's
 * images or from rendering with greyed materials, and opEnded receives the outcome. The temp
 * folder is deleted in the finally block after opEnded returns, so the callback must consume the
 * picture files before it returns.
 */
#pragma warning disable IDE1006 // Naming Styles

using DorviLin;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.ComApi;

using System.Drawing;
using System.Drawing.Imaging;

using System.IO;
using System.Xml;


using Microsoft.Win32;
using stdole;

namespace Evvirel
{
    using ApiProperty = InwOaProperty;
    using ApiComponent = InwOaFragment;
    using ApiVector = InwOaPropertyVec;
    using ApiError = Autodesk.Navisworks.Api.Interop.ComApi.InwAeStringOutOfRange;

    /// <summary>
    /// All state is static and shared across calls, so each ExportClashes run overwrites the
    /// picture folder path, progress bar, option vectors and COM result cache left by the previous
    /// run.
    /// </summary>
    public static class ClashManager
    {
        /// <summary>
        /// Maps a .NET API clash status to the matching COM status value, one case for each of the
        /// five listed statuses.
        /// </summary>
        public static nwETestResultStatus ClashResultStatus2nwETestResultStatus(Autodesk.Navisworks.Api.Clash.ClashResultStatus status)
        {
            switch (status)
            {
                case Autodesk.Navisworks.Api.Clash.ClashResultStatus.New: return nwETestResultStatus.eTestResultStatus_NEW;
                case Autodesk.Navisworks.Api.Clash.ClashResultStatus.Active: return nwETestResultStatus.eTestResultStatus_ACTIVE;
                case Autodesk.Navisworks.Api.Clash.ClashResultStatus.Approved: return nwETestResultStatus.eTestResultStatus_APPROVED;
                case Autodesk.Navisworks.Api.Clash.ClashResultStatus.Resolved: return nwETestResultStatus.eTestResultStatus_RESOLVED;
                case Autodesk.Navisworks.Api.Clash.ClashResultStatus.Reviewed: return nwETestResultStatus.eTestResultStatus_REVIEWED;
            }
            // Any status not listed in the switch falls back to NEW, so the method never throws
            // for an unexpected value.
            return nwETestResultStatus.eTestResultStatus_NEW;
        }

        // Create pictures and save ClashIT
        private static void createPictures(Autodesk.Navisworks.Api.Clash.ClashResult clash, InwOclTestResult2 clResult,
                                            Autodesk.Navisworks.Api.Clash.ClashTest clTest,
                                            out string clash_pic_path, out string thumb_pic_path)
        {
            // Both outputs start null, so a caller sees null for any picture that was not written.
            clash_pic_path = null;
            thumb_pic_path = null;

            try
            {
                // One GUID stem names both files, so the full picture and its thumbnail share a
                // file name and differ only by the thumbs subfolder that PrepareForTest creates.
                String p_guid = RemoveExtraSimbols(Guid.NewGuid().ToString());

                clash_pic_path = m_clashPictPath + p_guid + ".JPG";
                thumb_pic_path = m_clashPictPath + "thumbs\\" + p_guid + ".JPG";

                double used_pic_size_width = 1024.0;
                double used_pic_size_length = 768.0;
                // The COM result renders its own 1024x768 picture; a zero handle means no bitmap
                // was produced.
                IPictureDisp clash_pic = (IPictureDisp)clResult.CreatePicture(null, null, used_pic_size_width, used_pic_size_length);
                if (clash_pic.Handle != 0)
                {
                    // FromHbitmap builds a GDI+ bitmap from the COM handle, which is saved as JPEG
                    // and then disposed.
                    Bitmap clash_picture = System.Drawing.Image.FromHbitmap(new IntPtr(clash_pic.Handle));
                    clash_picture.Save(clash_pic_path, ImageFormat.Jpeg);
                    clash_picture.Dispose();
                }
                else
                {
                    // Clearing the path here lets tryCreateEmptySnapshot later write a black
                    // placeholder for this slot.
                    clash_pic_path = null;
                    SLog.Write("clResult.CreatePicture failed on " + clash.DisplayName);
                }

                {
                    // Thumbnail size 300x224 matches the width and height that PrepareForTest
                    // writes into m_tmb_options.
                    used_pic_size_width = 300.0;
                    used_pic_size_length = 224.0;
                }
                IPictureDisp thumb_pic = (IPictureDisp)clResult.CreatePicture(null, null, used_pic_size_width, used_pic_size_length);
                if (thumb_pic.Handle != 0)
                {
                    Bitmap thumb_picture = System.Drawing.Image.FromHbitmap(new IntPtr(thumb_pic.Handle));
                    thumb_picture.Save(thumb_pic_path, ImageFormat.Jpeg);
                    thumb_picture.Dispose();
                }
                else
                {
                    thumb_pic_path = null;
                    SLog.Write("clResult.CreatePicture thumb failed on " + clash.DisplayName);
                }

            }
            catch (Exception exc)
            {
                // Any exception resets both paths, even one already saved, so both slots later get
                // placeholders.
                clash_pic_path = null;
                thumb_pic_path = null;
                System.Diagnostics.Trace.TraceError("Saving picture failed: " + exc.ToString());
                SLog.Write("Saving picture failed:: {0}, stack: {1}", exc.Message, exc.StackTrace);
            }
        }

        // Create ClashIT: if b_preview = true - create only camera position for picture
        private static ClashIT makeClashIt(ClashTest test, Autodesk.Navisworks.Api.Clash.ClashResult clash, InwOclTestResult2 clResult, bool b_preview, bool b_full_init, bool box_height_as_level, float clash_box_scale, double unitScale)
        {
            // The ClashIT constructor does the conversion; when b_full_init is false the object is
            // returned as built, with no camera and no pictures, which is what the Short pass and
            // group children in that pass get.
            ClashIT clITresult = new ClashIT(test, clash, clResult, b_full_init, box_height_as_level, clash_box_scale);

            if (!b_full_init)
                return clITresult;

            // A null return makes both callers in GetClashListForIT skip this clash.
            if (clITresult.m_conversion_failed)
                return null;

            // A viewpoint is built and pictures are rendered only when m_group is empty; otherwise
            // only the placeholder step at the end runs.
            if (string.IsNullOrEmpty(clITresult.m_group))
            {
                InwOpState10 state = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State;
                // Starts from the viewpoint the COM result reports as suitable, then repositions
                // its camera below.
                InwNvViewPoint vPoint = state.ObjectFactory(
                                        nwEObjectType.eObjectType_nwNvViewPoint, Type.Missing, clResult.GetSuitableViewPoint())
                                        as InwNvViewPoint;

                // use clash center as a target of camera
                InwLPos3f clashCenter = clResult.GetClashCenter();

                // Up vector is +Z, used by AlignUp so the rendered picture is not rolled.
                InwLVec3f upDirection = state.ObjectFactory(nwEObjectType.eObjectType_nwLVec3f) as InwLVec3f;
                upDirection.data1 = 0.0;
                upDirection.data2 = 0.0;
                upDirection.data3 = 1.0;

                // Move the camera far enough away from the clash center
                vPoint.Camera.Position.data1 = clashCenter.data1 + unitScale * 3.0;
                // Each axis is offset by 3 * unitScale; for example, a clash center at (10, 20, 5)
                // with unitScale 1 puts the camera at (13, 23, 8), looking back at the center
                // along the diagonal.
                vPoint.Camera.Position.data2 = clashCenter.data2 + unitScale * 3.0;
                vPoint.Camera.Position.data3 = clashCenter.data3 + unitScale * 3.0;

                // somehow create invalid camera - set pos to max corner bbox
                if (double.IsNaN(vPoint.Camera.Position.data1) || double.IsNaN(vPoint.Camera.Position.data2) || double.IsNaN(vPoint.Camera.Position.data3))
                {
                    // A NaN position, coming from a NaN center or scale, falls back to the
                    // bounding-box max corner; this branch returns early, so no picture or
                    // placeholder is created and both picture paths stay null.
                    vPoint.Camera.Position.data1 = clash.BoundingBox.Max.X;
                    vPoint.Camera.Position.data2 = clash.BoundingBox.Max.Y;
                    vPoint.Camera.Position.data3 = clash.BoundingBox.Max.Z;
                    // The position is set before PointAt and AlignUp, so the view direction is
                    // computed from the final camera position.
                    vPoint.Camera.PointAt(clashCenter);
                    vPoint.Camera.AlignUp(upDirection);
                    clITresult.SetCamera(vPoint);
                    if(!b_preview)
                        SLog.Write("Saving picture failed: Camera position is NaN");
                    return clITresult;
                }

                // Same aim and up alignment as the NaN branch, applied to the offset position.
                vPoint.Camera.PointAt(clashCenter);
                vPoint.Camera.AlignUp(upDirection);
                clITresult.SetCamera(vPoint);
                // Pictures are rendered only when not in preview, which GetClashListForIT sets
                // only for Full-pass clashes whose marker requires a snapshot.
                if(!b_preview)
                    createPictures(clash, clResult, test.m_test, out clITresult.m_clash_pic_path, out clITresult.m_thumb_pic_path);
            }

            // Fills any picture path still empty with a black placeholder, but only for
            // non-preview clashes.
            if (!b_preview)
                tryCreateEmptySnapshot(clITresult);

            return clITresult;
        }

        /// <summary>
        /// Replaces each listed character with an underscore; for example, "a:b/c" becomes "a_b_c".
        /// Default Guid strings hold only hex digits and hyphens, so they pass through unchanged.
        /// </summary>
        public static String RemoveExtraSimbols(String s)
        {
            String[] extraSimbols = new String[] { "@", ",", "\\", ":", ";", "?", "'", "<", ">", "\"", "|", "*", "/" };

            foreach (String simb in extraSimbols)
            {
                s = s.Replace(simb, "_");
            }

            return s;
        }

        /// <summary>
        /// Linear scan of the COM test collection that matches on name plus the counts of items in
        /// both selections; the first match wins, so two tests with equal names and selection sizes
        /// resolve to the same COM test.
        /// </summary>
        static InwOclClashTest findCOMTest(InwClashTestsColl clashColl, Autodesk.Navisworks.Api.Clash.ClashTest test)
        {
            InwOclClashTest tTest = null;

            // I don't know why COM does not indexOf
            foreach (InwOclClashTest ctest in clashColl)
            {
                if (ctest.name == test.DisplayName &&
                    ctest.Selection1.Paths().Count == test.SelectionA.Selection.GetSelectedItems().Count &&
                    ctest.Selection2.Paths().Count == test.SelectionB.Selection.GetSelectedItems().Count)
                {
                    return ctest;
                }
            }

            // Stays null when nothing matched; GetClashTests then drops that test.
            return tTest;
        }

        // creates a list of ClashTest with no results inside
        public static List<ClashTest> GetClashTests(Dictionary<String, vim.SMarker> setGuidClashes, out bool existsGroups, out bool existGroupRedlines)
        {
            existsGroups = false;
            existGroupRedlines = false;

            InwClashTestsColl clashColl = null;
            // The first plugin that implements InwOpClashElement supplies the COM test collection.
            foreach (var plugin in Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.Plugins())
            {
                InwOpClashElement clash_element = plugin as InwOpClashElement;
                if (clash_element != null)
                {
                    clashColl = clash_element.Tests();
                    break;
                }
            }

            if (clashColl == null)
                return null;

            Autodesk.Navisworks.Api.Clash.DocumentClash docClashes = Application.MainDocument.GetClash();

            if (docClashes == null)
                return null;

            List<Evvirel.ClashTest> list_from_UI = new List<Evvirel.ClashTest>();

            var clashTests = docClashes.TestsData.Tests;
            foreach (Autodesk.Navisworks.Api.Clash.ClashTest test in clashTests)
            {
                // Tests with an empty display name are skipped entirely.
                if (string.IsNullOrEmpty(test.DisplayName))
                    continue;

                // With a filter set, a test is kept only if at least one of its top-level
                // children, group or clash, has a guid in the set; a null set keeps every test.
                if (setGuidClashes != null)
                {
                    bool found = false;
                    foreach (var res in test.Children)
                    {
                        if(res.IsGroup)
                        {
                            Autodesk.Navisworks.Api.Clash.ClashResultGroup group = res as Autodesk.Navisworks.Api.Clash.ClashResultGroup;
                            if (group != null && setGuidClashes.ContainsKey(res.Guid.ToString()))
                            {
                                found = true;
                                existsGroups = true;
                                if (group.HasRedlines)
                                {
                                    existGroupRedlines = true;
                                    // Once a matched group with redlines is seen, both flags and
                                    // found are already true, so the rest of this test's children
                                    // are not scanned.
                                    break;
                                }
                            }
                        }
                        else
                        {
                            Autodesk.Navisworks.Api.Clash.ClashResult clash = res as Autodesk.Navisworks.Api.Clash.ClashResult;
                            if (clash != null && setGuidClashes.ContainsKey(res.Guid.ToString()))
                            {
                                found = true;
                            }
                        }

                    }

                    if (!found)
                        continue;

                }
                InwOclClashTest clTest = findCOMTest(clashColl, test);
                // Tests with no COM counterpart are dropped from the result without logging.
                if (clTest != null)
                {
                    ClashTest clTestCstm = new ClashTest(test, clTest);
                    list_from_UI.Add(clTestCstm);
                }
            }

            return list_from_UI;
        }

        // we can't reply on index cos when test is being recalculated results are resorting and can return BS data (like dirty state)..
        // also we can't use IN test results cos of missing groups..
        static InwOclTestResult2 findCOMClash(InwOclClashTest clTest, Autodesk.Navisworks.Api.Clash.ClashResult clash)
        {
            // The cache belongs to a single test, so GetClashListForIT resets it to null before
            // each test; without that reset, lookups would search the previous test's results.
            if(mapCOMClash == null)
            {
                mapCOMClash = new Dictionary<string, InwOclTestResult2>();
                foreach (InwOclTestResult2 result in clTest.results())
                {
                    string cobPath = result.name + "=" + Utils.GetComPathAsString(result.Path1) + ":" + Utils.GetComPathAsString(result.Path2);
                    // With duplicate keys the first COM result is kept, so later duplicates can
                    // never be returned.
                    if (!mapCOMClash.ContainsKey(cobPath))
                    {
                        mapCOMClash.Add(cobPath, result);
                    }
                }
            }
            InwOclTestResult2 foundResult = null;
            // Builds the same key form from the .NET result; a miss leaves foundResult null.
            string cobPathNvNav = clash.DisplayName + "=" + Utils.GetComPathAsString(clash.Item1) + ":" + Utils.GetComPathAsString(clash.Item2);
            mapCOMClash.TryGetValue(cobPathNvNav, out foundResult);
            return foundResult;
        }

        /// <summary>
        /// Walks up through parent groups and prepends each group's display name, separated by
        /// newlines. For an item whose path is "x", inside group G2, inside group G1 under the
        /// test, the result is "G1\nG2\nx". The walk stops at the first parent that is not a
        /// ClashResultGroup.
        /// </summary>
        private static string GetGroupPath(Autodesk.Navisworks.Api.SavedItem res, string path)
        {
            if (res.Parent != null)
            {
                if (res.Parent is Autodesk.Navisworks.Api.Clash.ClashResultGroup)
                {
                    path = GetGroupPath(res.Parent, res.Parent.DisplayName + "\n" + path);
                }
            }
            return path;
        }

        /// <summary>
        /// Fills m_groups and m_clashes on each ClashTest in place and returns the same list. The
        /// pass decides how far each result is initialised; an abort returns the list with whatever
        /// was collected so far.
        /// </summary>
        private static List<ClashTest> GetClashListForIT(NavisToEvvirel.ClashesGetPass pass, List<ClashTest> list_from_UI, Dictionary<String, vim.SMarker> setGuidClashes, int max_clashes_in_group, bool box_height_as_level, float clash_box_scale, double unitScale)
        {
            using (ralveto.Utils.LogStopwatch.New(string.Format("GetClashListForIT : pass({0})", pass), null, true, true, 10))
            {
                // The total counts only top-level children, so a group adds one step however many
                // clashes it holds; the progress bar advances once per top-level item.
                int allCount = 0;
                foreach (Evvirel.ClashTest test in list_from_UI)
                {
                    allCount += test.m_test.Children.Count;
                }

                // With no children at all, no transaction is opened and the list is returned
                // unchanged.
                if (allCount > 0)
                {
                    // The transaction is committed only on normal completion; the abort return
                    // leaves the using block without Commit.
                    using (Autodesk.Navisworks.Api.Transaction t = new Autodesk.Navisworks.Api.Transaction(Autodesk.Navisworks.Api.Application.ActiveDocument, "Get clashes" /*No localization*/))
                    {
                        m_progress_bar.progressBarEx.Maximum = allCount;
                        m_progress_bar.progressBarEx.Value = 0;

                        foreach (Evvirel.ClashTest test in list_from_UI)
                        {
                            // Resets the per-test COM result cache, as findCOMClash requires.
                            mapCOMClash = null;
                            foreach (Autodesk.Navisworks.Api.SavedItem res in test.m_test.Children)
                            {
                                m_progress_bar.PerformStep("Test name: " + test.m_testName + ", result: " + res.DisplayName);

                                // The abort flag is read after each progress step, so the Cancel
                                // handling of the progress bar takes effect between results.
                                if (m_progress_bar.bAbort)
                                {
                                    mapCOMClash = null;
                                    return list_from_UI;
                                }

                                // With a filter, results whose guid is absent are skipped before
                                // any conversion work.
                                if (setGuidClashes != null)
                                {
                                    if (!setGuidClashes.ContainsKey(res.Guid.ToString()))
                                    {
                                        continue;
                                    }
                                }

                                if (res.IsGroup)
                                {
                                    // if it's a group then add to group and proceed all children
                                    Autodesk.Navisworks.Api.Clash.ClashResultGroup group = res as Autodesk.Navisworks.Api.Clash.ClashResultGroup;
                                    ClashGroup cGroup = new ClashGroup(test, group, unitScale);

                                    int clash_count = 0;
                                    // Only the Short pass skips COM matching and full
                                    // initialisation for group children.
                                    bool b_full = pass != NavisToEvvirel.ClashesGetPass.Short;

                                    foreach (Autodesk.Navisworks.Api.SavedItem git in group.Children)
                                    {
                                        Autodesk.Navisworks.Api.Clash.ClashResult clash = git as Autodesk.Navisworks.Api.Clash.ClashResult;
                                        InwOclTestResult2 clResult = null;
                                        if (b_full)
                                        {
                                            // In the Full and Update passes, group children
                                            // without a COM match are skipped; in the Short pass
                                            // clResult stays null, which makeClashIt accepts
                                            // because it returns before using it.
                                            clResult = findCOMClash(test.m_clTest, clash);
                                            if(clResult == null)
                                            {
                                                continue;
                                            }
                                        }

                                        // Group children are always built in preview mode, so no
                                        // per-clash pictures are rendered; group pictures are made
                                        // later in ExportClashes.
                                        ClashIT clITresult = makeClashIt(test, clash, clResult, true, b_full, box_height_as_level, clash_box_scale, unitScale);
                                        if (clITresult != null)
                                        {
                                            cGroup.Add(clITresult);
                                            clash_count++;
                                            // The cap counts only successfully built ClashITs, and
                                            // the check runs after an Add. With a cap of 5 and 8
                                            // convertible children, 5 are kept; with a cap of 0 or
                                            // less, the first success still gets in before the
                                            // break.
                                            if (clash_count >= max_clashes_in_group)
                                                break;
                                        }
                                    }

                                    // A group is kept when it has any children in the model, even
                                    // if none of them converted; the group viewpoint is created
                                    // only on the Full pass.
                                    if (group.Children != null && group.Children.Count > 0)
                                    {
                                        if (pass == NavisToEvvirel.ClashesGetPass.Full)
                                        {
                                            cGroup.CreateViewPoint();
                                        }
                                        test.m_groups.Add(cGroup);
                                    }
                                }
                                else
                                {
                                    Autodesk.Navisworks.Api.Clash.ClashResult clash = res as Autodesk.Navisworks.Api.Clash.ClashResult;
                                    if (clash != null)
                                    {
                                        InwOclTestResult2 clResult = findCOMClash(test.m_clTest, clash);
                                        if (clResult != null)
                                        {
                                            // Full: full init, with pictures only if the marker
                                            // requires a snapshot. Update: full init and camera,
                                            // no pictures. Short and any other pass: no camera and
                                            // no pictures.
                                            bool b_preview = true;
                                            bool b_full_init = false;
                                            switch (pass)
                                            {
                                                case NavisToEvvirel.ClashesGetPass.Full:
                                                    b_preview = !ClashManager.IsSnapshotRequired(setGuidClashes, res.Guid.ToString());
                                                    b_full_init = true;
                                                    break;
                                                case NavisToEvvirel.ClashesGetPass.Update:
                                                    b_preview = true;
                                                    b_full_init = true;
                                                    break;
                                                case NavisToEvvirel.ClashesGetPass.Short:
                                                    break;
                                                default:
                                                    break;
                                            }
                                            ClashIT clITresult = makeClashIt(test, clash, clResult, b_preview, b_full_init, box_height_as_level, clash_box_scale, unitScale);
                                            if (clITresult != null)
                                                test.m_clashes.Add(clITresult);
                                        }
                                    }
                                }
                            }
                        }
                        t.Commit();
                    }
                }
            }
            return list_from_UI;
        }

        /// <summary>
        /// Set by PrepareForTest and always ends with a backslash, because picture paths are built
        /// by plain string concatenation.
        /// </summary>
        private static string m_clashPictPath = null;
        /// <summary>
        /// Fixed once per process, so every export in a session reuses the same temp subfolder
        /// name.
        /// </summary>
        private static String m_prefix = Guid.NewGuid().ToString();

        /// <summary>
        /// Export option vectors for group pictures, both filled by PrepareForTest and passed to
        /// ClashGroup.CreatePicture.
        /// </summary>
        private static ApiVector m_pic_options = null;
        private static ApiVector m_tmb_options = null;

        /// <summary>
        /// Replaced at the start of each export; its bAbort flag is the only cancellation signal
        /// the loops check.
        /// </summary>
        private static ProgressBarClashes m_progress_bar = new ProgressBarClashes();

        // init temp path and save options
        private static void PrepareForTest()
        {
            // create path for images
            m_clashPictPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "EvvirelClashes", m_prefix) + "\\";
            // Any folder left from an earlier run is removed recursively, so stale pictures never
            // mix with new ones.
            if (System.IO.Directory.Exists(m_clashPictPath))
                System.IO.Directory.Delete(m_clashPictPath, true);
            System.IO.Directory.CreateDirectory(m_clashPictPath);
            // The thumbs subfolder must exist before any thumbnail path built from m_clashPictPath
            // is written.
            System.IO.Directory.CreateDirectory(m_clashPictPath + "thumbs\\");

            // Resets the static ClashView tables that the material backup and restore code fills
            // during group rendering.
            ClashView.m_arrayOfMaterials = new Dictionary<int, Array>();
            ClashView.m_array_pathes = new Dictionary<int, System.Collections.Generic.List<InwOaPath>>();

            // Two separate option vectors come from the same plugin: full pictures at 1024x768 and
            // thumbnails at 300x224, matching the sizes used in createPictures. Properties with
            // other names keep their current values.
            m_pic_options = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.GetIOPluginOptions("lcodpimage");
            foreach (ApiProperty each_prop in m_pic_options.Properties())
            {
                if (each_prop.name == "export.image.format")
                    each_prop.value = "lcodpexjpg";
                else if (each_prop.name == "export.image.width")
                    each_prop.value = 1024;
                else if (each_prop.name == "export.image.height")
                    each_prop.value = 768;
            }

            m_tmb_options = Autodesk.Navisworks.Api.ComApi.ComApiBridge.State.GetIOPluginOptions("lcodpimage");
            foreach (ApiProperty each_prop in m_tmb_options.Properties())
            {
                if (each_prop.name == "export.image.format")
                    each_prop.value = "lcodpexjpg";
                else if (each_prop.name == "export.image.width")
                    each_prop.value = 300;
                else if (each_prop.name == "export.image.height")
                    each_prop.value = 224;
            }
        }

        /// <summary>
        /// Without a filter no snapshot is ever required, so a Full pass with a null set renders no
        /// clash pictures and only placeholders appear.
        /// </summary>
        public static bool IsSnapshotRequired(Dictionary<String, vim.SMarker> setGuidClashes, string guid)
        {
            if (setGuidClashes == null)
            {
                return false;
            }

            vim.SMarker marker;
            // True only when the guid is in the set and its marker carries a non-null snapshot.
            return setGuidClashes.TryGetValue(guid, out marker) && marker.snapshot != null;
        }

        // create black placeholder pictures where a ClashIT has none
        static void tryCreateEmptySnapshot(ClashIT clashIt)
        {
            // Returns early only when both paths are set; otherwise each missing slot gets its own
            // black file, and the two files share one guid stem.
            if (!String.IsNullOrEmpty(clashIt.m_clash_pic_path) && !String.IsNullOrEmpty(clashIt.m_thumb_pic_path))
                return;
            String p_guid = RemoveExtraSimbols(Guid.NewGuid().ToString());
            String clash_pic_path = String.Format("{0}{1}.JPG", m_clashPictPath, p_guid);
            String thumb_pic_path = String.Format("{0}thumbs\\{1}.JPG", m_clashPictPath, p_guid);
            if (String.IsNullOrEmpty(clashIt.m_clash_pic_path))
            {
                try
                {
                    SLog.Write("Clash export (test:" + clashIt.m_testName + " name:" + clashIt.m_name + ") pictures: create empty");
                    // A 32x32 black JPEG stands in for the picture; its path is stored only if
                    // ImageToFile reports success, so a failed write leaves the field empty.
                    Bitmap bitmap = new Bitmap(32, 32);
                    using (var graph = Graphics.FromImage(bitmap))
                    {
                        graph.Clear(System.Drawing.Color.Black);
                    }
                    if (ImageToFile(clash_pic_path, bitmap))
                        clashIt.m_clash_pic_path = clash_pic_path;
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.TraceError("Clash export pictures (empty):" + exc.ToString());
                    SLog.Write("Clash export pictures (empty): {0}, stack: {1}", exc.Message, exc.StackTrace);
                }
            }

            // Thumbnail slot gets the same handling, independent of whether the full picture slot
            // was filled.
            if (String.IsNullOrEmpty(clashIt.m_thumb_pic_path))
            {
                try
                {
                    SLog.Write("Clash export (test:" + clashIt.m_testName + " name:" + clashIt.m_name + ") pictures: create thumb empty");
                    Bitmap thumb_bitmap = new Bitmap(32, 32);
                    using (var graph = Graphics.FromImage(thumb_bitmap))
                    {
                        graph.Clear(System.Drawing.Color.Black);
                    }
                    if (ImageToFile(thumb_pic_path, thumb_bitmap))
                        clashIt.m_thumb_pic_path = thumb_pic_path;
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.TraceError("Clash export pictures (thumb empty):" + exc.ToString());
                    SLog.Write("Clash export pictures (thumb empty): {0}, stack: {1}", exc.Message, exc.StackTrace);
                }
            }
        }
        /// <summary>
        /// Same placeholder logic as the ClashIT overload, applied to the group's m_picture and
        /// m_thumb_picture fields.
        /// </summary>
        static void tryCreateEmptySnapshot(ClashGroup group)
        {
            if (!String.IsNullOrEmpty(group.m_picture) && !String.IsNullOrEmpty(group.m_thumb_picture))
                return;
            String p_guid = RemoveExtraSimbols(Guid.NewGuid().ToString());
            String clash_pic_path = String.Format("{0}{1}.JPG", m_clashPictPath, p_guid);
            String thumb_pic_path = String.Format("{0}thumbs\\{1}.JPG", m_clashPictPath, p_guid);
            if (String.IsNullOrEmpty(group.m_picture))
            {
                try
                {
                    SLog.Write("Clash export group (test:" + group.m_testName + " name:" + group.m_name + ") pictures: create empty");
                    Bitmap bitmap = new Bitmap(32, 32);
                    using (var graph = Graphics.FromImage(bitmap))
                    {
                        graph.Clear(System.Drawing.Color.Black);
                    }
                    if (ImageToFile(clash_pic_path, bitmap))
                        group.m_picture = clash_pic_path;
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.TraceError("Clash export group pictures (empty):" + exc.ToString());
                    SLog.Write("Clash export group pictures (empty): {0}, stack: {1}", exc.Message, exc.StackTrace);
                }
            }

            if (String.IsNullOrEmpty(group.m_thumb_picture))
            {
                try
                {
                    SLog.Write("Clash export group (test:" + group.m_testName + " name:" + group.m_name + ") pictures: create thumb empty");
                    Bitmap thumb_bitmap = new Bitmap(32, 32);
                    using (var graph = Graphics.FromImage(thumb_bitmap))
                    {
                        graph.Clear(System.Drawing.Color.Black);
                    }
                    if (ImageToFile(thumb_pic_path, thumb_bitmap))
                        group.m_thumb_picture = thumb_pic_path;
                }
                catch (Exception exc)
                {
                    System.Diagnostics.Trace.TraceError("Clash export group pictures (thumb empty):" + exc.ToString());
                    SLog.Write("Clash export group pictures (thumb empty): {0}, stack: {1}", exc.Message, exc.StackTrace);
                }
            }
        }

        /// <summary>
        /// opEnded is called once per run: with false and null when no tests are found, the file
        /// dialog is cancelled, the XML fails, the user aborts, or an exception is caught, and with
        /// true and the filled list on success. The main window is disabled while the export runs
        /// and is re-enabled on each exit path.
        /// </summary>
        public static void ExportClashes(NavisToEvvirel.ClashesGetPass pass, Dictionary<String, vim.SMarker> setGuidClashes, int max_clashes_in_group, bool import_xml, bool box_height_as_level, float clash_box_scale, double unitScale, Action<bool, List<ClashTest>> opEnded)
        {
            Process currentProc = Process.GetCurrentProcess();

            try
            {
                SLog.Write("ClashExport pass:{0}, import_xml:{1}", pass, import_xml);

                // Focusing and then disabling the main window blocks user input to the model while
                // results, cameras and materials change.
                if (currentProc.MainWindowHandle != IntPtr.Zero)
                {
                    var form = System.Windows.Forms.Control.FromHandle(currentProc.MainWindowHandle);
                    if (form != null)
                    {
                        form.Focus();
                    }
                    Interop.EnableWindow(currentProc.MainWindowHandle, false);
                }

                bool existsGroups, existsGroupRedlines;
                List<ClashTest> list_from_UI = GetClashTests(setGuidClashes, out existsGroups, out existsGroupRedlines);

                // A null list (no clash plugin or document) and an empty list are both treated as
                // nothing to export.
                if (list_from_UI == null || list_from_UI.Count == 0)
                {
                    SLog.Write("ClashExport: tests not found");
                    opEnded(false, null);
                    if (currentProc.MainWindowHandle != IntPtr.Zero)
                        Interop.EnableWindow(currentProc.MainWindowHandle, true);
                    return;
                }

                // With import_xml, any matched group switches to report mode, so group pictures
                // come from report images; without it, report mode is off and groups are rendered
                // instead.
                if (import_xml)
                {
                    if (existsGroups)
                    {
                        existsGroupRedlines = true;
                    }
                }
                else
                {
                    existsGroupRedlines = false;
                }

                Dictionary<string, string> mapGuid2Path = new Dictionary<string, string>();

                // The report is only asked for on the Full pass in report mode; cancelling the
                // dialog ends the export.
                if (existsGroupRedlines && pass == NavisToEvvirel.ClashesGetPass.Full)
                {
                    OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
                    openFileDialog.DefaultExt = ".xml";
                    openFileDialog.Filter = "*.xml|*.xml";
                    openFileDialog.CheckFileExists = true;
                    openFileDialog.Multiselect = false;
                    openFileDialog.Title = "Select Clash Detective Report - All tests (combined)";
                    if (openFileDialog.ShowDialog() != true)
                    {
                        opEnded(false, null);
                        if (currentProc.MainWindowHandle != IntPtr.Zero)
                            Interop.EnableWindow(currentProc.MainWindowHandle, true);
                        return;
                    }

                    // fill in groups of snapshots
                    try
                    {
                        // FileShare.ReadWrite lets the report be read even while another process
                        // holds it open for writing.
                        using (FileStream xmlFile = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            String xmlPath = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                            XmlDocument xml = new XmlDocument();
                            xml.Load(xmlFile);
                            // Expects the path exchange/batchtest/clashtests/clashtest; a missing
                            // node yields null and the next call throws, which the catch below
                            // turns into a failed export.
                            var clashtests = xml.SelectSingleNode("exchange").SelectSingleNode("batchtest").SelectSingleNode("clashtests").SelectNodes("clashtest");
                            foreach (var clashtestNode in clashtests)
                            {
                                var clashresults = (clashtestNode as XmlNode).SelectSingleNode("clashresults");
                                foreach (var result in clashresults.SelectNodes("clashresult"))
                                {
                                    var xNode = (result as XmlNode);
                                    var attr = xNode.Attributes["guid"];
                                    string guid = attr != null ? attr.Value : null;
                                    attr = xNode.Attributes["href"];
                                    string href = attr != null ? attr.Value : null;
                                    // Each href is resolved against the report's folder. A guid
                                    // that appears twice makes Add throw, which ends the whole
                                    // export through the catch.
                                    if (!string.IsNullOrEmpty(guid) && !string.IsNullOrEmpty(href))
                                        mapGuid2Path.Add(guid, System.IO.Path.Combine(xmlPath, href));
                                }
                                foreach (var group in clashresults.SelectNodes("clashgroup"))
                                {
                                    var xNode = (group as XmlNode);
                                    var attr = xNode.Attributes["guid"];
                                    string guid = attr != null ? attr.Value : null;
                                    attr = xNode.Attributes["href"];
                                    string href = attr != null ? attr.Value : null;
                                    if (!String.IsNullOrEmpty(guid) && !String.IsNullOrEmpty(href))
                                        mapGuid2Path.Add(guid, System.IO.Path.Combine(xmlPath, href));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError("Clash export :" + ex.ToString());
                        SLog.Write("Clash export : {0}, stack: {1}", ex.Message, ex.StackTrace);
                        System.Windows.Forms.MessageBox.Show(" IT Exception: " + ex.Message); //No localization
                        opEnded(false, null);
                        if (currentProc.MainWindowHandle != IntPtr.Zero)
                            Interop.EnableWindow(currentProc.MainWindowHandle, true);
                        return;
                    }
                }

                // Only the Full pass recreates the picture folder and image options; other passes
                // keep the values of m_clashPictPath and the option vectors from earlier runs.
                if (pass == NavisToEvvirel.ClashesGetPass.Full)
                    PrepareForTest();

                // The window gets its own text per pass and is owned by the main window; the abort
                // flag is cleared before the result walk.
                m_progress_bar = new ProgressBarClashes();
                if (pass == NavisToEvvirel.ClashesGetPass.Full)
                    m_progress_bar.Text = "Syncing...";
                else
                    m_progress_bar.Text = "Exporting clashes..";
                m_progress_bar.Show(System.Windows.Forms.Control.FromHandle(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle));
                m_progress_bar.progressBarEx.Value = 0;
                m_progress_bar.bAbort = false;

                bool b_abort = false;

                List<ClashTest> clashList = GetClashListForIT(pass, list_from_UI, setGuidClashes, max_clashes_in_group, box_height_as_level, clash_box_scale, unitScale);
                // An abort during the result walk skips all group picture work.
                if(m_progress_bar.bAbort)
                    b_abort = true;
                else if (existsGroups && pass == NavisToEvvirel.ClashesGetPass.Full)
                {
                    // Report mode: groups with an image in the report are queued, and every other
                    // group gets placeholders at once.
                    if(existsGroupRedlines)
                    {
                        List<ClashGroup> groups = new List<ClashGroup>();
                        foreach (var test in clashList)
                        {
                            foreach (var group in test.m_groups)
                            {
                                if (mapGuid2Path.ContainsKey(group.m_guid))
                                {
                                    groups.Add(group);
                                }
                                else
                                    tryCreateEmptySnapshot(group);
                            }
                        }

                        m_progress_bar.progressBarEx.Maximum = groups.Count;
                        m_progress_bar.progressBarEx.Value = 0;
                        m_progress_bar.bAbort = false;

                        foreach (var group in groups)
                        {
                            // Queued groups whose marker does not require a snapshot are skipped
                            // and receive neither pictures nor placeholders.
                            if (ClashManager.IsSnapshotRequired(setGuidClashes, group.m_guid))
                            {
                                String imagePath = mapGuid2Path[group.m_guid];

                                m_progress_bar.PerformStep("Test name: " + group.m_testName + ", result: " + group.m_name);

                                string p_guid = RemoveExtraSimbols(Guid.NewGuid().ToString());
                                String clash_pic_path = String.Format("{0}{1}.JPG", m_clashPictPath, p_guid);
                                String thumb_pic_path = String.Format("{0}thumbs\\{1}.JPG", m_clashPictPath, p_guid);
                                try
                                {
                                    Image image = Image.FromFile(imagePath);
                                    // Images wider than 1024 are scaled down to width 1024 with
                                    // the aspect ratio kept; others are copied as JPEG. The
                                    // thumbnail is always scaled to width 300, so for a 2048x1536
                                    // source the files are 1024x768 and 300x225.
                                    if (image.Width > 1024)
                                    {
                                        if (ClashManager.ImageResizeToFile(clash_pic_path, image, 1024))
                                            group.m_picture = clash_pic_path;
                                    }
                                    else
                                    {
                                        if (ClashManager.ImageToFile(clash_pic_path, image))
                                            group.m_picture = clash_pic_path;
                                    }
                                    if (ClashManager.ImageResizeToFile(thumb_pic_path, image, 300))
                                        group.m_thumb_picture = thumb_pic_path;
                                    image.Dispose();
                                }
                                catch (Exception exc)
                                {
                                    System.Diagnostics.Trace.TraceError(string.Format("Clash export group pictures :{0}", exc));
                                    SLog.Write("Clash export group pictures : {0}, stack: {1}", exc.Message, exc.StackTrace);
                                }

                                // Fills any slot the copy or resize did not set, for example after
                                // an unreadable image file.
                                tryCreateEmptySnapshot(group);

                                if (m_progress_bar.bAbort)
                                {
                                    b_abort = true;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Render mode changes document state: it clears the selection, saves the
                        // current viewpoint, backs up materials and greys them out, renders each
                        // group, then restores materials and the viewpoint before committing.
                        using (Autodesk.Navisworks.Api.Transaction t = new Autodesk.Navisworks.Api.Transaction(Autodesk.Navisworks.Api.Application.ActiveDocument, "Get group clashes" /*No localization*/))
                        {
                            var gui = Autodesk.Navisworks.Api.Application.Gui;
                            bool existDockClashPane = gui.GetDockPanePluginVisibility("ClashDockPane.Navisworks");
                            // The clash dock pane is hidden only if it was visible.
                            if (existDockClashPane && pass == NavisToEvvirel.ClashesGetPass.Full)
                            {
                                gui.SetDockPanePluginVisibility("ClashDockPane.Navisworks", false);
                            }
                            Application.MainDocument.CurrentSelection.Clear();
                            Autodesk.Navisworks.Api.Viewpoint tempVP = Application.MainDocument.ActiveView.CreateViewpointCopy();

                            // The backup must come before AppointGreyColor so RecoverMaterials can
                            // put the original colours back afterwards.
                            ClashView.CreateBackUpOfMaterials(m_progress_bar);

                            int count = 0;
                            foreach (var test in clashList)
                            {
                                count += test.m_groups.Count;
                            }
                            m_progress_bar.progressBarEx.Maximum = count;
                            m_progress_bar.progressBarEx.Value = 0;
                            m_progress_bar.bAbort = false;

                            ClashView.AppointGreyColor(m_progress_bar);

                            foreach (var test in clashList)
                            {
                                foreach(var group in test.m_groups)
                                {
                                    if (ClashManager.IsSnapshotRequired(setGuidClashes, group.m_guid))
                                    {
                                        m_progress_bar.PerformStep("Test name: " + test.m_testName + ", result: " + group.m_name);
                                        // An abort leaves the inner loop; the check after it stops
                                        // the outer loop and marks the run as aborted.
                                        if (m_progress_bar.bAbort)
                                        {
                                            break;
                                        }

                                        m_progress_bar.PutMassage("Create picture of " + group.m_name + " group");
                                        group.CreatePicture(m_clashPictPath, m_pic_options, m_tmb_options);
                                        // Fills any picture slot that CreatePicture left empty.
                                        tryCreateEmptySnapshot(group);
                                    }
                                }
                                if (m_progress_bar.bAbort)
                                {
                                    b_abort = true;
                                    break;
                                }
                            }

                            // Runs even after an abort, because the loops only break, so materials
                            // and the viewpoint are always restored on this path.
                            ClashView.RecoverMaterials(m_progress_bar);

                            Autodesk.Navisworks.Api.Application.MainDocument.ActiveView.CopyViewpointFrom(tempVP, Autodesk.Navisworks.Api.ViewChange.TakeControl);

                            t.Commit();
                        }
                    }
                }

                // An abort reports failure and discards the collected list.
                if (b_abort)
                    opEnded(false, null);
                else
                {
                    // The message is shown before opEnded runs, while the progress window stays
                    // open.
                    m_progress_bar.PutMassage("Sending clashes to Issue Tracker");
                    opEnded(true, clashList);
                }

                if (currentProc.MainWindowHandle != IntPtr.Zero)
                    Interop.EnableWindow(currentProc.MainWindowHandle, true);

                m_progress_bar.Close();
            }
            catch (Exception ex2)
            {
                // Same cleanup as the normal path, then a log entry, a message box and a failure
                // callback; an exception thrown from opEnded itself also lands here.
                if (currentProc.MainWindowHandle != IntPtr.Zero)
                    Interop.EnableWindow(currentProc.MainWindowHandle, true);

                m_progress_bar.Close();

                System.Diagnostics.Trace.TraceError(string.Format("Clash export :{0}", ex2));
                SLog.Write("On Clash export: {0}", ex2.ToString());
                System.Windows.Forms.MessageBox.Show(string.Format(" IT Exception: {0}", ex2)); //No localization
                opEnded(false, null);
            }
            finally
            {
                // Runs after opEnded has returned, so every picture file is gone once the callback
                // finishes; a failure to delete is ignored.
                try
                {
                    if (m_clashPictPath != null && System.IO.Directory.Exists(m_clashPictPath))
                        System.IO.Directory.Delete(m_clashPictPath, true);
                }
                catch (Exception)
                {
                    // Nothing useful to do in this case
                }
            }
        }

        /// <summary>
        /// Scales to the given width and keeps the aspect ratio. For a 1920x1080 source and width
        /// 300, the ratio is 6.4 and the height 168.75 rounds to 169. The caller owns the returned
        /// bitmap. Any exception returns null; for example, width 0 gives an infinite ratio and a
        /// height of 0, so the Bitmap constructor throws.
        /// </summary>
        public static System.Drawing.Image ImageResize(System.Drawing.Image image, int width)
        {
            try
            {
                float Ratio = image.Width / (float)width;
                var Height = (int)Math.Round((Double)(image.Height / Ratio));
                var resized_pic_size = new Rectangle(0, 0, width, Height);
                var resized_image = new Bitmap(width, Height);
                // Copies the source DPI so the resized image reports the same resolution.
                resized_image.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                using (var graphics = Graphics.FromImage(resized_image))
                {
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    using (var wrap_mode = new System.Drawing.Imaging.ImageAttributes())
                    {
                        // TileFlipXY mirrors pixels beyond the source edge, so bicubic sampling at
                        // the borders does not blend in empty pixels and leave a faint frame.
                        wrap_mode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
                        graphics.DrawImage(image, resized_pic_size, 0, 0, image.Width, image.Height, System.Drawing.GraphicsUnit.Pixel, wrap_mode);
                    }
                }

                return resized_image;
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Writes a resized JPEG and overwrites any existing file. It returns false when resizing
        /// yields null or any step throws, and true once the file is saved; the resized copy is
        /// disposed here, but the source image is not.
        /// </summary>
        public static bool ImageResizeToFile(String jpgFileName, System.Drawing.Image image, int width)
        {
            try
            {
                System.Drawing.Image resized_image = ImageResize(image, width);
                if (resized_image != null)
                {
                    using (FileStream fs = new FileStream(jpgFileName, FileMode.Create, FileAccess.ReadWrite))
                    {
                        resized_image.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                        resized_image.Dispose();
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Writes the image as JPEG and overwrites any existing file; the image is not disposed, so
        /// the caller keeps ownership. A null image or an exception returns false.
        /// </summary>
        public static bool ImageToFile(String jpgFileName, System.Drawing.Image image)
        {
            try
            {
                if (image != null)
                {
                    using (FileStream fs = new FileStream(jpgFileName, FileMode.Create, FileAccess.ReadWrite))
                    {
                        image.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                SLog.Write("{0}", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// COM results of the current test, keyed as built in findCOMClash; null means the cache
        /// must be rebuilt on the next lookup.
        /// </summary>
        static Dictionary<String, InwOclTestResult2> mapCOMClash = null;
    }
}
