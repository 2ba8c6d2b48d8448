/*
 * Runs one export session. Init opens the project with a context built from static bridge fields,
 * creates the root scene part and saves positionings. Scene parts are then nested through
 * PushScene and PopScene. Close finishes the current part, commits the project and reports a
 * single ResultInfo to the progress bar. The export arguments, progress bar, scene-part stack,
 * current scene part and grid collection are static, so every Export instance shares them, as do
 * helper classes that read Export.CurrentScenePart directly. ExportGrids turns JSON grid points
 * into grid definitions kept in m_grids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using amazon.lib;
using LitJson;
using DorviLin;
using vimexp;

namespace Evvirel
{
	/// <summary>
	/// Carries the model file path into attribute export.
	/// </summary>
	public class Arch_Project
	{
		public string path;
	}

	internal class Export
	{
		private static vim.ExportArgs exportArgs;
		public VSHEETS vsheets;
		public static ProgressBar exportProgress;
		/// <summary>
		/// Holds the part that was current before each PushScene; PopScene returns them in reverse
		/// order.
		/// </summary>
		private static Stack<Scene> m_scenePartsStack = new Stack<Scene>();
		public static vim.GridDefCollection m_grids = null;

		/// <summary>
		/// Set by Init; PopScene and Close use it without a null check, so Init must have succeeded
		/// first.
		/// </summary>
		public vimexp.Project project { get; private set; }
		public ArchiCADEntityExport nodesEntities { get; private set; }
		public static Scene CurrentScenePart { get; set; }

		public Export(vim.ExportArgs axport_args, ProgressBar _exportProgress)
		{
			exportArgs = axport_args;
			exportProgress = _exportProgress;
		}

		/// <summary>
		/// docId is not used here. The previous part, which may be null, is saved so that PopScene
		/// can hand it back.
		/// </summary>
		public void PushScene(Scene scene, string docId)
		{
			m_scenePartsStack.Push(CurrentScenePart);
			CurrentScenePart = scene;
		}

		/// <summary>
		/// Finishes and closes the current part without cancel, tells the entity exporter the
		/// current entity is done, and returns the saved previous part, or null if the stack is
		/// empty. It does not set CurrentScenePart itself, so the caller must store the returned
		/// part, as PointCloudExporter does.
		/// </summary>
		public Scene PopScene()
		{
			if (CurrentScenePart != null)
			{
				CurrentScenePart.Done();
				CurrentScenePart.Close(false);
			}
			project.nodesEntities.DoneEntity();
			if (m_scenePartsStack.Count != 0)
			{
				return m_scenePartsStack.Pop();
			}
			return null;
		}

		public void Init()
		{
			try
			{
				vimexp.Project.ExportContext context = new vimexp.Project.ExportContext
				{
					AuthoringToolName = BridgeVIM5.version_archiCAD,
					CadModelFilePath = BridgeVIM5.m_scene_name,
					CadModelName = Path.GetFileNameWithoutExtension(BridgeVIM5.m_scene_name),
					ExportArgs = exportArgs
				};
				Arch_Project archProject = new Arch_Project { path = BridgeVIM5.m_scene_name };
				ILinkMergerFactory linkMergerFactory = null;
				// The callback gets the project's EntityStorage and keeps the exporter it creates
				// in nodesEntities, which the attribute exporter below and PopScene rely on.
				project = vimexp.Project.OpenProject(context, (EntityStorage storage) => nodesEntities = ArchiCADEntityExport.Create(storage), linkMergerFactory);

				// The scene id is a hash of the model name, so the same file name gives the same
				// id.
				string sceneId = vim.Hash.Long(context.CadModelName, 0).ToString();
				vim.CadModelMergeData modelMergeData = null;
				// On a first Init, CurrentScenePart is null, so the root part gets a null parent
				// node.
				CurrentScenePart = new Scene(project.CreateScenePart(sceneId, context.CadModelFilePath, CurrentScenePart?.Node, vim.Transform_d.CreateIdentity(),
					Path.GetFileName(BridgeVIM5.m_scene_name), modelMergeData,
					new DefaultModelAttributesExporter((nodeId) => nodesEntities.ExportEntityAttributes(nodeId, archProject, null))));

				project.nodesEntities.SavePositioningsToDb(Utilites.GetAvailablePositionings());
				project.nodesEntities.DoneEntity();
			}
			catch (Exception ex)
			{
				// Failures are only logged, which can leave project or CurrentScenePart null;
				// Close then returns Skipped when no scene part exists.
				Log.WriteError("Exception occured during Init of the project", ex);
			}
		}

		public ResultInfo Close(bool cancel)
		{
			using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true, 10))
			{
				// The result starts as Skipped and becomes Fail once there is a part to close. It
				// becomes Ok only when the part closes successfully. A later project failure
				// replaces Ok, but it never replaces an earlier failure.
				ResultInfo result = new ResultInfo(Result.Skipped, null, null);
				try
				{
					if (CurrentScenePart == null)
					{
						return result;
					}
					result = new ResultInfo(Result.Fail, null, null);
					CurrentScenePart.Done();
					try
					{
						if (CurrentScenePart.Close(cancel).IsOk)
						{
							result = ResultInfo.Ok;
						}
					}
					catch (Exception ex)
					{
						result = new ResultInfo(Result.Exception, ex.Message, null);
						cancel = true;
					}
					// The progress handler is attached only for the project commit and removed
					// right after it.
					project.OnProgress += exportProgress.updateCommitSceneMsg;
					exportProgress.SetInfo(PellaTia.Resources.CommittingScenes, true);
					ResultInfo projectResult = project.Close(null);
					if (result.IsOk && !projectResult.IsOk)
					{
						result = projectResult;
					}
					project.OnProgress -= exportProgress.updateCommitSceneMsg;
				}
				catch (Exception ex)
				{
					SLog.Write("Exception occured during export closing: {0}", ex.ToString());
					if (result.IsOk)
					{
						result = new ResultInfo(Result.Exception, ex.Message, null);
					}
				}
				// Reached on every path except the early Skipped return, which ends the progress
				// bar nowhere.
				if (exportProgress != null)
				{
					exportProgress.End(result, null);
				}
				return result;
			}
		}

		/// <summary>
		/// Each JSON entry is one end point of a grid line, keyed by mark plus floor index. The
		/// first entry for a key sets pos1 and any later one sets pos2. Example: mark "A" on floor
		/// 2 gives key "A2", and a third "A2" entry overwrites pos2. Only keys that received at
		/// least two points become GridDef entries.
		/// </summary>
		public void ExportGrids(string jstring)
		{
			Dictionary<string, VGrid> gridsByKey = new Dictionary<string, VGrid>();
			foreach (JsonData gridJson in (IEnumerable)JsonMapper.ToObject(jstring)["grids"])
			{
				string mark = gridJson["mark"].GetString();
				string key = mark + gridJson["floorInd"].GetInt().ToString();
				VGrid grid;
				if (gridsByKey.TryGetValue(key, out grid))
				{
					grid.pos2 = new vim.Vector3d { x = gridJson["X"].GetDouble(), y = gridJson["Y"].GetDouble(), z = gridJson["Z"].GetDouble() };
					grid.isTwoPoints = true;
					gridsByKey[key] = grid;
				}
				else
				{
					VGrid newGrid = new VGrid();
					newGrid.name = mark;
					newGrid.floorInd = gridJson["floorInd"].GetInt();
					newGrid.isTwoPoints = false;
					newGrid.pos1 = new vim.Vector3d { x = gridJson["X"].GetDouble(), y = gridJson["Y"].GetDouble(), z = gridJson["Z"].GetDouble() };
					gridsByKey.Add(mark + newGrid.floorInd.ToString(), newGrid);
				}
			}

			// m_grids is replaced only when the JSON held grid points; otherwise it keeps its
			// earlier value.
			if (gridsByKey.Count > 0)
			{
				m_grids = new vim.GridDefCollection();
				m_grids.grids = new List<vim.GridDef>();
				foreach (KeyValuePair<string, VGrid> entry in gridsByKey)
				{
					if (entry.Value.isTwoPoints)
					{
						VGrid grid = entry.Value;
						// Points are remapped from (x, y, z) to (-x, z, -y) and narrowed to float;
						// for example (1, 2, 3) becomes (-1, 3, -2).
						vim.GridDef gridDef = new vim.GridDef
						{
							name = grid.name,
							start = new vim.Vector3(-(float)grid.pos1.x, (float)grid.pos1.z, -(float)grid.pos1.y),
							end = new vim.Vector3(-(float)grid.pos2.x, (float)grid.pos2.z, -(float)grid.pos2.y)
						};
						m_grids.Add(gridDef);
					}
				}
			}
		}
	}

	public class ArchMarker
	{
		public string thumb;
		public string screen;
		public vim.Vector3d CamPos;
		public vim.Vector3d CamDir;
		public List<vim.Vector4> sections;
		public List<string> selections;
		public vim.Vector3d BoundingBox_Max;
		public vim.Vector3d BoundingBox_Min;
		public string sheet_name;
		public string sheet_guid;
		public string sheet_number;
	}

	internal class Logging
	{
		public static void InitializeTraceListener()
		{
			SLogTraceListener listener = new SLogTraceListener();
			ralveto.Utils.LogHelper.InitializeLog("archicad", null, listener, null, null, "{0}_{1}.log");
		}
	}
}
