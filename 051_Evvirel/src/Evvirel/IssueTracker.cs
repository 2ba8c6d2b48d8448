/*
 * Bridges Rhino's active document and the issue/marker exchange in both directions.
 * TryCreateNewIssueRequest packs the current selection, a viewport snapshot, the camera and the
 * clipping planes into an issue request. OnShowMarker and OnShowClashes take a received request
 * and move the camera, rebuild the clipping planes, and select and isolate the listed entities.
 * Coordinates are converted between Rhino's Z-up frame and the exchange frame by (X, Y, Z) → (−X,
 * Z, −Y), then divided or multiplied by the document unit scale. Objects hidden during isolation
 * are kept in static state so the next isolation can show them again.
 */
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using vim;
using vim.SearchProto;
using vim.Switchback;
using Evvirel.LIILS;
using Evvirel.LIILS.RHINO;
using VisualOperation = vim.SearchProto.VisualOperation;
using Plane = Rhino.Geometry.Plane;

namespace Evvirel
{
	class IssueTracker
	{
		/// <summary>
		/// Path of the document in which m_hiden was filled. UnhideAll only shows objects again
		/// when the active document still has this path.
		/// </summary>
		static string m_working_doc = null;
		/// <summary>
		/// Ids hidden by the last ApplyIsolate, which UnhideAll shows again.
		/// </summary>
		static List<Guid> m_hiden = new List<Guid> ();

		/// <summary>
		/// Returns null when nothing is selected. Otherwise each selected object, excluding lights
		/// and grips, becomes one LIILS item tagged with the link and the document's file name. The
		/// items are serialized into a single buffer, and one selection condition carries that
		/// buffer together with its item count and a hash of the bytes.
		/// </summary>
		static List<VisualOperation> CreateVisualOperations (SwitchbackLink switchbackLink)
		{
			ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, RhinoObject> providerFactory =
				new ProviderFactory ();
			List<SelectionStorageItemLIILS> lilsList = new List<SelectionStorageItemLIILS> ();
			var rhinoObjects = RhinoDoc.ActiveDoc.Objects.GetSelectedObjects (includeLights : false, includeGrips : false).ToList ();
			if (!rhinoObjects.Any ())
				return null;
			var fileNameWithoutExtension = Path.GetFileNameWithoutExtension (RhinoDoc.ActiveDoc.Path);
			var switchbackLiilsData = new SwitchbackLinkData (switchbackLink, fileNameWithoutExtension);
			foreach (var rObject in rhinoObjects)
				lilsList.Add (providerFactory.From (switchbackLiilsData, rObject).Get ());
			if (lilsList.Count == 0)
				return null;
			var storeData = new SelectionStorageItemsLIILS () { items = lilsList };
			byte[] buffer = SelectionStorageItemsLIILS.SerializeToBytes (storeData);
			return new List<VisualOperation> () {
				new VisualOperation () { selection = new SmartSelectionCondition () {
						items =  new List<Condition>(){
							new Condition (){
								selection_cond =  new SelectionCondition () {
									operaion = 0,
									storage_slot = new SelectionStorageSlot (){
										storage_format = 2, // LIILS
										count = lilsList.Count,
										storage = buffer,
										storage_hash = (long) vim.Hash.Long(buffer)
									}
								}
							}
						}
					}
				}
			};
		}

		/// <summary>
		/// Renders the active view at the given pixel size and returns it PNG-encoded. The bitmap
		/// is disposed once its bytes are in the stream.
		/// </summary>
		static MemoryStream CreateSteam (int width, int height)
		{
			System.Drawing.Size size = new System.Drawing.Size (width, height);
			MemoryStream stream = new MemoryStream ();
			var bitmap = RhinoDoc.ActiveDoc.Views.ActiveView.CaptureToBitmap (size);
			bitmap.Save (stream, System.Drawing.Imaging.ImageFormat.Png);
			bitmap.Dispose ();
			return stream;
		}

		/// <summary>
		/// Takes two renders of the same view: 1024×800 for the full image and 300×200 for the
		/// thumbnail.
		/// </summary>
		static vim.SMarker.Snapshot CreateSnapshot ()
		{
			vim.SMarker.Snapshot snapshot = new vim.SMarker.Snapshot () {
				filename = "snapshot.png",
				sub_markups_type = 0
			};
			MemoryStream stream = CreateSteam (1024, 800);
			MemoryStream thumbStream = CreateSteam (300, 200);
			if (stream == null || thumbStream == null)
				return null;
			snapshot.buffer_original = stream.ToArray ();
			snapshot.buffer_small = thumbStream.ToArray ();
			return snapshot;
		}

