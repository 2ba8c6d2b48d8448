/*
 * Reads viewpoints from the active Navisworks document and turns them into camera-and-section
 * records for a VSHEETS exporter. Export first adds the current view as the home record. When
 * asked for all viewpoints, it counts the saved views to size the progress bar, then walks the COM
 * saved-view tree, making each view current so its sections can be read and skipping repeats by
 * hash. Camera and bounding-box values are mapped from document axes (x, y, z) to (-x, z, -y) and
 * divided by the unit scale. Other helpers list or find saved viewpoints by name through the .NET
 * API, or reshape section planes into a six-plane box.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vim;
using ralveto;
using Application = Autodesk.Navisworks.Api.Application;
using COMBridge = Autodesk.Navisworks.Api.ComApi.ComApiBridge;

namespace Evvirel
{
	/// <summary>
	/// Holds a name and guid for a viewpoint entry. SavedViewpoint stays null when the entry is
	/// built from a name and guid alone, as with the default entry.
	/// </summary>
	public class ViewpointData
	{
		public string Name { get; }
		public Guid Guid { get; }
		public SavedViewpoint SavedViewpoint { get; }

		public ViewpointData(SavedViewpoint savedViewpoint) : this(savedViewpoint.DisplayName, savedViewpoint.Guid)
		{
			SavedViewpoint = savedViewpoint;
		}

		public ViewpointData(string name, Guid guid)
		{
			Name = name;
			Guid = guid;
		}
	}

	public static class ViewPoints
	{
		public static void ApplySections(List<SPlane5> planes, bool isEnable = true)
		{
			if (planes == null) return;
			SB17Tools.ApplySectionPlanes(planes, isEnable);
		}
		/// <summary>
		/// Recurses depth-first, so viewpoints are listed in tree order; saved items that are
		/// neither folders nor viewpoints are ignored.
		/// </summary>
		private static void AppendDataFromSavedItem(this List<ViewpointData> viewpointsData, SavedItem item)
		{
			// If the item is a folder, check its all descendants
			if (item is FolderItem folder)
			{
				foreach (var childItem in folder.Children)
					AppendDataFromSavedItem(viewpointsData, childItem);
			}
			// If the item is a saved viewpoint, save its required data to the list
			else if (item is SavedViewpoint savedViewpoint)
				viewpointsData.Add(new ViewpointData(savedViewpoint));
		}

		public static List<ViewpointData> GetViewpointsData()
		{
			// The first entry is always a placeholder with an empty Guid. Any failure while
			// reading is logged, and the list gathered so far is returned.
			var viewpointsData = new List<ViewpointData> { new ViewpointData("Default view", Guid.Empty) };

			try
			{
				foreach (var mainItem in Application.ActiveDocument.SavedViewpoints.RootItem.Children)
					AppendDataFromSavedItem(viewpointsData, mainItem);
			}
			catch (Exception ex)
			{
				Log.WriteError("GetViewpointsData", ex);
			}

			return viewpointsData;
		}

		public static void ApplySavedViewpoint(SavedViewpoint sv)
		{
			Application.ActiveDocument.Models.ResetAllTemporaryMaterials();
			Application.ActiveDocument.SavedViewpoints.CurrentSavedViewpoint = sv;
		}

		/// <summary>
		/// Returns the first viewpoint in depth-first order whose display name matches. An empty
		/// name, "Default view" or any exception gives false with svp null.
		/// </summary>
		public static bool TryFindEvvirelExportView(string sheduler_view, out SavedViewpoint svp)
		{
			svp = null;

			if (string.IsNullOrEmpty(sheduler_view) || sheduler_view == "Default view")
				return false;

			var state = new ViewSearchState { sheduler_view = sheduler_view };

			try
			{
				// Selected view is in some folder
				foreach (var mainItem in Application.ActiveDocument.SavedViewpoints.RootItem.Children)
					if (FindSavedViewpoint((SavedItem)mainItem, out svp, ref state))
						return true;
			}
			catch (Exception ex)
			{
				Log.WriteError("FindEvvirelExportView", ex);
			}

			return false;
		}

		/// <summary>
		/// Counts leaf views only; folders add nothing themselves. The running count is passed in
		/// and returned, so a root folder holding two views plus one root view gives 3.
		/// </summary>
		private static int GetViewPointsCount(InwOpSavedView viewpoint, int count)
		{
			if (viewpoint is InwOpFolderView folderview)
				foreach (InwOpSavedView sv in folderview.SavedViews())
					count = GetViewPointsCount(sv, count);
			else
				count++;

			return count;
		}

		/// <summary>
		/// A folder passes a copy of the path with its own name added, so siblings never see it. It
		/// also passes a fresh hash set, so duplicates are dropped only among views directly in the
		/// same folder. Exceptions are logged per subtree, so other branches still export.
		/// </summary>
		private static void ExportHierarhy(VSHEETS vsheets, InwOpSavedView viewpoint, ProgressBar pb, double scale, List<string> fpath, HashSet<ulong> vp_hashes)
		{
			if (pb.isCanceled)
				return;

			try
			{
				if (viewpoint is InwOpFolderView folderview)
				{
					var folderpath = new List<string>(fpath) { folderview.name };
					var vp_folder_hashes = new HashSet<ulong>();
					foreach (InwOpSavedView sv in folderview.SavedViews())
						ExportHierarhy(vsheets, sv, pb, scale, folderpath, vp_folder_hashes);
				}
				else
					ExportViewPoint(vsheets, viewpoint, pb, scale, fpath, vp_hashes);
			}
			catch (Exception ex)
			{
				Log.WriteError("ExportHierarhy viewpoints", ex);
			}
		}

		/// <summary>
		/// Sections are read for the view that is current at this moment. The record's final guid
		/// is "current_view", which is also stored as the home guid.
		/// </summary>
		private static void ExportCurrentView(VSHEETS vsheets, double scale)
		{
			InwOpAnonView viewpoint = COMBridge.State.CurrentView;
			if (viewpoint != null)
			{
				SViewPoint5Import svp = new SViewPoint5Import
				{
					guid = viewpoint.GetHashCode().ToString(),
					name = "current view",
					camera = toSCameraCOM(viewpoint, scale),
					owningSourceId = System.IO.Path.GetFileNameWithoutExtension(Application.ActiveDocument.FileName)
				};

				svp.sections = SB17Tools.GetSection(SB17Tools.RequestType.ExportCurrentView, scale);
				svp.guid = "current_view";
				vsheets.Viewpoints5.homeGuid = svp.guid;
				vsheets.Add(svp);
			}
		}
		/// <summary>
		/// Replaces the planes with six planes forming a box; fewer than two input planes leave the
		/// list unchanged. Bounds use mapped axes: document X and Y are negated before min and max
		/// are taken. For example, Min.X 2 and Max.X 10 give maxX -2 and minX -10, before division
		/// by scale.
		/// </summary>
		public static void UpdatedSectionsToBox(List<SPlane5> svp_sections, double scale)
		{
			try
			{
				if (svp_sections.Count < 2)
					return;

				var docBbox3D = Application.ActiveDocument.GetBoundingBox(true);
				double maxX = -docBbox3D.Max.X > -docBbox3D.Min.X ? -docBbox3D.Max.X : -docBbox3D.Min.X;
				double maxZ = docBbox3D.Max.Z > docBbox3D.Min.Z ? docBbox3D.Max.Z : docBbox3D.Min.Z;
				double maxY = -docBbox3D.Max.Y > -docBbox3D.Min.Y ? -docBbox3D.Max.Y : -docBbox3D.Min.Y;
				double minX = -docBbox3D.Max.X < -docBbox3D.Min.X ? -docBbox3D.Max.X : -docBbox3D.Min.X;
				double minZ = docBbox3D.Max.Z < docBbox3D.Min.Z ? docBbox3D.Max.Z : docBbox3D.Min.Z;
				double minY = -docBbox3D.Max.Y < -docBbox3D.Min.Y ? -docBbox3D.Max.Y : -docBbox3D.Min.Y;

				maxX /= scale;
				maxZ /= scale;
				maxY /= scale;
				minX /= scale;
				minZ /= scale;
				minY /= scale;

				var verticals = new List<SPlane5>();
				var horizontalX = new List<SPlane5>();
				var horizontalZ = new List<SPlane5>();

				var horizontalY = new List<SPlane5>();

				foreach (var svp in svp_sections)
				{
					var norm = new Vector3D(svp.normal.x, svp.normal.y, svp.normal.z);
					// A normal within a 1e-3 margin of ±Y counts as vertical; only the first two
					// such planes are kept. Every other plane goes to horizontalX.
					if (1.0 - Math.Abs(norm.Dot(new Vector3D(0, 1, 0))) < 1e-3)
					{
						if (verticals.Count < 2)
							verticals.Add(svp);
					}
					else
						horizontalX.Add(svp);
				}
				// With no Y plane, an opposing pair is added: a +Y normal at -minZ and a -Y normal
				// at maxZ.
				if (verticals.Count == 0)
				{
					var svp1 = new SPlane5 { dist = -minZ, normal = new Vector3 { x = 0, y = 1, z = 0 } };
					var svp2 = new SPlane5 { dist = maxZ, normal = new Vector3 { x = 0, y = -1, z = 0 } };
					verticals.Add(svp1);
					verticals.Add(svp2);
				}
				else if (verticals.Count == 1)
				{
					SPlane5 svp;

					// With a single Y plane, the opposite one is added: a +Y normal at -minZ when
					// the existing normal points down, and a -Y normal at maxZ otherwise.
					if (verticals[0].normal.y < 0)
					{
						svp = new SPlane5 { dist = -minZ, normal = new Vector3 { x = 0, y = 1, z = 0 } };
					}
					else
					{
						svp = new SPlane5 { dist = maxZ, normal = new Vector3 { x = 0, y = -1, z = 0 } };
					}

					verticals.Add(svp);
				}


				// With no other planes, four axis planes come from the bounds: ±X normals go into
				// horizontalZ, and ±Z normals, using the Y bounds, go into horizontalY.
				if (horizontalX.Count == 0)
				{
					var svp = new SPlane5 { dist = maxX, normal = new Vector3 { x = -1, y = 0, z = 0 } };
					horizontalZ.Add(svp);
					svp = new SPlane5 { dist = -minX, normal = new Vector3 { x = 1, y = 0, z = 0 } };
					horizontalZ.Add(svp);
					svp = new SPlane5 { dist = maxY, normal = new Vector3 { x = 0, y = 0, z = -1 } };
					horizontalY.Add(svp);
					svp = new SPlane5 { dist = -minY, normal = new Vector3 { x = 0, y = 0, z = 1 } };
					horizontalY.Add(svp);
				}
				else
				{
					// Picks the plane whose normal is most aligned with the X or Z axis and keeps
					// its dist. The other three sides are built from its flattened normal.
					var norm = new Vector3D();
					double max_metric = 0, dist = 0;
					foreach (var svp in horizontalX)
					{
						var norm2 = new Vector3D(svp.normal.x, svp.normal.y, svp.normal.z);
						if (Math.Abs(norm2.Dot(new Vector3D(1, 0, 0))) > max_metric)
						{
							max_metric = Math.Abs(norm2.Dot(new Vector3D(1, 0, 0)));
							norm = norm2;
							dist = svp.dist;
						}
						if (Math.Abs(norm2.Dot(new Vector3D(0, 0, 1))) > max_metric)
						{
							max_metric = Math.Abs(norm2.Dot(new Vector3D(0, 0, 1)));
							norm = norm2;
							dist = svp.dist;
						}

					}
					// Dropping Y and normalizing leaves a direction in the XZ plane. For example,
					// (0.6, 0.8, 0) becomes (1, 0, 0).
					norm = new Vector3D(norm.X, 0, norm.Z);
					norm = norm.Normalize();
					double dist2;

					var svp2 = new SPlane5 { dist = dist, normal = new Vector3 { x = (float)norm.X, y = (float)norm.Y, z = (float)norm.Z } };
					horizontalZ.Add(svp2);

					norm *= -1;
					GetSuitablePlane(horizontalX, norm, maxX, minX, maxY, minY, out dist2);
					svp2 = new SPlane5 { dist = dist2, normal = new Vector3 { x = (float)norm.X, y = (float)norm.Y, z = (float)norm.Z } };
					horizontalZ.Add(svp2);

					// Crossing a direction that has no Y part with the Y axis gives a
					// perpendicular direction within the XZ plane.
					norm = norm.Cross(new Vector3D(0, 1, 0));
					GetSuitablePlane(horizontalX, norm, maxX, minX, maxY, minY, out dist2);
					svp2 = new SPlane5 { dist = dist2, normal = new Vector3 { x = (float)norm.X, y = (float)norm.Y, z = (float)norm.Z } };
					horizontalY.Add(svp2);

					norm *= -1;
					GetSuitablePlane(horizontalX, norm, maxX, minX, maxY, minY, out dist2);
					svp2 = new SPlane5 { dist = dist2, normal = new Vector3 { x = (float)norm.X, y = (float)norm.Y, z = (float)norm.Z } };
					horizontalY.Add(svp2);
				}

				// Every branch yields two planes each in horizontalZ, verticals and horizontalY,
				// so the list is rebuilt with six planes in that order.
				svp_sections.Clear();
				foreach (var svp in horizontalZ)
				{
					svp_sections.Add(svp);
				}
				foreach (var svp in verticals)
				{
					svp_sections.Add(svp);
				}
				foreach (var svp in horizontalY)
				{
					svp_sections.Add(svp);
				}
			}
			catch (Exception ex)
			{
				Log.WriteError("Update section planes to box", ex);
            }
        }
		/// <summary>
		/// Returns the dist of the first plane whose normal matches norm2 with a dot above 0.99.
		/// Otherwise it returns the bound for the axis most aligned with norm2: +X gives -minX, -X
		/// gives maxX, +Z gives -minZ and -Z gives maxZ. A zero norm2 gives 0. Callers pass the Y
		/// bounds as the Z parameters.
		/// </summary>
		public static void GetSuitablePlane(List<SPlane5> verticals, Vector3D norm2, double maxX, double minX, double maxZ, double minZ, out double dist2)
		{
			dist2 = 0;
			var norm = new Vector3D();
			foreach (var svp in verticals)
			{
				norm = new Vector3D(svp.normal.x, svp.normal.y, svp.normal.z);
				if (norm.Dot(norm2) > 0 && 1 - norm.Dot(norm2) < 1e-2)
				{
					dist2 = svp.dist;
					return;
				}
			}

			double curr_metric = 0, dist = 0;

			norm = new Vector3D(1, 0, 0);
			if (norm.Dot(norm2) > curr_metric)
			{
				curr_metric = norm.Dot(norm2);
				dist = -minX;
			}

			norm = new Vector3D(-1, 0, 0);
			if (norm.Dot(norm2) > curr_metric)
			{
				curr_metric = norm.Dot(norm2);
				dist = maxX;
			}

			norm = new Vector3D(0, 0, 1);
			if (norm.Dot(norm2) > curr_metric)
			{
				curr_metric = norm.Dot(norm2);
				dist = -minZ;
			}

			norm = new Vector3D(0, 0, -1);
			if (norm.Dot(norm2) > curr_metric)
			{
				curr_metric = norm.Dot(norm2);
				dist = maxZ;
			}


			dist2 = dist;
			return;
		}
		public static void Export(VSHEETS vsheets, ProgressBar pb, bool doAllViewpoints)
		{
			// The unit scale converts document lengths for every position and bound.
			double scale = NwUnitInfo.GetUnitsScale();

			var state = COMBridge.State;
			// A copy of the active view is taken because ExportViewPoint makes each saved view
			// current. The copy is jumped back to after the loop finishes or fails.
			var oldView = Application.ActiveDocument.ActiveView.CreateViewpointCopy();
			try
			{
				ExportCurrentView(vsheets, scale);

				if (!doAllViewpoints)
					return;

				// Maximum is set to the total leaf count before any step, so PerformStep fractions
				// reach 1 at the last view.
				pb.Maximum = 0;
				foreach (InwOpSavedView popinroot in state.SavedViews())
					pb.Maximum = GetViewPointsCount(popinroot, pb.Maximum);

				pb.Value = 0;

                pb.Begin("Export of viewpoints started");

				foreach (InwOpSavedView popinroot in state.SavedViews())
				{
					if (pb.isCanceled)
						return;
					var folderpath = new List<string>();
					var vp_folder_hashes = new HashSet<ulong>();
					ExportHierarhy(vsheets, popinroot, pb, scale, folderpath, vp_folder_hashes);
				}
			}
			catch (Exception ex)
			{
				Log.Write("During export of viewpoints exception occurred: {0}", ex.ToString());
			}
			//Revert to old view.
			Application.ActiveDocument.ActiveView.CopyViewpointFrom(oldView, ViewChange.JumpTo);
		}

		public static void ExportViewPoint(VSHEETS vsheets, InwOpSavedView savedview, ProgressBar pb, double scale, List<string> fpath, HashSet<ulong> vp_hashes)
		{
			// Folder names are joined with no separator to form the path, and the guid is the view
			// name followed by that path. The step is performed before the anonView check, so
			// views without one still advance the progress bar.
			if (savedview is InwOpView viewpoint)
			{
				InwOpAnonView anonView = viewpoint.anonview;
				var sb = new System.Text.StringBuilder();
				foreach (var f in fpath) sb.Append(f);
				var path = sb.Length > 0 ? sb.ToString() : string.Empty;
				pb.PerformStep("Export of viewpoint: " + viewpoint.name);
				if (anonView != null)
				{
					var guid = viewpoint.name + path;
					// With 244 kept characters, "_" and at most 10 digits of a uint hash, the guid
					// never exceeds 255 characters.
					const int guidLimit = 255 - 11;
					if (guid.Length > guidLimit)
					{
						uint guidHash = Hash.Int(guid);
						guid = guid.Substring(0, guidLimit) + "_" + guidHash;
					}

					var svp = new SViewPoint5Import
					{
						owningSourceId = System.IO.Path.GetFileNameWithoutExtension(Application.ActiveDocument.FileName),
						camera = toSCameraCOM(anonView, scale),
						guid = guid,
						name = viewpoint.name,
						path = fpath
					};

					// GetSection takes no viewpoint argument, so the view is made current first.
					COMBridge.State.CurrentView = anonView;
					svp.sections = SB17Tools.GetSection(SB17Tools.RequestType.ExportViewPoint, scale);

					var vpHash = CalculateHashSVP(svp);
					// HashSet.Add returns false for a hash already seen, so only the first
					// matching record is added.
					if (vp_hashes.Add(vpHash))
						vsheets.Add(svp);
				}
			}
		}

		/// <summary>
		/// The hash covers only the name and nine camera values (forward, position and up). Records
		/// that differ only in sections or path therefore hash the same.
		/// </summary>
		private static unsafe ulong CalculateHashSVP(SViewPoint5Import svp)
		{
			var h = Hash.Reset(0);
			h.Update(svp.name);

			const int DT_BUF_SIZE = 9;
			var values = stackalloc double[DT_BUF_SIZE];

			values[0] = svp.camera.forward.x;
			values[1] = svp.camera.forward.y;
			values[2] = svp.camera.forward.z;
			values[3] = svp.camera.position.x;
			values[4] = svp.camera.position.y;
			values[5] = svp.camera.position.z;
			values[6] = svp.camera.up.x;
			values[7] = svp.camera.up.y;
			values[8] = svp.camera.up.z;

			h.Update(values, DT_BUF_SIZE);

			return h.Get();
		}

		/// <summary>
		/// The camera rotation, its inverse and a fixed rotation are combined, and the first three
		/// components of the result are read as the view direction. The up vector is a horizontal
		/// perpendicular of that direction, crossed with it. When the view points almost straight
		/// along the document Z axis, X is used as the seed instead.
		/// </summary>
		private static CameraTransform5 toSCameraCOM(InwOpAnonView anonView, double scale)
		{
			InwNvViewPoint vp = anonView.ViewPoint;

			var camPosInit = new Vector3D(-(vp.Camera.Position.data1 / scale),
										   (vp.Camera.Position.data3 / scale),
										   -(vp.Camera.Position.data2 / scale));

			var rot = new Rotation3D(new UnitVector3D(vp.Camera.Rotation.GetAxis().data1, vp.Camera.Rotation.GetAxis().data2, vp.Camera.Rotation.GetAxis().data3), vp.Camera.Rotation.angle);
			var firstMat = new Rotation3D(0, 0, -1, 0);
			var eyeDirection = Utils.MultiplyRotation3D(firstMat, rot.Invert());

			var mFinal = Utils.MultiplyRotation3D(rot, eyeDirection);

			var viewDir = new Vector3D(mFinal.A, mFinal.B, mFinal.C);
			var vector2d = new Vector3D(viewDir.X, viewDir.Y, 0);
			Vector3D upVector;
			if (vector2d.Length > 0.000001)
			{
				vector2d = vector2d.Normalize();
				upVector = new Vector3D(vector2d.Y, -vector2d.X, 0);
			}
			else
			{
				upVector = new Vector3D(1, 0, 0);
			}

			upVector = upVector.Cross(viewDir);
			upVector = upVector.Normalize();

			vim.Vector3d camPosRet;
			camPosRet.x = camPosInit.X;
			camPosRet.y = camPosInit.Y;
			camPosRet.z = camPosInit.Z;

			// For orthographic views, the position is replaced by the one computed from the active
			// view, when that result is not null.
			if (vp.Camera.Projection == nwEProjection.eProjection_ORTHOGRAPHIC)
			{				
				var v = COMBridge.ToViewpoint(anonView);
				var cameraPosition = Utils.CalculateOrthoCameraPos(Autodesk.Navisworks.Api.Application.ActiveDocument.ActiveView, v);
				if (cameraPosition != null)
				{
					camPosRet.x = -(cameraPosition.X / scale);
					camPosRet.y = (cameraPosition.Z / scale);
					camPosRet.z = -(cameraPosition.Y / scale);
				}
			}

			// The field of view is fixed at 45 and the scale at 1. Forward and up use the same
			// (-x, z, -y) axis mapping as the position.
			return new CameraTransform5 { type = vp.Camera.Projection == nwEProjection.eProjection_ORTHOGRAPHIC ? CameraTransform5.CameraType.Orthographic : CameraTransform5.CameraType.Perspective,
				position = camPosRet,
				forward = new Vector3 { x = -(float)viewDir.X, y = (float)viewDir.Z, z = -(float)viewDir.Y },
				up = new Vector3 { x = -(float)upVector.X, y = (float)upVector.Z, z = -(float)upVector.Y },
				fov = 45,
				viewToWorldScale = 1.0f };
		}

		/// <summary>
		/// Searches depth-first; folders are never matched by name, only SavedViewpoint leaves are.
		/// The state carries the target name through the recursion.
		/// </summary>
		private static bool FindSavedViewpoint(SavedItem item, out SavedViewpoint svp, ref ViewSearchState state)
		{
			svp = null;
			if (item is FolderItem folder)
			{
				foreach (var childItem in folder.Children)
					if (FindSavedViewpoint(childItem, out svp, ref state))
						return true;
			}
			else
			{
				if (item.DisplayName == state.sheduler_view)
				{
					if (item is SavedViewpoint x)
					{
						svp = x;
						return true;
					}
				}
			}
			return false;
		}

		private struct ViewSearchState
		{
			public string sheduler_view;
		}
	}
}
