/*
 * Turns MicroStation views into exported viewpoints: for each chosen view it reads the camera
 * through native calls, converts it from native units and Z-up axes to the target frame (x = -X, y
 * = Z, z = -Y, divided by a units scale) and, when the view has a clip volume, adds six section
 * planes built from the clip element's range. ExportViewPoints sets static state (active model,
 * home guid, home clip range) that AddViewpoint fills and UpdateVSHEETS reads later, so export
 * must run before UpdateVSHEETS. UpdateMarker applies the same conversion to the current camera,
 * and SetCameraPositio applies the inverse mapping back onto the view. The native camera array
 * holds position [0..2], target [3..5], up [6..8] and an angle [9].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using vim;
using vimexp;
using Switchback = vim.Switchback;
namespace Evvirel
{
	internal class ViewPoints
	{
		/// <summary>
		/// Scene id of the most recent ExportViewPoints call.
		/// </summary>
		private static ulong m_sceneId;

		/// <summary>
		/// Set by ExportViewPoints and refreshed by TryToFindClipElement; AddViewpoint reads its
		/// storage unit and name, so it must be set before AddViewpoint runs.
		/// </summary>
		private static DgnModel m_model;

		public static Element m_box;

		/// <summary>
		/// Native-unit range of the home view's clip element. It is reset to NullRange at the start
		/// of each export and stays NullRange when the home view has no clip element.
		/// </summary>
		public static DRange3d clip_range;

		/// <summary>
		/// Guid of the home viewpoint, written by AddViewpoint and copied into the sheets by
		/// UpdateVSHEETS; null when no home view was added.
		/// </summary>
		private static string m_homeGuid;

		[DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr mdlView_getClipBoundaryElement(out ulong pElementId, int viewIndex);

		[DllImport("stdmdlbltin.dll", CallingConvention = CallingConvention.Cdecl)]
		internal static extern IntPtr mdlViewInfo_getClipBoundElementId(out ulong pElementId, IntPtr vinfo);

		[DllImport("Evvirel.Bentley.Native.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void SetCameraPosition(double pX, double pY, double pZ, double tX, double tY, double tZ, double upX, double upY, double upZ, double angle);

		/// <summary>
		/// Fills the 10-element array described above; UpdateMarker passes -1 as the view number.
		/// </summary>
		[DllImport("Evvirel.Bentley.Native.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal static extern void GetCameraPosition([In][Out] double[] pResult, int view_num);

		[DllImport("Evvirel.Bentley.Native.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal static extern ulong GetNativeGlipElement(IntPtr named_view);

		/// <summary>
		/// Fills four values; RangeToSectionClip uses only the first, as padding for flat axes.
		/// </summary>
		[DllImport("Evvirel.Bentley.Native.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		internal static extern bool GetSectionClipSize(ElementId elementId, [In][Out] double[] pResult);

		/// <summary>
		/// Lists "Group:N" with N from 1 to 8 for every view group whose first root model exists
		/// and is not a sheet, without checking whether those views are open. On an exception it
		/// logs and returns what it has, whose views list may still be null.
		/// </summary>
		public static ExportNightViewsAndWorksets GetListOfView()
		{
			ExportNightViewsAndWorksets result = new ExportNightViewsAndWorksets();
			try
			{
				DgnModel activeDgnModel = Session.Instance.GetActiveDgnModel();
				DgnFile dgnFile = activeDgnModel.GetDgnFile();
				ViewGroupCollection viewGroups = dgnFile.GetViewGroups();
				result.views = new List<ExportWorkset>();
				ViewGroup active = viewGroups.GetActive();
				foreach (ViewGroup viewGroup in viewGroups)
				{
					if (!(viewGroup.GetFirstRootModel() != null) || viewGroup.GetFirstRootModel().ModelType == DgnModelType.Sheet)
					{
						continue;
					}
					// The numbers are 1-based to match the names AddViewpoint writes;
					// ExportViewPoints subtracts 1, e.g. "Default:3" selects index 2.
					for (int viewindex = 1; viewindex < 9; viewindex++)
					{
						result.views.Add(new ExportWorkset
						{
							name = viewGroup.Name + ':' + viewindex
						});
					}
				}
				// Re-activates the group that was active on entry, without redraw.
				viewGroups.MakeActive(active, redraw: false);
				return result;
			}
			catch (Exception exception)
			{
				amazon.lib.Log.Write($"During Getting list of view the Exception occurred: {exception}");
				return result;
			}
		}

		public static ViewInformation ExportViewPoints(ExportParams exp_params, List<SViewPoint5Import> vpoints, ulong sceneId)
		{
			m_sceneId = sceneId;
			m_homeGuid = null;
			int viewIndex = 0;
			ViewInformation viewInformation = null;
			ViewInformation result = null;
			string groupName = "";
			string namedView = "";
			m_model = Session.Instance.GetActiveDgnModel();
			ViewGroupCollection viewGroups = m_model.GetDgnFile().GetViewGroups();
			ViewGroup active = viewGroups.GetActive();
			active.FindFirstOpenView(out var _);
			// Reset so that a range from an earlier export cannot leak into this one.
			clip_range = DRange3d.NullRange;
			// Expected form is "Group:N"; any other shape gives a length other than 2 and skips
			// name matching.
			string[] current_view = exp_params.view.Split(':');
			if (!exp_params.views)
			{
				amazon.lib.Log.Write("Export only selected viewpoint");
				if (current_view.Length == 2)
				{
					foreach (ViewGroup item in viewGroups)
					{
						if (current_view[0] == item.Name)
						{
							// A failed parse leaves 0. Example: "Default:3" gives index 2, while
							// "Default:0" or "Default:x" both give 0.
							int.TryParse(current_view[1], out viewIndex);
							// Stops only when activation succeeds; if it fails, the search goes on
							// to later groups.
							if (viewGroups.MakeActive(item, redraw: false) == ViewGroupStatus.Success)
							{
								groupName = item.Name;
								viewIndex = viewIndex != 0 ? viewIndex - 1 : 0;
								viewInformation = item.GetViewInformation(viewIndex);
								DgnModel rootModel = viewInformation.GetRootModel(false);
								Bentley.Interop.MicroStationDGN.Application comApp = Utilities.ComApp;
								// Activates the view's root model through COM, so the active model
								// follows the selected view.
								comApp.ActiveDesignFile.Models[rootModel.ModelName].Activate();
								amazon.lib.Log.Write("View: " + exp_params.view + " was successfully installed");
								break;
							}
						}
					}
				}
				// Fallback when no group matched or activation failed: use the first open view of
				// the active group.
				if (viewInformation == null)
				{
					ViewGroup active2 = viewGroups.GetActive();
					groupName = active2.Name;
					// FindFirstOpenView overwrites the parsed index.
					active2.FindFirstOpenView(out viewIndex);
					viewInformation = active2.GetViewInformation(viewIndex);
					amazon.lib.Log.Write("View: {0} not found, installed active group {1}, view number: {2}", exp_params.view, groupName, viewIndex.ToString());
				}
				result = viewInformation;
				// Here namedView is empty and groupName is set, so the viewpoint is named
				// "Group:N".
				AddViewpoint(viewInformation, groupName, namedView, isHomeView: true, vpoints);
			}
			else
			{
				// Becomes true once the requested view is found; after that, groups without a root
				// model are no longer activated.
				bool mixModels = false;
				amazon.lib.Log.Write("Export all viewpoints");
				foreach (ViewGroup current3 in viewGroups)
				{
					if (current3.GetFirstRootModel() == null && !mixModels)
					{
						viewGroups.MakeActive(current3, redraw: false);
					}
					if (!(current3.GetFirstRootModel() != null) || current3.GetFirstRootModel().ModelType == DgnModelType.Sheet)
					{
						continue;
					}
					for (viewIndex = 0; viewIndex < 8; viewIndex++)
					{
						bool flag = false;
						if (current_view.Length == 2)
						{
							// Parsed on each pass. "Default:3" gives 2, which matches viewIndex 2;
							// the group test uses Contains, so the requested text only has to
							// include the group's name.
							int.TryParse(current_view[1], out var result2);
							result2--;
							flag = current_view[0].Contains(current3.Name) && result2 == viewIndex;
						}
						viewInformation = current3.GetViewInformation(viewIndex);
						if (flag)
						{
							// If several views match, result ends up as the last match.
							result = viewInformation;
							DgnModel rootModel = viewInformation.GetRootModel(false);
							Bentley.Interop.MicroStationDGN.Application comApp = Utilities.ComApp;
							comApp.ActiveDesignFile.Models[rootModel.ModelName].Activate();
							mixModels = true;
							viewGroups.MakeActive(current3, redraw: true);
						}
						if (viewInformation != null)
						{
							AddViewpoint(viewInformation, current3.Name, null, flag, vpoints);
						}
					}
				}
			}
			// In all-views mode this stays null when no view matched the requested one.
			return result;
		}

		/// <summary>
		/// Builds one viewpoint from a view and appends it to vpoints. When isHomeView is set, it
		/// also records the home guid and the home clip range.
		/// </summary>
		private static void AddViewpoint(ViewInformation v_info, string group_name, string named_view, bool isHomeView, List<SViewPoint5Import> vpoints)
		{
			List<string> list = new List<string>();
			// A null group name marks a named view, which gets the "Named Views" path and uses
			// named_view as its name.
			if (group_name == null)
			{
				list.Add("Named Views");
			}
			// Example: group "Default" with ViewNumber 2 gives "Default:3", the same 1-based form
			// GetListOfView lists; the name is reused as the guid.
			string text = ((group_name != null) ? (group_name + ':' + (v_info.ViewNumber + 1)) : named_view);
			UnitDefinition storageUnit = m_model.GetModelInfo().GetStorageUnit();
			// Scale is the storage unit's scale times UORs per storage unit; native coordinates
			// divided by it give output units. The storage unit comes from m_model, the UOR factor
			// from the active model.
			double num = Utils.UnitsToScale(storageUnit);
			double uorPerStorage = Session.Instance.GetActiveDgnModel().GetModelInfo().UorPerStorage;
			num *= uorPerStorage;
			CameraInformation cameraInformation = v_info.GetGeometryInformation().CameraInformation;
			// Focal length is set to -1 and written back before the native camera read.
			cameraInformation.FocalLength = -1.0;
			v_info.GetGeometryInformation().CameraInformation = cameraInformation;
			double[] pResult = new double[10];
			GetCameraPosition(pResult, v_info.ViewNumber);
			ViewGeometryInformation geometryInformation = v_info.GetGeometryInformation();
			// Axis swap plus scaling, e.g. native (100, 200, 300) with scale 10 gives (-10, 30,
			// -20).
			Vector3d position = new Vector3d
			{
				x = -pResult[0] / num,
				y = pResult[2] / num,
				z = -pResult[1] / num
			};
			// Forward is target minus position, normalized, so it needs no scaling; it gets the
			// same axis swap.
			DVector3d dVector3d = new DVector3d(pResult[3] - pResult[0], pResult[4] - pResult[1], pResult[5] - pResult[2]);
			dVector3d.NormalizeInPlace();
			Vector3 forward = new Vector3
			{
				x = (float)(0.0 - dVector3d.X),
				y = (float)dVector3d.Z,
				z = (float)(0.0 - dVector3d.Y)
			};
			// Up is taken straight from the native array with the same axis swap.
			Vector3 up = new Vector3
			{
				x = (float)(0.0 - pResult[6]),
				y = (float)pResult[8],
				z = (float)(0.0 - pResult[7])
			};
			// Orthographic when the view rotation is orthogonal. The field of view is fixed at 45
			// here, unlike UpdateMarker, which uses the native angle.
			CameraTransform5 camera = new CameraTransform5
			{
				position = position,
				forward = forward,
				up = up,
				type = (v_info.Rotation.IsOrthogonal() ? CameraTransform5.CameraType.orthographic : CameraTransform5.CameraType.perspective),
				fov = 45f,
				viewToWorldScale = 1f
			};
			SViewPoint5Import sViewPoint5Import = new SViewPoint5Import
			{
				name = text,
				guid = text,
				camera = camera,
				path = list,
				owningSourceId = Path.GetFileNameWithoutExtension(m_model.ModelName)
			};
			sViewPoint5Import.sections = new List<SPlane5>();
			Element element = null;
			// Clip planes are added only when the view's clip volume flag is on and a live clip
			// element is found.
			if (!geometryInformation.ViewFlags.NoClipVolume)
			{
				element = TryToFindClipElement(v_info);
				if (element != null && !element.IsDeleted)
				{
					DRange3d dRange3d = CreateClipBox(element, sViewPoint5Import, num, v_info);
					// Only the home view updates the shared clip_range.
					if (isHomeView)
					{
						clip_range = dRange3d;
					}
				}
			}
			if (isHomeView)
			{
				m_homeGuid = sViewPoint5Import.guid;
				// A home view without a clip element resets clip_range.
				if (element == null)
				{
					clip_range = DRange3d.NullRange;
				}
			}
			sViewPoint5Import.SetBindingData(Export.GetScene().BindData);
			vpoints.Add(sViewPoint5Import);
		}

		/// <summary>
		/// Appends the collected viewpoints and sets the home guid recorded by the last export; it
		/// must follow ExportViewPoints.
		/// </summary>
		public static void UpdateVSHEETS(VSHEETS vsheets, List<SViewPoint5Import> vpoints)
		{
			foreach (SViewPoint5Import vpoint in vpoints)
			{
				vsheets.Add(vpoint);
			}
			vsheets.Viewpoints5.homeGuid = m_homeGuid;
		}

		/// <summary>
		/// Converts the current camera (view -1) into a switchback camera. Unlike AddViewpoint, it
		/// subtracts the model's global origin, always marks the camera orthographic and turns the
		/// native angle from radians into degrees (0.785398 → 45). It returns true on every
		/// completed path; section cuts are set only when a clip element is found.
		/// </summary>
		public static bool UpdateMarker(ViewInformation v_info, Switchback.ToIssue_Request result)
		{
			CameraInformation cameraInformation = v_info.GetGeometryInformation().CameraInformation;
			cameraInformation.FocalLength = -1.0;
			v_info.GetGeometryInformation().CameraInformation = cameraInformation;
			double[] array = new double[10];
			GetCameraPosition(array, -1);
			DgnModel activeDgnModel = Session.Instance.GetActiveDgnModel();
			UnitDefinition storageUnit = activeDgnModel.GetModelInfo().GetStorageUnit();
			double num = Utils.UnitsToScale(storageUnit);
			double uorPerStorage = activeDgnModel.GetModelInfo().UorPerStorage;
			num *= uorPerStorage;
			DPoint3d globalOrigin = activeDgnModel.GetModelInfo().GlobalOrigin;
			Vector3d position = new Vector3d
			{
				x = 0.0 - (array[0] - globalOrigin.X) / num,
				y = (array[2] - globalOrigin.Z) / num,
				z = 0.0 - (array[1] - globalOrigin.Y) / num
			};
			DVector3d dVector3d = new DVector3d(array[3] - array[0], array[4] - array[1], array[5] - array[2]);
			dVector3d.NormalizeInPlace();
			Vector3 forward = new Vector3
			{
				x = (float)(0.0 - dVector3d.X),
				y = (float)dVector3d.Z,
				z = (float)(0.0 - dVector3d.Y)
			};
			Vector3 up = new Vector3
			{
				x = (float)(0.0 - array[6]),
				y = (float)array[8],
				z = (float)(0.0 - array[7])
			};
			ViewGeometryInformation geometryInformation = v_info.GetGeometryInformation();
			result.Camera = new Switchback.CameraSwitchback
			{
				Type = CameraTransform5.CameraType.orthographic,
				Position = position,
				Forward = forward,
				Up = up,
				FieldOfView = (float)(array[9] * 180.0 / Math.PI),
				ViewToWorldScale = 1f
			};
			if (!geometryInformation.ViewFlags.NoClipVolume)
			{
				Element element = TryToFindClipElement(v_info);
				if (element != null)
				{
					// A temporary viewpoint, used only to collect the six planes from
					// CreateClipBox.
					SViewPoint5 vp = new SViewPoint5
					{
						sections = new List<SPlane5>()
					};
					CreateClipBox(element, vp, num, v_info);
					result.SectionCuts = vp.sections;
				}
			}
			return true;
		}

		/// <summary>
		/// Inverse of the export mapping. Output (x, y, z) becomes native (-x, -z, y) times the
		/// scale, plus the global origin; e.g. (1, 2, 3) with scale 10 and a zero origin gives
		/// (-10, -30, 20). The target is placed one output unit ahead along forward, the field of
		/// view goes from degrees to radians, and the view is refreshed by keyin. Returns the scale
		/// used.
		/// </summary>
		public static double SetCameraPositio(Switchback.CameraSwitchback vcam, ViewInformation v_info)
		{
			DgnModel activeDgnModel = Session.Instance.GetActiveDgnModel();
			UnitDefinition storageUnit = activeDgnModel.GetModelInfo().GetStorageUnit();
			DPoint3d globalOrigin = activeDgnModel.GetModelInfo().GlobalOrigin;
			double num = Utils.UnitsToScale(storageUnit);
			double uorPerStorage = activeDgnModel.GetModelInfo().UorPerStorage;
			num *= uorPerStorage;
			ViewGeometryInformation geometryInformation = v_info.GetGeometryInformation();
			DPoint3d dPoint3d = new DPoint3d((0.0 - vcam.Position.x) * num, (0.0 - vcam.Position.z) * num, vcam.Position.y * num);
			dPoint3d += globalOrigin;
			DVector3d dVector3d = new DVector3d(0.0 - (double)vcam.Forward.x, 0.0 - (double)vcam.Forward.z, vcam.Forward.y) * num;
			DVector3d dPoint3d2 = new DVector3d(dPoint3d) + dVector3d;
			SetCameraPosition(dPoint3d.X, dPoint3d.Y, dPoint3d.Z, dPoint3d2.X, dPoint3d2.Y, dPoint3d2.Z, 0.0 - (double)vcam.Up.x, 0.0 - (double)vcam.Up.z, vcam.Up.y, (double)vcam.FieldOfView * (Math.PI / 180.0));
			Session.Instance.Keyin("update view extended");
			return num;
		}

		/// <summary>
		/// Solid, Shape and ExtendedElement are the three types CreateClipBox can turn into planes.
		/// </summary>
		private static bool IsSupportClippingForElementType(Element e)
		{
			if (e.ElementType == MSElementType.Solid || e.ElementType == MSElementType.Shape || e.ElementType == MSElementType.ExtendedElement)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reads the clip boundary id from the native view info. A live model element is used
		/// directly if its type is supported; otherwise the first named view whose name appears in
		/// the element's description supplies the clip element. A nonzero id that is not in the
		/// model is matched against each named view's native clip id. Exceptions are logged and
		/// give null. It also reassigns m_model to the active model.
		/// </summary>
		public unsafe static Element TryToFindClipElement(ViewInformation v_info)
		{
			Element element = null;
			try
			{
				m_model = Session.Instance.GetActiveDgnModel();
				NamedViewCollection namedViews = m_model.GetDgnFile().GetNamedViews();
				IntPtr nativeP = (IntPtr)v_info.GetNativeP();
				ulong pElementId;
				IntPtr mdlViewInfo_getClipBoundElementId = ViewPoints.mdlViewInfo_getClipBoundElementId(out pElementId, nativeP);
				ElementId elementId = (ElementId)pElementId;
				Element element2 = m_model.FindElementById(elementId);
				if (element2 != null && !element2.IsDeleted)
				{
					if (IsSupportClippingForElementType(element2))
					{
						element = element2;
					}
					else
					{
						foreach (NamedView item in namedViews)
						{
							if (element2.Description.Contains(item.Name))
							{
								element = item.ClipElement;
								break;
							}
						}
					}
				}
				else if (pElementId != 0 && element2 == null)
				{
					foreach (NamedView item2 in namedViews)
					{
						ulong nativeGlipElement = GetNativeGlipElement((IntPtr)item2.GetNativeP());
						try
						{
							if (nativeGlipElement == (ulong)elementId)
							{
								element = item2.ClipElement;
								break;
							}
						}
						catch (Exception)
						{
						}
					}
				}
				// Named-view results pass through the same type filter.
				if (element != null)
				{
					amazon.lib.Log.Write("Clip element type: " + element.ElementType);
					element = (IsSupportClippingForElementType(element) ? element : null);
				}
			}
			catch (Exception exception)
			{
				amazon.lib.Log.Write($"During TryToFindClipElement exception occurred: {exception}");
			}
			return element;
		}

		/// <summary>
		/// Adds planes according to the clip element's type. It returns the native-unit range (for
		/// ExtendedElement, the padded one) or NullRange when the type is unsupported, the range
		/// calculation fails or an exception is logged.
		/// </summary>
		private static DRange3d CreateClipBox(Element clip_element, SViewPoint5 svp, double scale, ViewInformation v_info)
		{
			DRange3d result = DRange3d.NullRange;
			try
			{
				DisplayableElement displayableElement = clip_element as DisplayableElement;
				if (displayableElement != null && displayableElement.ElementType == MSElementType.Solid)
				{
					StatusInt statusInt = displayableElement.CalcElementRange(out result);
					if (statusInt == StatusInt.Success)
					{
						RangeToSectionBoxSolid(result, svp, scale);
					}
				}
				else if (displayableElement != null && displayableElement.ElementType == MSElementType.Shape)
				{
					StatusInt statusInt2 = displayableElement.CalcElementRange(out result);
					if (statusInt2 == StatusInt.Success)
					{
						RangeToSectionBoxShape(result, svp, scale, v_info);
					}
				}
				else if (displayableElement != null && displayableElement.ElementType == MSElementType.ExtendedElement)
				{
					StatusInt statusInt3 = displayableElement.CalcElementRange(out result);
					if (statusInt3 == StatusInt.Success)
					{
						result = RangeToSectionClip(clip_element, result, svp, scale);
					}
				}
			}
			catch (Exception exception)
			{
				amazon.lib.Log.Write($"During CreateClipBox exception occurred: {exception}");
			}
			return result;
		}

		/// <summary>
		/// Appends six axis planes in a fixed order (+Y, -Y, +X, -X, -Z, +Z), with distances from
		/// the scaled low corner and sizes. Example: low (0, 0, 0), high (10, 20, 30), scale 10
		/// gives distances 0, 3, 1, 0, -2, 0.
		/// </summary>
		private static void RangeToSectionBoxSolid(DRange3d range, SViewPoint5 svp, double scale)
		{
			Vector3d vector3d = new Vector3d
			{
				x = range.Low.X / scale,
				y = range.Low.Y / scale,
				z = range.Low.Z / scale
			};
			SPlane5 item = new SPlane5
			{
				dist = -vector3d.z,
				normal = new Vector3
				{
					x = 0f,
					y = 1f,
					z = 0f
				}
			};
			SPlane5 item2 = new SPlane5
			{
				dist = vector3d.z + range.ZSize / scale,
				normal = new Vector3
				{
					x = 0f,
					y = -1f,
					z = 0f
				}
			};
			SPlane5 item3 = new SPlane5
			{
				dist = vector3d.x + range.XSize / scale,
				normal = new Vector3
				{
					x = 1f,
					y = 0f,
					z = 0f
				}
			};
			SPlane5 item4 = new SPlane5
			{
				dist = -vector3d.x,
				normal = new Vector3
				{
					x = -1f,
					y = 0f,
					z = 0f
				}
			};
			SPlane5 item5 = new SPlane5
			{
				dist = -(vector3d.y + range.YSize / scale),
				normal = new Vector3
				{
					x = 0f,
					y = 0f,
					z = -1f
				}
			};
			SPlane5 item6 = new SPlane5
			{
				dist = vector3d.y,
				normal = new Vector3
				{
					x = 0f,
					y = 0f,
					z = 1f
				}
			};
			svp.sections.Add(item);
			svp.sections.Add(item2);
			svp.sections.Add(item3);
			svp.sections.Add(item4);
			svp.sections.Add(item5);
			svp.sections.Add(item6);
		}

		/// <summary>
		/// When the native size query succeeds, any axis thinner than 1e-4 is padded by the first
		/// value: Z and X by lowering Low, Y by raising High. Example: ZSize 0 and padding 5 give
		/// Low.Z - 5. The planes and the returned range use the padded box.
		/// </summary>
		private static DRange3d RangeToSectionClip(Element clip_element, DRange3d range, SViewPoint5 svp, double scale)
		{
			double num = 0.0001;
			double[] pResult = new double[4];
			if (GetSectionClipSize(clip_element.ElementId, pResult))
			{
				double num2 = pResult[0];
				double num3 = pResult[1];
				double num4 = pResult[2];
				double num5 = pResult[3];
				if (Math.Abs(range.ZSize) < num)
				{
					range.Low = new DPoint3d(range.Low.X, range.Low.Y, range.Low.Z - num2);
				}
				if (Math.Abs(range.XSize) < num)
				{
					range.Low = new DPoint3d(range.Low.X - num2, range.Low.Y, range.Low.Z);
				}
				if (Math.Abs(range.YSize) < num)
				{
					range.High = new DPoint3d(range.High.X, range.High.Y + num2, range.High.Z);
				}
			}
			RangeToSectionBoxSolid(range, svp, scale);
			return range;
		}

		private static void RangeToSectionBoxShape(DRange3d range, SViewPoint5 svp, double scale, ViewInformation v_info)
		{
			// Picks the thinnest axis with strict comparisons, so ties fall to Z; e.g. sizes (10,
			// 10, 0) give Z and (0, 0, 5) also give Z.
			EX_BY ex_BY = ((range.XSize < range.YSize && range.XSize < range.ZSize) ? EX_BY.EX_X : ((range.YSize < range.XSize && range.YSize < range.ZSize) ? EX_BY.EX_Y : EX_BY.EX_Z));
			// Z is widened by the full view extent on each side, while X or Y is widened by half
			// the extent on each side.
			if (ex_BY == EX_BY.EX_Z)
			{
				range.Low = new DPoint3d(range.Low.X, range.Low.Y, range.Low.Z - v_info.GetGeometryInformation().Extent.Z);
				range.High = new DPoint3d(range.High.X, range.High.Y, range.High.Z + v_info.GetGeometryInformation().Extent.Z);
			}
			else if (ex_BY == EX_BY.EX_Y)
			{
				range.Low = new DPoint3d(range.Low.X, range.Low.Y - v_info.GetGeometryInformation().Extent.Y / 2.0, range.Low.Z);
				range.High = new DPoint3d(range.High.X, range.High.Y + v_info.GetGeometryInformation().Extent.Y / 2.0, range.High.Z);
			}
			else if (ex_BY == EX_BY.EX_X)
			{
				range.Low = new DPoint3d(range.Low.X - v_info.GetGeometryInformation().Extent.X / 2.0, range.Low.Y, range.Low.Z);
				range.High = new DPoint3d(range.High.X + v_info.GetGeometryInformation().Extent.X / 2.0, range.High.Y, range.High.Z);
			}
			// From here the planes are built exactly as in RangeToSectionBoxSolid, on the widened
			// range.
			Vector3d vector3d = new Vector3d
			{
				x = range.Low.X / scale,
				y = range.Low.Y / scale,
				z = range.Low.Z / scale
			};
			SPlane5 item = new SPlane5
			{
				dist = -vector3d.z,
				normal = new Vector3
				{
					x = 0f,
					y = 1f,
					z = 0f
				}
			};
			SPlane5 item2 = new SPlane5
			{
				dist = vector3d.z + range.ZSize / scale,
				normal = new Vector3
				{
					x = 0f,
					y = -1f,
					z = 0f
				}
			};
			SPlane5 item3 = new SPlane5
			{
				dist = vector3d.x + range.XSize / scale,
				normal = new Vector3
				{
					x = 1f,
					y = 0f,
					z = 0f
				}
			};
			SPlane5 item4 = new SPlane5
			{
				dist = -vector3d.x,
				normal = new Vector3
				{
					x = -1f,
					y = 0f,
					z = 0f
				}
			};
			SPlane5 item5 = new SPlane5
			{
				dist = -(vector3d.y + range.YSize / scale),
				normal = new Vector3
				{
					x = 0f,
					y = 0f,
					z = -1f
				}
			};
			SPlane5 item6 = new SPlane5
			{
				dist = vector3d.y,
				normal = new Vector3
				{
					x = 0f,
					y = 0f,
					z = 1f
				}
			};
			svp.sections.Add(item);
			svp.sections.Add(item2);
			svp.sections.Add(item3);
			svp.sections.Add(item4);
			svp.sections.Add(item5);
			svp.sections.Add(item6);
		}

		private enum EX_BY
		{
			EX_X = 0,
			EX_Y = 1,
			EX_Z = 2
		}
	}
}