		/// <summary>
		/// Position maps Rhino (X, Y, Z) to (−X, Z, −Y) and divides by scale. For example, a camera
		/// at (10, 20, 30) with scale 2 becomes (−5, 15, −10). The direction and up vectors use the
		/// same axis swap without scaling. The field of view is always sent as 45, whatever the
		/// viewport lens.
		/// </summary>
		static CameraSwitchback GetCamera (double scale)
		{
			RhinoViewport vp = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
			vim.Vector3d pos = new vim.Vector3d {
				x = -vp.CameraLocation.X / scale,
				y = vp.CameraLocation.Z / scale,
				z = -vp.CameraLocation.Y / scale
			};
			vim.Vector3 dir = new vim.Vector3 {
				x = -(float)vp.CameraDirection.X,
				y = (float)vp.CameraDirection.Z,
				z = -(float)vp.CameraDirection.Y
			};
			vim.Vector3 up = new vim.Vector3 {
				x = -(float)vp.CameraY.X,
				y = (float)vp.CameraY.Z,
				z = -(float)vp.CameraY.Y
			};
			var result = new CameraSwitchback () {
				Position = pos,
				Up = up,
				Forward = dir,
				Type = vp.IsPerspectiveProjection ? vim.CameraTransform5.CameraType.Perspective : vim.CameraTransform5.CameraType.Orthographic,
				FieldOfView = 45,
			};
			return result;
		}

		/// <summary>
		/// For each clipping plane, builds a rotation from the plane's axes, inverts it, and
		/// expresses the plane normal in that frame. A plane is kept only when IsParallelTo reports
		/// the result parallel (1) or antiparallel (−1) to n. Kept planes carry their origin
		/// distance divided by scale and the normal mapped as (x, z, −y).
		/// </summary>
		static List<SPlane5> CheckDirection(Rhino.Geometry.Vector3d n, List<ClippingPlaneObject> clips, double scale)
		{
			List<SPlane5> result = new List<SPlane5> ();
			foreach (ClippingPlaneObject clip in clips)
			{
				Transform mat = new Transform();
				mat.M00 = clip.ClippingPlaneGeometry.Plane.XAxis.X;
				mat.M01 = clip.ClippingPlaneGeometry.Plane.XAxis.Y;
				mat.M02 = clip.ClippingPlaneGeometry.Plane.XAxis.Z;
				mat.M10 = clip.ClippingPlaneGeometry.Plane.YAxis.X;
				mat.M11 = clip.ClippingPlaneGeometry.Plane.YAxis.Y;
				mat.M12 = clip.ClippingPlaneGeometry.Plane.YAxis.Z;
				mat.M20 = clip.ClippingPlaneGeometry.Plane.ZAxis.X;
				mat.M21 = clip.ClippingPlaneGeometry.Plane.ZAxis.Y;
				mat.M22 = clip.ClippingPlaneGeometry.Plane.ZAxis.Z;
				mat.TryGetInverse(out mat);
				var normal = clip.ClippingPlaneGeometry.Plane.Normal;
				normal.Transform(mat);
				if (Math.Abs(normal.IsParallelTo(n)) == 1)
					result.Add(new SPlane5()
					{
						dist = clip.ClippingPlaneGeometry.Plane.DistanceTo(new Point3d()) / scale,
						normal = new vim.Vector3 { x = (float)normal.X, y = (float)normal.Z, z = -(float)normal.Y }
					});
			}
			return result;
		}

