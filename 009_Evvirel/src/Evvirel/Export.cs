/*
 * Bridges a Vectorworks export session and issue tracking to the vim export and switchback
 * libraries. Export keeps its settings in static fields: callers set m_scene_name and m_file_path,
 * construct it with export args and a progress bar, call Init to open a project and create a scene
 * part, then call Close to finish and commit it. IssueTracker turns a JSON view description from
 * the CAD side into a new-issue request carrying camera, section box, selection or sheet data. It
 * also serializes incoming switchback requests to JSON for the callbacks on VWBridge5. The
 * remaining small classes only hold data.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Collections.Generic;
using System.IO;
using vim;
using vimexp;
using PermanentInstanceCadPartId = ralveto.Project.PermanentInstanceCadPartId;

namespace Evvirel
{
	/// <summary>
	/// Carries the model file path into the per-node attribute export that Init sets up.
	/// </summary>
	public class VW_Project
	{
		public string path;
	}

	class Export
	{
		/// <summary>
		/// These statics are shared by every Export instance. Init reads m_scene_name and
		/// m_file_path, so they must be set before it runs, and CreateVisualOperations also reads
		/// m_scene_name.
		/// </summary>
		public static string m_scene_name = string.Empty;
        public static string m_file_path = string.Empty;
        /// <summary>
        /// Static, so each constructor call replaces the args that every later Init uses.
        /// </summary>
        private static vim.ExportArgs exportArgs = null;
		public vimexp.Project project = null;
		public static string docId;
		private VWEntityExport nodesEntities;
		public static ProgressBar exportProgress = null;

        /// <summary>
        /// Static and kept after Close, so the next Init links its new scene part to this one's
        /// node.
        /// </summary>
        public static Scene CurrentScenePart { get; private set; }

        public Export(vim.ExportArgs axport_args, ProgressBar _exportProgress)
		{
			exportArgs = axport_args;
			exportProgress = _exportProgress;
		}

        /// <summary>
        /// Opens the project and creates the scene part, then writes positionings and finishes
        /// entity export. Any exception is logged and swallowed, so project and CurrentScenePart
        /// can stay unset or keep their earlier values afterwards.
        /// </summary>
        public void Init()
		{
            try
            {
                var context = new vimexp.Project.ExportContext()
                {
                    AuthoringToolName = "Vectorworks version",
                    CadModelFilePath = m_file_path,
                    CadModelName = m_scene_name,
                    ExportArgs = exportArgs
                };
                VW_Project ext = new VW_Project() { path = m_file_path };
                // The storage callback stores the entity exporter in nodesEntities, which the
                // attribute exporter below then calls once per node id.
                project = vimexp.Project.OpenProject(context, storage => nodesEntities = VWEntityExport.Create(storage), null);
                // The document id is a hash of the scene name with seed 0, so the same scene name
                // yields the same id on every export.
                docId = vim.Hash.Long(context.CadModelName, 0UL).ToString();
				// Captured before CurrentScenePart is replaced, and null on the first export.
				var previousScenePart = CurrentScenePart?.Node;
				CurrentScenePart = new Scene(project.CreateScenePart(docId, context.CadModelFilePath,
                     previousScenePart, Transform_d.CreateIdentity(), context.CadModelName,
                    null,/// not used (only used in editor)
                    new DefaultModelAttributesExporter(nodeId => nodesEntities.ExportEntityAttributes(nodeId, ext))));
                project.nodesEntities.SavePositioningsToDb(Utils.GetAvailablePositionings());
                project.nodesEntities.DoneEntity();
            }
			catch (Exception ex)
            {
                amazon.lib.Log.WriteError("Exception occured during Init of the project", ex);
            }
        }

        /// <summary>
        /// Finishes the scene part, then closes the project, reporting the first failure. A
        /// scene-part failure is kept even if the project closes fine, and the project result
        /// replaces only a still-successful one. For example, if the scene Close is OK but the
        /// project Close fails, the project's result is returned.
        /// </summary>
        public ResultInfo Close(bool cancel)
        {
            using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close"))
            {
                ResultInfo result = new ResultInfo(Result.Exception, null);
                try
                {
                    // Without a scene part, the Exception result is returned at once and the
                    // progress bar's End call below is not reached.
                    if (CurrentScenePart == null)
					{
                        return result;
					}
                    result = new ResultInfo(Result.Success, null);

                    // Done is called on the scene part before its Close.
                    CurrentScenePart.Done();

                    try
                    {
                        if (CurrentScenePart.Close(cancel).IsOk)
						{
                            result = ResultInfo.Ok;
						}
                        else
                        {
                            result = new ResultInfo(Result.Exception, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from the scene-part close is recorded in the result, but
                        // the project below is still closed.
                        result = new ResultInfo((Result)BaseResult.Exception, ex.Message);
                        cancel = true;
                    }

                    // The progress handler is attached only around project.Close, so that commit
                    // progress shows on the bar.
                    project.OnProgress += exportProgress.updateCommitSceneMsg;
                    exportProgress.SetInfo(PellaTia.Resources.CommittingScenes, true);
                    var prjResult = project.Close(null);
                    if (result.IsOk && !prjResult.IsOk)
                        result = prjResult;

                    project.OnProgress -= exportProgress.updateCommitSceneMsg;
                }
                catch (Exception ex)
                {
                    SLog.Write("Exception occured during export closing: {0}", ex.ToString());
                    result = new ResultInfo((Result)BaseResult.Exception, ex.Message);
                }
                // Reached on every path past the null-scene check, including the outer catch, so
                // the bar always ends with the final result.
                if (exportProgress != null)
                {
                    exportProgress.End(result);
                }
                return result;
            }
        }
    }

    class MarkerS
    {
        public List<vim.Plane> sections;
        public vim.SMarker.CameraTransform camera;
        public List<vim.SMarker.Selection> selection;
        public vim.SMarker.Sheet sheet;
    }

    class IssueTracker
    {
        /// <summary>
        /// Acts only when the master app is a CAD master that is not busy with a command. The issue
        /// is built and executed inside the switchback-link callback, so nothing happens until that
        /// link arrives. If the JSON cannot be read, OpMarkerNew returns false and no command is
        /// sent.
        /// </summary>
        public static void OnNewIssueFromCAD(string jstr)
        {
            try
            {
                AppMasterClient root = ServiceClient.Singleton.appMaster;
                var issue_appcad = root as AppCadMasterClient;   //if this is initiated from cad
                if (issue_appcad != null)
                {
                    if (issue_appcad.isCmdBusy) return;
                    issue_appcad.RequestGetSwitchbackLink((vim.SwitchbackLink switchbackLink) =>
                    {
                        vim.Switchback.ToIssue_Request request;
                        if (OpMarkerNew(switchbackLink, jstr, out request))
                        {
                            issue_appcad.CommandNewIssueExecuted(request);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                Log.Write($"Exception occurred OnNewIssueFromCAD: {e.ToString()}");
            }
        }

        // Given the json from cad characterizing the view, builds the request
        // describing a new issue for that view.
        public static bool OpMarkerNew(vim.SwitchbackLink switchbackLink, string jstr, out vim.Switchback.ToIssue_Request result)
        {
            SLog.Write("CreateNewIssueRequest");
            result = null;
            // Dividing by this converts millimeters to feet; for example, a value of 3048 becomes
            // 10.
            const double feet_to_millimeters = 304.8;
            // A missing key, a wrong JSON type or an out-of-range index throws and is caught
            // below, returning false. By then result may already hold a partly filled request, so
            // callers should use it only when true is returned.
            try
            {
                var json = System.Text.Json.JsonDocument.Parse(jstr);
                vim.SMarker.Snapshot snapshot = null;
                var preview_path = json.RootElement.GetProperty("PREVIEW").GetString();
                // The snapshot, holding both the original bytes and a resized copy, is attached
                // only if the preview file exists; otherwise Snapshot stays null.
                if (File.Exists(preview_path))
                {
                    byte[] buffer_small = Utils.ResizeImage(preview_path);
                    snapshot = new vim.SMarker.Snapshot()
                    {
                        filename = "snapshot.png",
                        buffer_original = File.ReadAllBytes(preview_path),
                        buffer_small = buffer_small,
                        sub_markups_type = 7,
                    };
                }

                // Built before the 3D or sheet branch, so both branches share the same Guid,
                // switchback link and snapshot.
                result = new vim.Switchback.ToIssue_Request {
                    CadHostAppId = 22,
                    Guid = System.Guid.NewGuid().ToString(),
                    Version = 1,
                    Snapshot = snapshot,
                    VisualOperations = null,
                    SwitchbackLink = switchbackLink,
                };

                if (json.RootElement.GetProperty("IS3D").GetBoolean())
                {
                    // CAD coordinates are remapped by negating X and Y and swapping Y with Z. For
                    // example, a CAD position of (304.8, 609.6, 914.4) mm becomes (-1, 3, -2)
                    // feet. Direction and up vectors get the same axis mapping but no unit
                    // scaling.
                    result.Camera = new vim.Switchback.CameraSwitchback
                    {
                        Type = vim.CameraTransform5.CameraType.Perspective,
                        Position = new vim.Vector3d
                        {
                            x = -json.RootElement.GetProperty("POS_X").GetDouble() / feet_to_millimeters,
                            y = json.RootElement.GetProperty("POS_Z").GetDouble() / feet_to_millimeters,
                            z = -json.RootElement.GetProperty("POS_Y").GetDouble() / feet_to_millimeters,
                        },
                        Forward = new vim.Vector3
                        {
                            x = -(float)json.RootElement.GetProperty("DIR_X").GetDouble(),
                            y = (float)json.RootElement.GetProperty("DIR_Z").GetDouble(),
                            z = -(float)json.RootElement.GetProperty("DIR_Y").GetDouble(),
                        },
                        Up = new vim.Vector3
                        {
                            x = -(float)json.RootElement.GetProperty("UP_X").GetDouble(),
                            y = (float)json.RootElement.GetProperty("UP_Z").GetDouble(),
                            z = -(float)json.RootElement.GetProperty("UP_Y").GetDouble(),
                        },
                        FieldOfView = (float)45,
                        ViewToWorldScale = 1.0f,
                    };
                    if (json.RootElement.GetProperty("HAS_CLIPPING").GetBoolean())
                    {
                        // A section box is built only when CLIP[0] is positive. CLIP[1], [3] and
                        // [2] give its position as x, y and z, so y comes from index 3. CLIP[7],
                        // [5] and [6] give width, height and depth, and every value is converted
                        // to feet.
                        if (json.RootElement.GetProperty("CLIP")[0].GetDouble() > 0)
                        {
                            result.SectionCuts = new List<vim.SPlane5>();
                            var posNew = new vim.Vector3d
                            {
                                x = json.RootElement.GetProperty("CLIP")[1].GetDouble() / feet_to_millimeters,
                                y = json.RootElement.GetProperty("CLIP")[3].GetDouble() / feet_to_millimeters,
                                z = json.RootElement.GetProperty("CLIP")[2].GetDouble() / feet_to_millimeters,
                            };
                            double width = json.RootElement.GetProperty("CLIP")[7].GetDouble() / feet_to_millimeters;
                            double height = json.RootElement.GetProperty("CLIP")[5].GetDouble() / feet_to_millimeters;
                            double depth = json.RootElement.GetProperty("CLIP")[6].GetDouble() / feet_to_millimeters;
                            // Each plane pairs a unit normal with a distance. The X and Z pairs
                            // are symmetric around posNew: posNew.x = 10 with height = 2 gives 12
                            // on the +X plane and -8 on the -X plane. Front and back instead
                            // differ by width.
                            var front = new vim.SPlane()
                            {
                                distBind = -posNew.y,
                                normalBind = new vim.Vector3(0, 1, 0)
                            };
                            var back = new vim.SPlane()
                            {
                                distBind = front.distBind + width,
                                normalBind = new vim.Vector3(0, -1, 0)
                            };
                            var rightside = new vim.SPlane()
                            {
                                distBind = posNew.x + height,
                                normalBind = new vim.Vector3(1, 0, 0)
                            };
                            var leftside = new vim.SPlane()
                            {
                                distBind = -(posNew.x - height),
                                normalBind = new vim.Vector3(-1, 0, 0)
                            };
                            var top = new vim.SPlane()
                            {
                                distBind = -(posNew.z - depth),
                                normalBind = new vim.Vector3(0, 0, -1)
                            };
                            var bottom = new vim.SPlane()
                            {
                                distBind = posNew.z + depth,
                                normalBind = new vim.Vector3(0, 0, 1)
                            };
                            // With zero or negative width no planes are added, so SectionCuts is
                            // left as an empty list rather than null.
                            if (width > 0)
                            {
                                result.SectionCuts.Add(new vim.SPlane5(front.normalBind, front.distBind));
                                result.SectionCuts.Add(new vim.SPlane5(back.normalBind, back.distBind));
                                result.SectionCuts.Add(new vim.SPlane5(rightside.normalBind, rightside.distBind));
                                result.SectionCuts.Add(new vim.SPlane5(leftside.normalBind, leftside.distBind));
                                result.SectionCuts.Add(new vim.SPlane5(top.normalBind, top.distBind));
                                result.SectionCuts.Add(new vim.SPlane5(bottom.normalBind, bottom.distBind));
                            }
                        }
                    }
                    // Selection operations are attached only to 3D views; sheet requests never get
                    // them.
                    result.VisualOperations = json.RootElement.GetProperty("HAS_SELECTION").GetBoolean() ? CreateVisualOperations(switchbackLink, json.RootElement.GetProperty("SELECTED")) : null;
                }
                else
                {
                    // 2D views carry a sheet instead of a camera, so Camera and SectionCuts stay
                    // unset.
                    vim.SMarker.Sheet sheet = new vim.SMarker.Sheet();
                    sheet.name = json.RootElement.GetProperty("SHEET_NAME").GetString();
                    sheet.number = json.RootElement.GetProperty("SHEET_NUMBER").GetString();
                    // The id is the hash of the GUID text, as VSHEETS.AddSheet gives the exported sheet.
                    sheet.id = json.RootElement.GetProperty("SHEET_GUID").GetString().GetHashCode();
                    sheet.guid = json.RootElement.GetProperty("SHEET_GUID").GetString();
                    sheet.viewScale = (float)json.RootElement.GetProperty("SHEET_ZOOM").GetDouble();

                    result.Sheet = sheet;
                }
            }
            catch (Exception e)
            {
                Log.Write($"Exception occurred OpMarkerNew: {e.ToString()}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Create operations if there are selections in order to send them to cad
        /// </summary>
        /// <param name="array_selected"></param>
        /// <returns></returns>
        private static List<vim.SearchProto.VisualOperation> CreateVisualOperations(vim.SwitchbackLink switchbackLink, System.Text.Json.JsonElement array_selected)
        {
            // Each array element must be a string entity address; otherwise GetString throws, and
            // OpMarkerNew returns false.
            var ls_array_selected = new List<string>();
            for (int i = 0; i < array_selected.GetArrayLength(); i++)
                ls_array_selected.Add(array_selected[i].GetString());
            LIILS.ISelectionStorageItemLIILSProviderFactory<LIILS.VECTORWORKS.SwitchbackLinkData, string> ilsFactory = new LIILS.VECTORWORKS.ProviderFactory();
            var storageItemsLIILS = new List<vim.SearchProto.SelectionStorageItemLIILS>();
            // Every address is resolved against the same switchback link and the current scene
            // name from Export.
            var switchbackLinkData = new LIILS.VECTORWORKS.SwitchbackLinkData(switchbackLink, Export.m_scene_name);
            foreach (var entityAddress in ls_array_selected)
            {
                storageItemsLIILS.Add(ilsFactory.From(switchbackLinkData, entityAddress).Get());
            }
            var liilsData = new vim.SearchProto.SelectionStorageItemsLIILS() { items = storageItemsLIILS };
            // The serialized bytes are stored with their seed-0 hash and the item count, so the
            // storage slot describes exactly the items it holds.
            byte[] data_selection = vim.SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(liilsData);
            // Returns a single operation with one selection condition that references all the
            // selected items.
            return new List<vim.SearchProto.VisualOperation>() {
                new vim.SearchProto.VisualOperation() {
                    selection = new vim.SearchProto.SmartSelectionCondition(){ items = new List<vim.SearchProto.Condition>() {
                        new vim.SearchProto.Condition() { selection_cond = new vim.SearchProto.SelectionCondition(){ operaion = 0, storage_slot = new vim.SearchProto.SelectionStorageSlot() {
                            storage_format = 2, count = storageItemsLIILS.Count, storage = data_selection, storage_hash = (long)vim.Hash.Long(data_selection, 0UL)
                        } } }
                    }}
                }
            };
		}

		/// <summary>
		/// Copies the three id fields of a LIIL into a permanent instance id.
		/// </summary>
		private static PermanentInstanceCadPartId CreatePermanentIdFromLIIL(vim.SearchProto.SelectionStorageItemLIIL liil)
		{
			return new PermanentInstanceCadPartId()
			{
				cad_id = liil.cad_id,
				instance_cad_part_id = liil.instance_cad_part_id,
				sceneBindUniqueId = liil.sceneBindUniqueId,
			};
		}

		public static void markerConvertToWorld(vim.SMarker marker, int iProjectPositioning)
		{
        }

		private static void markerConvertToLocal(vim.SMarker marker, int iProjectPositioning)
		{
        }

        /// <summary>
        /// Serializes the request with indentation and IncludeFields, so public fields are written
        /// as well as properties. It then logs the JSON and passes it to the marker-view callback
        /// with true as the second argument. If no callback is set, the method only logs and
        /// returns.
        /// </summary>
        public static void OpMarkerView(vim.Switchback.From3d_Request request)
        {
			if (VWBridge5.m_OnMarkerViewCallback == null)
			{
				Log.Write("OnMarkerViewCallback was not initialize");
				return;
			}
			var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true, IncludeFields = true };
			string jstr = System.Text.Json.JsonSerializer.Serialize(request, options);
			Log.Write(jstr);
			VWBridge5.m_OnMarkerViewCallback(jstr, true);
		}
		/// <summary>
		/// Uses the same serialization as OpMarkerView, but for 2D requests, and passes only the
		/// JSON to the 2D issue callback.
		/// </summary>
		public static void OnIssue2DShow(vim.Switchback.From2d_Request request)
        {
			if (VWBridge5.m_On2dIssueCallback == null)
			{
				Log.Write("OnMarkerViewCallback was not initialize");
				return;
			}
			var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true, IncludeFields = true };
			string jstr = System.Text.Json.JsonSerializer.Serialize(request, options);
			Log.Write(jstr);
			VWBridge5.m_On2dIssueCallback(jstr);
		}
    }

    /// <summary>
    /// The property names are the JSON keys exactly as written. Under System.Text.Json's default
    /// case-sensitive matching, renaming a property drops its value.
    /// </summary>
    class JGridsSerial
    {
        public JGridSerial[] GRIDS { get; set; }
    }
    class JGridSerial
    {
        public string LABEL { get; set; }
        public double P0X { get; set; }
        public double P0Y { get; set; }
        public double P1X { get; set; }
        public double P1Y { get; set; }
    }
    class JStorySerial
    {
        public string NAME { get; set; }
        public double ELEVATION { get; set; }
    }
    class JStories
    {
        public JStorySerial[] STORIES { get; set; }
    }

    public class JProperty
    {
        public string KEY { get; set; }
        public string VAL { get; set; }
    }
}
