/*
 * Connects the CAD host to an external service. It handles that service's export, sheet-selection,
 * merge-data and file-description requests, and it acts on switchback requests. At load, doStartup
 * sets the CAD family, host identity, logging, service client and document-event handlers. A night
 * export that arrives before the first Idle event is held in night_export_arg and replayed from
 * OnIdleEventHandler. A 3D switchback moves the current view to a camera given in feet, clears any
 * earlier isolation, optionally isolates entities matched by handle, and selects them.
 * objectIsolator is the one shared isolation state; MakeAllEntityVisible undoes it and disables
 * the ribbon undo button that ApplyIsolate enables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using ACSMCOMPONENTS24Lib;
using amazon.lib;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal.Windows;
using Autodesk.ProcessPower.ProjectManager;
using Autodesk.Windows;
using Evvirel.LIILS;
using Evvirel.LIILS.AUTOCAD;
using DorviLin;
using SharedGui.Cads.Sheets.Components;
using SharedGui.Cads.Sheets.ViewModels;
using SharedGui.Cads.Sheets.Views.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Evvirel
{
	/// <summary>
	/// AutoCAD creates this object as the extension application. The constructor stores it in
	/// Instance and captures the dispatcher of the creating thread.
	/// </summary>
	public class AutocadToBeldelin : Autodesk.AutoCAD.Runtime.IExtensionApplication, IProgressBarHolder, ICadExporter, vim.Switchback.ISwitchbackSupporter
	{
		public const float				MinFov = 10;
		public const float				MaxFov = 80;
		/// <summary>
		/// Given in feet and multiplied by the unit factor before use. For an inch drawing the
		/// factor is 12, so a camera target closer than 1.2 inches is ignored.
		/// </summary>
		public const float				DistanceToTargetThreshold	= 0.1f; 
		/// <summary>
		/// Used as the view distance, before unit scaling, when the incoming camera has no positive
		/// ViewToWorldScale.
		/// </summary>
		public const float				DefaultViewDistance       = 1000f;
		public AppAutocadMaster	appMaster;
		public SheetContainer		SheetComponents;
		const string					evvirel_view_name			= "Evvirel SwitchBack View";
		/// <summary>
		/// Added in drawing units, without unit scaling, to the view height computed from the
		/// incoming camera scale.
		/// </summary>
		const double					toISO_CameraFix				= 5.0;
		/// <summary>
		/// Set by ApplyIsolate and cleared by MakeAllEntityVisible. While non-null it is what can
		/// restore the entities it hid.
		/// </summary>
		ObjectsIsolater					objectIsolator;
		public static AutocadToBeldelin	Instance;
		/// <summary>
		/// Becomes true on the first Idle event. Until then, night exports are queued instead of
		/// run.
		/// </summary>
		static bool						b_app_is_loaded;
		const string					evvirelTabName				= "Evvirel 5";
		/// <summary>
		/// Id of the ribbon item on the Evvirel tab that MakeButtonEnable enables after an
		/// isolation and disables after a restore.
		/// </summary>
		const string					evvirelUndoIsolateCommandId	= "MMU_242_38173";//command identifier. Previously '_beldelin_undo_isolate'
		/// <summary>
		/// Holds a night export received before load finished. A non-null from field marks it as
		/// pending for OnIdleEventHandler.
		/// </summary>
		static NigtExportArg			night_export_arg;
		/// <summary>
		/// Filled by OnSheets from the sheet dialog's selection.
		/// </summary>
		public List<vim.SSheet>SelectedSheets;
		public ObjectId[]MarkerSelection;
		/// <summary>
		/// Works in model space only. When the request has a camera, the view is rebuilt from it;
		/// then visibility is reset, the selected entities are isolated for HideRest or
		/// IsolateSelection, and they are selected.
		/// </summary>
		public void OnShowClashes(vim.Switchback.FromClash_Request request)
		{
		
			Document doc = Application.DocumentManager.MdiActiveDocument;
			var db = doc.Database;
			// GetConversionFactor gives drawing units to feet, so its inverse turns feet into
			// drawing units. For an inch drawing this is 1/(1/12) = 12.
			double revitFactor = 1 / UnitsConverter.GetConversionFactor(db.Insunits, UnitsValue.Feet);
			//TileMode Model mode
			if (db.TileMode == false)
			{
				// A layout is active, so the model view cannot be set; the request is dropped
				// after the warning.
				MessageBox.Show("This operation is not allowed when Layout is shown in AutoCAD. You must switch to the Model space.", "Warning!", MessageBoxButton.OK);
				return;
			}

			// The document is locked because the view and entities are changed from outside a
			// command.
			using(doc.LockDocument())
			{
				using(Transaction tr = db.TransactionManager.StartTransaction())
				{
					if(request.CommonArgs.Camera != null)
					{
						using(ViewTableRecord viewTableRecord = doc.Editor.GetCurrentView())
						{
							var camera = request.CommonArgs.Camera;
							Point3d cameraPos = camera.Position.ToNative() * revitFactor;
							Vector3d camForward = camera.Forward.ToNative();
							// The view distance starts from the camera scale, falling back to 1000
							// when that scale is zero or negative. It is then converted to drawing
							// units.
							double viewDistance = camera.ViewToWorldScale > 0 ? camera.ViewToWorldScale : DefaultViewDistance;
							viewDistance *= revitFactor;
							if(camera.HasTarget)
							{
								var targetPointTest = camera.Target.ToNative() * revitFactor;
								double distToTarget = targetPointTest.DistanceTo(cameraPos);
								// A real target replaces the distance only when it lies beyond the
								// threshold. A target 10 ft away in an inch drawing gives a view
								// distance of 120.
								if(distToTarget > DistanceToTargetThreshold * revitFactor)
								{
									viewDistance = distToTarget;
								}
							}
							// The forward vector is stretched to the view distance, so cameraPos +
							// camForward becomes the view target.
							camForward *= viewDistance;
							// The view is forced to orthographic with no clipping.
							viewTableRecord.PerspectiveEnabled = false;
							viewTableRecord.BackClipEnabled = false;
							viewTableRecord.FrontClipEnabled = false;
							viewTableRecord.FrontClipDistance = viewDistance;
							// The height comes from the raw camera scale, not the fallback
							// distance. The old aspect is kept: a 20 x 10 view with a scale of 10
							// ft in inches becomes 125 high and 250 wide.
							double newViewHeight = camera.ViewToWorldScale * revitFactor + toISO_CameraFix;
							double aspect = viewTableRecord.Width / viewTableRecord.Height;
							viewTableRecord.Height = newViewHeight;
							viewTableRecord.Width = viewTableRecord.Height * aspect;
							viewTableRecord.Target = cameraPos + camForward;
							// ViewDirection points from the target back toward the eye, hence the
							// negated forward vector.
							viewTableRecord.ViewDirection = camForward.Negate();
							viewTableRecord.FrontClipAtEye = false;
							viewTableRecord.ViewTwist = 0;
							viewTableRecord.CenterPoint = new Point2d(0.0, 0.0);
							Log.Write("camera Height: {0} Width: {1} Target: {2} ViewDirection: {3}", viewTableRecord.Height, viewTableRecord.Width, viewTableRecord.Target, viewTableRecord.ViewDirection);
							doc.Editor.SetCurrentView(viewTableRecord);
							
						}
					}
					// Any earlier isolation is undone first, so each request starts with
					// everything visible.
					MakeAllEntityVisible();
					if(request.VisualOperation == vim.Switchback.VisualOperation.HideRest || request.VisualOperation == vim.Switchback.VisualOperation.IsolateSelection)
					{
						ApplyIsolate(request.Selected);
					}
					if(request.Selected.Count > 0)
					{
						ApplySelection(request.Selected);
					}
					tr.Commit();
				}
			}
		}
		/// <summary>
		/// Builds a plan-view record from the four axis-facing section planes, scaled by iscale. A
		/// missing plane counts as 0. For example, left 2, right 10, bottom 1 and top 5 give center
		/// (6,3), height 4 and width 8.
		/// </summary>
		public ViewTableRecord ApplySectionBoxFromMarker(Database db, List<vim.SPlane5> sections, double iscale)
		{
			double left = GetCollinearPlane(sections, new Vector3d(-1, 0, 0)) * iscale;
			double right = GetCollinearPlane(sections, new Vector3d(1, 0, 0)) * iscale;
			double bottom = GetCollinearPlane(sections, new Vector3d(0, -1, 0)) * iscale;
			double top = GetCollinearPlane(sections, new Vector3d(0, 1, 0)) * iscale;
			var pleftDown = new Point2d(left, bottom);
			var pRigthUp = new Point2d(right, top);
			ViewTableRecord viewTableRecord = new ViewTableRecord();
			viewTableRecord.CenterPoint = pleftDown + (pRigthUp - pleftDown) * 0.5;
			viewTableRecord.Height = pRigthUp.Y - pleftDown.Y;
			viewTableRecord.Width = pRigthUp.X - pleftDown.X;
			return viewTableRecord;
		}
		/// <summary>
		/// Looks only at the first panel of the Evvirel tab. If the ribbon, tab, panel or item is
		/// absent, nothing changes; exceptions are logged and not rethrown.
		/// </summary>
		private static void MakeButtonEnable(bool setEnable, string commandNameId)
		{	
			try
			{
				var panel = Autodesk.Windows.ComponentManager.Ribbon?.Tabs
									.FirstOrDefault(t => t.Name == evvirelTabName)?.Panels
									.FirstOrDefault();
				RibbonItem evvirelUndoIsolateButton = panel?.Source.Items
				                                           .FirstOrDefault(t => t.Id == commandNameId);
				if (evvirelUndoIsolateButton == null)
				{
					return;
				}
				evvirelUndoIsolateButton.IsEnabled = setEnable;
			}
			catch(Exception exc)
			{
				Log.Write($"MakeButtonEnable exception: {exc}");
			}
		}
		/// <summary>
		/// Undo path for the ribbon button. Does nothing when no document is active; otherwise it
		/// restores visibility under a document lock and a committed transaction.
		/// </summary>
		public void RestoreVisibility()
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			if(doc == null)
			{
				return;
			}
			using(doc.LockDocument())
			{
				using(Transaction tr = doc.Database.TransactionManager.StartTransaction())
				{
					MakeAllEntityVisible();
					tr.Commit();
				}
			}
		}
		/// <summary>
		/// Remaps each plane normal to (x, z, -y) and returns the dist of the first plane whose
		/// remapped normal is within about 25.8 degrees of v (dot &gt; 0.9). Returns 0 when no
		/// plane matches or the list is empty.
		/// </summary>
		public double GetCollinearPlane(List<vim.SPlane5> sections, Vector3d v)
		{
			foreach(var facet in sections)
			{
				Vector3d normal = new Vector3d(facet.normal.x, facet.normal.z, -facet.normal.y);
				if(normal.DotProduct(v) > 0.9)
					return facet.dist;
			}
			return 0;
		}

		/// <summary>
		/// Uses the same camera math as OnShowClashes, but a camera is required and the isolation
		/// list is request.Isolated. When the camera is missing, it returns before touching the
		/// view, so the transaction is disposed without a commit.
		/// </summary>
		public void OnShowMarker(vim.Switchback.From3d_Request request)
		{
			Document doc = Application.DocumentManager.MdiActiveDocument;
			var db = doc.Database;
			double revitFactor = 1 / UnitsConverter.GetConversionFactor(db.Insunits, UnitsValue.Feet);
			//TileMode Model mode
			if (db.TileMode == false)
			{
				MessageBox.Show("This operation is not allowed when Layout is shown in AutoCAD. You must switch to the Model space.", "Warning!", MessageBoxButton.OK);
				return;
			}
			using(doc.LockDocument())
			{
				using(Transaction tr = db.TransactionManager.StartTransaction())
				{
					if(request.CommonArgs.Camera == null)
					{
						return;
					}
					using(ViewTableRecord viewTableRecord = doc.Editor.GetCurrentView())
					{

						var camera = request.CommonArgs.Camera;//camera contains position, but we need to set target.
						Point3d cameraPos = camera.Position.ToNative() * revitFactor;
						// The position is already in drawing units here.
						Log.Write("Issue traсker get camera position for request : {0}", cameraPos.ToString());
						Vector3d camForward = camera.Forward.ToNative();
						double viewDistance = camera.ViewToWorldScale > 0 ? camera.ViewToWorldScale : DefaultViewDistance;
						viewDistance *= revitFactor;
						if(camera.HasTarget)
						{
							var targetPointTest = camera.Target.ToNative() * revitFactor;
							double distToTarget = targetPointTest.DistanceTo(cameraPos);
							if(distToTarget > DistanceToTargetThreshold * revitFactor)
							{
								viewDistance = distToTarget;
							}
						}
						camForward *= viewDistance;
						viewTableRecord.PerspectiveEnabled = false;
						viewTableRecord.BackClipEnabled = false;
						viewTableRecord.FrontClipEnabled = false;
						viewTableRecord.FrontClipDistance = viewDistance;
						double newViewHeight = camera.ViewToWorldScale * revitFactor + toISO_CameraFix;
						double aspect = viewTableRecord.Width / viewTableRecord.Height;
						viewTableRecord.Height = newViewHeight;
						viewTableRecord.Width = viewTableRecord.Height * aspect;
						viewTableRecord.Target = cameraPos + camForward;
						viewTableRecord.ViewDirection = camForward.Negate();
						// CenterPoint is set before the clip flags here, unlike in OnShowClashes;
						// both leave the view centred on the target.
						viewTableRecord.CenterPoint = new Point2d(0.0, 0.0);
						viewTableRecord.FrontClipAtEye = false;
						viewTableRecord.ViewTwist = 0;

						Log.Write("camera Height: {0} Width: {1} Target: {2} ViewDirection: {3}, central point: {4}", viewTableRecord.Height, viewTableRecord.Width, viewTableRecord.Target, viewTableRecord.ViewDirection, viewTableRecord.CenterPoint);
						doc.Editor.SetCurrentView(viewTableRecord);
						// Visibility and selection run inside the view block, after SetCurrentView
						// and before the commit.
						MakeAllEntityVisible();
						if(request.VisualOperation == vim.Switchback.VisualOperation.HideRest || request.VisualOperation == vim.Switchback.VisualOperation.IsolateSelection)
						{
							ApplyIsolate(request.Isolated);
						}
						if(request.Selected.Count > 0)
						{
							ApplySelection(request.Selected);
						}
						tr.Commit();
					}
				}
			}
		}
		/// <summary>
		/// Turns the requested handle strings into a set, then scans model space for entities whose
		/// handle matches and makes them the implied selection. The scan stops once as many ids as
		/// requested entities are found; duplicate handles shrink the set, so such a scan runs to
		/// the end.
		/// </summary>
		void ApplySelection(List<vim.Switchback.Entity> selections)
		{
			if(selections.Count > 0)
			{
				var db = Application.DocumentManager.MdiActiveDocument.Database;
				var editor = Application.DocumentManager.MdiActiveDocument.Editor;
				HashSet<string> inputIds = new HashSet<string>();
				foreach(var s in selections)
				{
					inputIds.Add(s.AuthoringToolId);
				}
				using(Transaction tr = db.TransactionManager.StartTransaction())
				{
					BlockTable acBlkTbl = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
					BlockTableRecord ms = (BlockTableRecord)tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForRead);
					List<ObjectId> ids = new List<ObjectId>();
					foreach(ObjectId id in ms)
					{
						var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
						if(inputIds.Contains(entity.Handle.ToString()))
						{
							ids.Add(id);
							if(ids.Count == selections.Count) break;
						}
					}
					editor.SetImpliedSelection(ids.ToArray());
				}
			}
		}

		/// <summary>
		/// Safe to call repeatedly: with no isolator it only refreshes the screen and disables the
		/// undo button.
		/// </summary>
		private void MakeAllEntityVisible()
		{
			var ed = Application.DocumentManager.MdiActiveDocument.Editor;
			objectIsolator?.RestoreVisibility(Application.DocumentManager.MdiActiveDocument);
			objectIsolator = null;
			Application.UpdateScreen();
			ed.Regen();
			MakeButtonEnable(false, evvirelUndoIsolateCommandId);
		}

		/// <summary>
		/// Replaces objectIsolator without restoring the old one, so callers run
		/// MakeAllEntityVisible first. Every model-space entity, including those on locked layers,
		/// is shown when its handle is in selections and hidden otherwise. That check costs one
		/// list search per entity.
		/// </summary>
		public void ApplyIsolate(List<vim.Switchback.Entity> selections)
		{
			var db = Application.DocumentManager.MdiActiveDocument.Database;
			var ed = Application.DocumentManager.MdiActiveDocument.Editor;
			using(Transaction tr = db.TransactionManager.StartTransaction())
			{
				BlockTable acBlkTbl = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
				BlockTableRecord ms = (BlockTableRecord)tr.GetObject(acBlkTbl[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
				objectIsolator = new ObjectsIsolater(Application.DocumentManager.MdiActiveDocument);
				foreach(ObjectId id in ms)
				{
					var ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
					if(selections.Exists(e => e.AuthoringToolId == (ent.Handle.ToString())))
					{
						objectIsolator.MakeEntityVisible(ent);
					}
					else
					{
						objectIsolator.MakeEntityInvisible(ent);
					}
				}
				// The undo button is enabled only after every entity has been processed.
				MakeButtonEnable(true, evvirelUndoIsolateCommandId);
				tr.Commit();
				Application.UpdateScreen();
				ed.Regen();
			}
		}
		/// <summary>
		/// Tries three ways to resolve the sheet id, stopping at the first success. The first is a
		/// layout in the active document, the second a sheet-set sheet handle, and the third a
		/// Plant 3D drawing guid.
		/// </summary>
		public void OnShow2DRequest(vim.Switchback.From2d_Request request)
		{
			if(request.Sheet == null)
				return;
			string g_for_open = request.Sheet.guid;
			// first try to find layout in open documents
			if(OpenLayoutFromOpenedDocument(g_for_open))
			{
				return; // READY
			}
			// second try to open layout opened document as a file (AcSmSheetSetMgr)
			if(OpenLayoutAsAcSmSheet(g_for_open))
			{
				return; // READY
			}
			// third - P3D try to open as project file
			OpenLayoutPlant3D(g_for_open);
		}		
		#region open layout
		/// <summary>
		/// Only runs under Plant 3D. Searches each project part's drawings for a matching guid and
		/// opens the first match read-only; errors are logged and reported as false.
		/// </summary>
		private bool OpenLayoutPlant3D(string guidForOpen)
		{
			try
			{
				if(Export.CadFamily != CadFamily.Plant3D)
				{
					return false;
				}
				Autodesk.ProcessPower.ProjectManager.PlantProject project = Autodesk.ProcessPower.PlantInstance.PlantApplication.CurrentProject;
				if(project == null)
				{
					return false;
				}
				foreach(Autodesk.ProcessPower.ProjectManager.Project subProject in project.ProjectParts)
				{
					PnPProjectDrawing d = subProject.GetPnPDrawingFiles().Find(dwg => dwg.Guid == guidForOpen);
					if(d != null)
					{
						Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Application.DocumentManager, Path.Combine(project.ProjectFolderPath, d.RelativeFileName), true);
						return true;
					}
				}				
			}
			catch(Exception exc)
			{
				Log.Write("Exception occurred in OpenLayoutPlant3D: {0}", exc.ToString());
			}
			return false;
		}
		/// <summary>
		/// Walks every sheet-set database known to the sheet set manager. It has no try block, so
		/// COM errors reach the caller, which is From2d's catch.
		/// </summary>
		private bool OpenLayoutAsAcSmSheet(string g_for_open)
		{
			AcSmSheetSetMgr acSmSheetSetMgr = new AcSmSheetSetMgr();
			IAcSmEnumDatabase acSmEnumDatabase = acSmSheetSetMgr.GetDatabaseEnumerator();
			acSmEnumDatabase.Reset();
			for(AcSmDatabase it = acSmEnumDatabase.Next(); it != null; it = acSmEnumDatabase.Next())
			{
				AcSmSheetSet itss = it.GetSheetSet();
				if(OpenLayoutInSheetSet(itss.GetSheetEnumerator(), g_for_open))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Recursive search over a component enumerator. Subsets with a non-empty name are searched
		/// in depth; sheets are matched by object handle. A matching sheet whose file is missing
		/// returns false, which ends this enumerator's walk, while outer levels go on searching.
		/// </summary>
		private bool OpenLayoutInSheetSet(IAcSmEnumComponent it, string g_for_open)
		{
			try
			{
				for(IAcSmComponent sheet = it.Next(); sheet != null; sheet = it.Next())
				{
					string typeName = sheet.GetTypeName();
					switch(typeName)
					{
						case "AcSmSubset":
							AcSmSubset sheetSs = (AcSmSubset)sheet;
							if(!string.IsNullOrEmpty(sheetSs.GetName()))
							{
								if(OpenLayoutInSheetSet(sheetSs.GetSheetEnumerator(), g_for_open))
								{
									return true;
								}
							}
							continue;
						case "AcSmSheet":
							AcSmSheet acSmSheet = (AcSmSheet)sheet;
							if(acSmSheet.GetObjectId().GetHandle() == g_for_open)
							{
								FileInfo fl = new FileInfo(acSmSheet.GetLayout().GetFileName());
								if(File.Exists(fl.FullName))
								{
									Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Application.DocumentManager, fl.FullName, true);
									return true;
								}
								else
								{
									return false;
								}
							}
							else
							{
								continue;
							}
						default:
							continue;
					}
				}
			}
			catch(Exception exc)
			{
				SLog.Write("Exception occurred in OpenLayoutInSheetSe: {0}", exc.ToString());
			}
			return false;
		}
		/// <summary>
		/// Compares the id with the active file name (no extension) joined to each non-Model layout
		/// name, so file Plan with layout A1 matches "PlanA1". An unsaved document uses "unnamed".
		/// With no match, the transaction is disposed uncommitted.
		/// </summary>
		private bool OpenLayoutFromOpenedDocument(string g_for_open)
		{
			Document acDoc = Application.DocumentManager.MdiActiveDocument;
			Database acCurDb = Application.DocumentManager.MdiActiveDocument.Database;
			LayoutManager acLayoutMgr = LayoutManager.Current;
			try
			{
				using(acDoc.LockDocument())
				{
					using(var acTrans = acDoc.Database.TransactionManager.StartTransaction())
					{
						// loop through the layout managers to find the one that 
						// matches the name specified
						DBDictionary layouts = (DBDictionary)acTrans.GetObject(acCurDb.LayoutDictionaryId, OpenMode.ForRead);
						var alayout_name = Path.GetFileNameWithoutExtension(string.IsNullOrEmpty(acDoc.Name) ? "unnamed" : acDoc.Name);
						// loop through found list of layouts
						foreach(DBDictionaryEntry item in layouts)
						{
							if(item.Key != "Model")
							{
								if(g_for_open == alayout_name + item.Key)
								{
									// sets the layout as current
									acLayoutMgr.CurrentLayout = item.Key;
									acTrans.Commit();
									return true;
								}
							}
						}
					}
				}
			}
			catch(Exception exc)
			{
				SLog.Write("Exception occurred in OpenLayoutFromOpenedDocument: {0}", exc.ToString());
			}
			return false;
		}
		#endregion open layout

		/// <summary>
		/// Builds an issue request for the active document. In model space it adds a screenshot and
		/// the camera; in a layout it adds the identified sheet. Caught exceptions leave those
		/// parts unset, and the method returns true in every case, even when result is still null.
		/// </summary>
		bool TryCreateNewIssueRequest(vim.SwitchbackLink switchbackLink, out vim.Switchback.ToIssue_Request result)
		{
			SLog.Write("CreateNewIssueRequest");
			result = null;
			vim.SMarker.Snapshot snapshot = null;
			try
			{
				result = new vim.Switchback.ToIssue_Request()
				{
					CadHostAppId = Export.CadFamily == CadFamily.Plant3D ? (int)vim.HostApp.Id.plant3d : (int)vim.HostApp.Id.autocad,
					Guid = Guid.NewGuid().ToString(),
					Version = 1,
					Snapshot = snapshot,
					VisualOperations = CreateVisualOperations(switchbackLink),
					SwitchbackLink = switchbackLink
				};
				Document doc = Application.DocumentManager.MdiActiveDocument;
				using(doc.LockDocument())
				{
					var db = doc.Database;
					if(db.TileMode)
					{
						using(Transaction tr = db.TransactionManager.StartTransaction())
						{
							try
							{
								//selected markers
								if(MarkersApp.Instance.MarkerSelection != null)
								{
									foreach(ObjectId id in MarkersApp.Instance.MarkerSelection)
									{
										var ent = tr.GetObject(id, OpenMode.ForWrite, false, true) as Autodesk.AutoCAD.DatabaseServices.Entity;
										if(ent != null)
										{
											ent.Highlight();
										}
									}
								}
								Application.UpdateScreen();
								Application.DocumentManager.MdiActiveDocument.Editor.Regen();
								ScreenCapture sc = new ScreenCapture();
								using(System.Drawing.Image img = sc.CaptureScreen2(Application.DocumentManager.MdiActiveDocument))
								{
									// Two resized copies are made, with 1024 and 300 passed as the
									// size. The small one is stored only if the large one
									// succeeded.
									MemoryStream ms = sc.ImageResizeToStream(img, 1024);
									var ms_small = sc.ImageResizeToStream(img, 300);
									if(ms != null)
									{
										snapshot = new vim.SMarker.Snapshot
										{
											filename = "snapshot.png",
											sub_markups_type = 8
										};
										snapshot.buffer_original = ms.ToArray();
										if(ms_small != null)
											snapshot.buffer_small = ms_small.ToArray();
									}
								}
								result.Snapshot = snapshot;
							}
							catch(Exception exc)
							{
								SLog.Write("Taking screenshot exception: {0}", exc.ToString());
							}
							using (ViewTableRecord view = doc.Editor.GetCurrentView())
							{
								try
								{
									// The target plus ViewDirection gives the eye position,
									// because ViewDirection points from target to eye.
									Point3d target = view.Target;
									Point3d camPos = target.Add(view.ViewDirection);
									Vector3d forward = view.ViewDirection.Negate();
									forward = forward.DivideBy(forward.Length);
									// The up vector comes from the horizontal part of forward.
									// Looking straight down uses +Y. Otherwise that part is turned
									// to a right vector (y, -x) and crossed with forward: forward
									// (1,0,0) gives right (0,-1,0) and up (0,0,1).
									Vector3d up = new Vector3d(forward.X, forward.Y, 0);
									if(up.IsZeroLength())
									{
										up = new Vector3d(0, 1, 0);
									}
									else
									{
										up = up.DivideBy(up.Length);
										up = new Vector3d(up.Y, -up.X, 0);
										up = up.CrossProduct(forward);
									}

									// Not inverted here, so values go from drawing units to feet
									// (1/12 for inches). Forward and up are renormalized, so only
									// the position changes scale.
									double revitFactor = UnitsConverter.GetConversionFactor(db.Insunits, UnitsValue.Feet);
									camPos = camPos.MultiplyBy(revitFactor);
									forward = forward.MultiplyBy(revitFactor);
									forward = forward.DivideBy(forward.Length);
									up = up.MultiplyBy(revitFactor);
									up = up.DivideBy(up.Length);

									// For orthographic views, the eye position is replaced by
									// Utils.CalculateOrthoCameraPosition.
									if(!view.PerspectiveEnabled)
									{
										camPos = Utils.CalculateOrthoCameraPosition(tr, view, camPos);
									}
									result.Camera = new vim.Switchback.CameraSwitchback
									{
										Type = view.PerspectiveEnabled ? vim.CameraTransform5.CameraType.Perspective : vim.CameraTransform5.CameraType.Orthographic,
										Position = camPos.FromNative(),
										Forward = forward.FromNative(),
										Up = up.FromNative(),
										FieldOfView = (float)(Math.Atan2(view.Height, view.ViewDirection.Length) * 180.0 / Math.PI) * 2,
										ViewToWorldScale = (float)(view.Height * revitFactor),
									};
								}
								catch(Exception exc)
								{
									SLog.Write("During setUp camera psosition (new issue creating) exception occurred: {0}", exc.ToString());
								}
							}
							//comment to see vim selection to create issue
							tr.Abort();
						}
					}
					else
					{
						//layout mode in AutoCad
						vim.SMarker.Sheet sheet = SheetsExport.IdentifyWith_AecSheet(Application.DocumentManager.MdiActiveDocument);
						if(sheet == null)
							sheet = SheetsExport.IdentifyWith_AcSmSheet(Application.DocumentManager.MdiActiveDocument);
						if(sheet == null)
							sheet = SheetsExport.IdentifyWith_OpenedSheet(Application.DocumentManager.MdiActiveDocument);
						if(sheet != null)
						{
							sheet.viewCenter = new vim.Vector2();
							sheet.viewCenter.x = 0.5f;
							sheet.viewCenter.y = 0.5f;
							sheet.viewMarker = sheet.viewCenter;
							sheet.viewScale = 1;
							sheet.aspect = 0.8f;
							result.Sheet = sheet;
						}
					}
				}
			}
			catch(Exception exc)
			{
				SLog.Write("On Switchback rom Tekla to Evvirel, From2d exception: {0}", exc.ToString());
			}
			return true;
		}

		/// <summary>
		/// Returns null when there is no marker selection. Otherwise each selected marker id is
		/// converted through the provider factory with the link and file name. The items are
		/// serialized and hashed into one external-set condition inside a single visual operation.
		/// </summary>
		List<vim.SearchProto.VisualOperation> CreateVisualOperations(vim.SwitchbackLink switchbackLink)
		{
			ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, ObjectId> factQkj = new Evvirel.LIILS.AUTOCAD.ProviderFactory();

			List<vim.SearchProto.SelectionStorageItemLIILS> items = new List<vim.SearchProto.SelectionStorageItemLIILS>();
			string fileName = Path.GetFileNameWithoutExtension(Application.DocumentManager.MdiActiveDocument.Name);
			if(MarkersApp.Instance.MarkerSelection == null) return null;

			var linkLinkData = new SwitchbackLinkData(switchbackLink, fileName);
			foreach(ObjectId id in MarkersApp.Instance.MarkerSelection)
			{
				items.Add(factQkj.From(linkLinkData, id).Get());
			}
			var storageList = new vim.SearchProto.SelectionStorageItemsLIILS() { items = items };
			// The byte buffer is both stored and hashed, and count matches the number of items.
			var storage = vim.SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(storageList);
			var val = new List<vim.SearchProto.VisualOperation>
			{
				new vim.SearchProto.VisualOperation
				{
					selection = new vim.SearchProto.SmartSelectionCondition
					{
						items = new List<vim.SearchProto.Condition>
						{
							new vim.SearchProto.Condition
							{
								selection_cond = new vim.SearchProto.SelectionCondition
								{
									operaion = vim.SearchProto.DSubject.set_external,
									storage_slot = new vim.SearchProto.SelectionStorageSlot {
										storage_format = vim.SearchProto.DStorageFormat.STORAGE_LIILS_3,
										count = items.Count,
										storage = storage,
										storage_hash = (long)vim.Hash.Long(storage)
									}
								}
							}
						}
					}
				}
			};
			return val;
		}
		/// <summary>
		/// Copies the three id fields from the item into a new permanent id.
		/// </summary>
		static ralveto.Project.PermanentInstanceCadPartId CreatePermanentIdFromLIIL(vim.SearchProto.SelectionStorageItemLIIL liil)
		{
			var res = new ralveto.Project.PermanentInstanceCadPartId
			{
				cad_id = liil.cad_id,
				instance_cad_part_id = liil.instance_cad_part_id,
				sceneBindUniqueId = liil.sceneBindUniqueId
			};
			return res;
		}

		/// <summary>
		/// The dispatcher of the thread that constructed this instance.
		/// </summary>
		public Dispatcher dispatcher { get; private set; }
		/// <summary>
		/// Non-null while an export is in progress; OnExport refuses a new export until it is
		/// cleared.
		/// </summary>
		public ProgressBar exportProgress
		{
			get; set;
		}

		#region register acad service
		/// <summary>
		/// Order matters. The assembly resolver goes in first; the CAD family is read from the
		/// command line before anything branches on it; the host id is set before logging and the
		/// service client start. Plant 3D opens its project from the arguments. Other hosts report
		/// the current document once the service connects.
		/// </summary>
		void doStartup()
		{
			AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler( "EvvirelAddin_v5");
			string version = null;
			string[] command_line_args = Environment.GetCommandLineArgs();
			Export.CadFamily = Utils.GetCadFamily(command_line_args);
			version = Utils.GetAutoCADVersionInfo();
			SLog.Write(version);
			vim.HostApp.Id host_app_id = (Export.CadFamily == CadFamily.Plant3D) ? vim.HostApp.Id.plant3d : vim.HostApp.Id.autocad;
			vim.HostApp.@set(vim.HostApp.Runtime.dotnet_core, host_app_id);
			Logging.InitializeVibLog(host_app_id);
			SLog.Write($"Autocad plugin revizion: {typeof(ralveto.Utils).Assembly.GetName().Version}");
			SLog.Write("Autocad Version {0} : {1}", Application.Version.Major.ToString(), Application.Version.Minor.ToString());
			appMaster = new AppAutocadMaster(Export.CadFamily == CadFamily.Plant3D ? AppType.Plant3D : AppType.Autocad, version);
			ServiceClient.Singleton.Init(appMaster, ServiceClient.NewAppMirror);
			Log.Write("Starting arguments: {0}", string.Join(" ", command_line_args));
			if(Export.CadFamily == CadFamily.Plant3D)
			{
				P3DUtils.OpenP3DProjectByArgs(command_line_args);
				P3D_Hierarchy_Builder.SetUpPlant3DtStartEvent(this);
			}
			else
			{
				appMaster.ActionOnConnected += (app) =>
				{
					if(app == appMaster)
					{
						// Queues the report onto MarkersApp's dispatcher instead of reading the
						// document inside the connection callback.
						MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
							{
								if(Application.DocumentManager != null && (Application.DocumentManager.CurrentDocument != null))
								{
									SLog.Write($"EvvirelMarkersApp.OnConnected DocumentActivated: '{Application.DocumentManager.CurrentDocument.Name}'");
									SendDocumentInfoToService(Application.DocumentManager.CurrentDocument);
								}
							})
						);
					}
				};
			}
			ServiceClient.Singleton.Begin(30, false);
			Application.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;
			Application.DocumentManager.DocumentActivationChanged += DocumentManager_DocumentActivationChanged;
		}
		/// <summary>
		/// Sends document info only when NewValue is true and the running command is SAVEAS or
		/// QSAVE; other activation changes are ignored.
		/// </summary>
		void DocumentManager_DocumentActivationChanged(object sender, DocumentActivationChangedEventArgs e)
		{
			string command_active = Application.DocumentManager.MdiActiveDocument?.CommandInProgress;
			bool to_send = e.NewValue;//set to send, if document is set to active
			if(to_send)
			{
				to_send = (command_active == @"SAVEAS" || command_active == @"QSAVE") ? true : false;
			}
			if(to_send)
			{
				SendDocumentInfoToService(Application.DocumentManager.MdiActiveDocument);
			}
		}
		/// <summary>
		/// Under Plant 3D this is the project path; otherwise it is the current document's full
		/// name.
		/// </summary>
		public string GetActiveProjectPath()
		{
			if(Export.CadFamily == CadFamily.Plant3D)
			{
				return P3DUtils.GetPlant3DProjectPath();
			}
			return Application.DocumentManager.CurrentDocument.Name;
		}

		public string GetActiveProjectName()
		{
			if(Export.CadFamily == CadFamily.Plant3D)
			{
				return P3DUtils.GetActiveProjectName();
			}
			return Path.GetFileName(Application.DocumentManager.CurrentDocument.Name);
		}
		public  void Previews_Request(string path, string thumbPath)
		{
			(ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestPreview(path);
		}
		/// <summary>
		/// Under Plant 3D the path and id are the project path and project name; otherwise both are
		/// the document name. Nothing is broadcast when the document or path is null.
		/// </summary>
		public void SendDocumentInfoToService(Document doc)
		{
			if(doc != null)
			{
				SLog.Write($"EvvirelMarkersApp.DocumentActivated: '{doc.Name}'");
				string containerPath = Export.CadFamily == CadFamily.Plant3D ? P3DUtils.GetPlant3DProjectPath() : doc.Name;
				string containerId = Export.CadFamily == CadFamily.Plant3D ? GetActiveProjectName() : doc.Name;
				if(containerPath != null)
				{
					appMaster.PostAsBroadcast(new vim.SMarkerApi { code = vim.SMarkerApi.Code.open_file, file_name = containerPath, model_name = containerId, result = 0 });
				}

			}
		}
		/// <summary>
		/// Fires on every document switch. The undo button is disabled, but objectIsolator is left
		/// as it is.
		/// </summary>
		void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e)
		{
			// disable by get autocad focus. as a dimm redaction ellimination.
			MakeButtonEnable(false, evvirelUndoIsolateCommandId);
			//Send to Service Layer name of active .dwg file
			SendDocumentInfoToService(e.Document);
		}

		void doShutdown()
		{
			Application.DocumentManager.DocumentActivated -= DocumentManager_DocumentActivated;
			Application.DocumentManager.DocumentActivationChanged -= DocumentManager_DocumentActivationChanged;
		}
		#endregion

		/// <summary>
		/// Called by AutoCAD on load. Startup runs now, and the load flag waits for the first Idle
		/// event.
		/// </summary>
		public void Initialize()
		{
			doStartup();
			Application.Idle += OnIdleEventHandler;
		}

		/// <summary>
		/// The first Idle event marks the app loaded and unsubscribes. The flag check covers an
		/// event already queued. A night export held by OnExport is then replayed, and passes
		/// because the flag is now set.
		/// </summary>
		void OnIdleEventHandler(object sender, EventArgs e)
		{
			if(b_app_is_loaded)
				return;
			Application.Idle -= OnIdleEventHandler;
			b_app_is_loaded = true;

			if(night_export_arg.from != null)
			{
				OnExport(night_export_arg.from, night_export_arg.data, night_export_arg.answer, night_export_arg.progress);
			}
		}

		public void Terminate()
		{
		}

		/// <summary>
		/// Only for night exports: the active document is closed and its changes discarded.
		/// </summary>
		public void ExitApp(bool isOk)
		{
			if(Export.exportArgs?.is_night ?? false)
			{
				if(Application.DocumentManager.MdiActiveDocument != null)
				{
					Log.Write("Exit App. Close and discard : " + Application.DocumentManager.MdiActiveDocument.Name);
					DocumentExtension.CloseAndDiscard(Application.DocumentManager.MdiActiveDocument);
				}
			}
		}

		public AutocadToBeldelin()
		{
			Instance = this;
			dispatcher = Dispatcher.CurrentDispatcher;
		}

		/// <summary>
		/// Answers with null when the merge data is null or its retrieval throws.
		/// </summary>
		public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			SLog.Write("OnGetMergeData");
			vim.CadMergeData mergeData = null;
			try
			{
				mergeData = AutoCADLinkMerger.GetMergeData();
			}
			catch(Exception exc)
			{
				SLog.Write($"OnGetMergeData exception: {exc.ToString()}");
			}
			answer(mergeData != null ? vim.CadMergeData.SerializeToBytes(mergeData) : null);
		}

		/// <summary>
		/// The three button handlers do nothing when the service's app master is not an
		/// AppCadMasterClient.
		/// </summary>
		public void OnButtonExport()
		{
			(ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdExport(null);
		}

		public void OnButtonNight()
		{
			(ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdNight(null);
		}

		public void OnButtonProjectLink()
		{
			(ServiceClient.Singleton.appMaster as AppCadMasterClient)?.CmdProjectLink();
		}		
		public void OnButtonUndoIsolate()
		{
			RestoreVisibility();
		}
		/// <summary>
		/// Ignored when there is no client or it is busy. The switchback link is fetched
		/// asynchronously, and the request is built on MarkersApp's dispatcher, where the document
		/// and screen are read.
		/// </summary>
		public void OnButtonNewIssue()
		{
			var client = ServiceClient.Singleton.appMaster as AppCadMasterClient;
			if(client == null)
			{
				return;
			}
			if(client.isCmdBusy)
			{
				return;
			}
			client.RequestGetSwitchbackLink(switchbackLink =>
			{
				MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal,
					new Action(() =>
					{
						if (TryCreateNewIssueRequest(switchbackLink, out var request))
						{
							client.CommandNewIssueExecuted(request);
						}
					})
				);
			});
		}
		/// <summary>
		/// Steps in order: flush the log; reply -3 if an export is running or the data cannot be
		/// deserialized; hold an early night export without replying. Then load FabricationAPI.dll,
		/// where a failure is only logged, create the progress bar and queue the export. It returns
		/// before the export runs.
		/// </summary>
		public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
		{
			SLog.Flush();
			if(exportProgress != null)
			{
				answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs() { res = -3, error_message = "Protocol conflict" }));
				return;
			}
			vim.ExportArgs export_args = null;
			try
			{
				export_args = vim.ExportArgs.Deserialize(data);
			}
			catch(Exception exc)
			{
				string msg = exc.ToString();
				SLog.Write(msg);
				answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs() { res = -3, error_message = msg }));
				return;
			}
			if(export_args.is_night && (!b_app_is_loaded))
			{
				// The answer callback is kept, and it is answered when OnIdleEventHandler replays
				// this call.
				night_export_arg.from = from;
				night_export_arg.data = data;
				night_export_arg.answer = answer;
				night_export_arg.progress = progress;
				return;
			}
			try//load fabrication api
			{
				Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FabricationAPI.dll"));
			}
			catch(Exception exc)
			{
				Log.Write("Exception occured Can't locad FabricationAPI.dll: {0}", exc.ToString());
			}
			exportProgress = new ProgressBar(this, answer, progress);

			bool isCancel = false;
			MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal,
				new Action(() =>
				{
					ResultInfo res = ResultInfo.Ok;
					try
					{
						using (Application.DocumentManager.MdiActiveDocument.LockDocument())
						{
							// Night exports open the described sheet sets before exporting.
							if (export_args.is_night)
							{
								SheetsExport.OpentSheetSets(export_args.export_params.file_descrip);
							}
							isCancel = Export.DoExport(export_args, exportProgress);
						}
					}
					catch(Exception exc)
					{
						Log.Write("Exception occured: {0}", exc.ToString());
						res = ResultInfo.FromException(exc, "Exporting");
					}
					finally
					{
						// A failure is reported with its exception. isCancel is not used here: a
						// cancelled DoExport has already ended the bar with UserCancel, which
						// released it.
						if(exportProgress != null)
						{
							exportProgress.End(res, "Autocad");
						}
					}
				})
			);
		}

		/// <summary>
		/// Deserializes on the calling thread, then shows the sheet dialog modally on MarkersApp's
		/// dispatcher. It replies with the selected sheet ids. When no sheet list is available, it
		/// replies with all_sheets false and no sheet lists.
		/// </summary>
		public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			vim.ExportSheetsDialog args = vim.ExportSheetsDialog.Deserialize(data);
			vim.ExportParams exportParams = args.export_params;
			MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal,
				new Action(() =>
				{
					if(MarkersApp.Instance == null)
					{
						return;
					}
					using(Application.DocumentManager.MdiActiveDocument.LockDocument())
					{
						SheetComponents = SheetsExport.GetSheetsLit(null, true, null, null);
						if(SheetComponents != null)
						{
							SheetsProvider provider = new SheetsProvider(SheetComponents, exportParams, vim.HostApp.id);
							SheetsWindow sheetsWindow = new SheetsWindow(provider);
							sheetsWindow.UpdateAvatar(args.avatarUrl);
							sheetsWindow.UpdateOnlineStatus(args.is_online);
							sheetsWindow.ShowDialog();
							bool allSheets = true;
							// allSheets starts as true and may be changed by the provider.
							SelectedSheets = provider.GetSelectedSheets(ref allSheets);
							// An empty selection clears the ids and turns off all_sheets.
							if(SelectedSheets.Count == 0)
							{
								exportParams.int_sheets.Clear();
								exportParams.all_sheets = false;
							}
							else
							{
								exportParams.int_sheets = new List<int>(SelectedSheets.Count);
								foreach(vim.SSheet sheet in SelectedSheets)
								{
									exportParams.int_sheets.Add(sheet.id);
								}
								exportParams.all_sheets = allSheets;
							}
							var viewModel = sheetsWindow.DataContext as SheetsWindowViewModel;
							if(viewModel == null)
							{
								return;
							}
							var dialogResult = new vim.ExportSheetsDialog { export_params = exportParams, is_cancel = false, is_prev = viewModel.Prev };
							answer(vim.ExportSheetsDialog.SerializeToBytes(dialogResult));
							return;
						}
						exportParams.all_sheets = false;
						exportParams.int_sheets = null;
						exportParams.string_sheets = null;
						var emptyResult = new vim.ExportSheetsDialog { export_params = exportParams, is_cancel = false, is_prev = false };
						answer(vim.ExportSheetsDialog.SerializeToBytes(emptyResult));
					}
				})
			);
		}
		/// <summary>
		/// Starts from the sheet-set base paths and adds an ACAD_TYPE product switch chosen by CAD
		/// family. Fabrication adds no switch, and unlisted families get the plain AutoCAD one.
		/// Plant 3D also adds its project path when one is found.
		/// </summary>
		public void OnGetFileDesc(AppCommon from, byte[] data, Action<byte[]>answer)
		{
			SLog.Write("OnGetFileDesc");
			Dictionary<string, string> dic_data = SheetsExport.GetSheetSetBasePath();
			switch(Export.CadFamily)
			{
				case CadFamily.Plant3D:
					string plan3d = P3DUtils.GetPlant3DProjectPath();
					if(!string.IsNullOrEmpty(plan3d))
					{
						Log.Write("Scheduler P3D project path added: {0}", plan3d);
						dic_data.Add("PLAN3D_PROJECT_PATH", plan3d);
					}
					else
					{
						Log.Write("Scheduler P3D project path was NOT FOUND!");
					}
					dic_data.Add("ACAD_TYPE", "/product PLNT3D");
					break;
				case CadFamily.Civil3D:
					dic_data.Add("ACAD_TYPE", "/product C3D");
					break;
				case CadFamily.Architecture:
					dic_data.Add("ACAD_TYPE", "/product ACA");
					break;
				case CadFamily.MEP:
					dic_data.Add("ACAD_TYPE", "/product MEP");
					break;
				case CadFamily.AdvanceSteel:
					dic_data.Add("ACAD_TYPE", "/product ADVS");
					break;
				case CadFamily.Fabrication:
					break;
				default:
					dic_data.Add("ACAD_TYPE", "/product ACAD");
					break;
			}
			vim.ObjectDescripData data1 = vim.ObjectDescripData.FromDictionary(dic_data);
			answer(data1 != null ? vim.ObjectDescripData.SerializeToBytes(data1) : null);
		}
		/// <summary>
		/// Hides, across every tab and panel, each ribbon item whose macro command is
		/// NIGHTSCHEDULE5.
		/// </summary>
		static void HideOldSchedulerButton()
		{
			RibbonControl ribbon = ComponentManager.Ribbon;
			if(ribbon == null)
			{
				return;
			}

			foreach(RibbonTab tab in ribbon.Tabs)
			{
				foreach(RibbonPanel panel in tab.Panels)
				{
					foreach(RibbonItem item in panel.Source.Items)
					{
						if(item == null) continue;
						RibbonMenuMacro macro = item.Tag as RibbonMenuMacro;
						if(macro?.CLICommand == "NIGHTSCHEDULE5") item.IsVisible = false;
					}
				}
			}
		}
		/// <summary>
		/// The four switchback entry points time and log the work and swallow any exception. Each
		/// returns success whatever happened. FromIssue shares OnShowMarker with From3d.
		/// </summary>
		public vim.Switchback.PlainResponse From3d(vim.Switchback.From3d_Request request)
		{
			using (var logger = new ralveto.Utils.LogStopwatch("Processing From3d switchback:"))
			{
				try
				{
					OnShowMarker(request);
				}
				catch(Exception exc)
				{
					SLog.Write("On SwitchbackSupporter, From3d exception: {0}", exc.ToString());
				}
			}
			return new vim.Switchback.PlainResponse
			{
				Result = vim.Switchback.Result.success,
			};
		}
		public vim.Switchback.PlainResponse FromIssue(vim.Switchback.From3d_Request request)
		{
			using (var logger = new ralveto.Utils.LogStopwatch("Processing FromIssue switchback:"))
			{
				try
				{
					OnShowMarker(request);
				}
				catch(Exception exc)
				{
					SLog.Write("On SwitchbackSupporter, FromIssue exception: {0}", exc.ToString());
				}
			}
			return new vim.Switchback.PlainResponse
			{
				Result = vim.Switchback.Result.success
			};
		}
		public vim.Switchback.PlainResponse FromClash(vim.Switchback.FromClash_Request request)
		{
			using (var logger = new ralveto.Utils.LogStopwatch("Processing FromClash switchback:"))
			{
				try
				{
					OnShowClashes(request);
				}
				catch(Exception exc)
				{
					SLog.Write("On SwitchbackSupporter, FromClash exception: {0}", exc.ToString());
				}
			}
			return new vim.Switchback.PlainResponse
			{
				Result = vim.Switchback.Result.success
			};
		}
		public vim.Switchback.PlainResponse From2d(vim.Switchback.From2d_Request request)
		{
			using (var logger = new ralveto.Utils.LogStopwatch("Processing From2d switchback:"))
			{
				try
				{
					OnShow2DRequest(request);
				}
				catch(Exception exc)
				{
					SLog.Write("On SwitchbackSupporter, From2d exception: {0}", exc.ToString());
				}
			}
			return new vim.Switchback.PlainResponse
			{
				Result = vim.Switchback.Result.success
			};
		}
	}
}
