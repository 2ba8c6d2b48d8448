/*
 * Imports an FBX file into a project scene and closes both whether or not the import succeeds.
 * Load_FBX parses the file, opens a Project, creates a scene part wrapped in an FBX_Scene, adds a
 * placeholder home viewpoint if the project has none, and counts the nodes for progress. It then
 * walks the node tree through the nested Export class and fits the placeholder camera to the
 * model's bounding box. The progress bar, scene and model are kept in static fields that Export
 * reads, so Load_FBX must set them before the traversal starts.
 */
using amazon.lib;
using FbxWrapper;
using PellaTia;
using Evvirel;
using System;
using System.Collections.Generic;
using System.IO;
using vim;
using vimexp;
using Scene = FbxWrapper.Scene;
using Vector3 = vim.Vector3;
using BoundingBoxXYZ = vim.BoundingBoxXYZ;


namespace ImportFBX
{
    static class vizFBX_Loader
    {
        /// <summary>
        /// Assigned at the start of each Load_FBX call; Export reads it for progress steps and
        /// cancellation.
        /// </summary>
        internal static ProgressBar pb = null;
        /// <summary>
        /// Opened once per load and closed in Load_FBX's finally block after the scene.
        /// </summary>
        private static Project m_vib_project = null;

        /// <summary>
        /// These static fields hold the state of the most recent Load_FBX call; a later call
        /// overwrites them.
        /// </summary>
        public static FBX_Scene m_scene = null;
        public static Scene m_model = null;
        public static string m_fbx_path;

        /// <summary>
        /// Holds the Id of the placeholder material added before traversal; it keeps its default
        /// value until the first load reaches that step.
        /// </summary>
        public static vimexp.Guid Fake_color = default;

