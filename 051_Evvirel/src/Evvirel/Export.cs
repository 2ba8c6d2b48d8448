/*
 * Exports the active Rhino document into a vimexp project kept in static fields, so DoExport and a
 * later Close share the same project, scene part and progress bar. DoExport builds an Export whose
 * constructor stores the arguments, and Init opens the project and creates a scene part for the
 * document. When a 3D model is requested, view sheets and document geometry are exported before
 * the preview is created. Close finishes and closes the scene, commits the project while reporting
 * progress, and clears the scene, so DoExport must run first.
 */
namespace Evvirel
{
    using amazon.lib;
    using Rhino.DocObjects;
    using System;
    using System.Collections.Generic;
    using vimexp;
    using Path = System.IO.Path;
    using PellaTia;

    class Export
    {
        private static ProgressBar pb;
        private RhinoEntityExport nodesEntities;
        private static vim.ExportArgs exportArgs;
        public static vimexp.Project project;

        private static RhinoScene CurrentScenePart { get; set; }
        public static RhinoScene GetScene() => CurrentScenePart;
        #region create

        private void Init()
        {
            // A document without a path exports with an empty file path, and one without a name is
            // called "Unnamed".
            string filePath = Rhino.RhinoDoc.ActiveDoc.Path == null ? ""
                                              : Rhino.RhinoDoc.ActiveDoc.Path;

            string fileNameNoPath = System.IO.Path.GetFileNameWithoutExtension(Rhino.RhinoDoc.ActiveDoc.Name == null ? "Unnamed" : Rhino.RhinoDoc.ActiveDoc.Name);

            project = vimexp.Project.OpenProject(new vimexp.Project.ExportContext
            {
                AuthoringToolName = String.Format("Rhino v.{0}", Rhino.RhinoApp.SdkVersion),
                CadModelFilePath = filePath,
                CadModelName = fileNameNoPath,
                ExportArgs = exportArgs
            }, storage =>
            {
                // The storage callback also keeps the entity exporter in nodesEntities, which the
                // attribute callback below relies on.
                return nodesEntities = RhinoEntityExport.Create(storage);
            }, null);

            // The scene id is the document's runtime serial number plus a hash of its file name,
            // written as a string.
            var nSceneId = (Rhino.RhinoDoc.ActiveDoc.RuntimeSerialNumber + vim.Hash.Int(fileNameNoPath, 0)).ToString();
            // Close resets the scene, so a later export does not nest under the node of an
            // already closed project.
            CurrentScenePart = new RhinoScene(project.CreateScenePart(nSceneId, filePath, CurrentScenePart?.Node, vim.Transform_d.CreateIdentity(),
                    fileNameNoPath, null, new vimexp.DefaultModelAttributesExporter(nodeId =>
                    {
                        // Attributes are read from whichever document is active when the exporter
                        // asks for a node.
                        nodesEntities.ExportEntityAttributes(nodeId, Rhino.RhinoDoc.ActiveDoc);
                    }), false));
            project.nodesEntities.DoneEntity();
        }

        /// <summary>
        /// The arguments go into a static field, so each new Export replaces them for all static
        /// members.
        /// </summary>
        private Export(vim.ExportArgs axport_args) => exportArgs = axport_args;

        public static void DoExport(vim.ExportArgs exportArgs, ProgressBar _pb)
        {
            // Stored statically because Close later subscribes this same progress bar.
            pb = _pb;

            Export export = new Export(exportArgs);
            export.Init();

            if (exportArgs.export_params.model3d)
            {
                VSHEETS m3eVsheets = new VSHEETS(project);
                // ViewPoints.Export returns the sheet collection, which is then attached to the
                // project.
                m3eVsheets = ViewPoints.Export(m3eVsheets, pb, exportArgs.export_params.view, CurrentScenePart.UnitInfo.Scale);

                project.planesExp = m3eVsheets;
                CurrentScenePart.ExportDocument(exportArgs, pb);
            }
            // The preview is created whether or not model3d was requested.
            Preview.Create();
        }

        #region close

        public static ResultInfo Close(bool isCancel)
        {
            using (new ralveto.Utils.LogStopwatch(isCancel ? "Project.Cleanup" : "Project.Close"))
            {
                // Without a scene nothing is closed and Result.Not is returned.
                ResultInfo projectCloseResult = new ResultInfo(Result.Not);
                var scene = GetScene();
                if (scene == null)
                {
                    return projectCloseResult;
                }

                projectCloseResult = new ResultInfo(Result.Success);
                scene.Done();
                try
                {
                    // Success is upgraded to Ok only when the scene closes cleanly; an exception
                    // replaces it with ExceptionCloseScene and the project is still closed.
                    if (scene.Close(isCancel).IsOk)
                    {
                        projectCloseResult = ResultInfo.Ok;
                    }
                }
                catch (Exception ex)
                {
                    projectCloseResult = new ResultInfo(Result.ExceptionCloseScene, ex.Message);
                    isCancel = true;
                }

                project.OnProgress += pb.updateCommitSceneMsg;
                pb.SetInfo(Resources.CommittingScenes, true);
                var close_result = project.Close();
                // A project close failure is reported only when the scene step succeeded. Example:
                // scene Ok and project failing gives the project's result, while a scene exception
                // keeps the scene's error.
                if (projectCloseResult.IsOk && !close_result.IsOk)
                {
                    projectCloseResult = close_result;
                }

                // The handler is removed after the commit, so repeated closes do not stack
                // subscriptions on the same progress bar.
                project.OnProgress -= pb.updateCommitSceneMsg;
                CurrentScenePart = null;

                return projectCloseResult;
            }
        }

        /// <summary>
        /// Returns count plus this object and, recursively, all objects inside instance
        /// definitions. Each visited object is also added to sorted_objects under its own layer
        /// index. Example: starting at 0, a block instance whose definition holds two plain objects
        /// returns 3 and files all three objects.
        /// </summary>
        public static int GetCountOfObjects(int count, RhinoObject robj,
            Dictionary<int, List<RhinoObject>> sorted_objects)
        {
            count++;
            List<RhinoObject> rhObjects = null;
            if (sorted_objects.TryGetValue(robj.Attributes.LayerIndex, out rhObjects))
            {
                rhObjects.Add(robj);
            }
            else
            {
                sorted_objects.Add(robj.Attributes.LayerIndex, new List<RhinoObject> { robj });
            }

            if (robj is Rhino.DocObjects.InstanceObject)
            {
                foreach (RhinoObject f in (robj as InstanceObject).InstanceDefinition.GetObjects())
                {
                    count = GetCountOfObjects(count, f, sorted_objects);
                }
            }
            return count;
        }
        #endregion
        public static bool b_useRenderAppearence = true;

    }
    #endregion
}
