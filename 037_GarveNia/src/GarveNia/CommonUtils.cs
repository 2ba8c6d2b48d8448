/*
 * Static helpers for a Revit export add-in. They map Revit categories to export object types and
 * cache per-document units and names. They walk linked documents recursively, sometimes carrying
 * cumulative transforms, and convert Revit coordinates into the viewer convention (X, Y, Z) → (-X,
 * Z, -Y). They also build cameras, section planes, snapshots and previews, and find local cached
 * copies of server models. Shared static dictionaries couple the methods: TraverseDocs and
 * A360SearchingLocalCopyForProject fill LinkPathToAbsolutePath, and GetDocName reads it.
 * GetDocName's results stay cached until ClearExportData or RemoveDocFromNameCache, so path
 * mappings should be in place before names are first requested.
 */
using static ralveto.Utils;
using vim;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.DB.Events;
using vimexp;

using Color = Autodesk.Revit.DB.Color;
using Image = System.Drawing.Image;
using B = System.Drawing;
using Log = amazon.lib.Log;
using SLog = DorviLin.SLog;
using IfcGuid = Ifc.IfcGuid;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using System;

namespace GarveNia
{
	using System.Security.Cryptography;
	using System.Text;
	using System.Threading;

	using Path = System.IO.Path;
	using Guid = System.Guid;
	using BoundingBoxXYZ = Autodesk.Revit.DB.BoundingBoxXYZ;
	using Units = Autodesk.Revit.DB.Units;

	public static partial class CommonUtils
	{
		/// <summary>
		/// Host UI document used by OrthoToPerspective; while it is null, OrthoToPerspective
		/// returns null without doing anything.
		/// </summary>
		public static UIDocument UiDocument { get; set; }
		/// <summary>
		/// Host application dereferenced by TryReloadLatest, LinksOperation, GetLanguageId and
		/// A360SearchingLocalCopyForProject. Only the last of these checks it for null.
		/// </summary>
		public static UIApplication UiApplication { get; set; }
		public static WindowInterceptor.HookManager HookManager { get; set; }
		/// <summary>
		/// True when either scheduler-related flag is set.
		/// </summary>
		public static bool IsOpenProjectForScheduler => IsNightExport || IsSettingsFromNewScheduler;
		public static bool IsNightExport { get; set; }
		public static bool IsSettingsFromNewScheduler { get; set; }

		/// <summary>
		/// Resolved once during type initialization, so the label is in the language Revit was
		/// running at that moment.
		/// </summary>
		public static string RevitLabelSheetFilePath { get; } = LabelUtils.GetLabelFor(BuiltInParameter.SHEET_FILE_PATH);
		public static string RevitLabelSheetNumber { get; } = LabelUtils.GetLabelFor(BuiltInParameter.SHEET_NUMBER);
		/// <summary>
		/// Maps a link path (key) to the path it resolves to (value). TraverseDocs adds entries
		/// only when none exists for the key, while UpdateLocalPath overwrites. GetDocName searches
		/// it in reverse, by value.
		/// </summary>
		public static Dictionary<string, string> LinkPathToAbsolutePath { get; } = new Dictionary<string, string>();

		/// <summary>
		/// Assigned only by RemoveTemTextureFolder.
		/// </summary>
		private static string TempTextureFolder { get; set; }
		/// <summary>
		/// Records the first document name seen for each integer hash, so GetSheetDocId can report
		/// two names sharing one hash.
		/// </summary>
		private static Dictionary<ulong, string> IntDocSceneIdChecker { get; } = new Dictionary<ulong, string>();

		/// <summary>
		/// Appended to by SearchingAdditionalTexturePaths and searched last by TryGetRealPath.
		/// Nothing here clears it, so each scan adds its entries again.
		/// </summary>
		private static List<string> AdditionalTexturePaths { get; } = new ();

		internal const int CollisionCategoriesVer = 1; // bump when we have new collision cat param

		/// <summary>
		/// Hashes the id and the document id in that order into a hash seeded with 0. The same pair
		/// always gives the same scene id, and swapping the order of the updates would change every
		/// id.
		/// </summary>
		public static ulong GetSceneId(ulong cadSceneEvvirelId, string documentId)
		{
			var a = vim.Hash.Reset(0UL);
			a.Update(cadSceneEvvirelId);
			a.Update(documentId);

			return a.Get();
		}

		/// <summary>
		/// A null category or a category without an id maps to Other, and any category id not
		/// listed below also falls to Other. Some cases are matched by raw integer value instead of
		/// a named enum member.
		/// </summary>
		public static ObjectDesc.ObjectType ParseType(Category cat)
		{
			if (cat == null || cat.Id == null)
			{
				return ObjectDesc.ObjectType.Other;
			}

			var ret = ObjectDesc.ObjectType.Other;

			// Built-in categories have negative ids, so user-created categories with positive ids
			// never match a case and end up as Other.
			var catId = (BuiltInCategory)cat.Id.IntegerValue;

			switch (catId)
			{
				case BuiltInCategory.OST_Topography:
				case (BuiltInCategory)(-2001341):
				case BuiltInCategory.OST_Roads:
					ret = ObjectDesc.ObjectType.Topography;
					break;

				case BuiltInCategory.OST_Walls:
				case BuiltInCategory.OST_WallsDefault:
				case BuiltInCategory.OST_WallsStructure:
				case BuiltInCategory.OST_WallsSubstrate:
				case BuiltInCategory.OST_WallsInsulation:
				case BuiltInCategory.OST_WallsFinish1:
				case BuiltInCategory.OST_WallsFinish2:
				case BuiltInCategory.OST_WallsMembrane:
					ret = ObjectDesc.ObjectType.Wall;
					break;

				case BuiltInCategory.OST_Floors:
				case BuiltInCategory.OST_FloorsDefault:
				case BuiltInCategory.OST_FloorsStructure:
				case BuiltInCategory.OST_FloorsSubstrate:
				case BuiltInCategory.OST_FloorsInsulation:
				case BuiltInCategory.OST_FloorsFinish1:
				case BuiltInCategory.OST_FloorsFinish2:
				case BuiltInCategory.OST_FloorsMembrane:
				// Structural framing is deliberately grouped with floors under Slab.
				case BuiltInCategory.OST_StructuralFraming:
					ret = ObjectDesc.ObjectType.Slab;
					break;

				case BuiltInCategory.OST_Ceilings:
				case BuiltInCategory.OST_CeilingsDefault:
				case BuiltInCategory.OST_CeilingsStructure:
				case BuiltInCategory.OST_CeilingsSubstrate:
				case BuiltInCategory.OST_CeilingsInsulation:
				case BuiltInCategory.OST_CeilingsFinish1:
				case BuiltInCategory.OST_CeilingsFinish2:
				case BuiltInCategory.OST_CeilingsMembrane:
					ret = ObjectDesc.ObjectType.Ceiling;
					break;

				case BuiltInCategory.OST_Roofs:
				case BuiltInCategory.OST_RoofsDefault:
				case BuiltInCategory.OST_RoofsStructure:
				case BuiltInCategory.OST_RoofsSubstrate:
				case BuiltInCategory.OST_RoofsInsulation:
				case BuiltInCategory.OST_RoofsFinish1:
				case BuiltInCategory.OST_RoofsFinish2:
				case BuiltInCategory.OST_RoofsMembrane:
					ret = ObjectDesc.ObjectType.Roof;
					break;

				case (BuiltInCategory)(-2001263):
					ret = ObjectDesc.ObjectType.Pad;
					break;

				case BuiltInCategory.OST_Stairs:
				case BuiltInCategory.OST_Ramps:
					ret = ObjectDesc.ObjectType.Stairs;
					break;

				case BuiltInCategory.OST_Columns:
				case BuiltInCategory.OST_StructuralColumns:
					ret = ObjectDesc.ObjectType.Column;
					break;

				case (BuiltInCategory)(-2000126):
				case (BuiltInCategory)(-2000127):
				case (BuiltInCategory)(-2000128):
				case (BuiltInCategory)(-2000175):
				case (BuiltInCategory)(-2000946):
				case (BuiltInCategory)(-2000947):
				case (BuiltInCategory)(-2000948):
					ret = ObjectDesc.ObjectType.Railing;
					break;

				case BuiltInCategory.OST_Doors:
					ret = ObjectDesc.ObjectType.Door;
					break;

				case BuiltInCategory.OST_Windows:
				// Curtain wall panels and mullions are classed as windows, not walls.
				case BuiltInCategory.OST_CurtainWallPanels:
				case BuiltInCategory.OST_CurtainWallMullions:
					ret = ObjectDesc.ObjectType.Window;
					break;

				case BuiltInCategory.OST_Furniture:
					ret = ObjectDesc.ObjectType.Furniture;
					break;

				case BuiltInCategory.OST_Planting:
					ret = ObjectDesc.ObjectType.Planting;
					break;

				case BuiltInCategory.OST_Entourage:
					ret = ObjectDesc.ObjectType.Entourage;
					break;

				case BuiltInCategory.OST_DuctAccessory:
				case BuiltInCategory.OST_PipeAccessory:
					ret = ObjectDesc.ObjectType.Accessory;
					break;

				default:
					break;
			}

			return ret;
		}

		/// <summary>
		/// Requires a non-empty list, because points[0] seeds the minimum and an empty list throws.
		/// Example: X values 3, 1, 2 give 1. The first point is compared against itself, which does
		/// no harm.
		/// </summary>
		public static double GetMinX(IList<XYZ> points)
		{
			double minx = points[0].X;
			foreach (XYZ p in points)
				minx = minx < p.X ? minx : p.X;
			return minx;
		}

		/// <summary>
		/// Same scan as GetMinX but keeps the largest X; the list must also be non-empty.
		/// </summary>
		public static double GetMaxX(IList<XYZ> points)
		{
			double maxx = points[0].X;
			foreach (XYZ p in points)
				maxx = maxx > p.X ? maxx : p.X;
			return maxx;
		}

		/// <summary>
		/// Smallest Z, with the same non-empty precondition.
		/// </summary>
		public static double GetMinZ(IList<XYZ> points)
		{
			double minz = points[0].Z;
			foreach (XYZ p in points)
				minz = minz < p.Z ? minz : p.Z;
			return minz;
		}

		/// <summary>
		/// Largest Z, with the same non-empty precondition.
		/// </summary>
		public static double GetMaxZ(IList<XYZ> points)
		{
			double maxz = points[0].Z;
			foreach (XYZ p in points)
				maxz = maxz > p.Z ? maxz : p.Z;
			return maxz;
		}

		/// <summary>
		/// Largest Y, with the same non-empty precondition.
		/// </summary>
		public static double GetMaxY(IList<XYZ> points)
		{
			double maxy = points[0].Y;
			foreach (XYZ p in points)
				maxy = maxy > p.Y ? maxy : p.Y;
			return maxy;
		}

		/// <summary>
		/// Smallest Y, with the same non-empty precondition.
		/// </summary>
		public static double GetMinY(IList<XYZ> points)
		{
			double miny = points[0].Y;
			foreach (XYZ p in points)
				miny = miny < p.Y ? miny : p.Y;
			return miny;
		}

		/// <summary>
		/// Empties the units cache. Until this runs, GetUnits keeps returning the first Units
		/// object it fetched for each document.
		/// </summary>
		public static void ReinitUnits() => Units.Clear();

		/// <summary>
		/// Fetches a document's Units once and caches them by Document. Later changes to the
		/// project units are not seen until ReinitUnits runs. FormatDoubleParameter depends on this
		/// cache.
		/// </summary>
		public static Units GetUnits(Document doc)
		{
			Units units = null;
			if (Units.TryGetValue(doc, out units))
			{
				return units;
			}

			units = doc.GetUnits();
			Units.Add(doc, units);

			return units;
		}

		/// <summary>
		/// Cache behind GetUnits; it keeps a reference to every Document it has seen.
		/// </summary>
		private static Dictionary<Document, Units> Units { get; } =
			new Dictionary<Document, Units>();