        /// <summary>
        /// Returns Failed for a missing file, a parse failure or a project that cannot be opened,
        /// and a ResultInfo built from the exception if one is thrown; otherwise it returns Ok
        /// unless closing the scene or project fails.
        /// </summary>
        public static ResultInfo Load_FBX(ExportArgs exportArgs, string fbx_file_path, ProgressBar _pb)
        {
            pb = _pb;
            pb.Step(0.1f, "Parse the FBX file in progress...");

            if (!File.Exists(fbx_file_path))
            {
                return new ResultInfo(Result.Failed, "Scene file doesn't exist : " + fbx_file_path);
            }

            m_fbx_path = fbx_file_path;
            string displayName = Path.GetFileName(fbx_file_path);

            // Starts as Ok; every early return assigns result first, so the finally block sees the
            // failure and closes the scene with the failure flag set.
            ResultInfo result = new ResultInfo(Result.Ok);
            try
            {
                // The stopwatch is flagged through ExceptionWasThrown on errors and receives the
                // final result text through ExtInfo.
                using (var sw = new ralveto.Utils.LogStopwatch("Loading FBX", null, true, false, 10))
                {
                    Log.Write("model: '" + fbx_file_path + "'");
                    try
                    {
                        // A null scene is treated as a parse failure.
                        m_model = Scene.Import(fbx_file_path);

                        if (m_model == null)
                        {
                            return result = new ResultInfo(Result.Failed, "Error parsing FBX file");
                        }

                        Project.ExportContext exportContext = new Project.ExportContext
                        {
                            AuthoringToolName = "FBX 2018",
                            CadModelFilePath = fbx_file_path,
                            CadModelName = displayName,
                            ExportArgs = exportArgs,
                        };
                        // The factory lambda builds an EntityExport for each storage the project
                        // hands it.
                        m_vib_project = Project.OpenProject(exportContext, (storage) => EntityExport.Create(storage));
                        if (m_vib_project == null)
                        {
                            return result = new ResultInfo(Result.Failed, Resources.Import_CantOpenTheProject);
                        }


                        vim.Transform_d cadTransform = null;
                        // The id is hashed from the file name alone, so files with the same name
                        // in different folders get the same id.
                        string cadSceneId = vim.Hash.Long(displayName).ToString();
                        var attribExporter = EntityExport.CreateModelAttributesExporter(exportContext.CadModelFilePath, exportArgs.export_params);
                        var sceneData = m_vib_project.CreateScenePart(cadSceneId, exportContext.CadModelFilePath, null, cadTransform, displayName, null,
                            attribExporter);

                        // The unit info is read from the model here and used later for logging and
                        // for scaling the camera.
                        FbxUnitInfo unitInfo = new FbxUnitInfo(m_model);

                        m_scene = new FBX_Scene(sceneData, m_vib_project, exportArgs.export_params.render_appearance, unitInfo);

                        // The display name is set before DoneEntity completes the nodes entity.
                        sceneData.node.display_name = displayName;
                        m_vib_project.nodesEntities.DoneEntity();

                        VSHEETS sheets = new VSHEETS(m_vib_project);

                        bool hasViewpoints = false;

                        // Only when the project lacks a home viewpoint is a placeholder added: at
                        // the origin, looking along +Y, Z up, 45° field of view. hasViewpoints
                        // records that its camera may be refitted later.
                        if (!((ralveto.Project)m_vib_project).HasHomeViewpoint)
                        {
                            SViewPoint5Import home = new SViewPoint5Import
                            {
                                guid = "home view point",
                                name = "current view",
                                camera = new CameraTransform5
                                {
                                    position = new Vector3d
                                    {
                                        x = 0,
                                        y = 0,
                                        z = 0
                                    },
                                    forward = new Vector3
                                    {
                                        x = 0,
                                        y = 1,
                                        z = 0
                                    },
                                    up = new Vector3
                                    {
                                        x = 0,
                                        y = 0,
                                        z = 1
                                    },
                                    viewToWorldScale = 1,
                                    fov = 45,
                                    type = CameraTransform5.CameraType.Perspective
                                },
                                owningSourceId = m_scene.SceneName
                            };
                            home.SetBindingData(m_scene.BindData);
                            sheets.Viewpoints5.homeGuid = home.guid;
                            sheets.Add(home);
                            hasViewpoints = true;
                        }

                        // The sheets are attached whether or not a viewpoint was added.
                        m_vib_project.planesExp = sheets;

                        try
                        {

                            // The count includes the root node, while traversal starts at the
                            // root's children. For example, a root with two children that each
                            // have one child gives a count of 5.
                            pb.m_current_element = 0;
                            pb.m_elements_count = GetElementsCount(m_model.RootNode, 0);

                            // The placeholder material is added to the scene before any node is
                            // exported, and its Id is published in Fake_color.
                            FBX_Material fake = new FBX_Material();
                            m_scene.Add(fake);
                            Fake_color = fake.Id;

                            Export export = new Export(m_scene);

                            export.ExportModelItems(m_model.RootNode);

                            // Any exception from computing the box or fitting the camera is caught
                            // and ignored, so the import goes on with the placeholder camera.
                            try
                            {
                                using (new ralveto.Utils.LogStopwatch("ComputeBBox", null, true, true, 10))
                                {
                                    // ComputeBBox fills the model's Min and Max, which are read
                                    // just below.
                                    m_model.ComputeBBox();
                                }

                                var sceneBox = new BoundingBoxXYZ
                                {
                                    minPt = new Vector3d { x = m_model.Min.X, y = m_model.Min.Y, z = m_model.Min.Z },
                                    maxPt = new Vector3d { x = m_model.Max.X, y = m_model.Max.Y, z = m_model.Max.Z },
                                };
                                Log.Write($"sceneBox: {sceneBox} ({unitInfo.Units}) (from model)");

                                // Only when this call added the home viewpoint is the camera of
                                // viewpoints[0] replaced with one fitted to the box and scaled by
                                // the unit scale.
                                if (hasViewpoints)
                                {
                                    m_vib_project.planesExp.Viewpoints5.viewpoints[0].camera =
                                       vimexp.Utils.CameraTransformFromSceneBox(sceneBox, unitInfo.Scale);
                                }
                            }
                            catch (Exception) { }


                        }
                        catch (Exception ex)
                        {

                            // A traversal failure is flagged on the stopwatch and returned; the
                            // finally block still closes the scene with the failure flag set.
                            sw.ExceptionWasThrown = true;
                            Log.WriteError("On import FBX exception", ex);
                            return result = ResultInfo.FromException(ex, "FBX import");
                        }

                        if (m_scene.stats.meshes > 0)
                        {
                            result = ResultInfo.Ok;
                        }
                    }
                    catch (Exception e)
                    {
                        sw.ExceptionWasThrown = true;
                        Log.WriteError("LoadFBX", e);
                        return result = ResultInfo.FromException(e, "FBX import");
                    }
                    finally
                    {
                        // Close is told whether the import failed. A failure while closing
                        // replaces the result only if it is still Ok, so the first error is kept.
                        if (m_scene != null)
                        {
                            var closeResult = m_scene.Close(result.IsOk == false);
                            if (result.IsOk && closeResult.IsOk == false)
                                result = closeResult;
                        }

                        if (m_vib_project != null)
                        {
                            // The project is closed after the scene, and its failure is merged
                            // under the same first-error rule.
                            var closeResult2 = m_vib_project.Close(null);
                            if (result.IsOk && closeResult2.IsOk == false)
                                result = closeResult2;
                        }

                        sw.ExtInfo = result.ToString();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Catches exceptions from creating or disposing the stopwatch and from the closing
                // code in the finally block.
                return ResultInfo.FromException(ex, "Export 3D");
            }

            return result;
        }

        /// <summary>
        /// Counts the node itself, then adds each subtree's count through the running total. For
        /// example, a leaf passed count 2 returns 3.
        /// </summary>
        private static int GetElementsCount(FbxWrapper.SceneNode node, int count)
        {
            count++;
            foreach (SceneNode child in node.ChildNodes)
            {
                count = GetElementsCount(child, count);
            }

            return count;
        }

        /// <summary>
        /// Gives the generic traverser the FBX child list, so the whole tree below the source nodes
        /// can be walked.
        /// </summary>
        public sealed class ModelItemTreeTraverser : TreeTraverser<FbxWrapper.SceneNode>
        {

            public ModelItemTreeTraverser(IEnumerable<FbxWrapper.SceneNode> source)
                : base(source)
            {
            }

            protected override IEnumerable<FbxWrapper.SceneNode> GetChildren(FbxWrapper.SceneNode item)
            {
                return item.ChildNodes;
            }
        }

        /// <summary>
        /// Binds the traversal's enter and leave callbacks to the scene part being filled.
        /// </summary>
        private class Export
        {
            internal Export(FBX_Scene scene)
            {
                CurrentScenePart = scene;
            }

            internal void ExportModelItems(FbxWrapper.SceneNode node)
            {
                // Starts from the node's children, so the passed node itself is never exported.
                // Each visited node gets ProcessModelItem on enter and DoneWithModelItem on leave.
                ModelItemTreeTraverser mTraverser = new ModelItemTreeTraverser(node.ChildNodes);
                mTraverser.OnNodeEnter += ProcessModelItem;
                mTraverser.OnNodeLeave += DoneWithModelItem;
                // The traverser is given IsUserCancelled to check the shared progress bar's cancel
                // flag.
                mTraverser.Traverse(IsUserCancelled);
            }

            private FBX_Scene CurrentScenePart
            {
                get;
                set;
            }

            private bool IsUserCancelled()
            {
                return pb.isCanceled;
            }

            /// <summary>
            /// Advances the shared counter before reporting. For example, the third element of five
            /// reports 3/5 = 0.6, and the float cast avoids integer division to 0.
            /// </summary>
            private bool ProcessModelItem(FbxWrapper.SceneNode modelItem)
            {
                pb.m_current_element++;
                pb.Step((float)pb.m_current_element / pb.m_elements_count, "Processing elements...");

                return ExportModelItem(modelItem);
            }

            /// <summary>
            /// A false result from ExportNode counts as a new node and a true result as a repeated
            /// instance; in both cases it returns true.
            /// </summary>
            private bool ExportModelItem(FbxWrapper.SceneNode modelItem)
            {
                if (CurrentScenePart.ExportNode(modelItem) == false)
                {
                    CurrentScenePart.stats.nodes++;
                }
                else
                {
                    CurrentScenePart.stats.instance_repeat++;
                }

                return true;
            }

            /// <summary>
            /// Finishes the scene entity for the node being left, pairing with ProcessModelItem.
            /// </summary>
            private void DoneWithModelItem()
            {
                CurrentScenePart.DoneEntity();
            }
        }
    }
}