		/// <summary>
		/// Only viewports clipped by exactly one plane or exactly six are exported, and any other
		/// count yields an empty list. Each plane stores its signed distance from the world origin
		/// divided by scale, plus its normal in the exchange frame. Failures are logged, and
		/// whatever was collected so far is returned.
		/// </summary>
		static List<SPlane5> GetSectionBox (double scale)
		{
			List<SPlane5> lret = new List<SPlane5>();
			try
			{
				List<ClippingPlaneObject> clips = RhinoDoc.ActiveDoc.Objects.FindClippingPlanesForViewport(RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport).ToList();
				if (clips.Count() == 1)
					lret.Add(new SPlane5() {
						dist = clips[0].ClippingPlaneGeometry.Plane.DistanceTo(new Point3d()) / scale,
						normal = new vim.Vector3 { x = -(float)clips[0].ClippingPlaneGeometry.Plane.Normal.X, y = (float)clips[0].ClippingPlaneGeometry.Plane.Normal.Z, z = -(float)clips[0].ClippingPlaneGeometry.Plane.Normal.Y }
					});
				else if (clips.Count() == 6)
				{
					foreach (ClippingPlaneObject clip in clips)
						lret.Add(new SPlane5() {
							dist = clip.ClippingPlaneGeometry.Plane.DistanceTo(new Point3d()) / scale,
							normal = new vim.Vector3 { x = -(float)clip.ClippingPlaneGeometry.Plane.Normal.X, y = (float)clip.ClippingPlaneGeometry.Plane.Normal.Z, z = -(float)clip.ClippingPlaneGeometry.Plane.Normal.Y }
						});
				}
			}
			catch (Exception ex)
			{
				DorviLin.SLog.Write("During creating getting the Section-Box exception occurred: {0}", ex.ToString());
			}
			return lret;
		}

