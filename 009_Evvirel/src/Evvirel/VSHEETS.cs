/*
 * Turns a JSON list of sheets into SSheetImport records with viewports and adds them to a VSHEETS
 * collection. Each sheet's page size is read from its PDF through a native renderer library or,
 * for binding-only sheets, picked from a fixed table. AddSheets deserializes the JSON, reads the
 * unit scale once, and calls AddSheet for each sheet. AddSheet sets the inherited
 * IsSheetBindingOnly flag from each sheet and then chooses between GetPdfSize and GuessPageSize.
 * GetPdfSize runs the native calls in order: set the DLL folder, initialize, parse, open page 0,
 * read extents, close and deinitialize, using a buffer it allocates, fills through
 * MarshalStringToNative and frees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using SharedGui.Cads;

using vim;
using vimexp;
using System.Runtime.InteropServices;
using System.Text;
using DorviLin;
using System.Text.Json;

namespace Evvirel
{
    class VSHEETS : ralveto.PlansExporter
    {
        /// <summary>
        /// Entry points in PDFRenderPlugin.dll. GetPdfSize treats a zero return as success, and the
        /// DLL is found through the folder set by SetDllDirectory before the first call.
        /// </summary>
        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_Init")]
        static extern int Lib_Init(int previewWidth, int previewHeight, GetClockTickDelegate unused, ConvertRTLDelegate unused2, LogFuncDelegate logFunc);
        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_OpenPage")]
        static extern int Lib_OpenPage(IntPtr handle, int pageNumber, ref IntPtr pageHandle);
        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_CloseDocument")]
        static extern int Lib_CloseDocument(IntPtr handle);
        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_Parse_CStr")]
        static extern int Lib_Parse_CStr(IntPtr pathStrHandle, ref IntPtr handle, ref Int32 pagesCount, ref Int32 test);
        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_GetPageExtents")]
        static extern int Lib_GetPageExtents(IntPtr pageHandle, ref float width, ref float height);
        [DllImport("PDFRenderPlugin.dll", EntryPoint = "Lib_Deinit")]
        static extern int Lib_Deinit();

        /// <summary>
        /// Changes the process-wide DLL search folder, so PDFRenderPlugin.dll resolves from the
        /// install's Service folder.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetDllDirectory(
            string lpPathName
        );

        const string PDFRenderPlugin = "PDFRenderPlugin.dll";
        delegate void LogFuncDelegate(bool error, IntPtr pStr);
        /// <summary>
        /// The callbacks given to Lib_Init are held in static fields, which keeps the delegates
        /// reachable by the garbage collector while native code may still call them.
        /// </summary>
        static readonly LogFuncDelegate logFuncDelegate = Log;
        static readonly GetClockTickDelegate clockTickDelegate = Dummy;

        /// <summary>
        /// Candidate page sizes for binding-only sheets; in every entry x is at least y.
        /// GuessPageSize uses them in place of the millimetre sizes that GetPdfSize returns, and
        /// the last entry is the fallback when nothing fits.
        /// </summary>
        private List<Vector2> page_sizes = new List<Vector2>() {
            new Vector2(){x = 279.4f,  y = 215.9f},
            new Vector2(){x = 431.8f,  y = 279.4f},
            new Vector2(){x = 558.8f,  y = 431.8f},
            new Vector2(){x = 863.6f,  y = 558.8f},
            new Vector2(){x = 1117.6f, y = 863.6f},
            new Vector2(){x = 1016,    y = 711.2f},
            new Vector2(){x = 304.8f,  y = 229},
            new Vector2(){x = 457.2f,  y = 304.8f},
            new Vector2(){x = 609.6f,  y = 457.2f},
            new Vector2(){x = 914.4f,  y = 609.6f},
            new Vector2(){x = 1219.2f, y = 914.4f},
            new Vector2(){x = 1066.8f, y = 762},
            new Vector2(){x = 210,     y = 148},
            new Vector2(){x = 297,     y = 210},
            new Vector2(){x = 420,     y = 297},
            new Vector2(){x = 594,     y = 420},
            new Vector2(){x = 841,     y = 594},
            new Vector2(){x = 1189,    y = 841}
        };

        public VSHEETS(vimexp.Project vibProject) : base(vibProject)
        {

        }


        public override string SheetCategoryName { get { return "Sheet"; } }
        public override string SheetExt { get { return ".pdf"; } protected set {} }

        /// <summary>
        /// Reads the unit scale once and applies it to every sheet, in JSON order. A failure in one
        /// sheet is caught inside AddSheet, so the other sheets are still added. A null SHEETS list
        /// throws here.
        /// </summary>
        public void AddSheets(string jString, VSHEETS vsheets, ulong sceneId, Export export)
        {
            VectorworksUnitInfo unitInfo = new VectorworksUnitInfo();
            double unitScale = unitInfo.Scale;

            var sheetObj = JsonSerializer.Deserialize<JSheetsSerial>(jString);
            foreach (var json_sheet in sheetObj.SHEETS)
            {
                AddSheet(json_sheet, vsheets, sceneId, export, unitScale);
            }
        }

        /// <summary>
        /// Returns the smallest-area entry that holds the sheet in either orientation. Ties keep
        /// the earlier entry because the comparison is strict, and the last entry is returned when
        /// nothing fits. For a 300 by 200 sheet, 304.8 by 229 fits with area 69,799.2, the least of
        /// all fitting entries, so it is chosen. The starting min_surr is larger than every area in
        /// the table.
        /// </summary>
        private Vector2 GuessPageSize(float sheet_width, float sheet_height)
        {
            Vector2 sheet_size = page_sizes.Last();
            double min_surr = 99999999.00;

            foreach (var page_size in page_sizes)
            {
                if ((((page_size.x >= sheet_width) && (page_size.y >= sheet_height)) ||
                        ((page_size.y >= sheet_width) && (page_size.x >= sheet_height))))
                {
                    if ((page_size.x * page_size.y) < min_surr)
                    {
                        min_surr = page_size.x * page_size.y;
                        sheet_size = page_size;
                    }
                }
            }
            return sheet_size;
        }

        /// <summary>
        /// Adds the sheet to vsheets only if every step succeeds. Any exception, such as a MATRIX
        /// with fewer than nine values, drops the whole sheet and is logged. IsSheetBindingOnly is
        /// set on this instance rather than on vsheets, and each call overwrites it.
        /// </summary>
        public void AddSheet(JSheetSerial jSheet, VSHEETS vsheets, ulong sceneId, Export export, double unitScale)
        {
            IsSheetBindingOnly = jSheet.IsSheetBindingOnly;
            try
            {
                // The numeric id is the hash of the ID string, and the guid is the string itself.
                // TempFilePath keeps only the file name from PATH and places it in the project's
                // sheet folder, where GetPdfSize and the preview request look for it.
                SSheetImport sheet = new vim.SSheetImport()
                {
                    name = jSheet.NAME
                    , number = jSheet.NUMBER
                    , id = jSheet.ID.GetHashCode()
                    , guid = jSheet.ID
                    , desc = new ObjectDescripData()
                    {
                        descriptions = new List<EntryStringString>(0)
                    }
                    , viewPorts = new List<SViewPort>(1)
                    , cad_creator = 22
                    , sceneBindUniqueId = sceneId
                    , TempFilePath = Path.Combine( ((ralveto.Project)(export.project)).GetSheetFolderPath(), Path.GetFileName(jSheet.PATH) )

                };

                BindingData eb = Export.CurrentScenePart.BindData;

                sheet.SetBindingData(eb);

                float sheetWidth = (float)jSheet.WIDTH;
                float sheetHeight = (float)jSheet.HEIGTH;

                // Binding-only sheets skip the PDF and take a size from the table. Otherwise the
                // size comes from the PDF, and it is (0, 0) when the file is missing or
                // unreadable, which leaves the outline empty.
                Vector2 pdfSize = IsSheetBindingOnly == false ? GetPdfSize(sheet.TempFilePath) : GuessPageSize( sheetWidth,  sheetHeight);
                sheet.outline = new BoundingBox2() { maxPt = new Vector2d() { x = pdfSize.x, y = pdfSize.y }, minPt = new Vector2d() { x = 0, y = 0 } };

                // Page coordinates map to x and z of the crop box, with y left at 0. Both branches
                // shift the viewport box by half the difference between page size and sheet size,
                // which centres the sheet on the page.
                foreach (JPortSerial port in jSheet.PORTS)
                {
                    if (port.ISPLAN2D )
                    {
                        amazon.lib.Log.Write("It is Plan2D's port");
                        Vector3d minPt = new Vector3d() { x = 0d, y = 0d, z = 0d }; ;
                        Vector3d maxPt = new Vector3d() { x = pdfSize.x, y = 0d, z = pdfSize.y };

                        Transform_d transform = Transform_d.CreateIdentity();

                        // For Plan2D ports the crop box always spans the full page, and only the
                        // origin moves. Left and bottom are negated, elevation becomes y, and the
                        // whole vector is divided by the unit scale.
                        transform.Orig = new Vector3d(){ x = -port.PLEFT ,y  =  port.ELEVATION  , z = -port.PBOTTOM  };
                        transform.Orig /= unitScale;

                        var cropBox = new vim.BoundingBoxXYZ
                                            {
                                                minPt = default(Vector3d),
                                                maxPt = maxPt - minPt,
                                                transform = transform
                                            };

                        // Example: a 304.8 by 229 page holding a 300 by 200 sheet gives shifts of
                        // 2.4 and 14.5, which are added to both box corners.
                        var rightBottom = (pdfSize.x - sheetWidth) / 2;
                        var topLeft = (pdfSize.y - sheetHeight) / 2;

                        var boxMax = new Vector3() {x = (float)maxPt.x + rightBottom , y = (float)maxPt.z + topLeft, z = 0f };
                        var boxMin = new Vector3() { x = (float)minPt.x + rightBottom, y = (float)minPt.z + topLeft, z = 0f };

                        // The port scale is divided by the same unit scale as the origin.
                        var cropBoxScale = (float)(port.PSCALE / unitScale);

                        var viewPort = new SViewPort
                        {                            
                            Id = port.PNAME,
                            cropBox = cropBox,
                            boxMax = boxMax,
                            boxMin = boxMin,
                            cropBoxScale =  cropBoxScale,
                        };

                        sheet.viewPorts.Add(viewPort);
                    }
                    else
                    {
                        // The box size comes from the port's own extents. A port with left 10,
                        // right 110, bottom 20, top 70 and minimum point (5, 5) spans x from 5 to
                        // 105 and z from 5 to 55.
                        Vector3d minPt = new Vector3d() { x = port.MIN_PTX, y = 0d, z = port.MIN_PTY };
                        Vector3d maxPt = new Vector3d() { x = minPt.x + (port.PRIGHT - port.PLEFT), y = 0d, z = minPt.z + (port.PTOP - port.PBOTTOM) };

                        // MATRIX is read as three consecutive triples, so it needs at least nine
                        // values.
                        Vector3d axisX = new Vector3d() { x = port.MATRIX[0], y = port.MATRIX[1], z = port.MATRIX[2] };
                        Vector3d axisY = new Vector3d() { x = port.MATRIX[3], y = port.MATRIX[4], z = port.MATRIX[5] };
                        Vector3d axisZ = new Vector3d() { x = port.MATRIX[6], y = port.MATRIX[7], z = port.MATRIX[8] };

                        Transform_d transform = Transform_d.CreateIdentity();
                        // Each basis vector is assembled from matching components of the three
                        // axes, exchanging y and z and negating some terms, the same remapping the
                        // origin below uses.
                        transform.BasisX = new Vector3d(axisX.x, axisZ.x, axisY.x);
                        transform.BasisY = new Vector3d(-axisX.z, axisZ.z, -axisY.z);
                        transform.BasisZ = new Vector3d(axisX.y, -axisZ.y, axisY.y);




                        var cropBox = new vim.BoundingBoxXYZ
                        {
                            minPt = default(Vector3d),
                            maxPt = maxPt - minPt,
                            transform = transform
                        };

                        // The origin is the port's left-bottom point with x and y negated and y
                        // and z exchanged. Elevation is added before the division, so it is scaled
                        // by the unit scale as well.
                        Vector3d offset = new Vector3d() { x = -(double)port.LEFTBOTTOM_X, y = (double)port.LEFTBOTTOM_Z, z = -(double)port.LEFTBOTTOM_Y };
                        offset.y += port.ELEVATION;
                        offset /= unitScale;

                        cropBox.transform.Orig = offset;
                        var cropBoxScale = (float)(port.PSCALE / unitScale);

                        var rightBottom = (pdfSize.x - sheetWidth) / 2;
                        var topLeft = (pdfSize.y - sheetHeight) / 2;
                        
                        var viewPort = new SViewPort
                        {
                            Id = port.PNAME,
                            cropBox = cropBox,
                            boxMax = new Vector3() {x = (float)maxPt.x + rightBottom , y = (float)maxPt.z + topLeft, z = 0f },
                            boxMin = new Vector3() { x = (float)minPt.x + rightBottom, y = (float)minPt.z + topLeft, z = 0f },
                            cropBoxScale = (float)(cropBoxScale)
                        };

                        sheet.viewPorts.Add(viewPort);
                    }
                }

                (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)?.CmdRequestPreview(sheet.TempFilePath);

                // Reached only when every port and the preview request above succeeded. The
                // request is skipped without error when appMaster is not an AppCadMasterClient.
                vsheets.Add(sheet);
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write("On AddSheet exception occurred: {0}", ex);
            }
        }



        /// <summary>
        /// Native log callback that discards every message.
        /// </summary>
        static void Log(bool error, IntPtr pStr)
        {
        }

        /// <summary>
        /// Returns the first page's size in millimetres. The result is (0, 0) when the file is
        /// missing, parsing or opening page 0 fails, or an exception occurs. Extents arrive in
        /// points and are divided by 72/25.4, so a width of 612 points becomes 215.9.
        /// </summary>
        static Vector2 GetPdfSize(string sheetPath)
        {
            Vector2 sheetSize = new Vector2();
            IntPtr DocHandle = IntPtr.Zero;
            float width = 0, height = 0;
            // The 32000-byte buffer matches the limit in MarshalStringToNative and is freed in
            // finally.
            IntPtr pStr = Marshal.AllocHGlobal(32000);

            try
            {
                if (File.Exists(sheetPath))
                {
                    // Must run before the first native call, because the DLL is loaded from this
                    // folder when a P/Invoke entry point is first resolved.
                    SetDllDirectory(Path.Combine(Utils.GetEvvirelLocation(), $"Service\\"));

                    int pagesCount = 0, test = 0;

                    // Passes a preview size of 224 by 175, the clock stub, no ConvertRTL callback
                    // and the discarding log callback.
                    Lib_Init(224, 175, clockTickDelegate, null, logFuncDelegate);
                    int retVal = Lib_Parse_CStr(MarshalStringToNative(sheetPath, pStr), ref DocHandle, ref pagesCount, ref test);

                    if (retVal == 0)
                    {
                        IntPtr pageHandle = IntPtr.Zero;
                        if (Lib_OpenPage(DocHandle, 0, ref pageHandle) == 0)
                        {
                            if (Lib_GetPageExtents(pageHandle, ref width, ref height) == 0)
                            {
                                width /= 72 / 25.4f;
                                height /= 72 / 25.4f;

                            }

                            Lib_CloseDocument(DocHandle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SLog.Write("PDFRenderPlugin path as : {0}", PDFRenderPlugin);
                SLog.Write("On GettingSizeFromPDF_File exception occurred: {0}", ex.ToString());
            }
            finally
            {
                // Deinitialization runs only when parsing produced a document handle.
                if (DocHandle != IntPtr.Zero)
                    Lib_Deinit();
                if (pStr != IntPtr.Zero)
                    Marshal.FreeHGlobal(pStr);
            }

            sheetSize.x = width;
            sheetSize.y = height;

            return sheetSize;
        }

        /// <summary>
        /// Clock-tick callback for Lib_Init that always reports 0.
        /// </summary>
        static int Dummy()
        {
            return 0;
        }

        delegate int ConvertRTLDelegate(
          IntPtr pSrcBytes,
          [In, Out] ref int dataBytesLen);
        delegate int GetClockTickDelegate();

        /// <summary>
        /// Writes str as UTF-8 followed by a zero byte into the caller's buffer and returns the
        /// same pointer. At most 31,999 bytes are accepted, so the terminator fits in 32,000; a
        /// 9-byte path fills bytes 0 to 8 and puts 0 at byte 9. The limit counts bytes rather than
        /// characters, so non-ASCII text reaches it sooner.
        /// </summary>
        static IntPtr MarshalStringToNative(string str, IntPtr handleStringBuffer)
        {
            int maxBufferSize = 32000;

            if (str == null)
                throw new ArgumentNullException();

            byte[] buf = Encoding.UTF8.GetBytes(str);
            if (buf.Length > maxBufferSize - 1)
                throw new Exception("String size is too large");

            Marshal.Copy(buf, 0, handleStringBuffer, buf.Length);
            Marshal.WriteByte(handleStringBuffer + buf.Length, 0); // trailing \0

            return handleStringBuffer;
        }
    }

}
