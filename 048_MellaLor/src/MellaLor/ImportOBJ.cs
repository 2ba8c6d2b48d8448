/*
 * Imports one model file into a project. It opens the project for the file and adds a scene part
 * named after the file. A Scene bound to that part then goes to the reader chosen by the file's
 * extension: OBJ files are parsed by the scene itself, and recognised point-cloud types go to
 * their loaders. After a successful read, a home viewpoint is added if the project lacks one. The
 * scene and then the project are closed, and a close failure is reported only when the read itself
 * succeeded.
 */
using amazon.lib;
using System;
using System.IO;
using ralveto;
using static ralveto.Utils;
using vim;
using vimexp;

namespace MellaLor
{
  
    class ImportOBJ
    {
        /// <summary>
        /// Entry point for one import. The extension selects the reader: ".obj" (in any
        /// case) goes to the OBJ parser, and every other extension is routed to the
        /// point-cloud readers.
        /// </summary>
        public static ResultInfo LoadOBJ(ExportArgs exportArgs, string obj_file_path, Evvirel.ProgressBar pb)
        {
            GlobalConfig.ResetLogFlags();
            // A missing file returns UnexpectedError before any project is opened, so nothing is
            // created on disk for it.
            if (!File.Exists(obj_file_path)) return new ResultInfo(Result.UnexpectedError, "Failed to load scene. File doesn't exist: '" + obj_file_path + "'") { info = "" };

            string cad_name = Path.GetFileName(obj_file_path);

            var exp = new vimexp.Project.ExportContext
            {
                AuthoringToolName = "",
                CadModelFilePath = obj_file_path,
                CadModelName = cad_name,
                ExportArgs = exportArgs
            };
            
            ResultInfo ret = new ResultInfo(Result.NoData);
            
            // The using block disposes the project on every exit, including the early return below
            // and any exception thrown by a reader.
            using (var doc = vimexp.Project.OpenProject(exp, EntityExport.Create, null))
            {
                if (doc == null) return new ResultInfo(Result.UnexpectedError, PellaTia.Resources.Import_CantOpenTheProject);
               
                Transform_d math_transform = null;
                
                // The part id is a hash of the file name alone, so it depends on the name and not
                // on the folder the file sits in.
                string rvt_vimedId = Hash.Long(cad_name).ToString();
                VimedTreeNode.IfcGuidAttribs ifc = VimedTreeNode.IfcGuidAttribs.Default;
                
                var mae = EntityExport.CreateModelAttributesExporter(exp.CadModelFilePath, exportArgs.export_params);

                var ret_rvt_node_desc = doc.CreateScenePart(rvt_vimedId, exp.CadModelFilePath,
                    null,
                    math_transform,
                    cad_name, null, mae, false, null, null, 
                    ifc);
                
                var objUnitInfo = new ObjUnitInfo((Units)exportArgs.export_params.units);
                var scene = new Scene(obj_file_path, ret_rvt_node_desc, objUnitInfo);

                ret_rvt_node_desc.node.display_name = cad_name;
                doc.nodesEntities.DoneEntity();
                var extension = Path.GetExtension(obj_file_path);
                if (string.Equals(extension, ".obj", StringComparison.OrdinalIgnoreCase))
                {
                    ret = scene.Parse(pb, exportArgs.export_params.render_appearance);
                }
                else
                {
                    // GetType maps the extension to 0, 1 or 2 for the three point-cloud loaders;
                    // any other number ends in UnexpectedError naming the extension.
                    int TypeNumber = ralveto.Utils.PointCloud.GetType(extension);
                    if (TypeNumber == 0) {
                        ret = ImportRCP.Load(obj_file_path, scene, pb);
                        // A preview is extracted only for a successful .rcp load into a project
                        // that has no thumbnail yet.
                        if (ret.IsOk && obj_file_path.EndsWith(".rcp", StringComparison.OrdinalIgnoreCase) && doc.Prj4_GetTrumb() == null)
                        {
                            ImportRCP.ExtractPreview(doc, obj_file_path, doc.CurrentBranchFolderPath(null));
                        }
                    } else if (TypeNumber == 1) {
                        ret = ImportFaro.loadFaroProj(obj_file_path, scene, pb);
                    } else if (TypeNumber == 2) {
                        ret = ImportLAS.Load(obj_file_path, scene, pb);
                    } else 
                    {
                        ret = new ResultInfo(Result.UnexpectedError, "Unknow file type : " + extension);
                    }
                }
                if (ret.IsOk && !doc.HasHomeViewpoint)
                {
                    ViewPoint.CreateViewPoint(doc, scene, cad_name, ret_rvt_node_desc.node.unique_id, objUnitInfo.Scale);
                }

                scene.DoneEntity(-1);
                // The scene is closed with a failure flag equal to !ret.IsOk before the project
                // itself is closed.
                scene.Close(!ret.IsOk);

                var ret_close = doc.Close(pb.ProgressAsync);

                // A close error replaces only a successful result; an earlier read failure is
                // returned unchanged.
                if (ret.IsOk && (!ret_close.IsOk))
                {
                    ret = ret_close;
                }
                
                return ret;
            }
        }
    }
}