		/// <summary>
		/// Returns true once an active document exists and the request is built; if building it
		/// fails, the exception is logged and false is returned.
		/// </summary>
		static public bool TryCreateNewIssueRequest (SwitchbackLink switchbackLink, out ToIssue_Request result)
		{
			DorviLin.SLog.Write("CreateNewIssueRequest");
			result = null;
			if (RhinoDoc.ActiveDoc == null)
				return false;
			try
			{ 
				// VisualOperations is null when nothing is selected; the request is still built
				// and true is returned.
				result = new ToIssue_Request () {
					CadHostAppId = 15,
					Guid = Guid.NewGuid ().ToString (),
					Version = 1,
					Snapshot = CreateSnapshot (),
					VisualOperations = CreateVisualOperations (switchbackLink),
					SwitchbackLink = switchbackLink,
				};
				// Camera and section cuts are set after the initializer so both use one unit
				// scale.
				double scale = new RhinoUnitInfo().Scale;
				result.Camera = GetCamera(scale);
				result.SectionCuts = GetSectionBox(scale);
			}
			catch (Exception ex)
			{
				DorviLin.SLog.Write("During creating Issue exception occurred: {0}", ex.ToString());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Inverse of GetCamera's mapping: (x, y, z) → (−x, −z, y), multiplied by scale. The target
		/// is one scale length ahead along the direction, so only the direction decides the view.
		/// The up vector, projection type and field of view are not applied.
		/// </summary>
		static void SetCamera (CameraSwitchback cam, double scale)
		{
			RhinoViewport vp = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
			Point3d loc = new Point3d ((-cam.Position.x) * scale, (-cam.Position.z) * scale, (cam.Position.y) * scale);
			Rhino.Geometry.Vector3d dir = new Rhino.Geometry.Vector3d (-cam.Forward.x, -cam.Forward.z, cam.Forward.y);
			Point3d targ = new Point3d (loc.X + scale * dir.X, loc.Y + scale * dir.Y, loc.Z + scale * dir.Z);
			vp.SetCameraDirection (dir, false);
			vp.SetCameraTarget (targ, false);
			vp.SetCameraLocation (loc, false);
		}

		/// <summary>
		/// Clears the current selection first, so an empty or unmatched list leaves nothing
		/// selected. Only entities whose authoring-tool id parses as a Guid are selected; the rest
		/// are skipped.
		/// </summary>
		static void SetSelection (List<Entity> selected)
		{
			List<Guid> uuids = new List<Guid> ();
			RhinoDoc.ActiveDoc.Objects.UnselectAll ();
			foreach (Entity entity in selected)
			{
				Guid uid;
				if (!String.IsNullOrEmpty (entity.AuthoringToolId) && Guid.TryParse (entity.AuthoringToolId, out uid))
				{
					uuids.Add (uid);
				}
			}
			if (uuids.Count > 0)
			{
				RhinoDoc.ActiveDoc.Objects.Select (uuids);
			}
		}

		static void UnhideAll ()
		{
			if (RhinoDoc.ActiveDoc.Path == m_working_doc) { // tricky! because is not correct after opening next (or smae!) file in same app process
				foreach (Guid id in m_hiden)
					RhinoDoc.ActiveDoc.Objects.Show (id, false);
			}
			// The list is cleared even when the document path differs, so ids from another
			// document are dropped rather than applied.
			m_hiden.Clear ();
		}

		/// <summary>
		/// Always undoes the previous isolation first, so an empty list just restores visibility.
		/// Otherwise each object whose Id text matches no entity's authoring-tool id is hidden and
		/// recorded with the current document path, so the next call can reverse it. Matching is a
		/// nested loop over objects times entities.
		/// </summary>
		static void ApplyIsolate (List<Entity> Isolated)
		{
			UnhideAll ();
			if (Isolated.Count > 0)
			{
				m_hiden = new List<Guid> ();
				m_working_doc = RhinoDoc.ActiveDoc.Path;
				foreach (RhinoObject obj in RhinoDoc.ActiveDoc.Objects)
				{
					bool vis = false;
					foreach (Entity entity in Isolated)
						if (obj.Id.ToString () == entity.AuthoringToolId)
						{
							vis = true;
							break;
						}
					if (!vis)
					{
						m_hiden.Add (obj.Id);
						RhinoDoc.ActiveDoc.Objects.Hide (obj.Id, false);
					}
				}
			}
		}

		/// <summary>
		/// Deletes every clipping plane currently clipping the active viewport, then adds one
		/// 10000×10000 plane per entry. The normal is mapped back as (−x, −z, y), and the centre is
		/// placed dist × scale along the entry's normal. A plane exported by GetSectionBox
		/// therefore comes back through a point on the same plane with the same normal. An empty
		/// list just removes the existing planes, and any error is logged and ends the rebuild.
		/// </summary>
		static void Set_SectionBox (List<SPlane5> box, double scale)
		{
			try
			{ 
				ClippingPlaneObject[] old_clips = RhinoDoc.ActiveDoc.Objects.FindClippingPlanesForViewport(RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport);
				double length = 10000;
				double height = 10000;
				// remove first
				List<Guid> old_clips_ids = new List<Guid>();
				foreach (var old_section in old_clips)
				{
					old_section.RemoveClipViewport(RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport, true);
					old_clips_ids.Add(old_section.Id);
				}
				RhinoDoc.ActiveDoc.Objects.Delete(old_clips_ids, true);
				// add new
				foreach (SPlane5 clip in box)
				{
					Point3d center = new Point3d(clip.dist * scale * clip.normal.x, clip.dist * scale * clip.normal.z, -clip.dist * scale * clip.normal.y);
					Rhino.Geometry.Vector3d norm = new Rhino.Geometry.Vector3d(-clip.normal.x, -clip.normal.z, clip.normal.y);
					Plane p = new Plane(center, norm);
					RhinoDoc.ActiveDoc.Objects.AddClippingPlane(p, length, height, RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewportID);
				}
			}
			catch (Exception ex)
			{
				DorviLin.SLog.Write("During creating Section-Box exception occurred: {0}", ex.ToString());
			}
		}

		/// <summary>
		/// Applies a marker in a fixed order: camera, clipping planes, selection, isolation, then a
		/// single redraw.
		/// </summary>
		static public void OnShowMarker (From3d_Request request)
		{
			double scale = new RhinoUnitInfo().Scale;
			SetCamera (request.CommonArgs.Camera, scale);
			Set_SectionBox (request.CommonArgs.SectionCuts, scale);
			SetSelection (request.Selected);
			ApplyIsolate (request.Isolated);
			RhinoDoc.ActiveDoc.Views.ActiveView.Redraw ();
		}

		/// <summary>
		/// Clash results carry no section cuts. The camera moves only when one is sent, and the
		/// selected entities are also the ones isolated.
		/// </summary>
		static public void OnShowClashes (FromClash_Request request)
		{
			if (request.CommonArgs.Camera != null)
			{
				RhinoUnitInfo ui = new RhinoUnitInfo();
				SetCamera(request.CommonArgs.Camera, ui.Scale);
			}
			SetSelection (request.Selected);
			ApplyIsolate (request.Selected);
			RhinoDoc.ActiveDoc.Views.ActiveView.Redraw ();
		}
	}
}
