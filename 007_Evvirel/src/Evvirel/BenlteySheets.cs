/*
 * Exports the active design's sheet models to PDF through the Bentley print manager and records
 * each printed sheet, with its viewports, in a VSHEETS collection. ExportSheets is the entry
 * point: it sizes the progress bar, prints matching sheets from m_model's file, optionally walks
 * .dgn/.dwg files under that file's folder, and finally tries to leave a 3D model active.
 * PrintSheet picks a paper form and the view group that shows the sheet, publishes, and if the
 * output file exists, InsertViewportsToSheet turns each displayed attachment into a crop box and
 * transform. Sheets are selected by "file|sheet" strings. Opening other files changes the
 * session's active file, so several paths switch back to the original afterwards.
 */
using amazon.lib;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.GeometryNET.Structs;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.Print;
using SharedGui.Cads.Sheets.Components;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ralveto;
using vim;
using vimexp;
using Units = Bentley.MstnPlatformNET.Print.Units;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;


namespace Evvirel
{
	class BenlteySheets
	{
		/// <summary>
		/// Active model captured at construction; ExportSheets reads sheet models from its file,
		/// and Setup3D_Model replaces it with the model it loads.
		/// </summary>
		private DgnModel m_model;
		/// <summary>
		/// Polled through isCanceled between files and models; PerformStep returning true stops
		/// PrintSheet.
		/// </summary>
		private ProgressBar m_progressBar;

		/// <summary>
		/// The caller allocates pResult; [In, Out] marshalling lets the native side fill it in
		/// place for the given model reference pointer.
		/// </summary>
		[DllImport("Evvirel.Bentley.Native.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void GetModelRefRange(IntPtr model_ref, [In, Out] double[] pResult);

		/// <summary>
		/// Reads the active model once, so later file switches do not update m_model until
		/// Setup3D_Model assigns it.
		/// </summary>
		public BenlteySheets(ProgressBar pb)
		{
			m_progressBar = pb;
			m_model = Session.Instance.GetActiveDgnModel();
		}

		/// <summary>
		/// Builds a two-level tree: a "Root" container holding one container named by the active
		/// file path, which holds one SSheet per sheet model. Each id hashes the model name
		/// concatenated with the full path, so equal sheet names in different files hash from
		/// different input. On an exception the tree built so far is returned.
		/// </summary>
		static public SheetContainer GetSheetList()
		{
			var root = new SheetContainer("Root");
			try
			{
				var df = Session.Instance.GetActiveDgnFile();
				var df_file = df.GetFileName();
				var model_sheets = new SheetContainer(df_file);
				root.Add(model_sheets);
				foreach (var mi in df.GetModelIndexCollection())
				{
					if (mi.ModelType == DgnModelType.Sheet)
					{
						var ss = new SSheet(mi.Name, (int)Hash.Int(mi.Name + df_file, 0));
						ss.TempFilePath = df_file;
						model_sheets.Add(ss);
					}
				}
				Log.Write($"GetSheetList where sheets found: {root.Sheets.Count}");
			}
			catch (Exception e) { Log.Write($"On GetSheetList exception occurred: {e}"); }
			return root;
		}

		/// <summary>
		/// Recursively gathers sheet models from a model's file and every attached file. files acts
		/// as a visited set: files.Add returns false for a name already seen, so a circular
		/// attachment is not descended again.
		/// </summary>
		private void SearchSheetsInAttachment(DgnModelRef model, List<SSheet> sts, HashSet<string> files)
		{
			if (model == null)
				return;
			// Attachments must be read and loaded before GetDgnAttachments, or the collection does
			// not reflect them.
			model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, false));
			DgnAttachmentCollection att_collection = model.GetDgnAttachments();
			var df = model.GetDgnFile();
			var df_file = df.GetFileName();
			files.Add(Path.GetFileName(df.GetFileName()));
			foreach (ModelIndex mi in df.GetModelIndexCollection())
			{
				if (mi.ModelType == DgnModelType.Sheet)
				{
					var ss = new SSheet(mi.Name, (int)Hash.Int(mi.Name + df_file, 0));
					sts.Add(ss);
				}
			}
			foreach (var att in att_collection)
			{
				if (!att.IsMissingFile && files.Add(att.AttachFileName))
					SearchSheetsInAttachment(att.GetDgnModel(), sts, files);
			}
		}

