/*
 * Static helpers for 3D navigation: the orbit pivot, an upright camera up vector, the home view,
 * level elevations, and placing the camera after a jump from a 2D sheet. A jump flows from
 * PositionUserIn3DWith2DOverlay through PositionUserIn3DAfterJumpFrom2D into
 * Calculate3DUserPositionAfterJumpFrom2D, which finds floor and ceiling heights with fans of
 * downward and upward rays. The resulting JumpFrom2DPositionData then drives Setup2DOverlay, which
 * places the section plane and the sheet. Reload3dScene reloads the scene inside an undo
 * accumulator and afterwards raises OnLoadedLinksChanged. State is shared through Scene.vimRoot
 * and several singletons.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using aux;
using documents;
using UnityEngine;
using UnityEngine.Pool;
using V50;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using vim;
using vim.AppOp;
using Plane = UnityEngine.Plane;
using Vector3 = UnityEngine.Vector3;

public static class Scene3DHelperShared
{
	/// <summary>
	/// Raised by DispatchReloadedLinks, which Reload3dScene calls after a reload finishes without
	/// cancellation.
	/// </summary>
	public static event Action OnLoadedLinksChanged;

	/// <summary>
	/// Does nothing while no vimRoot exists. A null pos is stored as is.
	/// </summary>
	public static void SetOrbitPoint(Vector3? pos, bool setByUser = false)
	{
		if (!(Scene.vimRoot == null))
		{
			Scene.vimRoot.navigatePivot = pos;
			Scene.vimRoot.navigatePivotSetByUser = setByUser;
		}
	}

	public static void DispatchReloadedLinks()
	{
		Scene3DHelperShared.OnLoadedLinksChanged?.Invoke();
	}

	public static Vector3 CalculateUp(Vector3 forward)
	{
		return CalculateUp(forward, Vector3.up);
	}

	/// <summary>
	/// Builds an up vector perpendicular to forward whose y is never negative. When forward is
	/// parallel to helper, -right stands in for the cross product. For example, forward (0,0,1)
	/// with world up gives (0,1,0). Forward (0,-1,0) falls back to -right and gives (0,0,-1).
	/// </summary>
	public static Vector3 CalculateUp(Vector3 forward, Vector3 helper)
	{
		Vector3 vector = Vector3.Cross(helper, forward);
		if (vector == Vector3.zero)
		{
			vector = -Vector3.right;
		}
		helper = Vector3.Cross(forward, vector);
		helper.y = Mathf.Abs(helper.y);
		if (helper == Vector3.zero)
		{
			helper = Vector3.up;
		}
		helper.Normalize();
		if (helper.y < 0f)
		{
			helper = -helper;
		}
		return helper;
	}

	public static void Go2HomeViewPoint()
	{
		Go2HomeViewPoint(new ViewpointsManager.ApplyViewParams(false, true)).HandleExceptions();
	}

	/// <summary>
	/// Uses the stored home viewpoint through a queued app op when one exists. Otherwise each flag
	/// applies its own fallback: zoom to fit, clear the section plane, or queue the home
	/// appearance. A user cancel is not logged. The statistic is recorded on both paths.
	/// </summary>
	public static async Task Go2HomeViewPoint(ViewpointsManager.ApplyViewParams applyViewParams)
	{
		if (Scene.vimRoot != null && Scene.vimRoot.ViewpointsManager.HomeViewPoint != null)
		{
			ResultInfo resultInfo = await SceneOperationsQueue.Instance.EnqueueThreadingAppOp("Go2HomeViewPoint", (Context ctx) => Scene.vimRoot.ViewpointsManager.ApplyViewPointAndHomeAppearance(ctx, Scene.vimRoot.ViewpointsManager.HomeViewPoint, applyViewParams));
			if (!resultInfo.IsOk && !resultInfo.IsUserCancel)
			{
				Debug.LogError($"Go2HomeViewPoint result {resultInfo.res}");
			}
		}
		else
		{
			if (applyViewParams.applyCamera)
			{
				CameraHelper.ZoomToFit(Singleton<AdvancedCameraShared>.Instance, true);
			}
			if (applyViewParams.applySectionCut)
			{
				Singleton<SectionPlaneModel>.Instance.Clear();
			}
			if (applyViewParams.applyVisualOperations)
			{
				await SceneOperationsQueue.Instance.EnqueueThreadingAppOp("Go2HomeViewPoint", (Context ctx) => GoToHome3DAppearance(ctx.CancellationToken));
			}
		}
		Statistics.AddStat(applyViewParams.applyCamera ? StatActionType.GoToHomeViewpoint : StatActionType.GoToHomeAppearance);
	}

	internal static async Task<Result> GoToHome3DAppearance(CancellationToken token)
	{
		return HelperV5.TreeModelResult2amazonLibResult(await HelperV5.ApplyHomeAppearanceAsync(token, false, null));
	}

	/// <summary>
	/// Sums the elevation, the chosen offset and the project offset's y. For example, 10 + 2 + 5
	/// gives 17.
	/// </summary>
	public static double GetLevelElevationAdjustedToProject(LevelDef level, bool useOffsetToSurvey = false)
	{
		float num = (useOffsetToSurvey ? level.offsetToSurvey : level.offsetToBase);
		return level.elevation + num + LoadedProject.Instance.bind3D.projectOffset.Orig.y;
	}

	/// <summary>
	/// Skips levels whose two offsets are both about zero. Returns null for a null sequence or when
	/// no level qualifies. On equal distances the first level found is kept.
	/// </summary>
	public static LevelDef FindClosestLevel(IEnumerable<LevelDef> levels, float elevation)
	{
		if (levels == null)
		{
			return null;
		}
		float num = float.MaxValue;
		LevelDef result = null;
		foreach (LevelDef level in levels)
		{
			if (!Mathf.Approximately(level.offsetToBase, 0f) || !Mathf.Approximately(level.offsetToSurvey, 0f))
			{
				float num2 = Mathf.Abs(level.elevation - elevation);
				if (num2 < num)
				{
					num = num2;
					result = level;
				}
			}
		}
		return result;
	}

	public static void AdjustUserPositionToLevel(SceneBuilder.LevelMem level, bool immediately)
	{
		// Places the eye at the configured camera height plus 0.01 above the level.
		float y = level.elevation + SettingsServiceBase.Instance.CurrentSettings.CameraHeight + 0.01f;
		SetUserPositionVertical(y, immediately);
	}

	/// <summary>
	/// Changes only the height. The horizontal position and the view direction stay as they are,
	/// and up is rebuilt from forward.
	/// </summary>
	public static void SetUserPositionVertical(float value, bool immediately)
	{
		Vector3 position = UnityHelpersShared.CameraTransform.position;
		position.y = value;
		Vector3 forward = UnityHelpersShared.CameraTransform.forward;
		Vector3 up = CalculateUp(forward);
		LSingleton<FlyCameraShared>.Instance.FlyCamera(position, forward, up, immediately);
	}

	public static void PositionUserIn3DAfterJumpFrom2D(Vector3 sheetPos, Vector3 portNormal, Vector3 portUp, bool immediately = false)
	{
		PositionUserIn3DAfterJumpFrom2D(sheetPos, portNormal, portUp, immediately, lookAtSheetOverlay: false, out var _);
	}

	public static void PositionUserIn3DWith2DOverlay(Sheet sheetDoc, SheetsHelper.Transfrom2SceneData data)
	{
		// Positions the camera immediately and then builds the overlay from the same floor and
		// ceiling results, so the camera and the overlay agree.
		PositionUserIn3DAfterJumpFrom2D(data.scenePos, data.portNormal, data.portUp, immediately: true, lookAtSheetOverlay: true, out var positionData);
		Setup2DOverlay(sheetDoc, data, positionData);
	}

	public static void Setup2DOverlay(Sheet sheetDoc, SheetsHelper.Transfrom2SceneData data, JumpFrom2DPositionData positionData)
	{
		SheetsHelper.GetSheetPlaneExtended(sheetDoc, data.port, out var plane, out var sheetAnchor);
		// For a vertical port normal, the sheet drops to the detected floor, or stays at its own
		// height, and is raised 0.05. The cut plane passes through the ceiling, or through the
		// anchor height plus 4.92126, lowered by 0.05. With no floor or ceiling found and an
		// anchor at y 0, the sheet goes to 0.05 and the plane to 4.87126.
		if (SheetsHelper.IsVertical(data.portNormal))
		{
			float valueOrDefault = positionData.floorY ?? sheetAnchor.y;
			Vector3 vector;
			if (positionData.ceilingY.HasValue)
			{
				vector = new Vector3(sheetAnchor.x, positionData.ceilingY.Value, sheetAnchor.z);
			}
			else
			{
				float y = sheetAnchor.y + 4.92126f;
				vector = new Vector3(sheetAnchor.x, y, sheetAnchor.z);
			}
			Vector3 vector2 = Vector3.up * 0.05f;
			sheetAnchor = new Vector3(sheetAnchor.x, valueOrDefault, sheetAnchor.z) + vector2;
			plane = new Plane(plane.normal, vector - vector2);
		}
		Vector3 scenePos = Calculate2DOverlayCutGizmoPosition(data.scenePos, plane, positionData.userForward);
		Singleton<SectionPlaneModel>.Instance.SetSectionPlane(plane, scenePos);
		Singleton<SceneSheet>.Instance.SetSheet(sheetDoc, data.port, sheetAnchor, initAfterLoad: false);
	}

	public static Vector3 Calculate2DOverlayCutGizmoPosition(Vector3 scenePos, Plane plane, Vector3 userForward)
	{
		Vector3 vector = scenePos;
		// This screen point is the far corner of the 3D view, so the ray runs through that corner.
		Vector3 pos = new Vector3(UnityHelpersShared.Width3d, (float)UnityHelpersShared.Height3d);
		Ray ray = UnityHelpersShared.Camera3d.ScreenPointToRay(pos);
		// When the corner ray hits the plane, the gizmo sits halfway between scenePos and the hit.
		// Otherwise it is shifted 0.5 × 3.28084 sideways from the view direction and 0.75 ×
		// 3.28084 upward.
		if (plane.Raycast(ray, out var enter))
		{
			Vector3 point = ray.GetPoint(enter);
			vector = Vector3.Lerp(vector, point, 0.5f);
		}
		else
		{
			Vector3 vector2 = Vector3.Cross(Vector3.up, userForward.normalized);
			vector += vector2 * 3.28084f * 0.5f;
			vector += Vector3.up * 3.28084f * 0.75f;
		}
		return vector;
	}

	public static void PositionUserIn3DAfterJumpFrom2D(Vector3 sheetPos, Vector3 portNormal, Vector3 portUp, bool immediately, bool lookAtSheetOverlay, out JumpFrom2DPositionData positionData)
	{
		positionData = Calculate3DUserPositionAfterJumpFrom2D(sheetPos, portNormal, portUp, lookAtSheetOverlay);
		// Only switches fly mode on and never turns it off here.
		if (positionData.forceFlyMode)
		{
			RuntimePropertiesShared.Instance.flyAndCollisions.FlyMode = true;
		}
		LSingleton<FlyCameraShared>.Instance.FlyCameraJumpTo3D(positionData.userPos, positionData.userForward, positionData.userUp, immediately);
	}

	public static JumpFrom2DPositionData Calculate3DUserPositionAfterJumpFrom2D(Vector3 sheetPos, Vector3 portNormal, Vector3 portUp, bool lookAtSheetOverlay)
	{
		float? floorY = null;
		float? ceilingY = null;
		Vector3 userPos = sheetPos;
		bool flag = SheetsHelper.IsVertical(portNormal);
		Vector3 userForward;
		Vector3 userUp;
		bool num = ShouldForceFlyModeAfterJumpFrom2D(flag);
		// For a vertical port normal, the floor and ceiling are looked up. With the overlay, the
		// camera sits 9.84252 above the ceiling, or above floor (or sheet) height plus 4.92126.
		// For example, floor 0 and no ceiling give 14.76378. Without the overlay, the current view
		// direction is kept, and the height becomes floor plus camera height only if a floor was
		// found.
		if (flag)
		{
			floorY = FindFloorLevelBelow(sheetPos);
			ceilingY = FindCeilingLevelAbove(sheetPos);
			if (lookAtSheetOverlay)
			{
				(userForward, userUp) = LimitLookdownAngle(portNormal, portUp);
				float num2 = (ceilingY.HasValue ? ceilingY.Value : ((!floorY.HasValue) ? (sheetPos.y + 4.92126f) : (floorY.Value + 4.92126f)));
				userPos.y = num2 + 9.84252f;
			}
			else
			{
				userForward = UnityHelpersShared.CameraTransform.forward;
				userUp = CalculateUp(userForward);
				if (floorY.HasValue)
				{
					userPos.y = floorY.Value + SettingsServiceBase.Instance.CurrentSettings.CameraHeight;
				}
			}
		}
		else
		{
			// For any other normal, the camera looks along the port normal and, with the overlay,
			// backs off 9.84252 from the sheet point.
			userForward = portNormal;
			userUp = CalculateUp(userForward);
			if (lookAtSheetOverlay)
			{
				userPos -= userForward * 9.84252f;
			}
		}
		return new JumpFrom2DPositionData
		{
			userPos = userPos,
			userForward = userForward,
			userUp = userUp,
			forceFlyMode = num,
			floorY = floorY,
			ceilingY = ceilingY
		};
	}

	public static bool ShouldForceFlyModeAfterJumpFrom2D(Vector3 portNormal)
	{
		return ShouldForceFlyModeAfterJumpFrom2D(SheetsHelper.IsVertical(portNormal));
	}

	/// <summary>
	/// Returns the negation of its argument, so callers passing IsVertical force fly mode for
	/// non-vertical port normals.
	/// </summary>
	public static bool ShouldForceFlyModeAfterJumpFrom2D(bool isSheetHorizontal)
	{
		return !isSheetHorizontal;
	}

	/// <summary>
	/// The pitch goes through a clamp to 89. For example, a straight-down pitch of 90 becomes 89,
	/// so forward is never exactly parallel to the vertical axis.
	/// </summary>
	private static (Vector3 forward, Vector3 up) LimitLookdownAngle(Vector3 forward, Vector3 up)
	{
		Vector3 eulerAngles = Quaternion.LookRotation(forward, up).eulerAngles;
		eulerAngles.x = Mathf.Clamp(eulerAngles.x, -89f, 89f);
		Quaternion quaternion = Quaternion.Euler(eulerAngles);
		forward = quaternion * Vector3.forward;
		up = quaternion * Vector3.up;
		return (forward: forward.normalized, up: up.normalized);
	}

	public static float? FindFloorLevelBelowCurrentCameraPosition(int rayCount = 5)
	{
		return FindFloorLevelBelow(UnityHelpersShared.CameraTransform.position, rayCount);
	}

	private static float? FindFloorLevelBelow(Vector3 point, int rayCount = 5)
	{
		return FindLevelInDirection(point, isDirectionUp: false, 11.48294f, rayCount);
	}

	private static float? FindCeilingLevelAbove(Vector3 point, int rayCount = 5)
	{
		return FindLevelInDirection(point, isDirectionUp: true, 11.48294f, rayCount);
	}

	/// <summary>
	/// Keeps hits closer than maxDistance on surfaces whose normal is within about 37 degrees of
	/// vertical, since |dot| must exceed 0.8. Returns the height that agrees best with the others,
	/// or null when nothing qualifies. The pooled list goes back to the pool when the using block
	/// ends.
	/// </summary>
	private static float? FindLevelInDirection(Vector3 point, bool isDirectionUp, float maxDistance, int rayCount = 5)
	{
		using (PooledObject<List<float>> pooledObject = CollectionPool<List<float>, float>.Get(out var value))
		{
			Vector3 dir = (isDirectionUp ? Vector3.up : Vector3.down);
			foreach (Ray ray in GetRays(point, dir, rayCount))
			{
				float f = maxDistance;
				if (UnityHelpersShared.Raycast(ray, out var hitPoint, out var hitNormal, out var _, f, Clicks3DHelperShared.maskOnlyScene, AdvancedCameraHelper.IgnoreTransparentForNav))
				{
					bool flag = (ray.origin - hitPoint).magnitude < maxDistance;
					bool flag2 = Mathf.Abs(Vector3.Dot(hitNormal, Vector3.up)) > 0.8f;
					if (flag && flag2)
					{
						value.Add(hitPoint.y);
					}
				}
			}
			if (value.Count > 0)
			{
				int index = MinDivergenceElemIndex(value);
				return value[index];
			}
			return null;
		}
	}

	/// <summary>
	/// Picks the value with the smallest summed absolute difference to all the values, which skips
	/// outliers. For example, [0, 0.1, 3] gives sums 3.1, 3.0 and 5.9, so index 1 wins. On ties the
	/// first index is kept.
	/// </summary>
	private static int MinDivergenceElemIndex(List<float> numbers)
	{
		float num = float.MaxValue;
		int result = 0;
		for (int i = 0; i < numbers.Count; i++)
		{
			float num2 = 0f;
			float num3 = numbers[i];
			for (int j = 0; j < numbers.Count; j++)
			{
				num2 += Mathf.Abs(numbers[j] - num3);
			}
			if (num2 < num)
			{
				num = num2;
				result = i;
			}
		}
		return result;
	}

	/// <summary>
	/// Yields a central ray first, then splits the remaining rayCount-1 between two cones. For the
	/// default of 5, each cone gets 2. A rayCount below 1 is raised to 1, which leaves counts of 0
	/// for both cones. Rays are produced lazily as the caller enumerates.
	/// </summary>
	private static IEnumerable<Ray> GetRays(Vector3 pos, Vector3 dir, int rayCount = 5)
	{
		if (rayCount < 1)
		{
			rayCount = 1;
		}
		rayCount--;
		Ray ray = new Ray(pos, dir);
		yield return ray;
		float angle = 35f;
		int highApexRayCount = rayCount / 2;
		foreach (Ray item in SceneBinding.EnumerateRaysInCone(pos, dir, highApexRayCount, angle, 15f))
		{
			yield return item;
		}
		angle = 25f;
		int num2 = rayCount - highApexRayCount;
		foreach (Ray item2 in SceneBinding.EnumerateRaysInCone(pos, dir, num2, angle, 105f))
		{
			yield return item2;
		}
	}

	/// <summary>
	/// Opens the undo accumulator before anything else and records loaded and selected links when
	/// requested. If the progress UI cannot be opened, it disposes the accumulator, calls the
	/// callback and returns.
	/// </summary>
	public static async void Reload3dScene(bool addToUndoRedo = true, Action finishCallback = null)
	{
		V50.UndoRedo3D.Accumulator undoRedo3DAccumulator = V50.UndoRedo3D.Instance.AccumulateChanges();
		if (addToUndoRedo)
		{
			HashSet<EntityID> loadedLinks = HelperV5.GetLowestLinks_IsHeadLoaded();
			HashSet<EntityID> selectedLinks = HelperV5.GetLowestLinks_IsSelectedHead();
			UndoRedo3D.Instance.NotifyLinksReload(loadedLinks, selectedLinks);
		}
		string operationName = UserText.GetLocalizedString("Reloading");
		if (!(await SingletonShared<IPlatformSpecific>.Instance.OpenProgressStateAsync(operationName, "", 0f)))
		{
			undoRedo3DAccumulator.Dispose();
			finishCallback?.Invoke();
			return;
		}
		await Exec.ProjectForeground<ResultInfo>(Singleton<ProjectOpener>.Instance.CreateMiddleProgress, "ReLoadScene", (Context ctx, IInteractableProgressReporter pr) =>
		{
			pr.Report(new ProgressReporterCmd().OperationName(operationName).Information(string.Format(UserText.progressBarProjectLoading, "...")));
			return Singleton<ProjectOpener>.Instance.LoadSceneAsync(ctx, false, pr, true);
		}, RevisionControl.ProcessAsyncExceptionInfo, true, 0);
		// The dispose, event, platform notification and callback run only while the application
		// token is not cancelled.
		if (!ResourceGuard.App.Token.IsCancellationRequested)
		{
			undoRedo3DAccumulator.Dispose();
			Scene3DHelperShared.DispatchReloadedLinks();
			SingletonShared<IPlatformSpecific>.Instance.ChangeStateAfterReload3dSceneIsDone();
			finishCallback?.Invoke();
		}
	}

	/// <summary>
	/// Filled by Calculate3DUserPositionAfterJumpFrom2D and read by Setup2DOverlay, so the camera
	/// and the overlay share one set of heights.
	/// </summary>
	public struct JumpFrom2DPositionData
	{
		/// <summary>predicted position of the camera when entering 3D from 2D jump</summary>
		public Vector3 userPos;

		/// <summary>predicted forward of the camera when entering 3D from 2D jump</summary>
		public Vector3 userForward;

		/// <summary>predicted up of the camera when entering 3D from 2D jump</summary>
		public Vector3 userUp;

		/// <summary>does client should be forced to start in fly mode because of the wall placement of the sheet we're jumping from</summary>
		public bool forceFlyMode;

		/// <summary>level of floor right below sheet center (if any)</summary>
		public float? floorY;

		/// <summary>estimated ceiling level</summary>
		public float? ceilingY;
	}

	/// <summary>
	/// Has the same value as the literal 4.92126 used above as the height estimate when no ceiling
	/// is found.
	/// </summary>
	private const float JumpFrom2DEstimateCeilingFromFloorOffsetFeet = 4.92126f;

	/// <summary>
	/// Has the same value as the literal 9.84252 used above for the camera distance from the
	/// overlay.
	/// </summary>
	private const float JumpFrom2DCameraFromOverlayOffsetFeet = 9.84252f;

	/// <summary>
	/// These match GetRays' default count of 5 and the lower bound of 1.
	/// </summary>
	private const int DefaultRayCount = 5;

	private const int MinRayCount = 1;
}
