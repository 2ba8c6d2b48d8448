// Written for 040 (declared nowhere in the tree): the scene processor's master. The share GUI (042) and the
// scheduler (020 Step45_DoImportStep) launch it as the "editor" and send it the "rpcImport" task with the
// ExportArgs of the export just written into the project's import branch; "-project <path> [task]" runs the
// same import locally for the document (cad) numbered task.
using System;
using System.Windows;
using amazon.lib;
using DorviLin;
using ralveto;
using vim;

namespace AlvaTec
{
    public class AppSPMaster : AppMasterClient
    {
        readonly string[] args;

        /// <summary>Set once the share GUI has handed this processor an import; App exits if it stays false.</summary>
        public bool Active { get; private set; }

        public AppSPMaster(string[] args) : base(new AppConfig("SceneProcessor") { type = AppType.Editor, major_version = 1, minor_version = 0 })
        {
            this.args = args ?? new string[0];
        }

        /// <summary>
        /// Opens the project named by the args (a folder name or a project path), selects the export's revision
        /// when given, loads the document's imported scene hierarchy and makes the viewer's scene of each of its
        /// parts (SceneProcessor). The answer carries res/error_message as the callers read them (RES_OK, or the
        /// Result code of the failure).
        /// </summary>
        public ExportArgs Import(ExportArgs exportArgs)
        {
            Active = true;
            var answer = exportArgs ?? new ExportArgs();
            if (string.IsNullOrEmpty(answer.project_folder_name))
                return Fail(answer, Result.ProjectNotFound, "no project");
            var path = System.IO.Path.IsPathRooted(answer.project_folder_name)
                ? answer.project_folder_name : ProjectReference.MakeFilePath(answer.project_folder_name);
            if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path) && !System.IO.Directory.Exists(System.IO.Path.ChangeExtension(path, null)))
                return Fail(answer, Result.ProjectNotFound, $"project '{answer.project_folder_name}' not found");
            try
            {
                using (var project = SceneProcessor.Open(path))
                {
                    if (answer.project_revision_id > 0)
                        project.SelectRevisonById(answer.project_revision_id, false);
                    var cad = project.Prj5_GetCad(answer.document_cad_id);
                    if (cad == null)
                        return Fail(answer, Result.ItemNotFound, $"document {answer.document_cad_id} not found");
                    cad.LoadSceneHierarchyImportOnly();
                    var processed = project.Process(cad, out var objects);
                    if (!processed.IsOk)
                        return Fail(answer, processed.res, processed.ToString());
                    Log.Write($"SceneProcessor: imported document {cad.id} of '{answer.project_folder_name}': {objects} objects");
                }
            }
            catch (OutOfMemoryException e)
            {
                return Fail(answer, Result.OutOfMemory, e.Message);
            }
            catch (Exception e)
            {
                Log.WriteException("SceneProcessor.Import", e);
                return Fail(answer, Result.Exception, e.Message);
            }
            answer.res = ExportArgs.RES_OK;
            answer.error_message = null;
            return answer;
        }

        static ExportArgs Fail(ExportArgs a, Result res, string message)
        {
            a.res = (int)res;
            a.error_message = message;
            return a;
        }

        /// <summary>The "rpcImport" task: ExportArgs in, the same ExportArgs with the import's result out.</summary>
        public void rpcImport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                var res = Import(data == null ? null : ExportArgs.Deserialize(data));
                answer(ExportArgs.SerializeToBytes(res));
            }));
        }

        /// <summary>Debug run: imports document task of the local project at path (App's "-project path [task]").</summary>
        public ResultInfo dbgImport(string path, int task)
        {
            var res = Import(new ExportArgs { project_folder_name = path, document_cad_id = task });
            Log.Write($"dbgImport '{path}' {task}: {(Result)res.res} {res.error_message}");
            return res.res == ExportArgs.RES_OK ? ResultInfo.Ok : new ResultInfo((Result)res.res, res.error_message);
        }
    }
}