		/// <summary>
		/// Returns the active file path with its directory stripped, keeping the leading separator:
		/// "C:\p\a.dgn" gives "\a.dgn". PrintSheet hashes it into the guid and derives
		/// OwningFilename ("a") from it.
		/// </summary>
		public static string GetRelativePath()
		{
			var directoryPath = Path.GetDirectoryName(Session.Instance.GetActiveDgnFile().GetFileName());
			var df = Session.Instance.GetActiveDgnFile();
			return df.GetFileName().Substring(directoryPath.Length);
		}

		/// <summary>
		/// Prints selected sheets from every .dgn or .dwg file anywhere below the active file's
		/// folder. The extension test uses the list's default string equality, which is
		/// case-sensitive, so ".DGN" files are not matched. Each opened file becomes the active
		/// file, which is why the active DgnFile is read right after opening.
		/// </summary>
		public void PrintSheetsFromDirectory(VSHEETS vsheets, ExportParams export_params)
		{
			string origin_df_file = Session.Instance.GetActiveDgnFile().GetFileName();
			Application app = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
			string directoryPath = Path.GetDirectoryName(Session.Instance.GetActiveDgnFile().GetFileName());
			List<string> extensions = new List<string> { ".dgn", ".dwg" };
			string[] df_file_list = Directory.GetFiles(directoryPath, "*.*", SearchOption.AllDirectories).Where(f => extensions.IndexOf(Path.GetExtension(f)) >= 0).ToArray();
			foreach (string df_file_name in df_file_list)
			{
				if (m_progressBar.isCanceled) return;
				// The full path returned by Directory.GetFiles is compared with the file part of
				// each "file|sheet" entry, so entries must hold the same full path.
				if (ShouldFileBeOpen(export_params, df_file_name))
				{
					// The starting file is skipped because ExportSheets has already printed its
					// sheets.
					if (origin_df_file == df_file_name) { continue; }
					DesignFile nf = app.OpenDesignFile(df_file_name, true);
					DgnFile df = Session.Instance.GetActiveDgnFile();
					string fn = Path.GetFileNameWithoutExtension(df.GetFileName());
					DgnModel model = null;
					foreach (ModelIndex mi in df.GetModelIndexCollection())
					{
						if (m_progressBar.isCanceled) return;
						if (mi.ModelType == DgnModelType.Sheet)
						{
							if (mustBePrinted(export_params, mi, df_file_name))
							{
								// The sheet must be activated through COM before the active model
								// is read, so PrintSheet receives that sheet's model.
								nf.Models[mi.Name].Activate(); 
								model = Session.Instance.GetActiveDgnModel();
								PrintSheet(model, vsheets, mi, GetRelativePath());
							}
						}
					}
				}
			}
			// Switches the session back to the starting file once every listed file has been
			// processed; a cancellation returns before this point.
			Session.Instance.NewDesignFile(origin_df_file);
		}

