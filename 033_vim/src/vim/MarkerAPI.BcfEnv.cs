/*
 * Brings BCF viewpoints and topics into markers, and declares the contracts a host environment
 * implements for BCF export, visual import and target lookup.
 * ImportBcfXmlWithTypeAndStatusMappingAsync gathers every topic type with its statuses from a BCF
 * file and passes them to the import custom, which maps them to the current workflow.
 * ImportBCFVisualInfoAsync copies one viewpoint into an SMarker in a fixed order: camera,
 * environment visual operations, section cuts, bind reset, and then a target lookup through the
 * environment that depends on the camera set earlier. Every part it changes is stamped with the
 * single dateTime passed in by the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using bcf;
using bcf30;
using static vim.AppOp.AsyncUtil;

namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>
		/// Interface: Import/Export BCF (Markup.xml, Model.xml files in .zip archives).
		/// </summary>
		public interface IEnvBCF
		{
			bool AllowRClashExport { get; }
			Task<EnvBCFExportResult> ExportVisualAsync(Marker marker);
			Task<EnvBCF21ExportResult> Export21VisualAsync(Marker marker);

			/// <summary>
			/// Builds visual operations from the viewpoint components. ImportBCFVisualInfoAsync
			/// returns Result as soon as it is not ok, so later steps such as section cuts are then
			/// left unapplied.
			/// </summary>
			EnvBCFImportResult ImportVisual(string title, bcf30.Components components);
			/// <summary>
			/// Receives the camera and section cuts already converted to Marker form with the
			/// current bind transform.
			/// </summary>
			EnvBCFFindTargetResult FindTarget(Marker.CameraTransform marker_camera, List<Marker.Plane> marker_sectioncuts);
		}

		public struct EnvBCF21ExportResult
		{
			public amazon.lib.ResultInfo Result;
			public bcf21.Components Components;
		}

		public struct EnvBCFExportResult
		{
			public amazon.lib.ResultInfo Result;
			public bcf30.Components Components;
		}

		public struct EnvBCFImportResult
		{
			public amazon.lib.ResultInfo Result;
			/// <summary>
			/// Cam, Cut, LineColors in Marker v12.
			/// </summary>
			public SMarker.VisualOperations VisualOperations;
		}

		public struct EnvBCFFindTargetResult
		{
			public amazon.lib.ResultInfo Result;
			/// <summary>
			/// A found target is still checked for NaN and infinity before it is stored on the
			/// camera.
			/// </summary>
			public bool Finded;
			public Vector3 target_world_coords;
		}

		public interface ITypeAndStatusMappingUI
		{
			Task<(amazon.lib.ResultInfo, Dictionary<string, Dictionary<string, TypeStatus>>)> MatchToCurrentWorkflowAsync(AppOp.Context ctx, CustomAPI inCustom, Dictionary<string, HashSet<string>> typeStatuses);
			Task<(amazon.lib.ResultInfo, Dictionary<string, Dictionary<string, TypeStatus>>)> MatchToCurrentWorkflowBcfAsync(AppOp.Context ctx, Dictionary<string, HashSet<string>> typeStatuses);
		}

		/// <summary>
		/// Returns whatever PrepareAsync returns. Apart from building the type/status table, no
		/// topic data is read here.
		/// </summary>
		public async Task<amazon.lib.ResultInfo> ImportBcfXmlWithTypeAndStatusMappingAsync(vim.AppOp.Context ctx, BCFImportCustom importCustom, ITypeAndStatusMappingUI importCustomGui, BCFFile bcfFile)
		{
			await vim.AppOp.AsyncUtil.SynchronizationContextUI;

			// Maps each topic type to the distinct statuses seen with it. A missing type or status
			// is keyed as an empty string, so untyped topics still contribute one entry.
			Dictionary<string /*type*/, System.Collections.Generic.HashSet<string>> typeStatuses = new Dictionary<string, System.Collections.Generic.HashSet<string>>(); //[type][status]
			foreach (var folder in bcfFile.folders)
			{
				// Folders with no markup, or whose Topic is not a bcf30.Topic, are skipped.
				if (folder.markup?.Topic is not bcf30.Topic topic)
					continue;

				string type = topic.TopicType ?? string.Empty;
				if (!typeStatuses.TryGetValue(type, out var hs_statuses))
					typeStatuses[type] = hs_statuses = new System.Collections.Generic.HashSet<string>();

				string status = topic.TopicStatus ?? string.Empty;
				if (!hs_statuses.Contains(status))
					hs_statuses.Add(status);
			}

			var isWorkflowEnabled = Marker.api.project.Params.isWorkflowEnabled;
			// The workflow flag from the open project is forwarded so that the mapping step can
			// decide how to match types and statuses.
			var res = await importCustom.PrepareAsync(ctx, importCustomGui, typeStatuses, isWorkflowEnabled);
			return res;
		}

		public interface ISkipContentProgressReporter
		{
			Task<AppOp.SkipEnum> RequestSkipContentAsync(MarkerAPI api, amazon.lib.ResultInfo resInfo);
			Task<AppOp.SkipEnum> RequestSkipContentAsync(MarkerAPI api, TaskExportFile.Operation operation, amazon.lib.ResultInfo resInfo);
		}

		public delegate Marker GetCurrentMarker();

		public async Task<amazon.lib.ResultInfo> ImportBCFVisualInfoAsync(vim.AppOp.Context ctx, IEnvBCF env, SMarker s, DateTime dateTime, bcf30.VisualizationInfo viewpoint)
		{
			// Set when a camera or clipping planes are present. It later controls whether bind3d
			// is cleared.
			bool can_modify = false;

			if (viewpoint.perspectiveCamera != null)
			{
				can_modify = true;
				var cam = new Vector3d
				{
					x = M2Foot(viewpoint.perspectiveCamera.CameraViewPoint.X),
					y = M2Foot(viewpoint.perspectiveCamera.CameraViewPoint.Y),
					z = M2Foot(viewpoint.perspectiveCamera.CameraViewPoint.Z)
				};

				var forward = new Vector3
				{
					x = (float)viewpoint.perspectiveCamera.CameraDirection.X,
					y = (float)viewpoint.perspectiveCamera.CameraDirection.Y,
					z = (float)viewpoint.perspectiveCamera.CameraDirection.Z
				}.Normalise();

				var up = new Vector3
				{
					x = (float)viewpoint.perspectiveCamera.CameraUpVector.X,
					y = (float)viewpoint.perspectiveCamera.CameraUpVector.Y,
					z = (float)viewpoint.perspectiveCamera.CameraUpVector.Z
				}.Normalise();

				// Axes map from BCF (x, y, z) to bind (-x, z, -y). For example, a viewpoint at (1,
				// 2, 3) becomes (-1, 3, -2), and direction vectors are remapped the same way and
				// then renormalised.
				s.camera = new SMarker.CameraTransform
				{
					type = SMarker.CameraTransform.CameraType.Perspective,
					exist_bind = true,
					position_bind = new Vector3d { x = -cam.x, y = cam.z, z = -cam.y },
					forward_bind = new Vector3 { x = -forward.x, y = forward.z, z = -forward.y }.Normalise(),
					up_bind = new Vector3 { x = -up.x, y = up.z, z = -up.y }.Normalise(),
					fov = (float)viewpoint.perspectiveCamera.FieldOfView,
				};
				// The working position, forward and up vectors are copied from the bind values, so
				// both sets agree right after import.
				s.camera.position = s.camera.position_bind.ToVector3();
				s.camera.forward = s.camera.forward_bind;
				s.camera.up = s.camera.up_bind;
				s._t_camera = dateTime;

				cam = default(Vector3d);
				forward = up = default(Vector3);
			}

			// Runs after the perspective block, so a viewpoint that carries both cameras ends up
			// with the orthogonal one and its viewToWorldScale.
			if (viewpoint.orthogonalCamera != null)
			{
				can_modify = true;
				var cam = new Vector3d
				{
					x = M2Foot(viewpoint.orthogonalCamera.CameraViewPoint.X),
					y = M2Foot(viewpoint.orthogonalCamera.CameraViewPoint.Y),
					z = M2Foot(viewpoint.orthogonalCamera.CameraViewPoint.Z)
				};

				var forward = new Vector3
				{
					x = (float)viewpoint.orthogonalCamera.CameraDirection.X,
					y = (float)viewpoint.orthogonalCamera.CameraDirection.Y,
					z = (float)viewpoint.orthogonalCamera.CameraDirection.Z
				}.Normalise();

				var up = new Vector3
				{
					x = (float)viewpoint.orthogonalCamera.CameraUpVector.X,
					y = (float)viewpoint.orthogonalCamera.CameraUpVector.Y,
					z = (float)viewpoint.orthogonalCamera.CameraUpVector.Z
				}.Normalise();

				s.camera = new SMarker.CameraTransform
				{
					type = SMarker.CameraTransform.CameraType.Orthogonal,
					exist_bind = true,
					position_bind = new Vector3d { x = -cam.x, y = cam.z, z = -cam.y },
					forward_bind = new Vector3 { x = -forward.x, y = forward.z, z = -forward.y }.Normalise(),
					up_bind = new Vector3 { x = -up.x, y = up.z, z = -up.y }.Normalise(),
					viewToWorldScale = M2Foot((float)viewpoint.orthogonalCamera.ViewToWorldScale),
				};
				s.camera.position = s.camera.position_bind.ToVector3();
				s.camera.forward = s.camera.forward_bind;
				s.camera.up = s.camera.up_bind;
				s._t_camera = dateTime;

				cam = default(Vector3d);
				forward = up = default(Vector3);
			}

			if (env != null && viewpoint.Components != null)
			{
				// Awaits the UI synchronization context before the environment is called.
				await vim.AppOp.AsyncUtil.SynchronizationContextUI;

				var res = env.ImportVisual(s.title, viewpoint.Components);
				if (!res.Result.IsOk)
					return res.Result;

				var vis_ops = res.VisualOperations;
				// A null result leaves the existing visual operations and their timestamp
				// untouched.
				if (vis_ops != null)
				{   // update everything in VisualOperations
					s.visual_operations = vis_ops;
					s.t_visual_operations = dateTime;
				}

				res = default(EnvBCFImportResult);
				vis_ops = null;
			}

			// An empty or null clipping plane array leaves the existing section cuts and their
			// timestamp as they were.
			if (viewpoint.ClippingPlanes != null && viewpoint.ClippingPlanes.Length > 0)
			{
				can_modify = true;

				int count = viewpoint.ClippingPlanes.Length;
				s.sectioncuts = new List<Plane>(count);

				for (int i = 0; i < count; i++)
				{
					var pln = viewpoint.ClippingPlanes[i];

					var loc = new Vector3d
					{
						x = M2Foot(pln.Location.X),
						y = M2Foot(pln.Location.Y),
						z = M2Foot(pln.Location.Z)
					};

					var dir = new Vector3
					{
						x = (float)pln.Direction.X,
						y = (float)pln.Direction.Y,
						z = (float)pln.Direction.Z
					}.Normalise();

					// Uses the same axis remap as the camera.
					var loc_bind = new Vector3d { x = -loc.x, y = loc.z, z = -loc.y };
					var normal_bind = new Vector3 { x = -dir.x, y = dir.z, z = -dir.y }.Normalise();

					var pln_bind = new Plane
					{
						normal_bind = normal_bind,
						dist_bind = -(loc_bind.x * normal_bind.x + loc_bind.y * normal_bind.y + loc_bind.z * normal_bind.z),
					};
					// Flips the plane to face the other way. For loc_bind (0, 0, 5) with normal
					// (0, 0, 1), d is -5; the flipped plane has normal (0, 0, -1) and d = 5, and
					// it still contains (0, 0, 5).
					var pln_bind_inversed = new Plane
					{
						exist_bind = true,
						normal_bind = new Vector3 { x = -pln_bind.normal_bind.x, y = -pln_bind.normal_bind.y, z = -pln_bind.normal_bind.z },
						dist_bind = -pln_bind.dist_bind,
					};

					pln_bind_inversed.normal = pln_bind_inversed.normal_bind;
					pln_bind_inversed.dist = (float)pln_bind_inversed.dist_bind;

					s.sectioncuts.Add(pln_bind_inversed);
				}

				// Six planes are kept as a box and a single plane is kept as it is. Any other
				// count keeps only the first plane, so 3 planes become 1.
				if (count == 6)
				{   // sccene box
				}
				else if (count == 1)
				{   // only one sectioncut
				}
				else
				{   // multiple - remove additional
					s.sectioncuts.RemoveRange(1, count - 1);
				}

				s._t_sectioncuts = dateTime;
			}

			// When the camera or cuts were replaced, any earlier bind3d is dropped in favour of
			// them. A marker that never had a bind timestamp gets one now.
			if (can_modify)
			{
				if (s.bind3d != null)
				{   // loaded marker has any bind even before, but it has been changed from other places
					s.bind3d = null;    // override by a camera
					s._t_bind3d = dateTime;
				}
				else if (s._t_bind3d == DateTime.MinValue)
				{   // loaded marker has no bind before
					s._t_bind3d = dateTime;
				}
			}

			// The target lookup runs only with an environment, a camera and at least one selected
			// component.
			if (env != null && s.camera != null && (viewpoint.Components?.Selection?.Length ?? 0) > 0)
			{
				// GetBindTransform is called with a null Marker.Bind3d. The has_bind and bt it
				// yields convert the SMarker camera and cuts into the Marker types that FindTarget
				// expects.
				var has_bind = GetBindTransform((Marker.Bind3d)null, out var bt);
				var marker_camera = new Marker.CameraTransform(has_bind, bt, s.camera);
				var marker_sectioncuts = s.getSectioncuts(has_bind, bt);

				await vim.AppOp.AsyncUtil.SynchronizationContextUI;
				var res = env.FindTarget(marker_camera, marker_sectioncuts);
				if (!res.Result.IsOk)
					return res.Result;

				if (res.Finded)
				{
					var xyz = res.target_world_coords;
					// A coordinate that is NaN or infinite on any axis is discarded, and the
					// camera keeps its previous target.
					var exist = !(float.IsInfinity(xyz.x) || float.IsNaN(xyz.x) || float.IsInfinity(xyz.y) || float.IsNaN(xyz.y) || float.IsInfinity(xyz.z) || float.IsNaN(xyz.z));
					if (exist)
					{
						s.camera.target = xyz;
						s.camera.exist_target = true;
						s.camera.target_bind = new Vector3d(xyz.x, xyz.y, xyz.z);
					}
					xyz = default(Vector3);
				}

				bt = default(BindTransform);
				marker_camera = default(Marker.CameraTransform);
				marker_sectioncuts = default(List<Marker.Plane>);
				res = default(EnvBCFFindTargetResult);
			}

			// Reports ok even when no camera, cuts or target were applied.
			return amazon.lib.ResultInfo.Ok;
		}

		/// <summary>
		/// Marker changed event
		/// </summary>
		public struct MarkerChanged
		{
			public Marker marker;
			public Marker.Field filds;
		}

		public struct ImportStats
		{
			public int Created;
			public int Updated;
			public int Rejected;
		}

		public struct OpenProjectArgs
		{
			public ralveto.ProjectReference projectReference;
			public ralveto.Project project;
			public bool enable_events;
			public bool is_read_only;
			public bool cacheOnlyMem;
			public bool cacheComments;
			public bool teamUpdate;
		}
	}
}