		/// <summary>
		/// Points TempTextureFolder at the Textures folder under the system temp path and deletes
		/// it recursively if it exists. Exceptions from Directory.Delete, such as a locked file,
		/// are not caught here.
		/// </summary>
		public static void RemoveTemTextureFolder()
		{
			TempTextureFolder = Path.Combine(Path.GetTempPath(), "Textures");
			if (Directory.Exists(TempTextureFolder))
			{
				Directory.Delete(TempTextureFolder, true);
			}
		}


		/// <summary>
		/// Writes the result into the caller's builder, which is cleared first; a null parameter
		/// leaves it empty. A group whose integer value is -1 uses the localized label. Any other
		/// group uses its enum name with the first three characters dropped and underscores turned
		/// into spaces, so PG_IDENTITY_DATA becomes "IDENTITY DATA".
		/// </summary>
		public static void GetParameterGroup(Parameter parameter, StringBuilder groupParamName)
		{
			groupParamName.Clear();

			if (parameter == null)
			{
				return;
			}

			if ((int)parameter.Definition.ParameterGroup == -1)
			{
				var labelForStr = LabelUtils.GetLabelFor(parameter.Definition.ParameterGroup);
				groupParamName.Append(labelForStr);
			}
			else
			{
				groupParamName.Append(parameter.Definition.ParameterGroup.ToString()).Remove(0, 3).Replace('_', ' ');
			}
		}

		/// <summary>
		/// The parameter's integer value is read as a workset id. An invalid id, a missing workset
		/// or any exception gives an empty string, and exceptions are also logged.
		/// </summary>
		public static string GetWorksetByParameter(Parameter parameter, Document doc)
		{
			var worksetName = string.Empty;
			try
			{
				var worksetValue = parameter.AsInteger();
				var worksetTable = doc.GetWorksetTable();
				var worksetId = new WorksetId(worksetValue);
				var workset = worksetId != WorksetId.InvalidWorksetId ? worksetTable.GetWorkset(worksetId) : null;
				if (workset != null)
				{
					worksetName = workset.Name;
				}
			}
			catch (Exception ex)
			{
				Log.Write("GetWorksetByParameter exception: {0}", ex.ToString());
			}

			return worksetName;
		}

		/// <summary>
		/// Clears val, then appends a display string chosen by storage type. A null doc falls back
		/// to the current document on DocumentStack. The parameter itself must be non-null. An
		/// ElementId value appends the referenced element's name, or nothing if it does not
		/// resolve; StorageType.None appends nothing.
		/// </summary>
		public static void GetParameterValue(Parameter parameter, Document doc, StringBuilder val)
		{
			val.Clear();

			if (doc == null)
			{
				doc = DocumentStack.GetCurrentDocument();
			}

			switch (parameter.StorageType)
			{
				case StorageType.Double:
					// Formatted with the document's cached units, so the text follows that
					// document's unit settings.
					val.Append(FormatDoubleParameter(parameter, doc));
					break;
				case StorageType.ElementId:
					var element = doc.GetElement(parameter.AsElementId());
					if (element != null)
					{
						val.Append(element.Name);
					}

					break;
				case StorageType.Integer:
					val.Append(parameter.AsInteger().ToString());
					break;
				case StorageType.String:
					val.Append(parameter.AsString());
					break;
			}
		}

		/// <summary>
		/// Name cache for GetDocName. ClearExportData empties it, and RemoveDocFromNameCache drops
		/// single entries.
		/// </summary>
		private static Dictionary<Document, string> DocNames { get; } = new Dictionary<Document, string>();
		/// <summary>
		/// Every Guid handed out by GenerateIfcGuid during the current export, used to keep IFC
		/// GUIDs unique. ClearExportData resets it.
		/// </summary>
		private static HashSet<Guid> UniqueIfcGuids { get; } = new();

