/*
 * Exports chosen sheets of Inventor drawings as PDF files and registers each one as a sheet record
 * with a page outline and viewports. Export gathers sheet identifiers, splits each into a drawing
 * file and a sheet name, and calls ExportSingleSheet. That method opens the drawing, finds the
 * sheet by display name, prints that single page through the translator add-in and adds the record
 * to the sheet collection. ExportSheetProperies and CalculateTransformForViewport turn each
 * non-isometric drawing view into a viewport, with a crop box in sheet units and a transform built
 * from the view's matrices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SharedGui.Cads.Sheets.Components;
using amazon.lib;
using vimexp;
using vim;
using ralveto;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;

namespace Evvirel
{
    class SheetsInv
    {
        private Inventor.ApplicationAddInSite m_appSite;

        /// <summary>
        /// The sheet collection set by each Export call. ExportSingleSheet asks it for output paths
        /// and adds finished sheets to it.
        /// </summary>
        private VSHEETS m_vsheets;
        private ProgressBar m_pb;
        /// <summary>
        /// Provides the unit scale and the up axis used when building viewport scales and
        /// transforms.
        /// </summary>
        private InventorUnitAndCsInfo _unitInfo;

        public SheetsInv(Inventor.ApplicationAddInSite appSite, ProgressBar progressBar)
        {
            m_appSite = appSite;
            m_pb = progressBar;
            _unitInfo = InventorUnitAndCsInfo.Create(appSite);
        }

        /// <summary>
        /// Returns an empty root container, so the all_sheets option adds nothing to the list.
        /// </summary>
        public SheetContainer GetListOfSheets()
        {
            SheetContainer sheet_list = new SheetContainer("Root");
            return sheet_list;
        }

        public void Export(vim.ExportParams exportParams, VSHEETS _vsheets)
        {
            bool isModelOnly = exportParams.model3d;
            // A model-only export starts the bar at 80. Maximum is then set to the start value
            // plus one per sheet; for example, model-only with 3 sheets gives Value 80 and Maximum
            // 83.
            m_pb.Value = isModelOnly ? 80 : 0;

            List<string> _sheet_pathes = new List<string>();
            m_vsheets = _vsheets;
            
            if (exportParams.all_sheets) {
                foreach (var sh in GetListOfSheets().Sheets) {
                    _sheet_pathes.Add(sh.guid);
                }
            }
            // Duplicates are dropped, so a sheet named twice is printed once.
            foreach (var sheet in exportParams.string_sheets) {
                if (!_sheet_pathes.Contains(sheet)) {
                    _sheet_pathes.Add(sheet);
                }
            }

            m_pb.Maximum = m_pb.Value + _sheet_pathes.Count;
            m_pb.Begin("Start export of sheets");
            foreach (var sheetPath in _sheet_pathes) {
                // Two forms are accepted: file|sheet, or file:SHEETNAME:sheet. Anything else is
                // skipped silently, including a string with more than one pipe that lacks the
                // marker. For example, A.idw|Sheet:1 gives file A.idw and sheet Sheet:1.
                var parts = sheetPath.Split('|');
                if (parts.Length == 2) {
                    ExportSingleSheet(parts[0], parts[1]);
                }     
                else if (sheetPath.Contains(":SHEETNAME:"))
                {
                    var index = sheetPath.IndexOf(":SHEETNAME:", StringComparison.Ordinal);
                    var filename = sheetPath.Substring(0, index);
                    // The sheet name is everything after the first marker.
                    var sheetName = sheetPath.Substring(index + ":SHEETNAME:".Length);
                    // Existence is checked on the file name as given, before ExportSingleSheet
                    // joins it to the active document's folder.
                    if (System.IO.File.Exists(filename))
                    {
                        ExportSingleSheet(filename, sheetName);
                    }
                }
            }
        }

        private void ExportSingleSheet(string file_name, string sheet_name)
        {
            Log.Write("Printing file: {0}, sheet: {1} ", file_name, sheet_name);
            // Relative file names are resolved against the folder of the document that is active
            // when this call starts.
            var path = Path.GetDirectoryName(((Inventor.Document)m_appSite.Application.ActiveDocument).FullFileName);
            Inventor.DrawingDocument draw_doc = null;
            bool wasOpen = false;
            try {
                // Path.Combine returns file_name unchanged when it is already rooted, so absolute
                // names keep their own folder.
                file_name = Path.Combine(path, file_name);
                // Records whether the drawing was already open, so that the finally block closes
                // only drawings opened by this call.
                foreach (Inventor.Document openDoc in m_appSite.Application.Documents) {
                    if (string.Equals(openDoc.FullFileName, file_name, StringComparison.OrdinalIgnoreCase)) {
                        wasOpen = true;
                        break;
                    }
                }
                // The document is opened with visible set to false. The as-cast yields null when
                // the opened document is not a drawing.
                draw_doc = m_appSite.Application.Documents.Open(file_name, false) as Inventor.DrawingDocument;
                // If the item is not a translator add-in, the cast gives null and no sheet is
                // printed.
                var pdfAdn = m_appSite.Application.ApplicationAddIns.ItemById["{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}"] as Inventor.TranslatorAddIn;  // PDF addin
                if (pdfAdn != null) {
                    // A file-browse context, an option map and a data medium are created once and
                    // reused for the matching sheet.
                    Inventor.TranslationContext ctx = m_appSite.Application.TransientObjects.CreateTranslationContext();
                    ctx.Type = Inventor.IOMechanismEnum.kFileBrowseIOMechanism;
                    Inventor.NameValueMap opt = m_appSite.Application.TransientObjects.CreateNameValueMap();
                    Inventor.DataMedium med = m_appSite.Application.TransientObjects.CreateDataMedium();

                    if (pdfAdn.get_HasSaveCopyAsOptions(draw_doc, ctx, opt)) {
                        // Sheets are indexed from 1. Each sheet's reference key is read before the
                        // name test, but only the first sheet whose display name equals sheet_name
                        // is handled, after which the loop breaks.
                        for (int i = 1; i <= draw_doc.Sheets.Count; i++) {
                            Inventor.Sheet s = draw_doc.Sheets[i];
                            byte[] key = new byte[16];
                            s.GetReferenceKey(ref key, 0);
                            // The key is turned into a string through the active document's key
                            // manager, and that string becomes the sheet record's guid.
                            var x = ((Inventor.Document)m_appSite.Application.ActiveDocument).ReferenceKeyManager;
                            var guid = x.KeyToString(ref key);

                            if (s._DisplayName == sheet_name) {
                                m_pb.PerformStep($"Export sheet: {s._DisplayName}");

                                var validName = $"{s._DisplayName}";
                                // id is the display name's hash code, number is the sheet index as
                                // text, and name is the display name after GetValidFileName
                                // adjusts it by ref.
                                var vSheet = new SSheetImport()
                                {
                                    name = ralveto.Utils.GetValidFileName(ref validName),
                                    number = i.ToString(),
                                    id = s._DisplayName.GetHashCode(),
                                    guid = guid,
                                    desc = new ObjectDescripData(){descriptions = new List<EntryStringString>(0)},
                                    viewPorts = new List<SViewPort>(1),
                                    OwningFilename = Path.GetFileName(file_name),
                                };
                                vSheet.desc.descriptions.Add(
                                    new EntryStringString() { key = "SOURCE_FILE", value = file_name }
                                );
                                vSheet.SetBindingData(Evvirel.Export.GetScene().BindData);

                                // The sheet collection decides the output path, and the PDF is
                                // written there.
                                var imagePath = m_vsheets.MakeSheetFilePath(vSheet);
                                ExportSheetProperies(s, vSheet);

                                // Setting both the begin and end sheet to i limits printing to
                                // this one sheet; for example, the third sheet gives the range 3
                                // to 3.
                                opt.set_Value("Sheet_Range", Inventor.PrintRangeEnum.kPrintSheetRange);
                                opt.set_Value("Custom_Begin_Sheet", i);
                                opt.set_Value("Custom_End_Sheet", i);
                                med.FileName = imagePath;
                                pdfAdn.SaveCopyAs(draw_doc, ctx, opt, med);

                                // If no file appeared, the sheet is neither previewed nor added to
                                // the collection. The loop still ends, because the name already
                                // matched.
                                if (!File.Exists(imagePath)) {
                                    break;
                                }
                                Log.Write(@"Printing success...");
                                ((DorviLin.AppCadMasterClient)DorviLin.ServiceClient.Singleton.appMaster).CmdRequestPreview(imagePath);
                                m_vsheets.Add(vSheet);
                                break;
                            }
                        }
                    }
                }
                return;
            }
            catch (Exception ex) {
                // Any failure is logged and the sheet is not added. The finally block still runs.
                Log.Write("During ExportSingleSheet exception occurred: ", ex.ToString());
            }
            finally {
                // Closes a drawing opened here without saving on every path, including after a failure.
                if (!wasOpen) {
                    draw_doc?.Close(false);
                }
            }
        }

        /// <summary>
        /// Adds the revision as a description and sets the outline to the sheet's width and height
        /// measured from the origin. It then adds one viewport per non-isometric view. A failure
        /// partway through keeps whatever was added before it.
        /// </summary>
        private void ExportSheetProperies(Inventor.Sheet sheet, SSheet evvirel_sheet)
        {
            try {
                evvirel_sheet.desc.descriptions.Add(
                    new EntryStringString() { key = "Revision Revizion Number", value = sheet.Revision }
                    );
                evvirel_sheet.outline = new BoundingBox2()
                {
                    maxPt = new vim.Vector2d() { x = sheet.Width, y = sheet.Height},
                    minPt = new vim.Vector2d() { x = 0, y = 0}
                };
                foreach (Inventor.DrawingView view in sheet.DrawingViews) {
                    if (isViewIsometric(view))
                    {
                        continue;
                    }
                    // The view rectangle is built from the view's centre and size in sheet units,
                    // with sheet Y stored as Z and Y fixed at 0. For example, centre (10,8), width
                    // 4 and height 2 give min (8,0,7) and max (12,0,9).
                    var viewsMinPoint = new Vector3d() { x = view.Center.X - view.Width / 2, y = 0, z = view.Center.Y - view.Height / 2 };
                    var viewsMaxPoint = new Vector3d() { x = view.Center.X + view.Width / 2, y = 0, z = view.Center.Y + view.Height / 2 };
                    var b = new BoundingBoxXYZ() { minPt = viewsMinPoint, maxPt = viewsMaxPoint };
                    b.transform = CalculateTransformForViewport(view);
                    SViewPort sViewPort = new SViewPort() {
                        Id = view.Name,
                        cropBox = b,
                        boxMax = new vim.Vector3(){x = (float)viewsMaxPoint.x,y = (float)viewsMaxPoint.z, z = 0},
                        boxMin = new vim.Vector3(){x = (float)viewsMinPoint.x, y = (float)viewsMinPoint.z, z = 0},
                        cropBoxScale = (float)(1 / view.Scale / _unitInfo.Scale)
                    };
                    evvirel_sheet.viewPorts.Add(sViewPort);
                }
            }
            catch (Exception ex) {
                Log.Write("During ExportSheetProperies exception occurred: ", ex.ToString());
            }
        }

        private vim.Transform_d CalculateTransformForViewport(Inventor.DrawingView view)
        {
            // When the referenced file has a part transform, it is pre-multiplied into both
            // model_to_view, which holds the view's SheetToModelTransform, and view_to_model.
            Inventor.Matrix m_PartTransform = Utils.GetPartTransform(view.ReferencedFile.FullFileName);
            vim.Transform_d view_mat = new vim.Transform_d();
            double unit_scale = _unitInfo.Scale;
            Inventor.Matrix model_to_view = view.SheetToModelTransform;
            Inventor.Matrix view_to_model = view.DrawingViewToModelTransform;
            if (m_PartTransform != null)
            {
                string partTransform = MartixToString(m_PartTransform);
                model_to_view.PreMultiplyBy(m_PartTransform);
                view_to_model.PreMultiplyBy(m_PartTransform);
            }
            string s1 = MartixToString(view_to_model);
            string s2 = MartixToString(model_to_view);
            // For a scene that is not Z-up, a 90-degree rotation about X is pre-multiplied into
            // model_to_view. Its rows send (x,y,z) to (x,-z,y).
            if (_unitInfo.InvCoordinateSystem != INV_CoordSystem.Z_UP)
            {
                Inventor.Matrix invMat1 = m_appSite.Application.TransientGeometry.CreateMatrix();
                invMat1.set_Cell(1, 1, 1);
                invMat1.set_Cell(1, 2, 0);
                invMat1.set_Cell(1, 3, 0);

                invMat1.set_Cell(2, 1, 0);
                invMat1.set_Cell(2, 2, 0);
                invMat1.set_Cell(2, 3, -1);

                invMat1.set_Cell(3, 1, 0);
                invMat1.set_Cell(3, 2, 1);
                invMat1.set_Cell(3, 3, 0);
                model_to_view.PreMultiplyBy(invMat1);
            }
            string s3 = MartixToString(model_to_view);

            // The translation is divided by the unit scale and its axes are reordered as (-X, Z,
            // -Y). For example, a translation of (2,3,4) with scale 1 gives the origin (-2,4,-3).
            view_mat.Orig = new vim.Vector3d()
            {
                x=  -model_to_view.Translation.X / unit_scale,
                y = model_to_view.Translation.Z / unit_scale,
                z = -model_to_view.Translation.Y / unit_scale
            };
            // Each basis is read down one matrix column with the same Y and Z swap. BasisX comes
            // from column 1, BasisY from column 3 and BasisZ from column 2.
            view_mat.BasisX = new vim.Vector3d()
            {
                x = model_to_view.get_Cell(1, 1),
                y = model_to_view.get_Cell(3, 1),
                z = -model_to_view.get_Cell(2, 1)
            };
            view_mat.BasisY = new vim.Vector3d()
            { 
                x = -model_to_view.get_Cell(1, 3),
                y = model_to_view.get_Cell(3, 3),
                z = -model_to_view.get_Cell(2, 3)
            };
            view_mat.BasisZ = new vim.Vector3d()
            {
                x = model_to_view.get_Cell(1, 2),
                y = -model_to_view.get_Cell(3, 2),
                z = model_to_view.get_Cell(2, 2)
            };
            // Normalising keeps only direction, so any scale held in the matrix columns does not
            // reach the basis vectors.
            view_mat.BasisX.Normalise();
            view_mat.BasisY.Normalise();
            view_mat.BasisZ.Normalise();

            return view_mat;
        }

        /// <summary>
        /// A view counts as isometric when its camera uses one of the four iso orientations. It
        /// also counts when, in its view-to-model matrix, rows 1 and 2 have equal magnitude within
        /// 0.001 in both column 1 and column 3. An identity matrix compares 1 with 0 and is not
        /// isometric.
        /// </summary>
        private bool isViewIsometric(Inventor.DrawingView view)
        {
            if (view.Camera.ViewOrientationType == Inventor.ViewOrientationTypeEnum.kIsoTopLeftViewOrientation ||
                view.Camera.ViewOrientationType == Inventor.ViewOrientationTypeEnum.kIsoTopRightViewOrientation ||
                view.Camera.ViewOrientationType == Inventor.ViewOrientationTypeEnum.kIsoBottomLeftViewOrientation ||
                view.Camera.ViewOrientationType == Inventor.ViewOrientationTypeEnum.kIsoBottomRightViewOrientation)
            {
                return true;
            }

            Inventor.Matrix m = view.DrawingViewToModelTransform;
            MartixToString(m);
            double epsilon = 0.001;
            if (Math.Abs(Math.Abs(m.get_Cell(1,1)) - Math.Abs(m.get_Cell(2,1))) < epsilon &&
                Math.Abs(Math.Abs(m.get_Cell(1, 3)) - Math.Abs(m.get_Cell(2, 3))) < epsilon)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Formats the three normalised columns of the matrix's rotation part as nine
        /// comma-separated values with two decimals each, using the current culture's number
        /// format; the translation is left out. For example, the identity gives
        /// 1.00,0.00,0.00,0.00,1.00,0.00,0.00,0.00,1.00.
        /// </summary>
        public static string MartixToString(Inventor.Matrix m)
        {
            vim.Transform_d trans_m = new vim.Transform_d();
            trans_m.BasisX = new vim.Vector3d()
            {
                x = m.get_Cell(1, 1),
                y = m.get_Cell(2, 1),
                z = m.get_Cell(3, 1)
            };
            trans_m.BasisY = new vim.Vector3d()
            {
                x = m.get_Cell(1, 2),
                y = m.get_Cell(2, 2),
                z = m.get_Cell(3, 2)
            };
            trans_m.BasisZ = new vim.Vector3d()
            {
                x = m.get_Cell(1, 3),
                y = m.get_Cell(2, 3),
                z = m.get_Cell(3, 3)
            };
            trans_m.BasisX.Normalise();
            trans_m.BasisY.Normalise();
            trans_m.BasisZ.Normalise();

            string ret = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                trans_m.BasisX.x.ToString("F2"), 
                trans_m.BasisX.y.ToString("F2"), 
                trans_m.BasisX.z.ToString("F2"),
                trans_m.BasisY.x.ToString("F2"), 
                trans_m.BasisY.y.ToString("F2"), 
                trans_m.BasisY.z.ToString("F2"),
                trans_m.BasisZ.x.ToString("F2"), 
                trans_m.BasisZ.y.ToString("F2"), 
                trans_m.BasisZ.z.ToString("F2"));

            return ret;
        }
    }
}