		/// <summary>
		/// Prints selected sheets from a model's file and, recursively, from its attached files.
		/// Returns true if any file had to be opened, since that changes the active file; the
		/// caller then reopens df_file and refetches its model and attachments. sceneId is only
		/// passed on to the recursive calls.
		/// </summary>
		private bool ScanLinkedSheetForPrint(VSHEETS vsheets, ulong sceneId, DgnModel model, HashSet<string> files, ExportParams export_params)
		{
			bool fileWasChanged = false;
			Application app = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
			if (model == null)
				return fileWasChanged;
			DgnFile df = model.GetDgnFile();
			string df_file = df.GetFileName();
			string fn = Path.GetFileNameWithoutExtension(df.GetFileName());
			files.Add(Path.GetFileName(df.GetFileName()));
			foreach (ModelIndex mi in df.GetModelIndexCollection())
			{
				if (mustBePrinted(export_params, mi, df_file))
				{
					// A file that is not open is opened, its sheet printed, then closed, and
					// df_file is reopened so the loop continues against the original file.
					if (!df.IsOpen)
					{
						Log.Write("Open linked file for print: {0}, model activate: {1}", df.GetFileName(), mi.Name);
						DesignFile nf = app.OpenDesignFile(df.GetFileName(), true);
						nf.Models[mi.Name].Activate();
						model = Session.Instance.GetActiveDgnModel();
						PrintSheet(model, vsheets, mi, GetRelativePath());
						nf.Close();

						nf = app.OpenDesignFile(df_file, true);
						model = Session.Instance.GetActiveDgnModel();
						df = Session.Instance.GetActiveDgnFile();
						fileWasChanged = true;
					}
					else
					{
						app.ActiveDesignFile.Models[mi.Name].Activate();
						PrintSheet(model, vsheets, mi, GetRelativePath());
					}
				}
			}
			model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, false));
			DgnAttachmentCollection att_collection = model.GetDgnAttachments();
			int att_count = att_collection.Count();
			for (int i = 0; i < att_count; i++)
			{
				DgnAttachment att = att_collection.ElementAt(i);
				if (!att.IsMissingFile && files.Add(att.AttachFileName))
				{
					fileWasChanged |= ScanLinkedSheetForPrint(vsheets, sceneId, att.GetDgnModel(), files, export_params);
					// fileWasChanged accumulates with |=, so once one nested call opened a file,
					// every later attachment in this loop also triggers the reopen of df_file.
					if (fileWasChanged)
					{
						Session.Instance.NewDesignFile(df_file);
						model = Session.Instance.GetActiveDgnModel();
						df = Session.Instance.GetActiveDgnFile();
						att_collection = model.GetDgnAttachments();
					}
				}
			}
			return fileWasChanged;
		}

		/// <summary>
		/// Non-sheet models never qualify. With all_sheets every sheet does; otherwise an entry
		/// must split on '|' into exactly two parts matching the file name and model name exactly,
		/// e.g. "C:\p\a.dgn|Sheet1" for fn "C:\p\a.dgn" and model "Sheet1". An entry containing a
		/// second '|' has three parts and matches nothing.
		/// </summary>
		private bool mustBePrinted(ExportParams export_params, ModelIndex mi, string fn)
		{
			var separator = new char[] { '|' };
			if (mi.ModelType == DgnModelType.Sheet)
			{
				if (export_params.all_sheets)
				{
					return true;
				}
				else
				{
					foreach (var sheet in export_params.string_sheets)
					{
						var sn = sheet.Split(separator);
						if (sn.Count() == 2 && sn[0] == fn && sn[1] == mi.Name)
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Each sheet counts as two steps, matching the two PerformStep calls in PrintSheet, or
		/// four when model3d is set: five sheets with model3d give a maximum of 20. With all_sheets
		/// only the sheets of m_model's file are counted, not those found in other files.
		/// </summary>
		private void InitProgressBar(ExportParams export_params)
		{
			if (export_params.all_sheets)
			{
				var df = m_model.GetDgnFile();
				var items_count = 0;
				foreach (ModelIndex mi in df.GetModelIndexCollection())
				{
					if (mi.ModelType == DgnModelType.Sheet)
						items_count++;
				}
				m_progressBar.Maximum = export_params.model3d ? items_count * 4 : items_count * 2;
			}
			else
				m_progressBar.Maximum = export_params.model3d ? export_params.string_sheets.Count * 4 : export_params.string_sheets.Count * 2;
		}

		/// <summary>
		/// Does nothing if the active model is already 3D. Otherwise it loads the file's last
		/// active model when one is recorded (without checking that it is 3D), else the first root
		/// model that is 3D, stores it in m_model, and makes the first view group active.
		/// Exceptions are logged and not rethrown.
		/// </summary>
		private void Setup3D_Model()
		{
			DgnModel model = Session.Instance.GetActiveDgnModel();
			if (Session.Instance.GetActiveDgnModel().TreatAs3d)
				return;
			try
			{
				StatusInt status;
				var df = model.GetDgnFile();
				if (df.LastActiveModelId >= 0)
					model = df.LoadRootModelById(out status, df.LastActiveModelId);
				else
				{
					// If no model is 3D, model ends as whatever the last load returned.
					foreach (var mi in df.GetModelIndexCollection())
					{
						model = df.LoadRootModelById(out status, mi.Id);
						if (model != null && model.TreatAs3d)
						{
							break;
						}
					}
				}
				m_model = model;
				var vgs = df.GetViewGroups();
				foreach (ViewGroup vg in vgs)
				{
					vgs.MakeActive(vg, true);
					break;
				}
			}
			catch (Exception e)
			{
				Log.Write($"During Setup3D_Model exception occurred {e}");
			}
		}

		/// <summary>
		/// Progress is sized before printing starts, and folders are prepared only when vsheets is
		/// not null.
		/// </summary>
		public void ExportSheets(VSHEETS vsheets, ExportParams export_params)
		{
			Log.Write("ExportSheets started as all_sheets = {0}, sheet_count = {1}", export_params.all_sheets, export_params.string_sheets.Count);
			InitProgressBar(export_params);
			if (vsheets != null) vsheets.PrepareSheetsFolders();
			try
			{
				DgnFile df = m_model.GetDgnFile();
				string df_file = df.GetFileName();
				string fn = Path.GetFileNameWithoutExtension(df.GetFileName());
				foreach (ModelIndex mi in df.GetModelIndexCollection())
				{
					if (mustBePrinted(export_params, mi, df_file))
					{
						PrintSheet(m_model, vsheets, mi, GetRelativePath());
					}
				}
				// This option triggers the folder walk in PrintSheetsFromDirectory, not the
				// attachment scan.
				if (export_params.sheets_from_linked_docs)
					PrintSheetsFromDirectory(vsheets, export_params);
			}
			catch (Exception e)
			{
				Log.Write($"On ExportSheets exception occurred: {e}");
			}
			finally
			{
				// Runs after success, an exception or a cancellation, so the 3D setup is always
				// attempted.
				Setup3D_Model();
			}
		}

		/// <summary>
		/// File-level filter: true with all_sheets, or when any two-part entry names this file,
		/// whatever its sheet part.
		/// </summary>
		private bool ShouldFileBeOpen(ExportParams exportParams, string fn)
		{
			var separator = new char[] { '|' };
			if (exportParams.all_sheets)
				return true;

			foreach (string sheet in exportParams.string_sheets)
			{
				var sn = sheet.Split(separator);
				if (sn.Count() == 2 && sn[0] == fn)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Fills an SSheetImport with ids and binding data, resolves a paper form, finds the view
		/// group that shows only this sheet model, and publishes it to the path vsheets assigns.
		/// The sheet is added to vsheets only when the output file exists. It returns early without
		/// output when the model fails to load, no view group matches, no form is found, or the
		/// progress bar reports cancellation.
		/// </summary>
		private void PrintSheet(DgnModel model, VSHEETS vsheets, ModelIndex mi, string relative_path)
		{
			Log.Write("Print sheets " + mi.Name + " started.");

			DgnFile df = model.GetDgnFile();
			string origin_df_file = df.GetFileName();
			SSheetImport s = new SSheetImport() { name = mi.Name };
			var sheet = s;
			string sheet_id = mi.Id.ToString();
			// GetValidFileName takes sheet_id by ref and may change it.
			sheet.number = ralveto.Utils.GetValidFileName(ref sheet_id);
			sheet.id = mi.Id;
			sheet.guid = Hash.Int(mi.Name + relative_path, 0).ToString();
			sheet.desc = new ObjectDescripData { descriptions = new List<EntryStringString>(0), };
			sheet.viewPorts = new List<SViewPort>(1);
			sheet.OwningFilename = Path.GetFileNameWithoutExtension(relative_path);
			sheet.cad_creator = CadCreator.eBentleyMicrostation;
			sheet.SetBindingData(Export.GetScene().BindData);
			string sheetMediaPath = vsheets.MakeSheetFilePath(sheet);

			// Used as the form name when the sheet definition cannot be read.
			string sheetMode = "ANSI A";

			StatusInt status;
			DgnModel model_sheet = df.LoadRootModelById(out status, mi.Id);
			if (model_sheet == null)
				return;
			SheetDefinition sheetDef = null;
			ModelInfo model_info = null;
			if (status == StatusInt.Success)
			{
				model_info = model_sheet.GetModelInfo();
				sheetDef = model_info.GetSheetDefinition(); 
				sheetMode = sheetDef.FormName;
				Log.Write("Paper size selected: " + sheetMode);
			}
			ViewGroupCollection vgCollection = df.GetViewGroups();
			string vg_name = null;
			// Only view groups whose views all show one model are considered, and that model must
			// be this sheet.
			foreach (var vg in vgCollection)
			{
				ModelId vgModelId;
				if (vg.AllViewsOneModel(out vgModelId))
				{
					if (vgModelId == mi.Id)
					{
						vg_name = vg.Name;
						break;
					}
				}
			}
			if (string.IsNullOrEmpty(vg_name))
				return;

			IPrintManager pm = PrintManagerProxy.GetLocalPrintManager();
			IPrinter p = pm.CreatePrinter();
			p.InitializeFromPltcfgFile(new FileSpec("pdf.pltcfg"));

			// Form lookup falls back in order: the sheet's form name, a form matching its size,
			// then "ANSI A"; without any, printing stops.
			IPrinterForm pf = p.FindFormByName(sheetMode);
			if (pf == null)
			{
				pf = FindIFormBySize(p, sheetDef, model_info);
				if (pf == null)
				{
					pf = p.FindFormByName("ANSI A");
					if (pf == null)
					{
						Log.Write("Print sheets finished. Can not find any IPrinterForm");
						return;
					}
				}
			}

			// A true result from PerformStep stops the sheet before the print set is created.
			if (m_progressBar.PerformStep("Sheet loading: " + mi.Name)) return;
			IPrintSet ps = pm.CreatePrintSet();
			ps.UseWorkerMicroStation = false; // force single worker
			ps.InitializeFromPrinter(p);
			IFolder set = ps.CreateFolder("EvvirelSheets");
			ps.Items.Add(set);

			// Definitions are created for the whole document, then each one is pointed at the
			// sheet's view group and chosen form and maximized.
			IPrintDefinition[] print_definitions = ps.CreatePrintDefinitions(new FileSpec(df.GetDocument()), null);
			foreach (IPrintDefinition old_pd in print_definitions)
			{
				ICadPrintDefinition pd = (ICadPrintDefinition)old_pd;
				pd.ViewGroupName = vg_name;
				pd.PrinterForm = pf;
				pd.Maximize();
				set.Items.Add(pd);
			}

			if (m_progressBar.PerformStep("Sheet printing: " + mi.Name)) return;
			var parms = new PublishingParams();
			parms.UseSeparateJobs = false;
			parms.OutputFspec = new FileSpec(sheetMediaPath, true);
			ps.Publish(parms);
			// If publishing left another file active, the original file is reopened, the sheet
			// reactivated and model_sheet reloaded so viewports are read from the right file.
			if (Session.Instance.GetActiveDgnModel().GetDgnFile().GetFileName() != origin_df_file)
			{
				var app = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
				DesignFile nf = app.OpenDesignFile(origin_df_file, false);
				nf.Models[mi.Name].Activate();
				model_sheet = Session.Instance.GetActiveDgnModel().GetDgnFile().LoadRootModelById(out status, mi.Id);
			}

			Log.Write("SheetPath for printing: " + sheetMediaPath);
			// Success is judged only by whether the output file exists at sheetMediaPath.
			if (File.Exists(sheetMediaPath))
			{
				var src = DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient;
				src.CmdRequestPreview(sheetMediaPath);

				InsertViewportsToSheet(sheet, pf, model_sheet);
				vsheets.Add(sheet);
				Log.Write("Print sheets " + mi.Name + " finished.");
			}
			else
			{
				Log.Write("Printing of sheet: " + mi.Name + " has failed, file is absent");
			}
			ps.Close();
			p.Release();
		}

		/// <summary>
		/// Divides the sheet size by UorPerMeter / (Denominator * 1000) and looks for a form whose
		/// total size in inches matches exactly, in either orientation. For example, with a
		/// working_scale of 10, a stored size of 85 × 110 becomes 8.5 × 11 and matches a form
		/// reported as 11 × 8.5. A zero dimension returns the first form unchanged; with no match
		/// the first form is resized to w × h and returned; a null definition returns null.
		/// </summary>
		private IPrinterForm FindIFormBySize(IPrinter printer, SheetDefinition sheetDef, ModelInfo mInfo)
		{
			if (sheetDef != null)
			{
				double working_scale = mInfo.UorPerMeter / (sheetDef.GetUnits().Denominator * 1000);

				double w = 0;
				double h = 0;
				sheetDef.GetSize(out w, out h);
				if (w == 0 || h == 0)
					return printer.Forms.First();

				w /= working_scale;
				h /= working_scale;
				foreach (IPrinterForm p_form in printer.Forms)
				{
					DPoint2d form_size = p_form.GetTotalSize(Units.Inches);
					if (form_size.X == w && form_size.Y == h || form_size.Y == w && form_size.X == h)
					{
						Log.Write("Printer form found x size = {0}, y size = {1}", form_size.X.ToString(), form_size.Y.ToString());
						return p_form;
					}
				}

				var first_type_form = printer.Forms.First();
				first_type_form.SetTotalSize(new DPoint2d(w, h), Units.Inches);
				first_type_form.SetPrintableSize(new DPoint2d(w, h), Units.Inches);
				var fix = first_type_form.GetTotalSize(Units.Inches);

				Log.Write("Printer form setup custom x size = {0}, y size = {1}", fix.X.ToString(), fix.Y.ToString());
				return first_type_form;
			}

			return null;
		}

		/// <summary>
		/// Computes each displayed attachment's crop box, placement and scale relative to the sheet
		/// origin. The active model is used only when no model is passed.
		/// </summary>
		private void InsertViewportsToSheet(SSheet sheet, IPrinterForm printerForm, DgnModel model_sheet)
		{
			model_sheet = model_sheet ?? Session.Instance.GetActiveDgnModel();
			UnitDefinition storage_unit = model_sheet.GetModelInfo().GetStorageUnit();
			DPoint3d sheet_origin = (DPoint3d)model_sheet.GetModelInfo().GetSheetDefinition().Origin;
			// working_scale is UORs per millimetre (UorPerMeter * 0.001), times the annotation
			// scale when that is on: UorPerMeter 10000 with scale 50 gives 500.
			double annotation_scale = model_sheet.GetDgnModel().GetModelInfo().AnnotationScaleFactor;

			var working_scale = model_sheet.GetDgnModel().GetModelInfo().IsUseAnnotationScaleOn
				? model_sheet.GetDgnModel().GetModelInfo().UorPerMeter * 0.001 * annotation_scale
				: model_sheet.GetDgnModel().GetModelInfo().UorPerMeter * 0.001;

			var unit_factor = model_sheet.GetDgnModel().GetModelInfo().IsUseAnnotationScaleOn
				? 304.8 / annotation_scale	//304.8 mm = 1.0 ft; 
				: 304.8; 

			// The sheet outline spans from (0,0) to the form's total size in inches.
			var form_size = printerForm.GetTotalSize(Units.Inches);
			sheet.outline = new BoundingBox2
			{
				maxPt = new Vector2d {x = form_size.X, y = form_size.Y},
				minPt = new Vector2d { x = 0, y = 0},
			};

			DgnAttachment att = null;
			foreach (DgnAttachment it_att in model_sheet.GetDgnAttachments())
			{
				double[] clip_data = new double[6];

				// Hidden attachments and those without a loaded model produce no viewport.
				if (!it_att.IsDisplayed)
					continue;

				if (it_att.GetDgnModel() == null)
					continue;
				DTransform3d t = new DTransform3d();
				// Both start as identity and are replaced only when a 2D attachment nests a 3D
				// attachment; the first such nested attachment supplies its transform, rotation
				// and origin.
				DTransform3d is_np_trans = new DTransform3d(1, 0, 0, 0, 1, 0, 0, 0, 1);
				DMatrix3d pre_rotation = new DMatrix3d(1, 0, 0, 0, 1, 0, 0, 0, 1);
				DPoint3d global_origin = it_att.GetModelInfo().GlobalOrigin;
				DPoint3d ref_origin_3d = new DPoint3d();

				it_att.GetTransformToParent(out t, false);
				if (!it_att.Is3d)
				{
					var dgn_att_coll = it_att.GetDgnModel().GetDgnAttachments();
					foreach (var att3d in dgn_att_coll)
					{
						if (att3d.Is3d)
						{
							att3d.GetTransformToParent(out is_np_trans, false);
							// The reference origin is divided by UorPerStorage to convert it from
							// UORs to storage units.
							ref_origin_3d = att3d.GetRefOrigin() * (1 / att3d.GetModelInfo().UorPerStorage);
							pre_rotation = att3d.GetRotation();
							break;
						}
					}
				}

				var matrix = (it_att.GetRotation() * pre_rotation);
				// The product unit_factor * working_scale equals 0.3048 * UorPerMeter whether
				// annotation scale is on or off, since the scale cancels.
				var transform = Utils.BentleyTansformToVIM_Transform2(matrix, it_att.GetDgnModel(), unit_factor * working_scale, it_att.GetRefOrigin());

				// The crop range comes from a matching "Drawing Boundary" element when one exists,
				// otherwise from the clip points or model range.
				var b = FindBoundary(model_sheet, it_att);
				var range3D = new DRange3d();
				if (b != null)
					b.CalcElementRange(out range3D);
				else
					range3D = CalculateRangeByPoints(it_att);
				DRange3d range_3d = new DRange3d();
				DPoint3d min_world = new DPoint3d();
				DPoint3d max_world = new DPoint3d();
				DTransform3d inv;
				(t * is_np_trans).TryInvert(out inv);
				inv.Multiply(out min_world, range3D.Low);
				inv.Multiply(out max_world, range3D.High);
				// Sheet points are taken relative to the sheet origin and divided by
				// working_scale, with sheet Y stored in z and y fixed at 0: Low.X 1500, origin X
				// 500 and working_scale 10 give x = 100.
				var point_min = new Vector3d {x = (range3D.Low.X - sheet_origin.X) / working_scale, y = 0, z = (range3D.Low.Y - sheet_origin.Y) / working_scale};
				var point_max = new Vector3d {x = (range3D.High.X - sheet_origin.X) / working_scale, y = 0, z = (range3D.High.Y - sheet_origin.Y) / working_scale};
				// Axes are swapped so model Z lands in y and model Y in z; X and Y subtract the
				// corner, Z adds it.
				transform.Orig = (new Vector3d((global_origin.X - min_world.X) / unit_factor / working_scale, (global_origin.Z + min_world.Z) / unit_factor / working_scale, (global_origin.Y - min_world.Y) / unit_factor / working_scale));
				// A range that is flat at zero height gets its vertical offset from the model's
				// top via CalculateZposition.
				if (transform.Orig.y == 0 && min_world.Z == 0 && max_world.Z == 0)
					transform.Orig.y = CalculateZposition(it_att, inv) / unit_factor / working_scale;
				// For a nested 3D view, the inverse's Z column is compared, within 0.01, with each
				// axis; the matching component is replaced (or for Z, increased) by the 3D
				// reference origin scaled by annotation_scale rather than working_scale.
				if (!is_np_trans.IsIdentity())
				{
					if ((inv.ColumnZ - new DVector3d(1, 0, 0)).Magnitude < 0.01)
						transform.Orig.x = -ref_origin_3d.X / unit_factor / annotation_scale;
					else if ((inv.ColumnZ - new DVector3d(0, 0, 1)).Magnitude < 0.01)
						transform.Orig.y += ref_origin_3d.Z / unit_factor / annotation_scale;
					else if ((inv.ColumnZ - new DVector3d(0, 1, 0)).Magnitude < 0.01)
						transform.Orig.z = -ref_origin_3d.Y / unit_factor / annotation_scale;
				}

				var bb = new BoundingBoxXYZ
				{
					minPt = new Vector3d { x = 0, y = 0, z = 0 },
					maxPt = new Vector3d
					{
						x = Math.Abs(point_max.x - point_min.x),
						y = 0,
						z = Math.Abs(point_max.z - point_min.z)
					},
					transform = transform
				};

				// Extents with zero size produce no viewport; y is 0 for both points, so this
				// means equal x and z.
				if (point_max.x == point_min.x && point_max.y == point_min.y && point_max.z == point_min.z)
					continue;

				// cropBoxScale is 1 / (unit_factor * StoredScale): with annotation scale off and
				// StoredScale 1 it is 1/304.8, about 0.00328.
				var new_vp = new SViewPort
				{
					Id = it_att.LogicalName,
					cropBox = bb,
					boxMax = new Vector3 {x = (float)point_max.x, y = (float)point_max.z, z = 0.0f},
					boxMin = new Vector3 {x = (float)point_min.x, y = (float)point_min.z, z = 0.0f},
					cropBoxScale = (float)(1 / unit_factor / it_att.StoredScale),
				};
				Log.Write("ViewPort added: id= {0}\ncropBox minPt = {1}\ncropBox.maxPt = {2}\ncropBoxScale =  {3}\nboxMin = {4}\nboxMax = {5}\ntransform = {6}\n",
					new_vp.Id, bb.minPt, bb.maxPt, new_vp.cropBoxScale, new_vp.boxMin, new_vp.boxMax, new_vp.cropBox.transform);
				sheet.viewPorts.Add(new_vp);
			}
		}

		/// <summary>
		/// Offsets the model range's top corner by the attachment's master origin after scaling it
		/// by StoredScale and the length of the transform's Z row, and returns that corner's Z.
		/// </summary>
		private static double CalculateZposition(DgnAttachment att, DTransform3d t)
		{
			DRange3d min_max = new DRange3d();
			DPoint3d origin = new DPoint3d();
			var model = att.GetDgnModel();
			att.GetMasterOrigin(ref origin);
			model.GetRange(out min_max);
			min_max.High = origin + min_max.High * att.StoredScale * t.RowZ.Magnitude;
			return min_max.High.Z;
		}

		/// <summary>
		/// With clip points, returns their 2D bounding rectangle (skipping points of infinite
		/// magnitude) shifted by the master origin, so Low and High share the origin's Z. Without
		/// clip points, returns the model range scaled by StoredScale and shifted by the master
		/// origin.
		/// </summary>
		private static DRange3d CalculateRangeByPoints(DgnAttachment att)
		{
			DRange3d min_max = new DRange3d();
			DPoint3d origin = new DPoint3d();
			DPoint2d min;
			DPoint2d max;
			var prerot = att.GetClipRotMatrix();
			att.GetMasterOrigin(ref origin);
			var c_pointcount = att.ClipPointCount;
			if (c_pointcount != 0)
			{
				var pos = att.GetClipPoints();
				min = max = pos[0];
				foreach (var point in pos)
				{
					if (double.IsInfinity(point.Magnitude)) continue;
					min.X = min.X > point.X ? point.X : min.X;
					min.Y = min.Y > point.Y ? point.Y : min.Y;
					max.X = max.X < point.X ? point.X : max.X;
					max.Y = max.Y < point.Y ? point.Y : max.Y;
				}
				min_max.Low = origin + (DPoint3d)min;
				min_max.High = origin + (DPoint3d)max;
			}
			else
			{
				StatusInt status = att.GetDgnModel().GetRange(out min_max);
				min_max.Low = origin + (min_max.Low) * att.StoredScale;
				min_max.High = origin + (min_max.High) * att.StoredScale;
			}

			return min_max;
		}

		/// <summary>
		/// Returns the first type-2 element named "Drawing Boundary" whose description contains the
		/// attachment's logical name. The test is a substring match, so a name contained in another
		/// boundary's description can match that boundary first.
		/// </summary>
		private static Type2Element FindBoundary(DgnModel model_sheet, DgnAttachment att)
		{
			var els = model_sheet.GetElements().Where(e => e is Type2Element);
			foreach (Type2Element el in els)
			{
				if (el.TypeName == "Drawing Boundary" && el.Description.Contains(att.LogicalName))
					return el;
			}
			return null;
		}
	}
}