		/// <summary>
		/// Looks for the same subkey in three places: HKLM in the process's default view, then
		/// HKCU, then HKLM in the 64-bit view. It returns the first "Location" value that names an
		/// existing directory, or an empty string.
		/// </summary>
		public static string GetLighterLocation()
		{
			var lighterPath = string.Empty;

			var revitRegKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Evvirel SA\\Beldelin", false);
			if (revitRegKey != null)
			{
				lighterPath = revitRegKey.GetValue("Location") as string;
				if (lighterPath != null && Directory.Exists(lighterPath))
				{
					return lighterPath;
				}
			}

			revitRegKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Evvirel SA\\Beldelin", false);
			if (revitRegKey != null)
			{
				lighterPath = revitRegKey.GetValue("Location") as string;
				if (lighterPath != null && Directory.Exists(lighterPath))
				{
					return lighterPath;
				}
			}

			// For a 32-bit process the default HKLM view is redirected, so this explicit 64-bit
			// view reaches keys the first lookup could not see.
			using (var view = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
			{
				if (view != null)
				{
					revitRegKey = view.OpenSubKey("Software\\Evvirel SA\\Beldelin", false);
					if (revitRegKey != null)
					{
						lighterPath = revitRegKey.GetValue("Location") as string;
						if (lighterPath != null && Directory.Exists(lighterPath))
						{
							return lighterPath;
						}
					}
				}
			}

			return string.Empty;
		}



		/// <summary>
		/// Reads Revit.ini from the roaming application data folder for the running Revit version.
		/// It takes the first line containing the AdditionalRenderAppearancePaths key and splits
		/// the text after '=' on '|'. Needs a current document on DocumentStack, and errors are
		/// logged rather than thrown.
		/// </summary>
		public static void SearchingAdditionalTexturePaths()
		{
			try
			{
				var revitIniPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\AutoDesk\\Revit\\" +
								   DocumentStack.GetCurrentDocument().Application.VersionName + "\\Revit.ini";
				var line = string.Empty;
				if (File.Exists(revitIniPath))
				{
					Log.WriteOnce("Revit.ini was found: {0}", revitIniPath);
					using (var sr = File.OpenText(revitIniPath))
					{
						while ((line = sr.ReadLine()) != null)
						{
							if (line.Contains("AdditionalRenderAppearancePaths"))
							{
								// If the line has no '=', IndexOf returns -1, so Substring(0)
								// keeps the whole line.
								line = line.Substring(line.IndexOf('=') + 1);
								var paths = line.Split('|');
								foreach (var path in paths)
								{
									// Entries containing ".." are treated as relative and combined
									// with the application base directory. Path.Combine does not
									// collapse the ".." segments.
									if (path.Contains(".."))
									{
										var appRelativePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
										AdditionalTexturePaths.Add(appRelativePath);
										Log.WriteOnce("Additional path for textures added: {0}", appRelativePath);
									}
									else
									{
										AdditionalTexturePaths.Add(path);
										Log.WriteOnce("Additional path for textures added: {0}", path);
									}
								}

								// Only the first matching line is used.
								break;
							}
						}
					}
				}
				else
				{
					Log.WriteOnce("WARNING: Revit.ini was  not found: {0}", revitIniPath);
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("SearchingAddititonalTexturePaths", ex);
			}
		}

		/// <summary>
		/// Reloads the active document from central, making up to three attempts. Each attempt is
		/// timed by a LogStopwatch, and a failed attempt sleeps 20 seconds unless it was the last,
		/// so the worst case waits 40 seconds. Exceptions are logged, not rethrown.
		/// </summary>
		public static string TryReloadLatest()
		{
			var doc = UiApplication.ActiveUIDocument.Document;
			string error = null;
			const int attempts = 3;

			for (var attempt = 0; attempt < attempts; attempt++)
			{
				using (new LogStopwatch(string.Format("try {0} reload latest", attempt), null, true, false))
				{
					try
					{
						var reloadOptions = new ReloadLatestOptions();
						doc.ReloadLatest(reloadOptions);
						error = null;
						break;
					}
					catch (Exception ex)
					{
						Log.Write(ex.ToString());
						error = null;
						if (attempt < attempts - 1)
						{
							Thread.Sleep(20000);
						}
					}
				}
			}

			Log.Write("Synchronize End");
			return error;
		}

		/// <summary>
		/// Computes one world-space box around all given elements as seen in the view, then applies
		/// it as the view's section box and orients the camera at it. Null elements and elements
		/// without a box in this view are skipped. Any exception is logged and leaves the view as
		/// it was.
		/// </summary>
		public static void SetCameraForBcf(Document doc, View3D view, ICollection<string> atids)
		{
			try
			{
				var elements = RvFilter.SelectedToElements(atids, doc);
				var sectionBox = new BoundingBoxXYZ();
				// Max starts at the lowest double and Min at the highest, so the first element's
				// corners replace both.
				sectionBox.Max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
				sectionBox.Min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
				var hasElements = false;

				foreach (var element in elements)
				{
					if (element == null)
					{
						continue;
					}

					var elementBox = element.get_BoundingBox(view);
					if (elementBox == null)
					{
						continue;
					}

					// Corners are moved into world coordinates with the element box's own
					// transform before they are merged.
					var max = elementBox.Transform.OfPoint(elementBox.Max);
					var min = elementBox.Transform.OfPoint(elementBox.Min);
					sectionBox.Min = new XYZ(
						sectionBox.Min.X < min.X ? sectionBox.Min.X : min.X,
						sectionBox.Min.Y < min.Y ? sectionBox.Min.Y : min.Y,
						sectionBox.Min.Z < min.Z ? sectionBox.Min.Z : min.Z);
					sectionBox.Max = new XYZ(
						sectionBox.Max.X > max.X ? sectionBox.Max.X : max.X,
						sectionBox.Max.Y > max.Y ? sectionBox.Max.Y : max.Y,
						sectionBox.Max.Z > max.Z ? sectionBox.Max.Z : max.Z);
					hasElements = true;
				}

				// With no usable element, the view's orientation and section box are left
				// unchanged.
				if (hasElements)
				{
					var center = sectionBox.Max.Add(sectionBox.Min) / 2;
					// The eye sits one foot beyond the maximum corner on each axis, giving an
					// isometric-style look back toward the center.
					var eye = sectionBox.Max + new XYZ(1, 1, 1);
					var forward = (center - eye).Normalize();
					// The up vector (fx, fy, -(fx²+fy²)/fz) has a dot product of zero with the
					// forward vector. For forward proportional to (-1,-1,-1) it gives (-1,-1,2),
					// which points upward. A horizontal forward, where fz is 0, would divide by
					// zero, so world Z is used instead.
					var up = forward.Z == 0
						? new XYZ(0, 0, 1)
						: new XYZ(forward.X, forward.Y, -(forward.X * forward.X + forward.Y * forward.Y) / forward.Z);
					up = up.Normalize();

					view.SetOrientation(new ViewOrientation3D(eye, up, forward));
					// The new box has an identity transform, so its corners are read as world
					// coordinates.
					view.SetSectionBox(sectionBox);
				}
			}
			catch (Exception ex)
			{
				Log.Write("Exception occurred during calculation of camera position by selected elements {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Acts only on workshared documents whose path passes A360IsPath. RelinquishOptions(true)
		/// relinquishes every kind of ownership. Failures are logged and swallowed.
		/// </summary>
		public static void RelinquishDocument(Document doc)
		{
			try
			{
				if (doc != null && doc.IsWorkshared && A360IsPath(doc.PathName))
				{
					Log.Write("relinquishOwnership for workshared doc..");
					WorksharingUtils.RelinquishOwnership(doc, new RelinquishOptions(true), new TransactWithCentralOptions());
				}
			}
			catch (Exception ex)
			{
				Log.Write("Relinquish Ownership fail : " + ex.Message);
			}
		}

		/// <summary>
		/// Estimates a perspective eye position for a 3D view. It makes the view active for a
		/// moment, retraces it, restores the previous active view, and closes the view again if it
		/// was opened only for this. Returns null when UiDocument or view3d is null, when the view
		/// belongs to a different document, or when no zoom corners are found.
		/// </summary>
		public static XYZ OrthoToPerspective(this View3D view3d)
		{
			XYZ position = null;
			try
			{
				if (UiDocument != null && view3d != null)
				{
					var doc = UiDocument.Document;
					var activeView = UiDocument.ActiveView;
					if (view3d.Document.Equals(doc))
					{
						try
						{
							using (LogStopwatch.New("compute pos for ortho cam '" + view3d.Name + "'"))
							{
								// Checked before activation, because activating the view opens it.
								var wasClosed = UiDocument.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view3d.Id) == null;
								UiDocument.ActiveView = view3d;
								position = RetraceOrtho(view3d, UiDocument, position);
								UiDocument.ActiveView = activeView;

								try
								{
									// The view is closed only when another view stays open.
									if (wasClosed && UiDocument.GetOpenUIViews().Count > 1)
									{
										foreach (var uiView in UiDocument.GetOpenUIViews())
										{
											if (uiView.ViewId == view3d.Id)
											{
												uiView.Close();
												break;
											}
										}
									}
								}
								catch (Exception ex)
								{
									Log.Write("Exception occurred in OrtoToPerspective by clising view : {0}", ex);
								}
							}
						}
						catch (Exception ex)
						{
							Log.Write("Exception occurred in OrtoToPerspective : {0}", ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("OrtoToPerspective", ex);
			}

			return position;
		}

		/// <summary>
		/// Starts from the midpoint of the zoom-to-fit corners and casts rays along the view
		/// direction. The first geometry hit places the eye 3 × halfHeight in front of that hit,
		/// toward the viewer. If corners are missing or the diagonal is shorter than 1 foot, the
		/// position passed in or the midpoint is returned unchanged. Exceptions are logged.
		/// </summary>
		private static XYZ RetraceOrtho(View3D view3d, UIDocument uiDoc, XYZ position)
		{
			try
			{
				XYZ firstCorner = null;
				XYZ secondCorner = null;

				foreach (var uiView in uiDoc.GetOpenUIViews())
				{
					if (uiView.ViewId.Equals(view3d.Id))
					{
						// Zoom to fit is called twice before the corners are read.
						uiView.ZoomToFit();
						uiView.ZoomToFit();
						firstCorner = uiView.GetZoomCorners()[0];
						secondCorner = uiView.GetZoomCorners()[1];
						break;
					}
				}

				if (firstCorner == null || secondCorner == null)
				{
					return position;
				}

				position = 0.5 * (firstCorner + secondCorner);
				var viewDir = view3d.ViewDirection;
				var rightDir = view3d.RightDirection;
				var diagonal = secondCorner - firstCorner;
				if (diagonal.GetLength() < 1)
				{
					return position;
				}

				var upDir = view3d.UpDirection;
				// Projecting the diagonal onto the up and right axes gives axis vectors scaled to
				// the visible extent, so step fractions of them span the window.
				upDir *= diagonal.DotProduct(upDir);
				rightDir *= diagonal.DotProduct(rightDir);
				// Half of the window height, measured along the up axis.
				var halfHeight = (float)(0.5 * upDir.GetLength());

				const int gridSize = 15;
				var step = 1.0 / (gridSize + 1);
				var visited = new bool[gridSize, gridSize];
				// With gridSize 15, each ring widens the index range by one on each side. The
				// rings cover [7,8), then [6,9), and so on up to [0,15), so the center cell (7,7)
				// is tried first and the whole 15×15 grid last. The visited array stops inner
				// cells from being cast again.
				var from = gridSize / 2 + 1;
				var to = gridSize / 2 + 1;

				for (var ring = gridSize / 2 + 1; ring > 0; ring--)
				{
					for (var i = from - 1; i < to; i++)
					{
						for (var j = from - 1; j < to; j++)
						{
							if (visited[i, j])
							{
								continue;
							}

							// Cell (7,7) gives firstCorner + 8/16·(right + up), which is the
							// window center. The origin is pushed 10000 feet toward the viewer so
							// the ray starts in front of the model.
							var rayOrigin = firstCorner + step * ((i + 1) * rightDir + (j + 1) * upDir) + 10000 * viewDir;
							var intersector = new ReferenceIntersector(view3d);
							// Casts away from the viewer first, then the other way if nothing was
							// hit.
							var hit = intersector.FindNearest(rayOrigin, -viewDir);
							if (hit == null)
							{
								hit = intersector.FindNearest(rayOrigin, viewDir);
							}

							visited[i, j] = true;
							if (hit != null)
							{
								var hitPoint = hit.GetReference().GlobalPoint;
								var depth = viewDir.DotProduct(hitPoint - position);
								double distance = 3f * halfHeight;
								// ViewDirection points toward the viewer. Example: with halfHeight
								// 10 and depth -5, the position moves 25 along viewDir, leaving
								// the eye 30 feet (3 × 10) from the hit plane.
								position += (depth + distance) * viewDir;
								// Setting i, j and ring past their limits leaves all three loops
								// after the first hit.
								i = to;
								j = to;
								ring = 0;
							}
						}
					}

					from--;
					to++;
				}
			}
			catch (Exception ex)
			{
				Log.Write("ERROR at RetraceOrto : " + ex.Message);
			}

			return position;
		}

		/// <summary>
		/// For a Revit link instance, returns the display value of its type parameter, that is the
		/// link type's name. Other instances, and a failed lookup (which is logged), fall back to
		/// the instance name. li must be non-null.
		/// </summary>
		public static string GetLinkInstanceFileName(Instance li)
		{
			if (li is RevitLinkInstance)
			{
				try
				{
					return li.get_Parameter(BuiltInParameter.ELEM_TYPE_PARAM).AsValueString();
				}
				catch (Exception exc)
				{
					Log.Write(string.Format("Exception occured in {0} : {1}", nameof(GetLinkInstanceFileName), exc));
				}
			}

			return li.Name;
		}

		/// <summary>
		/// Draws from name string {A}&lt;delimiter&gt;{B} the first part up to shortName {A}
		/// </summary>
		/// <param name="linkInstance"></param>
		/// <param name="shortDocId"></param>
		/// <returns></returns>
		internal static string GetCombinedLinkName(Instance linkInstance, string shortDocId)
		{
			// Example: a name of "A.rvt : B.rvt : X" with shortDocId "B.rvt" gives "A.rvt :
			// B.rvt". If no part matches, every part is joined with a delimiter after each, "A.rvt
			// : B.rvt : X : ".
			if (linkInstance == null || linkInstance.Name == null)
			{
				return shortDocId;
			}

			var parts = linkInstance.Name.Split(new[] { _linkNameDelimiter }, StringSplitOptions.RemoveEmptyEntries);
			string path = "";

			foreach (var part in parts)
			{
				path += part;
				if (part == shortDocId)
				{
					break;
				}

				path += _linkNameDelimiter;
			}

			return path;
		}

		/// <summary>
		/// Extracts location prefix from a link name
		/// </summary>
		/// <param name="fullName"></param>
		/// <returns></returns>
		internal static string GetShortLinkName(string fullName)
		{
			// Example: "Host.rvt : Link.rvt" gives "Link.rvt". With no delimiter, or one at index
			// 0, the whole string is returned.
			var i = fullName.LastIndexOf(_linkNameDelimiter);
			if (i <= 0)
			{
				return fullName;
			}
			else
			{
				return fullName.Substring(i + _linkNameDelimiter.Length);
			}
		}

		/// <summary>
		/// Check if the link is nested on another link
		/// </summary>
		/// <param name="linkInstance"></param>
		/// <returns></returns>
		internal static bool IsNestedLink(Instance linkInstance)
		{
			if (linkInstance == null)
			{
				return false;
			}

			// The link type's name, compared against the parts of the instance name;
			// linkInstance.Name must be non-null.
			var docId = GetLinkInstanceFileName(linkInstance);
			// Linear search of the split name parts, with the result compared > 0, so a match at
			// index 0 does not count as nested.
			return Array.IndexOf(linkInstance.Name.Split(new[] { _linkNameDelimiter }, StringSplitOptions.RemoveEmptyEntries), docId) > 0;
		}

		/// <summary>
		/// File-name part of GetDocName, so "C:\p\Model.rvt" gives "Model.rvt". Sentinel names such
		/// as "noname.rvt" pass through unchanged.
		/// </summary>
		public static string GetDocId(Document document)
		{
			return Path.GetFileName(GetDocName(document));
		}

		/// <summary>
		/// Resets the per-export name cache, the IFC GUID set and the MD5 instance. The units
		/// cache, LinkPathToAbsolutePath and the hash checker are not touched here.
		/// </summary>
		public static void ClearExportData()
		{
			DocNames.Clear();
			UniqueIfcGuids.Clear();
			if (_md5 != null)
			{
				_md5.Dispose();
				_md5 = null;
			}
		}

		public static void RemoveDocFromNameCache(Document document)
		{
			if (DocNames.ContainsKey(document))
			{
				DocNames.Remove(document);
			}
		}

		/// <summary>
		/// Returns fixed sentinel names for a null or invalid document and otherwise caches the
		/// first name worked out. The name is the link key whose mapped path equals the document's
		/// path, else the path itself. An empty path falls back to the title with ".rvt" added,
		/// else "noname.rvt". Example: an empty path with the title "Project1" gives
		/// "Project1.rvt". Any cache error clears the whole cache.
		/// </summary>
		public static string GetDocName(this Document document)
		{
			if (document == null)
			{
				return "nulldocument.rvt";
			}

			if (!document.IsValidObject)
			{
				Log.WarningOnce(3, $"{nameof(GetDocName)} : document.IsValidObject");
				return "invaliddocument.rvt";
			}

			string docName;

			try
			{
				if (DocNames.TryGetValue(document, out docName))
				{
					return docName;
				}
			}
			catch (Exception e)
			{
				Log.Write("error getting docName from cache : [{0}]", e.Message);
				DocNames.Clear();
			}

			// When nothing matches, FirstOrDefault returns a default pair whose Key is null, and
			// ?? then falls back to PathName.
			docName = LinkPathToAbsolutePath?
						  .FirstOrDefault(pair => pair.Value == document.PathName).Key
					  ?? document.PathName;
			if (string.IsNullOrEmpty(docName))
			{
				docName = document.Title;
				if (string.IsNullOrEmpty(docName))
				{
					docName = "noname.rvt";
				}
				else if (!docName.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
				{
					docName = docName + ".rvt";
				}
			}

			try
			{
				DocNames.Add(document, docName);
			}
			catch (Exception e)
			{
				Log.Write("error adding docName to cache : [{0}]", e.Message);
				DocNames.Clear();
			}

			return docName;
		}

		/// <summary>
		/// Returns the local path (the document's path, or the link's name when document is null)
		/// paired with the user-visible absolute path of the link's external reference. It returns
		/// null when there is no reference or any exception occurs.
		/// </summary>
		internal static (string Local, string Absolute)? GetLinkPaths(Document document, RevitLinkType link)
		{
			try
			{
				var linkExternalFileReference = link.GetExternalFileReference();
				if (linkExternalFileReference != null)
				{
					var absolutePath = linkExternalFileReference.GetAbsolutePath();

					var absPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(absolutePath);

					return (document?.PathName ?? link.Name, absPath);
				}
			}
			catch (Exception)
			{
			}

			return null;
		}

		public delegate void DocTraverseCallback(
			RevitLinkInstance linkInstance,
			RevitLinkType link,
			Document linkedDocument
		);

		/// <summary>
		/// Receives a plane basis and its offset, and appends one section cut.
		/// </summary>
		internal delegate void ProcessSectionBoxPlaneDelegate(XYZ basis, double magnitude);

		/// <summary>
		///     Iterates over links of a document.<br />
		///     Same as <see cref="TraverseDocs(Document,Func{Document,bool})" /> but calls
		///     <see cref="action" /> with <see cref="RevitLinkInstance" />
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="action"></param>
		public static void IterateOverLinks(Document doc, DocTraverseCallback action)
		{
			// Visits every document, with a predicate that always accepts.
			IterateOverLinks(doc, _ => true, action);
		}

		/// <summary>
		/// Runs the predicate on each document before its links; false aborts the whole traversal
		/// with false. Each link instance whose type resolves is passed to action, whose linked
		/// document is null when the link is unloaded, and loaded documents are recursed with level
		/// + 1. Below the top level, the first non-overlay link type ends that document's loop with
		/// true, so the parent continues.
		/// </summary>
		public static bool IterateOverLinks(Document doc, Func<Document, bool> predicate, DocTraverseCallback action, int level = 1)
		{
			var linkInstancesColllector = new FilteredElementCollector(doc);
			linkInstancesColllector.OfCategory(BuiltInCategory.OST_RvtLinks);
			if (!predicate.Invoke(doc))
				return false;
			foreach (var e in linkInstancesColllector.OfType<RevitLinkInstance>())
			{
				var linkedDoc = e.GetLinkDocument();
				var link = doc.GetElement(e.GetTypeId()) as RevitLinkType;
				if (link != null)
				{
					if (link.AttachmentType != AttachmentType.Overlay && level > 1)
						return true;
					action(e, link, linkedDoc);
				}

				if (linkedDoc != null)
				{
					if (!IterateOverLinks(linkedDoc, predicate, action, level + 1))
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Calls action on the document, then depth-first on each loaded link; a document linked
		/// several times is visited each time. Along the way it records link paths whose local and
		/// absolute forms differ in LinkPathToAbsolutePath, keeping the first mapping for a key.
		/// </summary>
		[Obsolete("Prefer IterateOverLinks with separate predicate and action for better clarity")]
		public static bool TraverseDocs(Document doc, Func<Document, bool> action)
		{
			var linkInstancesColllector = new FilteredElementCollector(doc);
			linkInstancesColllector.OfCategory(BuiltInCategory.OST_RvtLinks);
			if (!action(doc))
				return false;
			foreach (var e in linkInstancesColllector)
			{
				var linkInstance = e as RevitLinkInstance;
				if (linkInstance != null)
				{
					var linkedDoc = linkInstance.GetLinkDocument();
					if (linkedDoc != null)
					{
						if (doc.GetElement(linkInstance.GetTypeId()) is RevitLinkType link)
						{
							// Local is the linked document's own path name, and Absolute is the
							// path resolved from the link type's external reference.
							var linkPaths = GetLinkPaths(linkedDoc, link);
							if (linkPaths.HasValue && linkPaths.Value.Local != linkPaths.Value.Absolute
								&& !LinkPathToAbsolutePath.ContainsKey(linkPaths.Value.Local))
							{
								LinkPathToAbsolutePath.Add(linkPaths.Value.Local, linkPaths.Value.Absolute);
							}
						}

						if (!TraverseDocs(linkedDoc, action))
						{
							return false;
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Separator used to split and rebuild link instance names.
		/// </summary>
		private const string _linkNameDelimiter = " : ";
		/// <summary>
		/// Created lazily by GenerateIfcGuid and disposed by ClearExportData.
		/// </summary>
		private static MD5 _md5;
		/// <summary>
		/// Backing cache for NumberCatalogString.
		/// </summary>
		private static string _numberCatalogString;

		/// <summary>
		/// True only for server model paths whose central server path contains "https:". Local and
		/// other server paths return false.
		/// </summary>
		public static bool A360IsPath(string docPath)
		{
			var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(docPath);
			return modelPath.ServerPath && modelPath.CentralServerPath.Contains("https:");
		}

		/// <summary>
		/// Finds local cached copies of a server-hosted active model and of its directly loaded
		/// server or cloud links. It searches the collaboration cache folder for the running
		/// version, finds the project folder by project GUID, then finds the newest file named by
		/// each model GUID. Each found copy is recorded with UpdateLocalPath, and exceptions are
		/// logged.
		/// </summary>
		public static void A360SearchingLocalCopyForProject()
		{
			if (UiApplication == null)
			{
				return;
			}

			var revitVersion = UiApplication.Application.VersionName;
			var cacheLocation = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"Autodesk\\Revit",
				revitVersion,
				"CollaborationCache");

			var doc = UiApplication.ActiveUIDocument.Document;
			// Workshared documents use the central model path and cloud documents the cloud path;
			// anything else is treated as local.
			var modelPath = doc.IsWorkshared ? doc.GetWorksharingCentralModelPath()
							: doc.IsModelInCloud ? doc.GetCloudModelPath()
							: null;

			try
			{
				if (modelPath != null && modelPath.ServerPath)
				{
					var projGuid = modelPath.GetProjectGUID();

					// An empty project GUID ends the search without logging.
					if (projGuid == Guid.Empty)
						return;

					var projLocation = HierarchicalSearchProjectDir(projGuid.ToString(), cacheLocation);

					if (projLocation == null)
					{
						Log.Write("Can't find any cache paths related to this project");
						return;
					}

					var modelGuid = modelPath.GetModelGUID();
					var modelPathLocal = FindA360FilePathLocal(modelGuid.ToString(), projLocation, null);

					UpdateLocalPath(doc.PathName, modelPathLocal);

					var linkInstancesColllector = new FilteredElementCollector(doc);
					linkInstancesColllector.OfCategory(BuiltInCategory.OST_RvtLinks);

					// Only links directly under the active document are checked; nested links are
					// not searched.
					foreach (var e in linkInstancesColllector)
					{
						var linkInstance = e as RevitLinkInstance;
						if (linkInstance != null)
						{
							if (linkInstance.GetLinkDocument() != null)
							{
								var linkDoc = linkInstance.GetLinkDocument();

								if (linkDoc.IsWorkshared)
								{
									var modelPathL = linkDoc.GetWorksharingCentralModelPath();

									if (modelPathL != null && modelPathL.ServerPath &&
										modelPathL.CentralServerPath.Contains("https:"))
									{
										modelGuid = modelPathL.GetModelGUID();
										modelPathLocal = FindA360FilePathLocal(modelGuid.ToString(), projLocation, null);
										if (modelPathLocal != null)
											UpdateLocalPath(linkDoc.PathName, modelPathLocal);
									}
								}
								else if (linkDoc.IsModelInCloud)
								{
									var modelPathL = linkDoc.GetCloudModelPath();

									if (modelPathL != null)
									{
										modelGuid = modelPathL.GetModelGUID();
										modelPathLocal = FindA360FilePathLocal(modelGuid.ToString(), projLocation, null);
										if (modelPathLocal != null)
											UpdateLocalPath(linkDoc.PathName, modelPathLocal);
									}
								}
							}
						}
					}
				}
				else
				{
					Log.Write("can't get suitable Model Path (model is local)");
				}
			}
			catch (Exception e)
			{
				SLog.Write("Exception occured in A360SearchingLocalCopyForProject {0}", e.ToString());
			}
		}

		/// <summary>
		/// Returns the first path whose full text contains the GUID string, searching depth-first.
		/// Subfolders are tried newest creation time first, since OrderBy is followed by Reverse.
		/// Returns null when nothing matches or the path does not exist.
		/// </summary>
		private static string HierarchicalSearchProjectDir(string projGuid, string path)
		{
			if (path.Contains(projGuid))
				return path;

			if (Directory.Exists(path))
			{
				var subdirs = Directory.GetDirectories(path);

				var sortedSubdirs = subdirs.OrderBy(d => new DirectoryInfo(d).CreationTime).ToArray();
				Array.Reverse(sortedSubdirs);

				foreach (var subdir in sortedSubdirs)
				{
					var res = HierarchicalSearchProjectDir(projGuid, subdir);
					if (!string.IsNullOrEmpty(res))
						return res;
				}
			}

			return null;
		}

		/// <summary>
		/// Recursively collects files whose name without extension equals guid, threading the best
		/// match so far through last_founded_path. The newer last-write time wins, and a tie goes
		/// to the file found later. Subfolders whose path contains "_backup" or "CentralCache" are
		/// skipped, and null means no match. The comparison is case-sensitive.
		/// </summary>
		public static string FindA360FilePathLocal(string guid, string projLocation, string last_founded_path)
		{
			var files = Directory.GetFiles(projLocation);

			foreach (var file in files)
			{
				var file_name_without_ext = Path.GetFileNameWithoutExtension(file);

				if (file_name_without_ext == guid)
				{
					if (last_founded_path != null)
					{
						last_founded_path = File.GetLastWriteTime(last_founded_path) > File.GetLastWriteTime(file)
							? last_founded_path
							: file;
					}
					else
					{
						last_founded_path = file;
					}
				}
			}

			var subDirs = Directory.GetDirectories(projLocation);
			foreach (var subDir in subDirs)
			{
				if (subDir.Contains("_backup") || subDir.Contains("CentralCache"))
					continue;

				last_founded_path = FindA360FilePathLocal(guid, subDir, last_founded_path);
			}

			return last_founded_path;
		}


		/// <summary>
		/// Does nothing when key and value are equal. Otherwise it overwrites any earlier mapping,
		/// unlike TraverseDocs which keeps the first, and logs when the value changes.
		/// </summary>
		private static void UpdateLocalPath(string key_path, string val_path)
		{
			if (key_path == val_path)
				return;

			if (LinkPathToAbsolutePath.TryGetValue(key_path, out var existed_val_path))
			{
				if (val_path != existed_val_path)
				{
					Log.Write("Warning: local path {0} was updated to {1} for doc {2}", existed_val_path, val_path,
						key_path);
				}
			}

			LinkPathToAbsolutePath[key_path] = val_path;
		}

		/// <summary>
		///     Iterates document links and nested links.<br />
		///     Callback arguments: tr - is a cumulative Revit transform from all documents. <br />
		///     Callback return - flag to continue or break tarverse
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="tr"></param>
		/// <param name="action"></param>
		/// <returns></returns>
		public static bool TraverseLinkDocs(Document doc, Transform tr, Func<Document, Transform, bool> action)
		{
			// The action sees each document together with the transform from its coordinates to
			// the root document's. Starting with a null tr, first-level links get their own total
			// transform, and deeper links get parent × child.
			var linkInstancesColllector = new FilteredElementCollector(doc);
			linkInstancesColllector.OfCategory(BuiltInCategory.OST_RvtLinks);
			if (!action(doc, tr))
				return false;
			foreach (var e in linkInstancesColllector)
			{
				var linkInstance = e as RevitLinkInstance;
				if (linkInstance != null)
				{
					var linkedDoc = linkInstance.GetLinkDocument();
					if (linkedDoc != null)
					{
						if (!TraverseLinkDocs(linkedDoc, tr != null ? tr * linkInstance.GetTotalTransform() : linkInstance.GetTotalTransform(), action))
							return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Builds a tree: the node returned by action for an instance becomes the parent passed to
		/// its children. A null instance marks the root call. Unloaded links at the root are still
		/// passed to action, while unloaded links in nested documents are skipped. Point clouds are
		/// reported as children with a null document. Returns false as soon as any recursive call
		/// does.
		/// </summary>
		public static bool TraverseLinkDocsWithParent(
			Instance instance,
			Document document,
			Transform totalTransform,
			VimedTreeNode parent,
			Func<
				Instance,
				Document,
				Transform,
				VimedTreeNode,
				VimedTreeNode
			> action,
			Action doneLink = null
		)
		{
			var zeroDoc = instance == null;

			parent = action(instance, document, totalTransform, parent);

			if (document == null)
			{
				// Leaf node: an unloaded link or a point cloud. Only the link case reports
				// doneLink here.
				if (instance is RevitLinkInstance && doneLink != null)
				{
					doneLink();
				}

				return true;
			}

			try
			{
				var linkInstancesColllector = new FilteredElementCollector(document);
				linkInstancesColllector.OfCategory(BuiltInCategory.OST_RvtLinks);

				RevitLinkType revitLinkType = null; //checking IsNested
				foreach (var e in linkInstancesColllector)
				{
					if (e is RevitLinkInstance linkInstance)
					{
						var linkedDoc = linkInstance.GetLinkDocument();
						if (!zeroDoc && linkedDoc == null)
						{
							continue;
						}

						// Passes the link's own total transform, not composed with totalTransform,
						// whereas point clouds below are composed with it.
						if (!TraverseLinkDocsWithParent(linkInstance, linkedDoc, linkInstance.GetTotalTransform(),
								parent,
								action, doneLink))
							return false;
					}
					else
					{
						// The category collector also returns link types. The name of each overlay
						// type is recorded on the current parent node.
						if (e is RevitLinkType rvt)
						{
							revitLinkType = rvt;
						}

						if (parent != null && revitLinkType != null)
							if (revitLinkType.AttachmentType == AttachmentType.Overlay)
							{
								parent.nestedLinks ??= new HashSet<string>();
								parent.nestedLinks.Add(e.Name);
							}
					}
				}
			}
			finally
			{
				// Runs whether or not the loop threw, so progress is reported once per document
				// even on failure.
				doneLink?.Invoke();
			}

			using (var pointCloudCollector = new FilteredElementCollector(document))
			{
				pointCloudCollector.OfCategory(BuiltInCategory.OST_PointClouds);

				foreach (var e in pointCloudCollector)
				{
					if (e is PointCloudInstance pi)
					{
						var pointCloudType = document.GetElement(pi.GetTypeId()) as PointCloudType;
						if (pointCloudType == null)
						{
							Log.Warning("pointCloudType is null");
							continue;
						}

						try
						{
							var plTransform = pi.GetTotalTransform();

							if (totalTransform != null)
							{
								// The point cloud's placement is composed with the accumulated
								// transform so that it lands in root coordinates.
								plTransform = totalTransform * plTransform;
							}
							if (!TraverseLinkDocsWithParent(pi, null ,plTransform, parent, action, doneLink))
								return false;
						}
						finally
						{
							doneLink?.Invoke();
						}
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Every sheet set element in the document, with no filtering.
		/// </summary>
		public static IList<Element> GetSheetSets(Document doc)
		{
			var collector = new FilteredElementCollector(doc);

			return collector.OfClass(typeof(ViewSheetSet)).ToElements();
		}

		public static vim.Transform_d ToViewerCs(this Transform t)
		{
			return ToEvvirelCs(t, true);
		}

		/// <summary>
		/// Change of basis. The axes map viewer coordinates to Revit as (x, y, z) → (-x, -z, y), so
		/// axes.Inverse maps Revit to viewer as (X, Y, Z) → (-X, Z, -Y). Example: a Revit
		/// translation by (1,2,3) becomes a viewer translation by (-1,3,-2). With viewer false, X
		/// keeps its sign. The result is copied raw, because it is already converted.
		/// </summary>
		private static vim.Transform_d ToEvvirelCs(Transform t, bool viewer)
		{
			var axes = Transform.Identity;
			axes.BasisX = new XYZ(viewer ? -1 : 1, 0, 0);
			axes.BasisY = new XYZ(0, 0, 1);
			axes.BasisZ = new XYZ(0, -1, 0);

			var converted = axes.Inverse * t * axes;

			return new vim.Transform_d
			{
				Orig = ToSVector3d(converted.Origin, false),
				BasisX = ToSVector3d(converted.BasisX, false),
				BasisY = ToSVector3d(converted.BasisY, false),
				BasisZ = ToSVector3d(converted.BasisZ, false)
			};
		}


		/// <summary>
		/// Exports the current document as a 694-pixel-wide lossless JPEG at 150 DPI into a temp
		/// file, hands the stream to the project, and then deletes the file. Any failure is logged;
		/// if writing fails, the temp file is left behind.
		/// </summary>
		public static void CreatePreview(Project project)
		{
			using (new LogStopwatch())
			{
				try
				{
					var imgOptions = new ImageExportOptions();

					const int bigside = 694;

					// Path.GetTempPath ends with a separator, so plain concatenation gives a valid
					// path.
					var tfile = Path.GetTempPath() + "thumb.jpg";
					imgOptions.FilePath = tfile;
					imgOptions.FitDirection = FitDirectionType.Horizontal;
					imgOptions.HLRandWFViewsFileType = ImageFileType.JPEGLossless; // because of lighter u have to used lossless
					imgOptions.ImageResolution = ImageResolution.DPI_150;
					imgOptions.ShouldCreateWebSite = false;
					imgOptions.PixelSize = bigside;
					var doc = DocumentStack.GetCurrentDocument();
					doc.ExportImage(imgOptions);

					using (var fileStream = new FileStream(tfile, FileMode.Open))
					{
						project.WritePreview(fileStream);
					}

					if (File.Exists(tfile))
					{
						File.Delete(tfile);
					}
				}
				catch (Exception eLogging)
				{
					Log.Write("FAILED CreatePreview : '{0}'", eLogging.ToString());
				}
			}
		}

		/// <summary>
		/// Builds six axis-aligned planes in the order +X, -X, +Y, -Y, +Z, -Z. Each dist is the raw
		/// box coordinate narrowed to float. The box's transform is ignored.
		/// </summary>
		public static List<vim.Plane> CreatePlanesByBoundingBox(BoundingBoxXYZ bb)
		{
			var planes = new List<vim.Plane>();
			var newPlane = new vim.Plane
			{
				dist = (float)bb.Max.X,
				normal = new Vector3 { x = 1, y = 0, z = 0 }
			};

			planes.Add(newPlane);

			newPlane = new vim.Plane
			{
				dist = (float)bb.Min.X,
				normal = new Vector3 { x = -1, y = 0, z = 0 }
			};

			planes.Add(newPlane);

			newPlane = new vim.Plane
			{
				dist = (float)bb.Max.Y,
				normal = new Vector3 { x = 0, y = 1, z = 0 }
			};

			planes.Add(newPlane);

			newPlane = new vim.Plane
			{
				dist = (float)bb.Min.Y,
				normal = new Vector3 { x = 0, y = -1, z = 0 }
			};

			planes.Add(newPlane);

			newPlane = new vim.Plane
			{
				dist = (float)bb.Max.Z,
				normal = new Vector3 { x = 0, y = 0, z = 1 }
			};

			planes.Add(newPlane);

			newPlane = new vim.Plane
			{
				dist = (float)bb.Min.Z,
				normal = new Vector3 { x = 0, y = 0, z = -1 }
			};

			planes.Add(newPlane);

			return planes;
		}


		/// <summary>
		/// Returns the active view only if it is 3D; no other view is searched.
		/// </summary>
		public static View3D Get3DView(this Document doc)
		{
			if (doc.ActiveView is View3D view)
			{
				Log.Write($"ActiveView = '{view.Name}'");
				return view;
			}

			return null;
		}

		/// <summary>
		/// Null when the document has no site location. Latitude and longitude are turned from
		/// radians into degrees.
		/// </summary>
		public static vim.SiteLocation GetSiteLocation(Document doc)
		{
			var siteLocation = doc.SiteLocation;
			if (siteLocation == null)
			{
				return null;
			}

			return new vim.SiteLocation
			{
				Elevation = siteLocation.Elevation,
				Latitude = FromRad(siteLocation.Latitude),
				Longitude = FromRad(siteLocation.Longitude),
				PlaceName = siteLocation.PlaceName
			};
		}

		/// <summary>
		/// Example: π/2 radians gives 90 degrees.
		/// </summary>
		private static double FromRad(double rad)
		{
			return 180.0 * rad / Math.PI;
		}

		/// <summary>
		/// Passing false subscribes the failure handler and passing true unsubscribes it, unless
		/// the worksets-dialog flag is set, in which case it stays subscribed. Each false call adds
		/// one more subscription, so calls must be paired.
		/// </summary>
		public static void LinksOperation(bool isReload)
		{
			if (isReload)
			{
				if (!Evvirel.ElveBex.InternalInstance.QuitOpeningWorksetsDialog)
				{
					UiApplication.Application.FailuresProcessing -= OnFailuresProcessing;
				}
			}
			else
			{
				UiApplication.Application.FailuresProcessing += OnFailuresProcessing;
			}
		}

		/// <summary>
		/// Warnings and failures without severity are deleted. During a night export, errors are
		/// resolved by deleting their failing elements. Any deletion makes the result
		/// ProceedWithCommit; otherwise the result is Continue. An exception on one failure is
		/// logged and the rest are still processed.
		/// </summary>
		private static void OnFailuresProcessing(object sender, FailuresProcessingEventArgs fpea)
		{
			var fa = fpea.GetFailuresAccessor();
			var messages = fa.GetFailureMessages();
			if (messages.Count == 0)
			{
				fpea.SetProcessingResult(FailureProcessingResult.Continue);
				return;
			}
			bool elementsRemoved = false;
			if (messages.Count > 0)
			{
				foreach (var failure in messages)
				{
					try
					{
						var severity = failure.GetSeverity();
						if (severity == FailureSeverity.Error && IsNightExport)
						{
							var ids = failure.GetFailingElementIds().ToList();
							if (ids != null && ids.Count > 0)
							{
								elementsRemoved = true;
								fa.DeleteElements(ids);
								Log.Write($"On {nameof(OnFailuresProcessing)} remove elements: {failure.GetDescriptionText()}");
							}
						}
						else if (severity == FailureSeverity.Warning || severity == FailureSeverity.None)
						{
							fa.DeleteWarning(failure);
						}
					}
					catch (Exception exception)
					{
						Log.Write($"On {nameof(OnFailuresProcessing)} exception occurred: {exception}");
					}
				}
			}

			if (elementsRemoved)
			{
				fpea.SetProcessingResult(FailureProcessingResult.ProceedWithCommit);
			}
			else
			{
				fpea.SetProcessingResult(FailureProcessingResult.Continue);
			}
		}

		/// <summary>
		/// Uses the minimum corner of the first project base point's bounding box as its location.
		/// Returns XYZ.Zero, with a warning, when there is none.
		/// </summary>
		public static XYZ GetProjectBasePoint(Document doc)
		{
			var epcFilter = new ElementCategoryFilter(BuiltInCategory.OST_ProjectBasePoint);
			var coll = new FilteredElementCollector(doc);
			var projectBasePoint = coll.WherePasses(epcFilter).FirstOrDefault();
			if (projectBasePoint == null)
			{
				Log.Write("Warning! Project Base Point not found.");
				return XYZ.Zero;
			}

			return projectBasePoint.get_BoundingBox(null).Min;
		}

		/// <summary>
		/// The project position at the internal origin, or null when there is no active project
		/// location.
		/// </summary>
		public static ProjectPosition GetProjectPosition(Document doc)
		{
			if (doc.ActiveProjectLocation == null)
			{
				return null;
			}

			return doc.ActiveProjectLocation.GetProjectPosition(new XYZ());
		}

		/// <summary>
		/// Survey values are filled only for a non-linked document with a project position;
		/// otherwise they keep their defaults. The base point is copied without axis conversion.
		/// </summary>
		public static vim.ModelBasePoints GetModelBasePoints(Document doc)
		{
			var survey_point = new SProjectLocation();

			var projectPosition = GetProjectPosition(doc);
			if (!doc.IsLinked && projectPosition != null)
			{
				survey_point.EastWest = projectPosition.EastWest;
				survey_point.NorthSouth = projectPosition.NorthSouth;
				survey_point.Angle = projectPosition.Angle;
				survey_point.Elevation = projectPosition.Elevation;
			}

			var basePoints = new ModelBasePoints
			{
				survey_point = survey_point,

				project_base_point = ToSVector3d(GetProjectBasePoint(doc), false)
			};

			return basePoints;
		}

		public static IEnumerable<Viewport> GetAllViewports(ViewSheet viewSheet)
		{
			// Lazy sequence. Ids that do not resolve to a Viewport are dropped.
			return viewSheet.GetAllViewports()
				.Select(sheetViewportId => viewSheet.Document.GetElement(sheetViewportId) as Viewport)
				.Where(sheetViewport => sheetViewport != null);
		}

		public static Viewport GetFocusedViewport(ViewSheet viewSheet, XYZ screenCenter)
		{
			// The first viewport whose box outline contains the point, within a tolerance of
			// 0.001.
			return GetAllViewports(viewSheet)
				.FirstOrDefault(sheetViewport => sheetViewport.GetBoxOutline().Contains(screenCenter, 0.001));
		}

		public static Viewport GetFirstCompatibleViewport(ViewSheet viewSheet, ElementId viewId)
		{
			// The first viewport that shows the given view.
			return GetAllViewports(viewSheet).FirstOrDefault(sheetViewport => sheetViewport.ViewId == viewId);
		}


		// ReSharper disable once InconsistentNaming
		public static void CalculateCameraByViewport(UIApplication uiApp, vim.Switchback.ToIssue_Request request,
			Viewport viewport, XYZ issueCenterRelative)
		{
			// A null viewport does nothing. Every exception is swallowed, so the request may be
			// left only partly filled.
			try
			{
				if (viewport == null)
					return;

				var document = viewport.Document;
				var view = document.GetElement(viewport.ViewId) as View;
				CalculateCamera(uiApp, request, viewport, view, issueCenterRelative);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Builds a perspective camera and section cuts for a non-3D view, aimed at a point given
		/// as fractions of the crop box. Image views produce nothing and 3D views are handed to
		/// CalculateCameraAs3dView. Example: a crop box from (0,0,-5) to (100,50,5) with relative
		/// point (0.25, 0.5) targets (25, 25, 0) in crop coordinates.
		/// </summary>
		private static void CalculateCamera(
			// ReSharper disable once InconsistentNaming
			UIApplication uiApp,
			vim.Switchback.ToIssue_Request request,
			Viewport viewport,
			View view,
			XYZ issueCenterRelative)
		{
			if (view is ImageView)
			{
				return;
			}

			if (view is View3D view3D)
			{
				CalculateCameraAs3dView(uiApp, request, view3D);
				return;
			}

			var minP = view.CropBox.Min;
			var maxP = view.CropBox.Max;
			var offsetPnt = new XYZ(minP.X + (maxP.X - minP.X) * issueCenterRelative.X,
				minP.Y + (maxP.Y - minP.Y) * issueCenterRelative.Y,
				(maxP.Z + minP.Z) / 2.0);

			double? genLevelElevationOrNull = null;
			if (view.GenLevel != null)
			{
				genLevelElevationOrNull = view.GenLevel.ProjectElevation;
			}

			if (view is ViewPlan)
			{
				var viewPlan = (ViewPlan)view;

				var vr = viewPlan.GetViewRange();
				if (vr != null)
				{
					if (genLevelElevationOrNull == null)
					{
						// Without a generating level, the cut-plane offset alone serves as the
						// elevation.
						genLevelElevationOrNull = vr.GetOffset(PlanViewPlane.CutPlane);
					}
					else
					{
						genLevelElevationOrNull += vr.GetOffset(PlanViewPlane.CutPlane);
					}
				}
			}

			var tr = view.CropBox.Transform;
			var cameraForward = tr.OfPoint(offsetPnt);
			if (genLevelElevationOrNull != null)
			{
				cameraForward = new XYZ(cameraForward.X, cameraForward.Y, (double)genLevelElevationOrNull);
			}
			else
			{
				// Without any elevation, the point is pushed to the crop-box face the view looks
				// along.
				cameraForward = GetIntersectionBoxWithViewVector(offsetPnt, view.CropBox, view.ViewDirection);
			}

			var cameraOnPosition = tr.OfPoint(offsetPnt);
			if (genLevelElevationOrNull != null)
			{
				cameraOnPosition = new XYZ(cameraOnPosition.X, cameraOnPosition.Y, (double)genLevelElevationOrNull);
			}
			else
			{
				cameraOnPosition = GetIntersectionBoxWithViewVector(offsetPnt, view.CropBox, view.ViewDirection);
			}

			// Backs off along ViewDirection so that half the crop height fits a 30° half-angle.
			// Example: a height of 50 gives 25 / tan 30° ≈ 43.3 feet.
			cameraOnPosition += view.ViewDirection *
								(view.CropBox.Max.Y - view.CropBox.Min.Y) / 2.0 / Math.Tan(30.0 * Math.PI / 180.0);

			var viewDir = view.ViewDirection;
			var upDir = view.UpDirection;
			if (viewport != null && viewport.Rotation != ViewportRotation.None)
			{
				var rotateTransform = GetRotatedCropBoxTransform(viewport.Rotation, view);
				viewDir = rotateTransform.OfVector(viewDir);
				upDir = rotateTransform.OfVector(upDir);
			}

			// Points use the viewer mapping (-X, Z, -Y). Forward uses its negation, so it points
			// from the eye into the scene, opposite to ViewDirection.
			request.Camera = new vim.Switchback.CameraSwitchback
			{
				Type = CameraTransform5.CameraType.Perspective,
				Position = new Vector3d
				{
					x = -cameraOnPosition.X,
					y = cameraOnPosition.Z,
					z = -cameraOnPosition.Y
				},
				Forward = new Vector3
				{
					x = (float)viewDir.X,
					y = (float)-viewDir.Z,
					z = (float)viewDir.Y
				},
				Up = new Vector3
				{
					x = (float)-upDir.X,
					y = (float)upDir.Z,
					z = (float)-upDir.Y
				},
				HasTarget = true,
				Target = new Vector3d
				{
					x = -cameraForward.X,
					y = cameraForward.Z,
					z = -cameraForward.Y
				},
				FieldOfView = 60f,
				ViewToWorldScale = 1f
			};

			var box = new BoundingBoxXYZ();
			box.Max = view.CropBox.Max;
			box.Min = view.CropBox.Min;
			box.Transform = tr;
			// cut view range
			if (genLevelElevationOrNull != null)
			{
				// Lowers the box top to the elevation, written relative to the box transform's
				// origin Z, so geometry above the cut is clipped.
				box.Max = new XYZ(box.Max.X, box.Max.Y, (double)genLevelElevationOrNull - box.Transform.Origin.Z);
			}

			request.SectionCuts = new List<vim.SPlane5>();

			// The normal is the inward basis converted to viewer axes. dist is the basis dotted
			// with the box origin plus the given magnitude.
			ProcessSectionBoxPlaneDelegate processPlane = (_basis, magnitude) =>
			{
				var sectionCut = new vim.SPlane5
				{
					normal = ToSVector3(-_basis),
					dist = _basis.DotProduct(box.Transform.Origin) + magnitude
				};
				request.SectionCuts.Add(sectionCut);
			};

			var dir = box.Transform.BasisX.Normalize();
			processPlane(-dir, -box.Min.X);
			processPlane(dir, box.Max.X);
			dir = box.Transform.BasisY.Normalize();
			processPlane(-dir, -box.Min.Y);
			processPlane(dir, box.Max.Y);
			dir = box.Transform.BasisZ.Normalize();
			processPlane(-dir, -box.Min.Z);
			processPlane(dir, box.Max.Z);
		}

		// ReSharper disable once InconsistentNaming
		private static void CalculateCameraAs3dView(UIApplication app, vim.Switchback.ToIssue_Request request,
			View3D view3d)
		{
			// A perspective view gets scale 0; an orthographic view passes its Scale as the
			// view-to-world scale. The eye position is the view's Origin.
			var doc = app.ActiveUIDocument.Document;
			float zoom = 0;
			var position = view3d.Origin;
			if (!view3d.IsPerspective)
			{
				zoom = view3d.Scale;
			}

			request.Camera = GetCameraTransform(view3d, position, zoom);
			request.SectionCuts = GetSectionCuts(view3d);
		}

		/// <summary>
		/// Forward is the negated ViewDirection, pointing into the scene, and every vector goes
		/// through ToViewer. Field of view is fixed at 50°, while CalculateCamera uses 60°. Without
		/// a target, the zero vector is sent with HasTarget false.
		/// </summary>
		public static vim.Switchback.CameraSwitchback GetCameraTransform(
			View3D view3D,
			XYZ position,
			float viewToWorldScale,
			XYZ target = null
		)
		{
			var viewDirection = (view3D.ViewDirection * -1).Normalize();
			var upDirection = view3D.UpDirection.Normalize();

			return new vim.Switchback.CameraSwitchback
			{
				Type = view3D.IsPerspective ? CameraTransform5.CameraType.Perspective : CameraTransform5.CameraType.Orthographic,
				Position = position.ToViewer().ToVector3d(),
				Forward = viewDirection.ToViewer().ToVector3(),
				Up = upDirection.ToViewer().ToVector3(),
				FieldOfView = 50f,
				ViewToWorldScale = viewToWorldScale,
				HasTarget = target != null,
				Target = target != null ? target.ToViewer().ToVector3d() : new Vector3d(0, 0, 0)
			};
		}

		/// <summary>
		/// Returns null when the view has no section box, or the box is disabled or inactive.
		/// Otherwise it returns six cuts in the order -X, +X, -Y, +Y, -Z, +Z along the box's own
		/// axes.
		/// </summary>
		public static List<SPlane5> GetSectionCuts(View3D view3D)
		{
			var box = view3D.GetSectionBox();

			if (box == null || !box.Enabled || !view3D.IsSectionBoxActive)
			{
				return null;
			}

			var sectionCuts = new List<SPlane5>();

			void processPlane(XYZ localBasis, double magnitude)
			{
				var sectionCut = new SPlane5
				{
					// localBasis should be inverted because Revit's section box is inverted,
					// but we're using it as an inclusion box.
					normal = ToSVector3(-localBasis),

					// A point on the plane needs to be provided so it's easier to transform.
					dist = localBasis.DotProduct(box.Transform.Origin) + magnitude
				};
				sectionCuts.Add(sectionCut);
			}

			// right direction
			var dir = box.Transform.BasisX.Normalize();
			processPlane(-dir, -box.Min.X);
			processPlane(dir, box.Max.X);

			// face direction
			dir = box.Transform.BasisY.Normalize();
			processPlane(-dir, -box.Min.Y);
			processPlane(dir, box.Max.Y);

			// up direction
			dir = box.Transform.BasisZ.Normalize();
			processPlane(-dir, -box.Min.Z);
			processPlane(dir, box.Max.Z);

			return sectionCuts;
		}

		/// <summary>
		/// With no rotation, the crop transform is returned as is; otherwise it is followed by the
		/// scaled viewport rotation.
		/// </summary>
		public static Transform GetRotatedCropBoxTransform(ViewportRotation rot, View view)
		{
			var cropBoxTransform = view.CropBox.Transform;

			if (rot == ViewportRotation.None)
				return cropBoxTransform;

			var transformRotation = GetViewportRotationTransformScaled(rot, view);

			return cropBoxTransform * transformRotation;
		}

		/// <summary>
		/// Rotates ±90° about Z around the view outline's center multiplied by the view scale;
		/// Clockwise uses +π/2. Example: an outline from (0,0) to (2,1) at Scale 100 pivots at
		/// (100, 50).
		/// </summary>
		public static Transform GetViewportRotationTransformScaled(ViewportRotation rot, View view)
		{
			if (rot == ViewportRotation.None)
				return Transform.Identity;

			var outline = view.Outline;
			var viewUV = (outline.Max.Add(outline.Min) * view.Scale) / 2;
			var viewPoint = new XYZ(viewUV.U, viewUV.V, 0);
			var angle = rot == ViewportRotation.Clockwise ? Math.PI / 2 : -Math.PI / 2;

			return Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, viewPoint);
		}

		/// <summary>
		/// Same rotation as the scaled variant but without scale, so that outline pivots at (1,
		/// 0.5).
		/// </summary>
		public static Transform GetViewportRotationTransform(ViewportRotation rot, View view)
		{
			if (rot == ViewportRotation.None)
				return Transform.Identity;

			var outline = view.Outline;
			var viewUV = (outline.Max.Add(outline.Min)) / 2;
			var viewPoint = new XYZ(viewUV.U, viewUV.V, 0);
			var angle = rot == ViewportRotation.Clockwise ? Math.PI / 2 : -Math.PI / 2;

			return Transform.CreateRotationAtPoint(XYZ.BasisZ, angle, viewPoint);
		}


		public static UIView GetActiveUiView(UIDocument uiDocument)
		{
			// Null when no open UI view shows the active graphical view.
			return uiDocument.GetOpenUIViews().FirstOrDefault(uiView =>
				uiView.ViewId.Equals(uiDocument.ActiveGraphicalView.Id));
		}

		/// <summary>
		/// Exports the visible region as a JPEG as wide as the active view's window, or 1024 pixels
		/// when there is none. It then writes a 300-pixel-wide copy with the same aspect ratio.
		/// Both files go to the temp folder and are read back; a file that cannot be read gives a
		/// null buffer. Any other exception returns null.
		/// </summary>
		public static SMarker.Snapshot GetSnapshot(UIDocument uiDocument, Document document)
		{
			int GetPixelSize(UIView uiView)
			{
				if (uiView != null)
				{
					var bounds = uiView.GetWindowRectangle();
					return bounds.Right - bounds.Left;
				}

				return 1024;
			}

			byte[] TryReadAllBytesByPath(string path)
			{
				try
				{
					return File.ReadAllBytes(path);
				}
				catch (Exception e)
				{
					SLog.Write("{0}", e.ToString());
				}

				return null;
			}

			var filePath = Path.Combine(Path.GetTempPath(), "snapshot.jpg");

			var filePath_small = Path.Combine(Path.GetTempPath(), "small_snapshot.jpg");

			try
			{
				var imgOptions = new ImageExportOptions();

				var pixelSize = GetPixelSize(GetActiveUiView(uiDocument));

				imgOptions.ExportRange = ExportRange.VisibleRegionOfCurrentView;
				imgOptions.FitDirection = FitDirectionType.Horizontal;
				imgOptions.ShadowViewsFileType = ImageFileType.JPEGLossless;
				imgOptions.HLRandWFViewsFileType = ImageFileType.JPEGLossless;
				imgOptions.ImageResolution = ImageResolution.DPI_150;
				imgOptions.ShouldCreateWebSite = false;
				imgOptions.FilePath = filePath;
				imgOptions.PixelSize = pixelSize;
				document.ExportImage(imgOptions);

				using (var im = Image.FromFile(filePath))
				{
					// Example: a 1200×800 export gives r = 4 and a 300×200 thumbnail.
					var r = im.Width * 1f / 300;

					var h = (int)Math.Round(im.Height / r);

					B.Rectangle destRect = new B.Rectangle(0, 0, 300, h);
					var newImage = new B.Bitmap(300, h);

					newImage.SetResolution(im.HorizontalResolution, im.VerticalResolution);

					using (var graphics = B.Graphics.FromImage(newImage))
					{
						graphics.CompositingMode = B.Drawing2D.CompositingMode.SourceCopy;
						graphics.CompositingQuality = B.Drawing2D.CompositingQuality.HighQuality;
						graphics.InterpolationMode = B.Drawing2D.InterpolationMode.HighQualityBicubic;
						graphics.SmoothingMode = B.Drawing2D.SmoothingMode.HighQuality;
						graphics.PixelOffsetMode = B.Drawing2D.PixelOffsetMode.HighQuality;

						using (var wrapMode = new B.Imaging.ImageAttributes())
						{
							// Tile-flip wrapping stops edge pixels from blending with transparent
							// borders during the bicubic scale.
							wrapMode.SetWrapMode(B.Drawing2D.WrapMode.TileFlipXY);

							graphics.DrawImage(im, destRect, 0, 0, im.Width, im.Height, B.GraphicsUnit.Pixel, wrapMode);
						}
					}

					newImage.Save(filePath_small, B.Imaging.ImageFormat.Jpeg);
					newImage.Dispose();
				}

				return new SMarker.Snapshot
				{
					filename = "snapshot.jpg",
					buffer_original = TryReadAllBytesByPath(filePath),
					buffer_small = TryReadAllBytesByPath(filePath_small),
					sub_markups_type = 4
				};
			}
			catch (System.Exception e)
			{
				SLog.Write("{0}", e.ToString());
				return null;
			}
		}


		/// <summary>
		/// p is in box-local coordinates. When a box axis lines up with dir (|dot| &gt; 0.8), that
		/// coordinate is snapped to a box face. Positive X and Z go to Max, but positive Y goes to
		/// Min. With a unit dir and an orthonormal basis, at most one axis can pass 0.8, because
		/// the squared dots sum to 1. The result is moved to world coordinates.
		/// </summary>
		public static XYZ GetIntersectionBoxWithViewVector(XYZ p, BoundingBoxXYZ box, XYZ dir)
		{
			var intersect = p;
			var dotProdBorder = 0.8;
			var prod = box.Transform.BasisX.Normalize().DotProduct(dir);
			if (prod > dotProdBorder)
			{
				intersect = new XYZ(box.Max.X, p.Y, p.Z);
			}
			else if (prod < -dotProdBorder)
			{
				intersect = new XYZ(box.Min.X, p.Y, p.Z);
			}

			prod = box.Transform.BasisY.Normalize().DotProduct(dir);
			if (prod > dotProdBorder)
			{
				intersect = new XYZ(p.X, box.Min.Y, p.Z);
			}
			else if (prod < -dotProdBorder)
			{
				intersect = new XYZ(p.X, box.Max.Y, p.Z);
			}

			prod = box.Transform.BasisZ.Normalize().DotProduct(dir);
			if (prod > dotProdBorder)
			{
				intersect = new XYZ(p.X, p.Y, box.Max.Z);
			}
			else if (prod < -dotProdBorder)
			{
				intersect = new XYZ(p.X, p.Y, box.Min.Z);
			}

			intersect = box.Transform.OfPoint(intersect);

			return intersect;
		}


		public static bool IsViewSuitableForEvvirelViewport(View view)
		{
			// Legends, schedules, 3D and rendering views are rejected; every other view type is
			// accepted.
			switch (view.ViewType)
			{
				case ViewType.Legend:
				case ViewType.Schedule:
				case ViewType.ThreeD:
				case ViewType.Rendering:
					return false;
			}

			return true;
		}



		public static vim.SSheet.SheetDiscipline ToEvvirelSheetDiscipline(this ViewDiscipline viewDiscipline)
		{
			// Disciplines without a case map to Unknown.
			switch (viewDiscipline)
			{
				case ViewDiscipline.Architectural:
					return vim.SSheet.SheetDiscipline.Architectural;
				case ViewDiscipline.Coordination:
					return vim.SSheet.SheetDiscipline.Coordination;
				case ViewDiscipline.Electrical:
					return vim.SSheet.SheetDiscipline.Electrical;
				case ViewDiscipline.Mechanical:
					return vim.SSheet.SheetDiscipline.Mechanical;
				case ViewDiscipline.Plumbing:
					return vim.SSheet.SheetDiscipline.Plumbing;
				case ViewDiscipline.Structural:
					return vim.SSheet.SheetDiscipline.Structural;
			}

			return vim.SSheet.SheetDiscipline.Unknown;
		}

		public static AssetProperty GetByIndex(this AssetProperties props, int index)
		{
			// Index-based accessor for asset properties, usable as an extension method.
			return props.Get(index);
		}

		public static Evvirel.LanguageId GetLanguageId()
		{
			// Revit languages without a case fall back to the default language.
			return UiApplication.Application.Language switch
			{
				LanguageType.English_USA => Evvirel.LanguageId.en,
				LanguageType.German => Evvirel.LanguageId.de,
				LanguageType.Spanish => Evvirel.LanguageId.es,
				LanguageType.French => Evvirel.LanguageId.fr,
				LanguageType.Italian => Evvirel.LanguageId.it,
				LanguageType.Chinese_Simplified => Evvirel.LanguageId.zh_hans,
				LanguageType.Chinese_Traditional => Evvirel.LanguageId.zh_hant,
				LanguageType.Japanese => Evvirel.LanguageId.ja,
				LanguageType.Korean => Evvirel.LanguageId.ko,
				LanguageType.Russian => Evvirel.LanguageId.ru,
				LanguageType.Czech => Evvirel.LanguageId.cs,
				LanguageType.Polish => Evvirel.LanguageId.pl,
				LanguageType.Brazilian_Portuguese => Evvirel.LanguageId.pt,
				LanguageType.English_GB => Evvirel.LanguageId.en_gb,
				_ => Evvirel.Languages.Default.LanguageId
			};
		}

		public static string GetLanguageCode()
		{
			// Throws KeyNotFoundException if the dictionary has no entry for the id.
			return Evvirel.Languages.LanguageToRevitIdDictionary[GetLanguageId()];
		}

		internal static bool IsLinkedIfcModel(this Document document)
		{
			// Linked documents whose title ends in ".ifc".
			return document.IsLinked && document.IsIfcModel();
		}

		internal static bool IsIfcModel(this Document document)
		{
			// Checks only the title suffix, ignoring case.
			return document.Title.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase);
		}

		internal static void GetDocsSheets(Document doc, List<ViewSheet> vsheets, bool onlyCurrentDoc = false,
			Func<ViewSheet, string, int, bool> filter = null, SheetStats stats = null)
		{
			// Document names already handled. A document reached twice is skipped, though its
			// links are still walked, and each distinct non-empty name is counted for stats.
			var docs = new HashSet<string>();

			TraverseDocs(doc, d =>
			{
				var dname = GetDocName(d);

				if (!string.IsNullOrEmpty(dname))
				{
					if (!docs.Add(dname))
						return true;
				}

				var sss = new List<ViewSheet>(new FilteredElementCollector(d).OfClass(typeof(ViewSheet)).Cast<ViewSheet>());
				int i = 0;
				int j = 0;

				foreach (var vsheet in sss)
				{
					i++;
					if (vsheet.ViewType == ViewType.DrawingSheet && vsheet.CanBePrinted)
					{
						// The filter gets the sheet, the document name and the percentage of the
						// document's sheets seen so far; returning true excludes the sheet.
						// Example: the 3rd of 12 sheets reports 25.
						if (filter == null || !filter(vsheet, dname, 100 * i / sss.Count))
						{
							j++;
							vsheets.Add(vsheet);
						}
					}
				}

				Log.Write("{0}/{1} sheets from doc '{2}'", j, sss.Count, Path.GetFileName(dname));

				// Returning false stops TraverseDocs after the first document.
				return onlyCurrentDoc ? false : true;
			});

			if (stats != null)
			{
				stats.NumDocs = docs.Count;
			}
		}

		/// <summary>
		/// The default converts to viewer axes; callers in this class pass false to copy raw Revit
		/// coordinates.
		/// </summary>
		internal static vim.Vector3d ToSVector3d(this XYZ xyz, bool convert = true, bool viewer = true)
		{
			if (convert)
			{
				// Same axis mapping as ToEvvirelCs: (X, Y, Z) becomes (-X, Z, -Y) for the viewer,
				// and X is left unsigned otherwise.
				return new vim.Vector3d(viewer ? -xyz.X : xyz.X, xyz.Z, -xyz.Y);
			}

			return new vim.Vector3d(xyz.X, xyz.Y, xyz.Z);
		}

		/// <summary>
		/// Fills the caller's vector in place with the same mapping as ToSVector3d and also returns
		/// it.
		/// </summary>
		internal static vim.Vector3d ToSVector3d(XYZ xyz, ref vim.Vector3d v, bool convert = true,
			bool viewer = true)
		{
			if (convert)
			{
				v.x = viewer ? -xyz.X : xyz.X;
				v.y = xyz.Z;
				v.z = -xyz.Y;
			}
			else
			{
				v.x = xyz.X;
				v.y = xyz.Y;
				v.z = xyz.Z;
			}

			return v;
		}

		/// <summary>
		/// Uses only the first '|'-separated path. It looks for that file name in material folders
		/// 2, 1 and 3, then at the path itself, then in each additional texture path, and returns
		/// an empty string if none exists. Names are joined by plain concatenation, so the folder
		/// strings must end with a separator.
		/// </summary>
		internal static string TryGetRealPath(string allPaths)
		{
			var paths = allPaths.Split('|');
			if (paths.Length != 0)
			{
				var path = paths[0];
				var fileName = Path.GetFileName(path);

				if (File.Exists(Textures.MaterialsFolder2 + fileName))
					return Textures.MaterialsFolder2 + fileName;
				
				if (File.Exists(Textures.MaterialsFolder1 + fileName))
					return Textures.MaterialsFolder1 + fileName;

				if (File.Exists(Textures.MaterialsFolder3 + fileName))
					return Textures.MaterialsFolder3 + fileName;

				if (File.Exists(path))
					return path;

				foreach(var addPath in AdditionalTexturePaths)
				{
					if(File.Exists(addPath + fileName))
						return addPath + fileName;
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Returns the discipline parameter for Revit links or point clouds. Other instance types,
		/// a null instance and any exception give an empty string.
		/// </summary>
		internal static string GetLinkInstanceNum(Instance linkInst)
		{
			if (linkInst != null)
			{
				try
				{
					if (linkInst is RevitLinkInstance)
						return linkInst.get_Parameter(BuiltInParameter.RVT_DISCIPLINE).AsString();
					if (linkInst is PointCloudInstance)
						return linkInst.get_Parameter(BuiltInParameter.POINTCLOUD_DISCIPLINE).AsString();
				}
				catch { }
			}

			return string.Empty;
		}

		/// <summary>
		/// Computed only when the MirrorLinks log flag is set, and only for conformal transforms;
		/// otherwise null. Example: a link scaled by -1 along X is conformal with a reflection, so
		/// it returns true.
		/// </summary>
		internal static bool? IsMirrored(Instance linkInstance)
		{
			bool? isLinkMirrored = null;
			if (((ElementInfo.Flags)ralveto.Utils.GlobalConfig.SettingsInstance.RevitLogFlags).HasFlag(ElementInfo.Flags.MirrorLinks)) // Compute this flag only if it's set
			{
				var transformation = linkInstance?.GetTotalTransform();
				if (transformation?.IsConformal == true)
				{
					isLinkMirrored = transformation.HasReflection;
				}
			}
			return isLinkMirrored;
		}

		/// <summary>
		/// Adds to the current scene a material linker with one new material; its GUID is computed
		/// before it is added.
		/// </summary>
		internal static void CreateFakeObject()
		{
			var scene = DocumentStack.GetCurrentScene();

			var ll = new vim.Vimexp2.vMaterialLinker();

			var md = vim.Vimexp2.vMesh.CreateRoomMesh(new MeshComponent(), scene.MaxFarSceneDistScaledSquared);
			var mat = new MaterialDesc(1f, null);
			ll.data.materials.Add(mat.Id);

			ll.CalculateGuid();

			DocumentStack.GetCurrentScene().Add(ll);
		}

		/// <summary>
		/// Null for a null or identity transform; otherwise the transform is copied raw, without
		/// axis conversion.
		/// </summary>
		internal static vim.Transform_d GetTransform(Transform t)
		{
			if (t == null || t.IsIdentity)
				return null;

			return new vim.Transform_d
			{
				Orig = ToSVector3d(t.Origin, false),
				BasisX = ToSVector3d(t.BasisX, false),
				BasisY = ToSVector3d(t.BasisY, false),
				BasisZ = ToSVector3d(t.BasisZ, false)
			};
		}

		/// <summary>
		/// A null or identity transform gives just the translation. Otherwise the raw transform is
		/// composed with the offset translation.
		/// </summary>
		internal static vim.Transform_d GetTransform(Transform t, in vim.Vector3d offset)
		{
			var translation = vim.Transform_d.CreateTranslation(offset.x, offset.y, offset.z);

			if (t == null || t.IsIdentity)
				return translation;

			var dt = new vim.Transform_d
			{
				Orig = ToSVector3d(t.Origin, false),
				BasisX = ToSVector3d(t.BasisX, false),
				BasisY = ToSVector3d(t.BasisY, false),
				BasisZ = ToSVector3d(t.BasisZ, false)
			};

			// For optimization reason - returns new but uses the same stack memory.
			return vim.Transform_d.RelToAbs(translation, dt);
		}

		/// <summary>
		/// Returns the integer hash of the document id as a decimal string. A second name with the
		/// same hash is logged as an error but still receives that id.
		/// </summary>
		internal static string GetSheetDocId(Document doc)
		{
			var docName = GetDocId(doc);
			var sceneId = vim.Hash.Int(docName);

			if (IntDocSceneIdChecker.TryGetValue(sceneId, out var scene))
			{
				if (!string.Equals(scene, docName))
				{
					Log.WriteError(string.Format("GetSheetDocId : scene '{0}' and '{1}' has same int hash {2}", scene, docName, sceneId), null);
				}
			}
			else
			{
				IntDocSceneIdChecker.Add(sceneId, docName);
			}

			var ret = sceneId.ToString();
			return ret;
		}

		/// <summary>
		/// Combines the sheet's unique id with its document's hashed prefix.
		/// </summary>
		internal static string GetSheetUuidEx(ViewSheet vsheet)
		{
			var scenePrefix = GetSheetDocId(vsheet.Document);
			return ralveto.Project.makeSheetUUID(vsheet.UniqueId, scenePrefix);
		}

		/// <summary>
		/// Formats using the document's cached units and the parameter's spec. Any failure, for
		/// example a spec that cannot be formatted, falls back to the raw internal value.
		/// </summary>
		private static string FormatDoubleParameter(Parameter parameter, Document doc)
		{
			var val = string.Empty;
			try
			{
				var specTypeId = GetSpecTypeId(parameter.Definition);
				val = UnitFormatUtils.Format(GetUnits(doc), specTypeId, parameter.AsDouble(), false);
			}
			catch (Exception)
			{
				val = parameter.AsDouble().ToString();
			}

			return val;
		}

		/// <summary>
		/// Same axis mapping as ToSVector3d, narrowed to float.
		/// </summary>
		internal static vim.Vector3 ToSVector3(this XYZ xyz, bool convert = true)
		{
			if (convert)
			{
				return new vim.Vector3 { x = (float)-xyz.X, y = (float)xyz.Z, z = (float)-xyz.Y };
			}

			return new vim.Vector3 { x = (float)xyz.X, y = (float)xyz.Y, z = (float)xyz.Z };
		}

		/// <summary>
		/// Family instances use their symbol. Other element subclasses use their type, or their own
		/// name when they have no valid type. A plain Element uses its category name and gets no
		/// family. Family name comes from ElementType.FamilyName, falling back to the type id's
		/// text.
		/// </summary>
		internal static void GetElementFamilyAndType(Document doc, Element element, out string familyName, out string typeName)
		{
			Element elemType = null;
			ElementId elemTypeId = null;

			familyName = null;
			typeName = null;

			if (element is FamilyInstance fInst)
			{
				elemType = fInst.Symbol;
				elemTypeId = elemType.Id;
				typeName = elemType.Name;
				var fname = fInst.Symbol.FamilyName;
			}
			else if (element.GetType() != typeof(Element))
			{
				elemTypeId = element.GetTypeId();
				if (elemTypeId != null && elemTypeId.IntegerValue != ElementId.InvalidElementId.IntegerValue)
				{
					elemType = doc.GetElement(elemTypeId);
					typeName = elemType.Name;
				}
				else
				{
					typeName = element.Name;
				}
			}
			else
			{
				var name = element.Name;
				typeName = element.Category.Name;
			}

			if (elemType != null)
			{
				familyName = (elemType as ElementType)?.FamilyName;
				if (string.IsNullOrEmpty(familyName))
				{
					familyName = elemTypeId.ToString();
				}
			}
		}

		/// <summary>
		/// Maps the ElementId to IfcGuid.
		/// </summary>
		/// <param name="elementId">The ElementId.</param>
		private static string GenerateIfcGuid(ElementId elementId, Dictionary<ElementId, Guid> elementLastIFCSeed)
		{
			// Null or invalid ids return null. The first request seeds from the element's export
			// id. If that seed is new, its IFC form is returned directly; otherwise the loop
			// rehashes.
			if (elementId == null || elementId == ElementId.InvalidElementId)
			{
				return null;
			}

			if (!elementLastIFCSeed.TryGetValue(elementId, out Guid currentSeed)) // First time
			{
				currentSeed = ExportUtils.GetExportId(DocumentStack.GetCurrentDocument(), elementId);
				elementLastIFCSeed.Add(
					elementId,
					currentSeed
				);
				if (UniqueIfcGuids.Add(currentSeed))
				{
					// This pretty much never fails anyway. but we check this just to be sure
					return IfcGuid.ToIfcGuid(currentSeed);
				}
			}

			// Created on first need and kept until ClearExportData disposes it.
			if (_md5 == null)
			{
				_md5 = MD5.Create();
			}


			var cachedGuid = currentSeed;

			var result = IfcGuid.ToIfcGuid(cachedGuid);

			// Re-derives a Guid from the MD5 of the current IFC string until it is one not yet
			// used. Each call for the same element continues this chain, so every call returns a
			// GUID not handed out before in this export.
			do
			{
				var bytes = Encoding.UTF8.GetBytes(result);
				var hash = _md5.ComputeHash(bytes);
				cachedGuid = new Guid(hash);
				result = IfcGuid.ToIfcGuid(cachedGuid);
			} while (!UniqueIfcGuids.Add(cachedGuid));

			// Stores the last GUID so a later request for this element continues the chain from
			// here.
			elementLastIFCSeed[elementId] = cachedGuid;

			return result;
		}

		internal static (string AuthoringToolId, string IfcGuid) GetAuthoringToolIdAndIfcGuid(
			ElementId elementId,
			bool isLinkedIfc,
			Dictionary<ElementId, Guid> elementLastIFCSeed)
		{
			string authoringToolId;
			string ifcGuid;

			// A linked IFC model uses its stored IFC GUID text for both values. If that parameter
			// is missing or has no string, the element id and a generated GUID are used.
			if (isLinkedIfc)
			{
				// Given we are exporting an IFC file, we want to use the original GUID tagged in the IFC elements
				var ifcGuidParameter = DocumentStack.GetCurrentDocument().GetElement(elementId)
					.get_Parameter(BuiltInParameter.IFC_GUID);
				authoringToolId = ifcGuidParameter?.AsString() ?? elementId.ToString();
				ifcGuid = ifcGuidParameter?.AsString() ?? GenerateIfcGuid(elementId, elementLastIFCSeed);
			}
			else
			{
				// We are exporting native Revit elements, so we need to create new IFC Guid
				authoringToolId = elementId.ToString();
				ifcGuid = GenerateIfcGuid(elementId, elementLastIFCSeed);
			}

			return (authoringToolId, ifcGuid);
		}

		/// <summary>
		/// Same (-X, Z, -Y) viewer mapping, kept as a Revit XYZ.
		/// </summary>
		private static XYZ ToViewer(this XYZ xyz) => new XYZ(-xyz.X, xyz.Z, -xyz.Y);

		/// <summary>
		/// Worked out once from the number unit type and reused.
		/// </summary>
		private static string NumberCatalogString
		{
			get
			{
				if (_numberCatalogString == null)
				{
					_numberCatalogString = DefinitionUnitTypes.ConvertDefType("UT_Number");
				}

				return _numberCatalogString;
			}
		}

		internal static vim.Vector3d ToVector3d(this XYZ xyz) => new vim.Vector3d(xyz.X, xyz.Y, xyz.Z);
		private static vim.Vector3 ToVector3(this XYZ xyz) => new vim.Vector3((float)xyz.X, (float)xyz.Y, (float)xyz.Z);
		/// <summary>
		/// Converts the asset value into Revit internal units, which are feet for lengths.
		/// </summary>
		public static double GetFeetsValue(this AssetPropertyDistance prop) => UnitUtils.ConvertToInternalUnits(prop.Value, prop.GetUnitTypeId());

		/// <summary>
		/// Scales 0–255 channels into 0–1; for example, 128 becomes about 0.502.
		/// </summary>
		internal static vim.Vector3 ToVector3(this Color color)
		{
			return new vim.Vector3 { x = color.Red / 255f, y = color.Green / 255f, z = color.Blue / 255f };
		}

		internal static ForgeTypeId GetSpecTypeId(Definition paramDefinition)
		{
			return paramDefinition.GetDataType();
		}

		/// <summary>
		/// Specs that are not measurable get the plain number catalog string.
		/// </summary>
		internal static string GetTypeCatalogString(ForgeTypeId specTypeId)
		{
			if (!UnitUtils.IsMeasurableSpec(specTypeId))
			{
				return NumberCatalogString;
			}

			return UnitUtils.GetTypeCatalogStringForSpec(specTypeId);
		}
	}
}
