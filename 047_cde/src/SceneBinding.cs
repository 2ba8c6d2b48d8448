/*
 * Picks the scene entity that a marker, sheet viewport, saved viewpoint or section box belongs to.
 * It casts bundles of rays into the loaded scene and tallies the hits per entity. Each constructor
 * runs one Bind* method, which builds rays with RaysInCone, passes them to
 * RaycastAndFillScene2WeightDict for an entity-to-weight map, and stores the heaviest entity in
 * sceneEntityID. Issue binding chains up to three casts, merging normalized weights and stopping
 * early once one entity clearly leads.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using TypeHelperShared = aux.TypeHelperShared;

public class SceneBinding
{
	/// <summary>
	/// An empty or invalid id, a missing SceneBuilder or a failed tree-model lookup each give null
	/// rather than an empty bind.
	/// </summary>
	public static vim.Marker.Bind3d CreateBind(ralveto.Project.Props5.EntityID entityID)
	{
		if (entityID.IsEmpty || entityID.IsValid == false)
			return null;

		ralveto.Project.PermanentInstanceCadPartId instanceid = default;
		bool success = false;
		if (SceneBuilder.Instance != null)
			success = SceneBuilder.Instance.TreeModel.Find(entityID, out instanceid);
		if (success)
			return new vim.Marker.Bind3d(instanceid);

		return null;
	}

	/// <summary>
	/// Builds the bind from ids stored on the sheet without casting rays; a clash flag, a null
	/// sheet or an id whose IsEmpty is true yields null.
	/// </summary>
	public static vim.Marker.Bind3d GetBindFromSheetNoRaycasts(bool hasClash, ralveto.Project.Sheet doc)
	{
		if (hasClash)
			return null;

		if (doc != null && doc.sheet != null)
		{
			ralveto.Project.PermanentInstanceCadPartId idInstance = new ralveto.Project.PermanentInstanceCadPartId()
			{
				sceneBindUniqueId = (long)doc.sheet.sceneBindUniqueId,
				cad_id = doc.sheet.cad_id,
				instance_cad_part_id = doc.sheet.instance_cad_part_id
			};
			if (idInstance.IsEmpty())
				return null;
			vim.Marker.Bind3d bindFromPrefab = new vim.Marker.Bind3d(idInstance);
			return bindFromPrefab;
		}

		return null;
	}

	ralveto.Project.Props5.EntityID sceneEntityID = ralveto.Project.Props5.EntityID.Empty;
	public ralveto.Project.Props5.EntityID SceneEntityID => sceneEntityID;

	public vim.Marker.Bind3d GetBind()
	{
		return CreateBind(sceneEntityID);
	}

	public SceneBinding(Vector3 issuePosition, Vector3 camPosition, Vector3 camForward)
	{
		BindIssue(issuePosition, camPosition, camForward);
	}

	/// <summary>
	/// Field initializers run before any constructor body, so this flag is already false when the
	/// Bind* calls reach DebugLog and LogWeights, making them no-ops.
	/// </summary>
	bool logging = false;

	public SceneBinding(ralveto.Project.Sheet sheetDoc, vim.SViewPort viewport)
	{
		BindSheet(sheetDoc, viewport);
	}

	public SceneBinding(vim.SViewPoint5 viewpoint)
	{
		BindViewpoint(viewpoint);
	}

	public SceneBinding(List<vim.Marker.Plane> sectionBoxPlanes)
	{
		BindSectionBox(sectionBoxPlanes);
	}

	void BindSectionBox(List<vim.Marker.Plane> sectionPlanes)
	{
		if (SceneLoader.IsLoaded == false)
		{
			DebugLog(() => "BindSectionBox cant bind : No Scene Loaded ");
			return;
		}

		// NOTE:: planes vector NORMAL points INSIDE
		if (sectionPlanes != null && sectionPlanes.Count == 6)
		{
			// Planes are read as pairs (0,1), (2,3), (4,5); only the first normal of each pair is
			// passed, negated, with both distances negated. Any count other than six is logged as
			// an error and nothing is bound.
			Vector3 point = SectionBoxHelperShared.GetBoxCenter
				(
					-TypeHelperShared.ToV3(sectionPlanes[0].normal), -sectionPlanes[0].dist - 0f, -sectionPlanes[1].dist + 0f,
					-TypeHelperShared.ToV3(sectionPlanes[2].normal), -sectionPlanes[2].dist - 0f, -sectionPlanes[3].dist + 0f,
					-TypeHelperShared.ToV3(sectionPlanes[4].normal), -sectionPlanes[4].dist - 0f, -sectionPlanes[5].dist + 0f
				);

			// With an unbounded threshold, hits at any distance count, weighted by
			// 1/sqrt(distance); the top entity is taken without a ratio test.
			var scene2weight = CastSphere(point, float.MaxValue);
			var maxScene = GetMax(scene2weight);
			LogWeights(scene2weight);
			DebugLog(() => "BindSectionBox: " + TryGetName(maxScene));
			sceneEntityID = maxScene;
		}
		else
		{
			Debug.LogError("Exception: box cut is wrong");
		}
	}

	void BindIssue(Vector3 issuePosition, Vector3 camPosition, Vector3 camForward)
	{
		if (SceneLoader.IsLoaded == false)
		{
			DebugLog(() => "IssueSceneBinding cant bind from camera : No Scene Loaded ");
			return;
		}

		//camera is on issue, so casting to the issue will not work, let it be sphere cast
		float camIssueDist = (issuePosition - camPosition).magnitude;
		// About 4.92 units; when the camera is closer than this, steps one and two are skipped, so
		// CastConeToTheIssue always gets at least that camera-to-issue distance.
		bool cameraNearIssue = (camIssueDist < 1.5f * 3.28084f);// 1.5 metres

		// Running totals shared by all steps; each step adds its normalized weights, so later
		// steps are judged on the sum.
		var scene2weight = new Dictionary<ralveto.Project.Props5.EntityID, double>();

		// #1
		if (cameraNearIssue == false)
		{
			DebugLog(() => "1 IssueSceneBinding CastSphere");
			// Rays fan out from the issue itself and count only hits closer than about 6.56 units.
			var scene2weight_sphere = CastSphere(issuePosition, 2f * 3.28084f); // sphere of 2M dia
			sceneEntityID = Add_New_Weights_And_Decide_If_WeHave_The_Winner_Scene(scene2weight, scene2weight_sphere);
			if (sceneEntityID.IsEmpty == false) return; // good overlap with issue
		}

		// 2
		if (cameraNearIssue == false)
		{ // cameraNearIssue => case!
			DebugLog(() => "2 IssueSceneBinding CastConeToTheIssue");
			var scene2weight_cone_issue = CastConeToTheIssue(issuePosition, camPosition);
			// Cone weights are scaled by 0.7. Example: totals A 1.0, B 0.6 plus normalized cone
			// weights A 0.5, B 1.0 give A 1.35, B 1.3; the ratio 1.04 is below 1.65, so a later
			// step decides.
			sceneEntityID = Add_New_Weights_And_Decide_If_WeHave_The_Winner_Scene(scene2weight, scene2weight_cone_issue, 0.7f);
			if (sceneEntityID.IsEmpty == false) return; // sceneso-so overlap with issue
		}

		// #3
		if (cameraNearIssue || (didHitSomeObjects == false && scene2weight.Count == 0))
		{ // camera near issue or no hits yet
			// Reached when the camera is near, or when nothing was hit in range so far;
			// didHitSomeObjects is set even by hits that mapped to no entity.
			DebugLog(() => "3 IssueSceneBinding CastConeIntoScreen");
			var scene2weight_cone_pov = CastConeIntoScreen(camPosition, camForward);
			sceneEntityID = Add_New_Weights_And_Decide_If_WeHave_The_Winner_Scene(scene2weight, scene2weight_cone_pov, 0.4f);
			if (sceneEntityID.IsEmpty == false) return; // scene in front of camera
		}

		// #4
		DebugLog(() => "4 IssueSceneBinding pick max");
		// Fallback: the heaviest total wins even when it is close to second place, or Empty if
		// nothing was hit.
		ralveto.Project.Props5.EntityID maxScene = GetMax(scene2weight);

		LogWeights(scene2weight);
		DebugLog(() => "IssueSceneBinding we have a not sure winner: " + TryGetName(maxScene));
		sceneEntityID = maxScene;
	}

	void BindSheet(ralveto.Project.Sheet sheetDoc, vim.SViewPort viewport)
	{
		DebugLog(() => "Cast Sheet");
		var scene2weight = CastSheet(sheetDoc, viewport);
		sceneEntityID = GetMax(scene2weight);
		LogWeights(scene2weight);
	}

	void BindViewpoint(vim.SViewPoint5 viewpoint)
	{
		DebugLog(() => "BindViewpoint CastConeIntoScreen");
		// Runs no IsLoaded check; if SceneBuilder.Instance is null every ray is skipped and the
		// binding stays Empty.
		var scene2weight_cone_pov = CastConeIntoScreen((viewpoint.camera.position).toUnity2(), (viewpoint.camera.forward).toUnity2());
		sceneEntityID = GetMax(scene2weight_cone_pov);
		LogWeights(scene2weight_cone_pov);
	}

	/// <summary>
	/// Strict &gt; keeps the first entry on ties and skips weights of zero or less, so an empty map
	/// returns Empty.
	/// </summary>
	ralveto.Project.Props5.EntityID GetMax(Dictionary<ralveto.Project.Props5.EntityID, double> scene2weight)
	{
		ralveto.Project.Props5.EntityID maxScene = ralveto.Project.Props5.EntityID.Empty;
		double maxWeight = 0;
		foreach (var sceneData in scene2weight)
		{
			if (sceneData.Value > maxWeight)
			{
				maxWeight = sceneData.Value;
				maxScene = sceneData.Key;
			}
		}

		return maxScene;
	}

	bool didHitSomeObjects = false;
	/// <summary>
	/// Normalizes the new weights to a top of 1, scales them by multiplier and adds them into
	/// current. It then declares a winner if current holds one entity, or if the largest total
	/// exceeds the second by more than decideThreshold. Example: A 2.0, B 1.1 gives 1.82, so A; A
	/// 2.0, B 1.5 gives 1.33, so Empty and the caller tries its next step.
	/// </summary>
	ralveto.Project.Props5.EntityID Add_New_Weights_And_Decide_If_WeHave_The_Winner_Scene(Dictionary<ralveto.Project.Props5.EntityID, double> current, Dictionary<ralveto.Project.Props5.EntityID, double> newWeights, float multiplier = 1, float decideThreshold = 1.65f)
	{
		Normalizeweights(newWeights);
		DebugLog(() => "normalized new weights:");
		LogWeights(newWeights);
		AddWeights(current, newWeights, multiplier);
		DebugLog(() => "after add:");
		LogWeights(current);

		if (current.Count == 0)
		{
			DebugLog(() => "No ids");
			return ralveto.Project.Props5.EntityID.Empty;
		}
		else if (current.Count == 1)
		{
			DebugLog(() => "we have a single scene: " + current.Keys.First().ToString());
			return current.Keys.First();
		}
		else if (current.Count > 1)
		{
			// Sorting a copy of the values exposes the top two totals; the ratio is defined
			// because every weight added here is positive.
			var sortWeightsAsc = current.Values.ToList();
			sortWeightsAsc.Sort();

			double max = sortWeightsAsc[sortWeightsAsc.Count - 1];
			double prev = sortWeightsAsc[sortWeightsAsc.Count - 2];
			if (max / prev > decideThreshold)
			{
				ralveto.Project.Props5.EntityID maxScene = GetMax(current);
				DebugLog(() => "we have a winner: " + TryGetName(maxScene) + " " + max.ToString() +" vs "+ prev.ToString());
				return maxScene;
			}
		}

		return ralveto.Project.Props5.EntityID.Empty;
	}

	/// <summary>
	/// Builds 60 rays: two passes of 26 (1+3+4+5+6+7) around up and then down, plus 8 rays that the
	/// 180 apex tilts 90 degrees into the horizontal plane.
	/// </summary>
	Dictionary<ralveto.Project.Props5.EntityID, double> CastSphere(Vector3 issuePosition, float thresholdDist)
	{
		var rays = new List<Ray>();

		var fwd_down = Vector3.up;
		for (int i = 0; i < 2; i++)
		{
			rays.AddRange(RaysInCone(issuePosition, fwd_down, 1, 0)); // 1 rays along
			// apexAngle is the full cone angle, so these rings sit 15, 30, 45, 60 and 75 degrees
			// off the axis.
			rays.AddRange(RaysInCone(issuePosition, fwd_down, 3, 30, 30)); // 3 rays shifted by 30 deg
			rays.AddRange(RaysInCone(issuePosition, fwd_down, 4, 60, 50)); // 3 rays shifted by 60 deg to make a better coverage
			rays.AddRange(RaysInCone(issuePosition, fwd_down, 5, 90, 0)); // 5 rays perpendicular through around
			rays.AddRange(RaysInCone(issuePosition, fwd_down, 6, 120, 30)); // 3 rays shifted by 120 deg
			rays.AddRange(RaysInCone(issuePosition, fwd_down, 7, 150, 50)); // 3 rays shifted by 150 deg to make a better coverage
			fwd_down = -fwd_down; // up or down
		}
		rays.AddRange(RaysInCone(issuePosition, Vector3.up, 8, 180, 0)); // 8 rays upwards

		var scene2weight = RaycastAndFillScene2WeightDict(rays, true, minDist: 0, thresholdDist);
		return scene2weight;
	}

	Dictionary<ralveto.Project.Props5.EntityID, double> CastConeToTheIssue(Vector3 issuePosition, Vector3 camPosition)
	{
		// The cone radius grows as sqrt(d). Example: d = 16 gives radius 4 and angle atan2(4, 16)
		// ≈ 14.04 degrees, so the rings tilt about 7.0, 3.5 and 1.8 degrees off the
		// camera-to-issue line.
		float maxDist = (issuePosition - camPosition).magnitude;
		float radius_max = Mathf.Sqrt(maxDist);
		float angle = Mathf.Atan2(radius_max, maxDist) * Mathf.Rad2Deg;
		DebugLog(()=>"angle "+angle.ToString());

		var rays = new List<Ray>();

		var fwdToIssue = issuePosition - camPosition;

		rays.AddRange(RaysInCone(camPosition, fwdToIssue, 3, apexAngle: angle, 0)); // cheklaern to the target
		rays.AddRange(RaysInCone(camPosition, fwdToIssue, 7, apexAngle: angle / 2, 20)); // cheklaern to the target
		rays.AddRange(RaysInCone(camPosition, fwdToIssue, 3, apexAngle: angle / 4, 0)); // cheklaern to the target
		rays.AddRange(RaysInCone(camPosition, fwdToIssue, 1, 0)); // just to check the center

		float maxDistFactor = 0.5f;
		// Only hits between 0.5d and 1.5d count, each weighing 1; for d = 16 that is 8 to 24
		// units.
		var scene2weight_cone_issue = RaycastAndFillScene2WeightDict(rays, useDistSqrWeight: false, (1f - maxDistFactor) * maxDist, (1f + maxDistFactor) * maxDist);
		return scene2weight_cone_issue;
	}

	Dictionary<ralveto.Project.Props5.EntityID, double> CastConeIntoScreen(Vector3 camPosition, Vector3 camForward)
	{
		var rays = new List<Ray>();

		var fwd = camForward;
		// Fifteen rays: one along the view, then rings 7.5, 15 (offset 45 degrees) and 30 degrees
		// off it.
		rays.AddRange(RaysInCone(position: camPosition, forward: fwd, raysCount: 1, apexAngle: 0));
		rays.AddRange(RaysInCone(position: camPosition, forward: fwd, raysCount: 4, apexAngle: 15));
		rays.AddRange(RaysInCone(position: camPosition, forward: fwd, raysCount: 4, apexAngle: 30, phaseAngle: 45));
		rays.AddRange(RaysInCone(position: camPosition, forward: fwd, raysCount: 6, apexAngle: 60));

		// significant objects in this situation do not count - so max dist is very large
		var scene2weight_cone_pov = RaycastAndFillScene2WeightDict(rays, false, minDist: 0, maxDist: 1e6f);
		return scene2weight_cone_pov;
	}

	Dictionary<ralveto.Project.Props5.EntityID, double> CastSheet(ralveto.Project.Sheet sheetDoc, vim.SViewPort viewport)
	{
		if (sheetDoc == null || sheetDoc.sheet == null || viewport == null)
			return new Dictionary<ralveto.Project.Props5.EntityID, double>();

		// Normalized port corners mapped to scene space; c is the midpoint of the a-to-all
		// diagonal.
		Vector3 a = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new Vector2(0, 0));
		Vector3 au = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new Vector2(1, 0));
		Vector3 al = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new Vector2(0, 1));
		Vector3 all = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewport, new Vector2(1, 1));
		Vector3 c = (a + all) / 2;

		var portViewDir = SheetsHelper.GetPortViewDir(sheetDoc, viewport);

		var offset = -portViewDir * 1 * 3.28084f;

		/*
			a0 au0
		.		c0   .
			al0 all0
		*/
		a += offset;
		au += offset;
		al += offset;
		all += offset;
		c += offset;

		var rays = new List<Ray>()
		{
			new Ray(a, portViewDir),
			new Ray(au, portViewDir),
			new Ray(al, portViewDir),
			new Ray(all, portViewDir),
			new Ray(c, portViewDir),
		};

		// Adds rings of three rays tilted 45 degrees around c and around points 40 percent of the
		// way from c to each corner, for 20 rays in all; hits up to about 328 units count.
		rays.AddRange(RaysInCone(position: c, forward: portViewDir, apexAngle: 90, raysCount: 3));
		rays.AddRange(RaysInCone(position: c * 0.6f + a * 0.4f, forward: portViewDir, apexAngle: 90, raysCount: 3, phaseAngle: 30));
		rays.AddRange(RaysInCone(position: c * 0.6f + al * 0.4f, forward: portViewDir, apexAngle: 90, raysCount: 3, phaseAngle: 30));
		rays.AddRange(RaysInCone(position: c * 0.6f + au * 0.4f, forward: portViewDir, apexAngle: 90, raysCount: 3, phaseAngle: 30));
		rays.AddRange(RaysInCone(position: c * 0.6f + all * 0.4f, forward: portViewDir, apexAngle: 90, raysCount: 3, phaseAngle: 30));

		var scene2weight = RaycastAndFillScene2WeightDict(rays, false, 0, 100f * 3.28084f);
		return scene2weight;
	}

	/// <summary>
	/// Casts each ray against the scene-only mask and sums a weight per entity for hits strictly
	/// between minDist and maxDist. The weight is 1/sqrt(distance) when useDistSqrWeight is set (4
	/// units gives 0.5) and 1 otherwise. Because of the strict bound, a zero distance never reaches
	/// the division. Hits on non-Obj colliders or on objects without an entity id set
	/// didHitSomeObjects but add no weight.
	/// </summary>
	Dictionary<ralveto.Project.Props5.EntityID, double> RaycastAndFillScene2WeightDict(List<Ray> rays, bool useDistSqrWeight, float minDist = 0, float maxDist = float.MaxValue)
	{
		var scene2weight = new Dictionary<ralveto.Project.Props5.EntityID, double>();
		foreach (var ray in rays)
		{
			if (SceneBuilder.Instance != null)
			{
				SceneBuilder.RaycastHitObj hit;
				int mask = Clicks3DHelperShared.maskOnlyScene;
				bool success = SceneBuilder.Instance.Raycast(ray, out hit, maxDist, mask, ignoreFire: false);
				if (success)
				{
					var distance = (hit.point - ray.origin).magnitude;
					bool inRange = minDist < distance && distance < maxDist;
					if (inRange == true)
					{
						didHitSomeObjects = true;
						SceneBuilder.Obj go = hit.obj as SceneBuilder.Obj;
						if (go != null)
						{
							var id = SceneBuilder.Instance.TreeModel.InstanceCadPartEntityIDbyObj(go);
							if (id.IsEmpty == false)
							{
								double weight;
								if (useDistSqrWeight)
								{
									weight = 1f / Mathf.Sqrt(distance); // the closest scenes have bigger weight in general
								}
								else
								{
									weight = 1.0;
								}
								if (scene2weight.ContainsKey(id))
								{
									scene2weight[id] += weight;
								}
								else
								{
									scene2weight.Add(id, weight);
								}
							}
							else
							{
								DebugLog1(() => "id NOT_VALID_BIND");
							}
						}
						else if (logging)
						{
							if (hit.obj != null)
							{
								if (hit.obj is GameObject)
								{
									// gameobject colliders are not handled
									GameObject gameObject = hit.obj as GameObject;
									DebugLog1(() => "gameob collider " + gameObject.name);
								}
								else
								{
									DebugLog1(() => "not object collider " + hit.obj.GetType());
								}
							}
							else
							{
								DebugLog1(() => "hit null object");
							}
						}
					}
					else
					{
						DebugLog1(() => "not in range");
					}
				}
				else
				{
					DebugLog1(() => "no hit");
				}
			}
			else
			{
				DebugLog(() => "no scene");
			}
		}

		return scene2weight;
	}

	/// <summary>
	/// Divides each weight by the largest, so the leader becomes 1; an empty map, or one with no
	/// positive weight, is left unchanged.
	/// </summary>
	void Normalizeweights(Dictionary<ralveto.Project.Props5.EntityID, double> scene2weight)
	{
		ralveto.Project.Props5.EntityID maxScene = ralveto.Project.Props5.EntityID.Empty;
		double maxWeight = 0;
		foreach (var sceneData in scene2weight)
		{
			if (sceneData.Value > maxWeight)
			{
				maxWeight = sceneData.Value;
				maxScene = sceneData.Key;
			}
		}

		if (maxScene.IsEmpty == false)
		{
			// Keys are copied so the loop can assign through the indexer without enumerating the
			// dictionary it changes.
			var ids = scene2weight.Keys.ToList();
			foreach (var id in ids)
			{
				scene2weight[id] = scene2weight[id] / maxWeight;
			}
		}
	}

	void AddWeights(Dictionary<ralveto.Project.Props5.EntityID, double> scene2weight, Dictionary<ralveto.Project.Props5.EntityID, double> newWeights, float multiplier)
	{
		foreach (var pair in newWeights)
		{
			var id = pair.Key;
			if (scene2weight.ContainsKey(id))
			{
				scene2weight[id] += newWeights[id] * multiplier;

			}
			else
			{
				scene2weight[id] = newWeights[id] * multiplier;
			}
		}
	}

	void LogWeights(Dictionary<ralveto.Project.Props5.EntityID, double> scene2weight)
	{
		if (logging == false) return;
		foreach (var sceneData in scene2weight)
		{
			var name = TryGetName(sceneData.Key);
			DebugLog(() => string.Format("scene weight {0} is {1:###.00}", name, sceneData.Value));
		}
	}

	/// <summary>
	/// Falls back to the id's own string when SceneBuilder.Instance is missing or no name is
	/// returned.
	/// </summary>
	string TryGetName(ralveto.Project.Props5.EntityID id)
	{
		var name = SceneBuilder.Instance?.TreeModel.GetEvvirelName(id);
		if (name == null)
			name = id.ToString();

		return name;
	}

	public static List<Ray> RaysInCone(Vector3 position, Vector3 forward, int raysCount, float apexAngle, float phaseAngle = 0)
	{
		forward = forward.normalized;
		var rays = new List<Ray>();
		AddRaysInCone(rays, position, forward, raysCount, apexAngle, phaseAngle);
		return rays;
	}

	public static void AddRaysInCone(List<Ray> rays, Vector3 position, Vector3 forward, int raysCount, float apexAngle, float phaseAngle = 0)
	{
		foreach (var ray in EnumerateRaysInCone(position, forward, raysCount, apexAngle, phaseAngle))
		{
			rays.Add(ray);
		}
	}

	/// <summary>
	/// Tilts forward by half the apex angle about a perpendicular axis, then spins it around
	/// forward in steps of 360/raysCount, starting at phaseAngleDeg. Example: 4 rays with phase 45
	/// point at 45, 135, 225 and 315 degrees. An apex of 0 sends every ray along forward. The
	/// sequence is lazy.
	/// </summary>
	public static IEnumerable<Ray> EnumerateRaysInCone(Vector3 position, Vector3 forward, int raysCount, float apexAngleDeg, float phaseAngleDeg = 0)
	{
		forward = forward.normalized;
		var right = FindRight(forward);

		var rotationToForward = Quaternion.AngleAxis(apexAngleDeg / 2f, right);

		var originalDir = (rotationToForward * forward);
		for (int i = 0; i < raysCount; i++)
		{
			var rotationToCircle = Quaternion.AngleAxis(phaseAngleDeg + i * 360f / raysCount, forward);
			var direction = rotationToCircle * originalDir;
			var ray = new Ray(position, direction);
			yield return ray;
		}
	}

	/// <summary>
	/// Within about 8 degrees of vertical (|dot| &gt;= 0.99), the cross product with up nears zero
	/// length, so the x axis is used instead; forward = up gives (0, 0, 1).
	/// </summary>
	public static Vector3 FindRight(Vector3 forwardNormalized)
	{
		Vector3 right;
		float threshold = 0.99f;
		if (Mathf.Abs(Vector3.Dot(forwardNormalized, Vector3.up)) < threshold)
		{
			right = Vector3.Cross(Vector3.up, forwardNormalized).normalized;
		}
		else
		{
			right = Vector3.Cross(new Vector3(1f, 0, 0), forwardNormalized).normalized;
		}

		return right;
	}

	/// <summary>
	/// Messages are built only when logging is on; DebugLog writes warnings and DebugLog1 writes
	/// plain messages.
	/// </summary>
	void DebugLog1(System.Func<string> getter) { if (logging) Debug.Log(getter()); }
	void DebugLog(System.Func<string> getter) { if (logging) Debug.LogWarning(getter()); }
}
