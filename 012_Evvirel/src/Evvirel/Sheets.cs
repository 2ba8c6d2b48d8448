/*
 * Exports Tekla Structures drawings as PDF sheet files and builds a sheet record for each one,
 * with viewport placement and transforms. Export walks every drawing, and for each selected one
 * PrintSheet activates it, runs an external printer process that writes a PDF to a path supplied
 * by the VSHEETS collection, and then reads the page size back through a native PDF library. When
 * the PDF gives no usable size, a paper format is picked from a table in the environment files,
 * using frame margins that are also read from the environment. Each drawing view then becomes an
 * SViewPort with a crop box and a transform. The sheet joins the collection only if its PDF file
 * exists. GetListSheets, the selection in Export and GetSheetByGUID all identify a drawing by the
 * same MD5-derived GUID of mark, name and title, so they must keep computing it the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using Tekla.Structures.Drawing;
using Tekla.Structures.Geometry3d;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Model;
using Tekla.Structures.Dialog;
using Tekla.Structures;
using DorviLin;
using vimexp;
using vim;
using System.IO;
using Point = Tekla.Structures.Geometry3d.Point;
using View = Tekla.Structures.Drawing.View;
using Matrix = Tekla.Structures.Geometry3d.Matrix;
using CoordinateSystem = Tekla.Structures.Geometry3d.CoordinateSystem;
using Guid = System.Guid;
using SharedGui.Cads.Sheets;
using SharedGui.Cads.Sheets.Components;

namespace Evvirel
{
    /// <summary>
    /// Instance state is the drawing handler used to activate and close drawings, the VSHEETS
    /// collection that collects exported sheets and is returned by Export, and the binding data
    /// stamped onto each sheet.
    /// </summary>
    public class Sheets
    {
        /// <summary>
        /// Shared by Export, PrintSheet and UsePrintAsExternalProcess. The drawing made active in
        /// UsePrintAsExternalProcess is closed through this same handler at the end of PrintSheet.
        /// </summary>
        public DrawingHandler m_DrawingHandler = new DrawingHandler();
        private VSHEETS m_vsheets;
        private BindingData bindData;
        /// <summary>
        /// Sheets whose width or height is below this tolerance are skipped as empty. The same
        /// value decides when a matrix translation counts as zero and when the transform origin's y
        /// component is treated as unset.
        /// </summary>
        const double Delta = 0.0001;

        public Sheets(VSHEETS vsheets, BindingData bindData)
        {
            m_vsheets = vsheets;
            this.bindData = bindData;
        }
        /// <summary>
        /// Callback signatures handed to Lib_Init. Keeping the delegate instances in static
        /// readonly fields keeps them reachable for as long as the marshalled function pointers may
        /// be called.
        /// </summary>
        private delegate int GetClockTickDelegate(); 
        private delegate void LogFuncDelegate(bool error, IntPtr pStr); 
        private delegate int ConvertRTLDelegate(IntPtr pSrcBytes, [In, Out] ref int dataBytesLen); 
        const string PDFRenderPlugin = "PDFRenderPlugin.dll";
        private static readonly GetClockTickDelegate s_clockTickFunc = Dummy;
        private static readonly LogFuncDelegate s_logFunc = Log;

        /// <summary>
        /// The return value of this call is ignored by GettingSizeFromPDF_File. The conversion
        /// callback is always passed as null there.
        /// </summary>
        [DllImport(PDFRenderPlugin, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "Lib_Init")]
        private static extern int Lib_Init( int previewWidth, int previewHeight, 
        GetClockTickDelegate unused, ConvertRTLDelegate unused2, 
        LogFuncDelegate logFunc ); 

        [DllImport(PDFRenderPlugin, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "Lib_OpenPage")]
        private static extern int Lib_OpenPage([In] IntPtr handle, int pageNumber, [In, Out] ref IntPtr pageHandle); 

        [DllImport(PDFRenderPlugin, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "Lib_CloseDocument")]
        private static extern int Lib_CloseDocument([In] IntPtr handle); 

        /// <summary>
        /// Takes a pointer to a NUL-terminated UTF-8 path built by MarshalStringToNative and
        /// returns a document handle through the ref parameter. Callers treat a result of 0 as
        /// success.
        /// </summary>
        [DllImport(PDFRenderPlugin, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "Lib_Parse_CStr")]
        private static extern int Lib_Parse_CStr([In] IntPtr pathStrHandle,
                                                     [In, Out] ref IntPtr handle,
                                                     [In, Out] ref int pagesCount, 
                                                     [In, Out] ref int test ); 

        [DllImport(PDFRenderPlugin, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "Lib_GetPageExtents")]
        private static extern int Lib_GetPageExtents([In] IntPtr pageHandle,
                                                        [In, Out] ref float width,
                                                        [In, Out] ref float height); 

        [DllImport(PDFRenderPlugin, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "Lib_Deinit")]
        private static extern int Lib_Deinit(); 

        [DllImport(PDFRenderPlugin, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "Lib_GetViewportsCount")]
        private static extern int Lib_GetViewportsCount([In] IntPtr hPage, [In, Out] ref int count); 

        [DllImport(PDFRenderPlugin, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, EntryPoint = "Lib_GetViewportData")]
        private static extern int Lib_GetViewportData([In] IntPtr hPage, int idx, [In, Out] ref DocumentViewport documentViewportDataPtr);

        /// <summary>
        /// With C#'s default sequential struct layout, the field order and types here fix the
        /// memory layout the native side writes into. Reordering the fields or changing their types
        /// changes which values land where.
        /// </summary>
        public struct DocumentViewport
        {
            public double scaleX;
            public double scaleY;
            public float minX;
            public float minY;
            public float maxX;
            public float maxY;
        };

        /// <summary>
        /// Scans the catalog printers in order and returns the first one whose lower-cased name
        /// contains "pdf", so "PDF", "Pdf" and "pdf" all match. Returns null when the catalog is
        /// not connected or nothing matches.
        /// </summary>
        private string TryGetPDF_printerInstance()
        {
            string result = null;

            CatalogHandler printCatalog = new CatalogHandler();
            if (printCatalog.GetConnectionStatus())
            {
                PrinterItemEnumerator pitENum = printCatalog.GetPrinterItems();
                while (pitENum.MoveNext())
                {
                    PrinterItem pit = pitENum.Current;
                    if (pit.Name.ToLower().Contains("pdf"))
                    {
                        result = pit.Name;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Does a linear scan that recomputes each drawing's GUID. Drawings that share mark, name
        /// and Title1 hash to the same GUID, so the first one enumerated wins. Returns null when
        /// nothing matches or enumeration throws; the exception is logged.
        /// </summary>
        public static Drawing GetSheetByGUID(string guid, DrawingHandler handler)
        {
            try
            {
                var drawings = handler.GetDrawings();
                while (drawings.MoveNext())
                {
                    Drawing d = drawings.Current;
                    if (guid == GetGuid(d))
                    {
                        return d;
                    }
                }
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write($"On GetSheetByGUIDs exception occurred: {ex}");
            }

            return null;
        }

        /// <summary>
        /// The result depends only on Mark, Name and Title1, so it stays the same across calls and
        /// sessions while those fields do, and it changes when any of them is edited.
        /// </summary>
        private static string GetGuid(Drawing drawing)
        {
            // The labels keep fields from running together. Mark "A1" with Name "" gives
            // "Mark:A1Name:Title1:", while Mark "A" with Name "1" gives "Mark:AName:1Title1:", so
            // the two differ.
            string incoming_string = "Mark:" + drawing.Mark + "Name:" + drawing.Name + "Title1:" + drawing.Title1;

            using (MD5 md5 = MD5.Create())
            {
                // An MD5 hash is 16 bytes, which is exactly the length the Guid byte-array
                // constructor requires.
                Guid guid = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(incoming_string)));

                return guid.ToString();
            }
        }

        /// <summary>
        /// Uses its own DrawingHandler and the same size filter as PrintSheet, so the listed sheets
        /// match the ones that can be exported. If enumeration throws, the sheets collected so far
        /// are still returned.
        /// </summary>
        public static SheetContainer GetListSheets()
        {

            SheetContainer sheetContainer = new SheetContainer("Project");

            DrawingHandler handler = new DrawingHandler();
            try
            {
                var drawings = handler.GetDrawings();
                while (drawings.MoveNext())
                {
                    Drawing d = drawings.Current;
                    // A sheet that is missing, or has a width or height below Delta, is treated as
                    // an empty drawing and left out.
                    if (d?.GetSheet() == null || d.GetSheet().Height < Delta || d.GetSheet().Width < Delta)
                    {
                        continue;
                    }
                    // The display name joins fields with bare hyphens ("M1-Beam-T"), whereas
                    // PrintSheet uses " - ". Only the guid ties the two together.
                    vim.SSheet sh = new vim.SSheet(null)
                    {
                        name = d.Mark +"-" + d.Name +"-"+ d.Title1,
                        guid = GetGuid(d),
                    };
                    sheetContainer.Add(sh);
                }
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write("On GetListSheets: " + ex.Message + ", stack: " + ex.StackTrace);
            }

            return sheetContainer;
        }

        /// <summary>
        /// Adds the drawing count on top of the current progress value, so progress already made by
        /// earlier export steps carries on. Cancellation is checked before each drawing, and the
        /// drawing being printed at that moment still finishes. The same m_vsheets instance given
        /// to the constructor is returned, with the new sheets added to it.
        /// </summary>
        public VSHEETS Export(ExportParams export_params, bool was3DExport)
        {
            // The paper table is read once per export and reused for every drawing.
            Dictionary<string, Vector> p = GetPaperFormatTable();

            var drawings = m_DrawingHandler.GetDrawings();

            // This unit scale divides view scales and origins in OverlayViewPort and
            // CalculateOriginValue.
            double scale = new TeklaUnitInfo().Scale;
            MarkersApp.exportProgress.Maximum = MarkersApp.exportProgress.Value + drawings.GetSize();
            MarkersApp.exportProgress.Begin("Start export of sheets");
            while (drawings.MoveNext())
            {
                Drawing drawing = drawings.Current;
                if (MarkersApp.exportProgress.isCanceled)
                {
                    break;
                }

                // The step is taken before the selection test, so unselected drawings also advance
                // the progress bar.
                MarkersApp.exportProgress.PerformStep("Export sheet: " + drawing.Name + " - " + drawing.Title1);

                if (export_params.all_sheets)
                {
                    PrintSheet(drawing, scale, p);
                    continue;
                }
                // GetGuid runs again for every entry of string_sheets. An empty list exports
                // nothing in this branch.
                if(export_params.string_sheets.Any(guid => guid == GetGuid(drawing)))
                {
                    PrintSheet(drawing, scale, p);
                }
            }

            return m_vsheets;
        }

        /// <summary>
        /// Adds the dates, any non-empty titles and a revision number taken from the plot file
        /// names. Any exception is logged, and the entries added before it stay on the sheet.
        /// </summary>
        private void AddPropsForSheet(Drawing drawing, SSheetImport sheet)
        {
            try 
            {
                sheet.desc.descriptions.Add(new EntryStringString() { key = "Creation Date", value = drawing.CreationDate.ToShortDateString() });
                sheet.desc.descriptions.Add(new EntryStringString() { key = "Modification Date", value = drawing.ModificationDate.ToShortDateString() });
                if (!string.IsNullOrEmpty(drawing.Title1))
                    sheet.desc.descriptions.Add(new EntryStringString() { key = "Title1", value = drawing.Title1 });
                if (!string.IsNullOrEmpty(drawing.Title2))
                    sheet.desc.descriptions.Add(new EntryStringString() { key = "Title2", value = drawing.Title2 });
                if (!string.IsNullOrEmpty(drawing.Title3))
                    sheet.desc.descriptions.Add(new EntryStringString() { key = "Title3", value = drawing.Title3 });

                var plotFileNameExt = string.Empty;
                var plotFileName = string.Empty;
                drawing.GetPlotFileNameExt(IncludeRevisionMarkEnum.APPEND_SPACE_HYPHEN_SPACE);
                plotFileNameExt = drawing.GetPlotFileName(true);
                plotFileName = drawing.GetPlotFileName(false);

                // The revision is whatever the revision-suffixed name has beyond the plain name.
                // For example, "A1 - 3" against "A1" gives index 0, the removal leaves " - 3", and
                // stripping the separator leaves "3". If the lengths are equal or the plain name
                // is not found, no revision entry is added.
                if(plotFileNameExt.Length > plotFileName.Length)
                {
                    int index = plotFileNameExt.IndexOf(plotFileName);
                    if(index >= 0)
                    {
                        string revNum = plotFileNameExt.Remove(index, plotFileName.Length);
                        if(revNum.StartsWith(" - "))
                        {
                            revNum = revNum.Substring(3);
                        }
                        sheet.desc.descriptions.Add(new EntryStringString() { key = "Revision Number", value = revNum });
                    }
                }
            }catch(Exception ex)
            {
                amazon.lib.Log.Write("Exception occurred in method AddPropsForSheet: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Runs in this order: validate, build the sheet record, print the PDF, pick the paper
        /// size, add viewports, then keep the sheet if the file exists. The drawing activated
        /// during printing is closed at the end.
        /// </summary>
        private void PrintSheet(Drawing drawing, double scale, Dictionary<string, Vector> papers)
        {
            // Same empty-sheet filter as GetListSheets. Returning here skips the activation, so
            // there is nothing to close.
            if (drawing?.GetSheet() == null || drawing.GetSheet().Height < Delta || drawing.GetSheet().Width < Delta)
            {
                return;
            }
            // The guid comes from the same hash that Export and GetSheetByGUID match against. The
            // description list and viewport list start empty and are filled below.
            SSheetImport sheet = new SSheetImport()
            {
                name = drawing.Name + " - " + drawing.Title1,
                number = drawing.Mark,
                id = drawing.GetHashCode(),
                guid = GetGuid(drawing),
                desc = new ObjectDescripData()
                { descriptions = new List<EntryStringString>(0)},
                viewPorts = new List<SViewPort>(1),
                OwningFilename = Path.GetFileName( Utils.GetModelPath())
            };

            sheet.SetBindingData(bindData);

            AddPropsForSheet(drawing, sheet);

            // The path is resolved before printing because the external printer writes its PDF
            // straight to it.
            string sheetPath = m_vsheets.MakeSheetFilePath(sheet);

            // Yields a zero vector when the printer tools are missing, the PDF cannot be measured,
            // or anything throws.
            Vector prtr = UsePrintAsExternalProcess(drawing, sheetPath);

            var drawSheet = drawing.GetSheet();
            var arbbox = drawSheet.GetAxisAlignedBoundingBox();

            var env_margins = GetEnvMargins();

            // The size measured from the PDF is used only when both extents are positive.
            // Otherwise the size comes from the paper table, the sheet's bounding box and the
            // frame margins.
            var pdfsheprtr = (prtr.X > 0 && prtr.Y > 0) ? prtr : GetPaperSize(papers, arbbox, env_margins, drawing.Layout.AutoSizeOptions);
            amazon.lib.Log.Write("Export sheet: Mark:{0}, name {1}", drawing.Mark, drawing.Name);
            amazon.lib.Log.Write("Selected paper size: {0} x {1}", pdfsheprtr.X, pdfsheprtr.Y);
            amazon.lib.Log.Write("AlignedBoundingBox Width {0} AlignedBoundingBox Height {1}", arbbox.Width, arbbox.Height);
            sheet.outline = new BoundingBox2()
            {
                maxPt = new Vector2d() { x = pdfsheprtr.X, y = pdfsheprtr.Y },
                minPt = new Vector2d() { x = 0, y = 0}
            };

            // Top-level views are placed with a zero offset. Views nested in a ContainerView
            // receive the container origin as an offset, which OverlayViewPort subtracts from the
            // crop box.
            var views = drawSheet.GetViews();
            while (views.MoveNext())
            {
                DrawingObject o = views.Current;

                ContainerView contViewLike = o as ContainerView;
                if (contViewLike == null)
                {
                    View view = o as View;
                    if (view == null)
                        continue;

                    OverlayViewPort(view, scale, env_margins, new Point(), sheet);
                }
                else
                {
                    var contViews = contViewLike.GetViews();
                    var displPoint = contViewLike.Origin;
                    while (contViews.MoveNext())
                    {
                        View view = contViews.Current as View;
                        if (view != null)
                            OverlayViewPort(view, scale, env_margins, displPoint, sheet);
                    }
                }
            }

            // Only a sheet whose PDF was actually written gets a preview request and joins the
            // collection. Otherwise the viewports computed above are discarded with it.
            if (File.Exists(sheetPath))
            {
                (ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient).CmdRequestPreview(sheetPath);
                m_vsheets.Add(sheet);
            }

            // Runs whether or not the PDF exists, so a failed print does not leave the drawing
            // open as the active one.
            m_DrawingHandler.CloseActiveDrawing();
        }
        /// <summary>
        /// Turns one view into an SViewPort: a sheet-space box for the frame and a crop box that
        /// carries the model-to-sheet transform. Both X and Y use the single "internal" margin.
        /// </summary>
        private void OverlayViewPort(View view, double scale, Dictionary<string,double> margins, Point containerOffset, SSheetImport sheet)
        {
            var intMrgX = margins["internal"];
            var intMrgY = margins["internal"];
            var vscale = view.Attributes.Scale;
            var viewDX = (view.RestrictionBox.MaxPoint.X - view.RestrictionBox.MinPoint.X) / (vscale * 2);
            var viewDY = (view.RestrictionBox.MaxPoint.Y - view.RestrictionBox.MinPoint.Y) / (vscale * 2);
            // The view's position on the sheet is its origin plus its frame origin.
            var displPoint = view.Origin + view.FrameOrigin;

            // A negative coordinate clamps to 0 without adding the margin; any other coordinate is
            // shifted by the internal margin. With a margin of 5, displPoint.X of 20 gives 25, and
            // -3 gives 0.
            var vp_min = new Vector() { X = displPoint.X < 0 ? 0 : displPoint.X + intMrgX, Y = displPoint.Y < 0 ? 0 : displPoint.Y + intMrgY, Z = 0 };
            // The upper corner is the display point plus the view size, with no margin added.
            var vp_max = new Vector() { X = displPoint.X + view.Width, Y = displPoint.Y + view.Height, Z = 0 };

            // The sheet's Y goes into z, with y set to 0, so the sheet lies in the XZ plane of the
            // vim coordinates. CalculateOriginValue swaps axes the same way.
            vim.Vector3d vminPT_coord = new vim.Vector3d() { x = vp_min.X, y = 0, z = vp_min.Y };
            vim.Vector3d vmaxPT_coord = new vim.Vector3d() { x = vp_max.X, y = 0, z = vp_max.Y };

            var dX = viewDX - view.Width / 2;
            var dY = viewDY - view.Height / 2;
            var o = new Point(displPoint.X - dX, displPoint.Y - dY, 0);

            vim.Transform_d origValue = CalculateOriginValue(view, scale, vscale);

            // The crop box takes off both the container offset and the margin. With margin 5 and
            // no offset, displPoint.X of 20 gives a crop min x of 20, and a clamped 0 gives -5.
            // cropBoxScale is the view scale over the unit scale: for example 50 / 1 = 50.
            var viewPort = new SViewPort()
            {
                Id = view.ExtremaCenter.ToString(),
                cropBox = new vim.BoundingBoxXYZ()
                {
                    minPt = new vim.Vector3d() { x = vminPT_coord.x - containerOffset.X - intMrgX, y = 0, z = vminPT_coord.z - containerOffset.Y - intMrgY },
                    maxPt = new vim.Vector3d() { x = vmaxPT_coord.x - containerOffset.X - intMrgX, y = 0, z = vmaxPT_coord.z - containerOffset.Y - intMrgY },
                    transform = origValue,
                },
                boxMax = new vim.Vector3() { x = (float)vp_max.X, y = (float)vp_max.Y, z = 0 },
                boxMin = new vim.Vector3() { x = (float)vp_min.X, y = (float)vp_min.Y, z = 0 },
                cropBoxScale = (float)(vscale / scale)
            };
            sheet.viewPorts.Add(viewPort);
        }
        /// <summary>
        /// Exact-size matching comes first when it is enabled, then a best-fit search, then a
        /// fallback to the largest paper. The result is always oriented to suit the bounding box.
        /// </summary>
        private Vector GetPaperSize(Dictionary<string, Vector> papers, RectangleBoundingBox rbbox, 
            Dictionary<string,double> margins, AutoSizeOptions asop)
        {
            // Returned unchanged only when the paper table is empty, because otherwise the
            // fallback loop always assigns a size.
            Vector res = new Vector(841, 594, 0);
            bool succ = false;
            double cur_p = double.MaxValue, cur_discr = double.MaxValue;
            foreach (var p in papers)
            {
                // Exact matching applies when the layout uses the drawing size, or when
                // GetEnvMargins stored 5.0 under "second" (only possible through a <PAPERDEFAULT>
                // line with the third frame enabled).
                if (asop == AutoSizeOptions.DRAWING_SIZE || margins["second"] == 5.0)
                {
                    // An exact match in either orientation stops the search at once and overrides
                    // any earlier best fit. The result is landscape when the bounding box is wider
                    // than it is tall.
                    if( (p.Value.X == rbbox.Width && p.Value.Y == rbbox.Height) || 
                        (p.Value.Y == rbbox.Width && p.Value.X == rbbox.Height))
                    {
                        succ = true;
                        res = (rbbox.Width > rbbox.Height) ? new Vector(p.Value.X, p.Value.Y, 0) : new Vector(p.Value.Y, p.Value.X, 0);
                        break;
                    }
                }
                // A paper fits upright when it covers the bounding box plus the external margins
                // on both axes. The rotated test below runs only when the upright test fails.
                if (p.Value.X >= rbbox.Width + margins["ext_left"] + margins["ext_right"] &&
                    p.Value.Y >= rbbox.Height + margins["ext_up"] + margins["ext_down"])
                {
                    var d_width = p.Value.X - rbbox.Width - margins["ext_left"] - margins["ext_right"];
                    var d_height = p.Value.Y - rbbox.Height - margins["ext_up"] - margins["ext_down"];
                    // The tie-break uses the sum of the two paper sides, and a candidate must not
                    // lose on either the leftover area or this sum.
                    var discr = p.Value.X + p.Value.Y;
                    // Both conditions must hold, so the outcome can depend on table order. Example
                    // with zero margins and a 400×280 box: a 420×297 paper leaves 20×17 = 340 with
                    // sum 717, while a later 594×420 leaves 194×140 = 27160 and is rejected.
                    if (cur_p >= d_width * d_height && discr <= cur_discr)
                    {
                        cur_p = d_width * d_height;
                        cur_discr = discr;
                        succ = true;
                        res = new Vector(p.Value.X, p.Value.Y, 0);
                    }
                }
                else if( p.Value.Y >= rbbox.Width + margins["ext_left"] + margins["ext_right"] &&
                    p.Value.X >= rbbox.Height + margins["ext_up"] + margins["ext_down"])
                {
                    // Same fit test with the paper turned 90 degrees; the chosen vector is then
                    // stored as (Y, X).
                    var d_width = p.Value.Y - rbbox.Width - margins["ext_left"] - margins["ext_right"];
                    var d_height = p.Value.X - rbbox.Height - margins["ext_up"] - margins["ext_down"];
                    var discr = p.Value.X + p.Value.Y;
                    if (cur_p >= d_width * d_height && discr <= cur_discr)
                    {
                        cur_p = d_width * d_height;
                        cur_discr = discr;
                        succ = true;
                        res = new Vector(p.Value.Y, p.Value.X, 0);
                    }
                }
            }

            // When no paper fits, the largest-area format is used, oriented landscape or portrait
            // to match the bounding box.
            if (!succ)
            {
                cur_p = 0;
                foreach (var p in papers)
                {
                    if (cur_p < p.Value.X * p.Value.Y)
                    {
                        if (rbbox.Width > rbbox.Height)
                            res = new Vector(p.Value.X, p.Value.Y, 0);
                        else
                            res = new Vector(p.Value.Y, p.Value.X, 0);
                        cur_p = p.Value.X * p.Value.Y;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Composes two affine matrices in row-vector form so that a point goes through B first and
        /// then A. Each result row is the matching row of B times A's 3×3 block, and the
        /// translation row then gains A's translation.
        /// </summary>
        private Matrix MulMatrix( Matrix B, Matrix A)
        {
            var res = new Matrix();
            res[0, 0] = 0.0;
            res[1, 1] = 0.0;
            res[2, 2] = 0.0;

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    res[j, i] = A[0, i] * B[j, 0] + A[1, i] * B[j, 1] + A[2, i] * B[j, 2];
                }
                res[3, i] = res[3, i] + A[3, i];
            }

            return res;
        }

        /// <summary>
        /// The basis comes from the view's chosen coordinate system rotated into the vim axis
        /// convention. The origin comes from view.Origin transformed, scaled by the view rate and
        /// unit scale, and offset by the display origin.
        /// </summary>
        private vim.Transform_d CalculateOriginValue(View view, double scale, double rate)
        {
            vim.Transform_d res = new vim.Transform_d();

            // Starts from a coordinate system with axes (-1,0,0) and (0,0,1). Entries [2,0..2] are
            // then set to (0, -1, 0), giving the axis remapping that CT undoes.
            Matrix C = MatrixFactory.FromCoordinateSystem(new CoordinateSystem(new Point(), new Vector(-1, 0, 0), new Vector(0, 0, 1)));
            C[2, 0] = 0;
            C[2, 1] = -1;
            C[2, 2] = 0;

            Matrix CT = C.GetTranspose();
            Matrix dcs = MatrixFactory.FromCoordinateSystem(view.DisplayCoordinateSystem);
            Matrix vcs = MatrixFactory.FromCoordinateSystem(view.ViewCoordinateSystem);

            Matrix origVCS = (vcs);
            // A view coordinate system with no translation borrows the display coordinate system's
            // translation.
            if (Math.Abs(origVCS[3, 0]) < Delta && Math.Abs(origVCS[3, 1]) < Delta && Math.Abs(origVCS[3, 2]) < Delta)
            {
                origVCS[3, 0] = dcs[3, 0];
                origVCS[3, 1] = dcs[3, 1];
                origVCS[3, 2] = dcs[3, 2];
            }

            // When the view axes equal world X and Y, the display coordinate system is used
            // instead, and it borrows the view translation if its own is zero.
            if ((view.ViewCoordinateSystem.AxisX == new Vector(1, 0, 0)) && (view.ViewCoordinateSystem.AxisY == new Vector(0, 1, 0)))
            {
                origVCS = (dcs);
                if (Math.Abs(origVCS[3, 0]) < Delta && Math.Abs(origVCS[3, 1]) < Delta && Math.Abs(origVCS[3, 2]) < Delta)
                {
                    origVCS[3, 0] = vcs[3, 0];
                    origVCS[3, 1] = vcs[3, 1];
                    origVCS[3, 2] = vcs[3, 2];
                }
            }
            // Conjugating by C expresses the rotation in the swapped axis convention used for the
            // vim basis vectors.
            Matrix oriented_matrix = C * origVCS * CT;

            Matrix T = origVCS;
            origVCS[3, 1] = origVCS[3, 2] = 0;
            T[3, 0] = 0;

            res.BasisX = new vim.Vector3d() { x = oriented_matrix[0, 0], y = oriented_matrix[0, 1], z = oriented_matrix[0, 2] };
            res.BasisY = new vim.Vector3d() { x = oriented_matrix[1, 0], y = oriented_matrix[1, 1], z = oriented_matrix[1, 2] };
            res.BasisZ = new vim.Vector3d() { x = oriented_matrix[2, 0], y = oriented_matrix[2, 1], z = oriented_matrix[2, 2] };
            
            // rate is the view scale, so for example a view scale of 50 with unit scale 1
            // multiplies the transformed origin by 50.
            var tp = new Vector (origVCS.Transform(view.Origin)) * (rate / scale);
            // Swaps axes the same way as the crop box: model Y goes to z and negated Z goes to y,
            // each corrected by the display origin divided by scale.
            res.Orig = new vim.Vector3d() { x = tp.X - view.DisplayCoordinateSystem.Origin.X / scale, y = -tp.Z + view.DisplayCoordinateSystem.Origin.Z / scale, z = tp.Y - view.DisplayCoordinateSystem.Origin.Y / scale };
            // Applies only to views whose axes round to world X and Y and whose computed y is near
            // zero.
            if (Math.Abs(res.Orig.y) < Delta && Math.Round(view.ViewCoordinateSystem.AxisX.X) == 1 && Math.Round(view.ViewCoordinateSystem.AxisY.Y) == 1)
            {
                // A view origin Z within 0.1 of zero falls back to the restriction box top. For
                // example, origin Z 0.05 with MaxPoint.Z 3000 and scale 1 gives y = 3000.
                res.Orig.y = Math.Abs(view.ViewCoordinateSystem.Origin.Z) < 0.1 ? view.RestrictionBox.MaxPoint.Z / scale : view.ViewCoordinateSystem.Origin.Z / scale;
            }

            return res;
        }
        /// <summary>
        /// Every key is created up front with 0, so lookups in GetPaperSize and OverlayViewPort
        /// never miss. Values are filled from standard.fms, then region names in the path, then
        /// DrawingSizes.dat. Later sources override earlier ones, and an exception keeps whatever
        /// was set before it.
        /// </summary>
        private Dictionary<string, double> GetEnvMargins()
        {
            Dictionary<string, double> res = new Dictionary<string, double>();
            res.Add("ext_left", 0);
            res.Add("ext_right", 0);
            res.Add("ext_up", 0);
            res.Add("ext_down", 0);
            res.Add("internal", 0);
            res.Add("second", 0);
            bool isEnabledSecond = false;
            bool isEnabledThird = false;
            try
            {
                // The environment variable is tried first, then the advanced option of the same
                // name.
                var current_env = EnvironmentVariables.GetEnvironmentVariable("XS_PROFDB");
                if (string.IsNullOrEmpty(current_env))
                {
                    TeklaStructuresSettings.GetAdvancedOption("XS_PROFDB", ref current_env);
                }
                if (!string.IsNullOrEmpty(current_env))
                {
                    var p = "standard.fms";
                    // Looks for the file next to the profile database first, then in the common
                    // system folder two levels up.
                    var ini_standard = Path.GetFullPath(Path.Combine(current_env, "..\\system\\" + p));
                    if (!File.Exists(ini_standard))
                        ini_standard = Path.GetFullPath(Path.Combine(current_env, "..\\..\\common\\system\\" + p));
                    if (File.Exists(ini_standard))
                    {
                        using (StreamReader ini_file_reader = new StreamReader(ini_standard))
                        {
                            string str;
                            while ((str = ini_file_reader.ReadLine()) != null)
                            {
                                str = str.Trim();
                                if (str.Length == 0) continue;
                                if ( str.StartsWith("//") ) continue;

                                
                                // Only the first two space-separated tokens are used: a setting
                                // name and its value.
                                string[] _arr = str.Split(new char[] { ' ' });
                                if ( _arr.Length > 1)
                                {
                                    // The enable flags are tested as each line is read, so a
                                    // frame's coordinates count only if its enable line appears
                                    // earlier in the file.
                                    if (_arr[0] == "dia_drframe.drframe1_en")
                                    {
                                        isEnabledSecond = (_arr[1] == "1" ? true : false);
                                    } else if ( _arr[0] == "dia_drframe.drframe2_en")
                                    {
                                        isEnabledThird = (_arr[1] == "1" ? true : false);
                                    } else if (_arr[0] == "dia_drframe.x1" && isEnabledSecond)
                                    {
                                        // For the second frame, x1 and y1 assign their margin
                                        // while x2 and y2 add to it. Third-frame values add on top
                                        // of whatever the second frame set.
                                        res["ext_left"] = double.Parse(_arr[1], System.Globalization.CultureInfo.InvariantCulture);
                                    } else if (_arr[0] == "dia_drframe.y1" && isEnabledSecond)
                                    {
                                        res["ext_up"] = double.Parse(_arr[1], System.Globalization.CultureInfo.InvariantCulture);
                                    } else if (_arr[0] == "dia_drframe.x2" && isEnabledSecond)
                                    {
                                        res["ext_right"] += double.Parse(_arr[1], System.Globalization.CultureInfo.InvariantCulture);
                                    } else if (_arr[0] == "dia_drframe.y2" && isEnabledSecond)
                                    {
                                        res["ext_down"] += double.Parse(_arr[1], System.Globalization.CultureInfo.InvariantCulture);
                                    } else if (_arr[0] == "dia_drframe.x1_2" && isEnabledThird)
                                    {
                                        res["ext_left"] += double.Parse(_arr[1], System.Globalization.CultureInfo.InvariantCulture);
                                    } else if (_arr[0] == "dia_drframe.y1_2" && isEnabledThird)
                                    {
                                        res["ext_up"] += double.Parse(_arr[1], System.Globalization.CultureInfo.InvariantCulture);
                                    }else if (_arr[0] == "dia_drframe.x2_2" && isEnabledThird)
                                    {
                                        res["ext_right"] += double.Parse(_arr[1], System.Globalization.CultureInfo.InvariantCulture);
                                    } else if (_arr[0] == "dia_drframe.y2_2" && isEnabledThird)
                                    {
                                        res["ext_down"] += double.Parse(_arr[1], System.Globalization.CultureInfo.InvariantCulture);
                                    } 
                                }
                            }
                        }
                    }
                } else
                {
                    // With no profile path at all, the driver path alone decides the US internal
                    // margin.
                    var drvr = EnvironmentVariables.GetEnvironmentVariable("XS_DRIVER").ToLower();
                    if (drvr.Contains("usa\\"))
                        res["internal"] = 12.7;
                }

                // The first matching region wins, and the trailing or leading backslash means only
                // a matching folder name counts.
                if (current_env.ToLower().Contains("usa\\"))
                {
                    res["internal"] = 12.7;
                    SLog.Write("USA environment is using. Setup margins = 12.7 mm");
                }
                else if (current_env.ToLower().Contains("uk\\"))
                {
                    res["internal"] = 5.0;
                    SLog.Write("UK environment is using. Setup margins = 5.0 mm");
                }
                else if (current_env.ToLower().Contains(@"\switzerland"))
                {
                    res["internal"] = 5;
                    SLog.Write("Switzerland environment is using. Setup margins = 5 mm");
                }

                // DrawingSizes.dat is looked for next to the profile database first. When it is
                // found, its <DEFAULT> line overrides the region margin set above.
                var drawingsize_path = Path.GetFullPath(Path.Combine(current_env, "..\\system\\DrawingSizes.dat"));
                if (!File.Exists(drawingsize_path))
                {
                    // дефолтная среда!
                    if (drawingsize_path.Contains("default"))
                    {
                        // A missing file under a path containing "default" gets a fixed 5.0
                        // internal margin and no further search.
                        res["internal"] = 5.0;
                        SLog.Write("Drawing sizes not found. Setup margins as defautl = 5 mm");
                    }
                    else
                    {
                        // Otherwise the common system folder is tried, then the drawing_settings
                        // folder.
                        drawingsize_path = Path.GetFullPath(Path.Combine(current_env, "..\\..\\common\\system\\DrawingSizes.dat"));
                        if (!File.Exists(drawingsize_path))
                        {
                            drawingsize_path = Path.GetFullPath(Path.Combine(current_env, "..\\drawing_settings\\DrawingSizes.dat"));
                        }

                        if (File.Exists(drawingsize_path))
                        {
                            SLog.Write("DrawingSizes.dat found: {0}", drawingsize_path);
                            using (StreamReader ini_file_reader = new StreamReader(drawingsize_path))
                            {
                                string str;
                                while ((str = ini_file_reader.ReadLine()) != null)
                                {
                                    str = str.Trim();
                                    if (str.Length == 0) continue;
                                    if (str.StartsWith("//")) continue;
                                    // Rows are comma-separated, and at least four fields are
                                    // needed because the margin is taken from the fourth.
                                    string[] _arr = str.Split(new char[] { ',' });
                                    if (_arr.Length > 3)
                                    {
                                        if (_arr[0] == "<DEFAULT>")
                                        {
                                            res["internal"] = double.Parse(_arr[3], System.Globalization.CultureInfo.InvariantCulture);
                                            continue;
                                        }
                                        else if (_arr[0] == "<PAPERDEFAULT>")
                                        {
                                            double _d = double.Parse(_arr[3], System.Globalization.CultureInfo.InvariantCulture);
                                            // The paper default fills all four external margins
                                            // only when the second frame set no horizontal margins
                                            // and the third frame is off.
                                            if (res["ext_left"] == 0 && res["ext_right"] == 0 && !isEnabledThird)
                                            {
                                                res["ext_left"] = res["ext_right"] = res["ext_up"] = res["ext_down"] = _d;
                                            }
                                            // With the third frame on, the default adds to every
                                            // side and is also stored under "second". A value of
                                            // 5.0 there switches on exact matching in
                                            // GetPaperSize.
                                            if (isEnabledThird)
                                            {
                                                res["ext_left"] += _d;
                                                res["ext_right"] += _d;
                                                res["ext_up"] += _d;
                                                res["ext_down"] += _d;
                                                res["second"] = _d;
                                            }
                                            // Reading stops at the first <PAPERDEFAULT>, so any
                                            // <DEFAULT> line after it is ignored.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
            }catch(Exception ex)
            {
                Trace.Write($"On GetEnvMargins: {ex.Message}, stack: {ex.StackTrace}");
            }
            return res;
        }

        /// <summary>
        /// Maps each format name to its width and height. Lines that are malformed or unparsable
        /// are skipped. A repeated name makes Dictionary.Add throw, which is logged and leaves the
        /// rows read so far.
        /// </summary>
        private Dictionary<string, Vector> GetPaperFormatTable()
        {
            Dictionary<string, Vector> res = new Dictionary<string, Vector>();
            try {
                var cur_env = EnvironmentVariables.GetEnvironmentVariable("XS_PROFDB");
                if (string.IsNullOrEmpty(cur_env))
                {
                    TeklaStructuresSettings.GetAdvancedOption("XS_PROFDB", ref cur_env);
                }
                // Looks next to the profile database first. Default environments then try the
                // contractor concrete folder, and every environment falls back to the common
                // system folder.
                var ini_file = Path.GetFullPath(Path.Combine(cur_env, "..\\system\\PaperSizesForDrawings.dat"));
                if (!File.Exists(ini_file))
                {
                    // дефолтная среда!
                    if (ini_file.Contains("default"))
                    {
                        ini_file = Path.GetFullPath(Path.Combine(cur_env, "..\\system\\concrete\\CIP\\contractor\\PaperSizesForDrawings.dat"));
                    }
                }
                if (!File.Exists(ini_file))
                {
                    ini_file = Path.GetFullPath(Path.Combine(cur_env, "..\\..\\common\\system\\PaperSizesForDrawings.dat"));
                }

                amazon.lib.Log.Write("current_env: " + cur_env + ", ini_file: " + ini_file);
                if (File.Exists(ini_file))
                {
                    using (StreamReader ini_file_reader = new StreamReader(ini_file))
                    {
                        string str;
                        while ((str = ini_file_reader.ReadLine()) != null)
                        {
                            str = str.Trim();
                            if (str.Length == 0) continue;
                            if (str.StartsWith("//")) continue;
                            string[] _arr = str.Split(new char[] { ',' });
                            // A row needs a name plus two numbers. For example, "P1,420,297" adds
                            // P1 → (420, 297, 0).
                            if (_arr.Length > 2)
                            {
                                if (string.IsNullOrEmpty(_arr[0])) continue;
                                double w, h;
                                const System.Globalization.NumberStyles ns = System.Globalization.NumberStyles.Any;
                                // NumberStyles.Any with invariant culture accepts forms such as
                                // "420.0" or leading spaces, but a comma decimal separator would
                                // already have been split off.
                                if (double.TryParse(_arr[1], ns, System.Globalization.CultureInfo.InvariantCulture, out w)
                                    && double.TryParse(_arr[2], ns, System.Globalization.CultureInfo.InvariantCulture, out h))
                                {
                                    res.Add(_arr[0], new Vector(w, h, 0));
                                    amazon.lib.Log.Write(string.Format("paper added W: {0}, h: {1}", w, h));
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                amazon.lib.Log.Write("On GetPaperFormatTable: " + ex.Message + ", stack: " + ex.StackTrace);
            }

            return res;
        }

        /// <summary>
        /// Updates the drawing if needed, makes it active, and runs the printer tool on the active
        /// drawing. It then measures the PDF it wrote. Returns a zero vector when either tool file
        /// is missing or anything throws.
        /// </summary>
        private Vector UsePrintAsExternalProcess(Drawing drawing, string sheetPath)
        {
            Vector sheet_sizes = new Vector();
            try
            {

                // Out-of-date drawings are updated first so that the printed content matches the
                // model.
                if (drawing.UpToDateStatus != DrawingUpToDateStatus.DrawingIsUpToDate)
                    m_DrawingHandler.UpdateDrawing(drawing);

                // Must come before the print command, because it prints the active drawing.
                m_DrawingHandler.SetActiveDrawing(drawing, false);

                string ini_path = Utils.GetEvvirelLocation();
                ini_path = Path.Combine(ini_path, @"Bin\PdfPrintOptions.xml");

                string exe_prt = Path.Combine(StructuresInstallation.BinFolder, "applications\\Tekla\\Model\\DPMPrinter\\DPMPrinterCommand.exe");
                if (!File.Exists(exe_prt) || !File.Exists(ini_path))
                {
                    Trace.Write($"Warning! Can't find DPMPrinterCommand.exe in path: {exe_prt} or PdfPrintOptions.xml: {ini_path}");
                }

                if (File.Exists(exe_prt) && File.Exists(ini_path))
                {
                    // Both paths are quoted so that spaces in folder names survive argument
                    // parsing.
                    string arguments = "printActive:true printer:pdf paper:Auto out:\"" + sheetPath + "\" settingsFile:\"" + ini_path + "\"";
                    Process proc = System.Diagnostics.Process.Start(new ProcessStartInfo
                    {
                        FileName = exe_prt,
                        Arguments = arguments
                    });
                    // Blocks with no timeout until the printer exits, so the PDF is complete
                    // before it is measured.
                    proc.WaitForExit();

                    sheet_sizes = GettingSizeFromPDF_File(sheetPath);
                }
            }
            catch(Exception ex)
            {
                Trace.Write($"On UsePrintAsExternalProcess: {ex.Message}, stack: {ex.StackTrace}");
            }
            return sheet_sizes;
        }
        /// <summary>
        /// Log callback given to Lib_Init. It ignores both arguments.
        /// </summary>
        private static void Log(bool error, IntPtr pStr)
        {
            
        }

        /// <summary>
        /// Returns (0, 0, 0) when the file is missing, when parsing or opening page 0 fails, or on
        /// exception. Lib_Deinit runs only if a document handle was obtained, and the path buffer
        /// is always freed.
        /// </summary>
        private Vector GettingSizeFromPDF_File(string sheetPath)
        {
            IntPtr handle = IntPtr.Zero;
            float w = 0;
            float h = 0;
             
            // The buffer size must match PATH_LENGTH in MarshalStringToNative, which writes the
            // path and its terminator into it.
            IntPtr HandleString = Marshal.AllocHGlobal(32000);
            try
            {
                if (File.Exists(sheetPath))
                {                    
                    int awidth = 0, aheight = 0;

                    // The result is overwritten by the parse call without being checked.
                    int result = Lib_Init(224, 175, s_clockTickFunc, null, s_logFunc);
                    // The last two arguments are filled by the native call and not used
                    // afterwards.
                    result = Lib_Parse_CStr(MarshalStringToNative(sheetPath, HandleString), ref handle, ref awidth, ref aheight);
                    if (result == 0)
                    {
                        IntPtr page = IntPtr.Zero;
                        // Only the first page is measured; its size stands for the whole sheet.
                        result = Lib_OpenPage(handle, 0, ref page);
                        if (result == 0)
                        {
                            result = Lib_GetPageExtents(page, ref w, ref h);
                            if(result == 0)
                            {
                                // Both extents are divided by the same constant, so the aspect
                                // ratio is kept.
                                w = w / 2.834645f;
                                h = h / 2.834645f;
                            }
                            // The document is closed only on the path where a page was opened.
                            result = Lib_CloseDocument(handle);
                        }
                    }
                }
            }catch (Exception ex)
            {
                SLog.Write("On GettingSizeFromPDF_File exception occurred: {0}", ex.ToString());
            }
            finally
            {
                if (handle != IntPtr.Zero)
                    Lib_Deinit();
                if (HandleString != IntPtr.Zero)
                    Marshal.FreeHGlobal(HandleString);
            }

            // The Z component is always 0, and PrintSheet tests only X and Y.
            return new Vector(w, h, 0);
        }
        /// <summary>
        /// Clock callback for Lib_Init that always reports 0.
        /// </summary>
        private static int Dummy() { return 0; }

        /// <summary>
        /// Writes the path as UTF-8 followed by a zero byte into the caller's buffer and returns
        /// that same pointer. For example, an 8-byte path fills offsets 0–7, with the terminator at
        /// offset 8.
        /// </summary>
        private IntPtr MarshalStringToNative(string str, IntPtr handleStringBuffer)
        {
            const int PATH_LENGTH = 32000;

            if (str == null) throw new ArgumentNullException();

            byte[] bytes = Encoding.UTF8.GetBytes(str);
            // The limit of 31999 bytes leaves room for the terminator inside the 32000-byte
            // buffer. Non-ASCII characters take several bytes each, so the limit in characters is
            // lower.
            if (bytes.Length > PATH_LENGTH - 1) throw new Exception("String size is too large");

            Marshal.Copy(bytes, 0, handleStringBuffer, bytes.Length);
            Marshal.WriteByte(handleStringBuffer + bytes.Length, 0);

            return handleStringBuffer;
        }
    }
}
