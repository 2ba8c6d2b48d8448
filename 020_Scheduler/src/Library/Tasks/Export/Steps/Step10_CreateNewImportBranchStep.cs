/*
 * Prepares the import branch for a model export. It selects the viewer revision, replaces any
 * existing Import branch with a fresh revision branch and applies persistent export options to the
 * project. It returns move-import arguments that carry the new revision id and the model's local
 * import location.
 */
using amazon.lib;
using ralveto;
using ralveto.db;

namespace Scheduler.Library.Tasks.Export.Steps
{
	public static class Step10_CreateNewImportBranchStep
	{
		public static vim.MoveImportToViewerArgs Execute(RuntimeResources runtime, ralveto.DataModels.Model model)
		{
			var project = runtime.Project;
            // The viewer revision is selected before the branch is created, so the new Import
            // branch is made from that revision.
            project.Prj4_selectViewerRevision();

            var moveImportArgs = CreateNewImportBranch(project);
            if (moveImportArgs == null)
            {
	            throw new ralveto.TaskInternalException("Can't create Import branch");
            }

			var export_params = runtime.Settings.ExportParams;
			// Both levels are null-conditional, so a missing ExportParams or missing persistent
			// options simply skips this step.
			export_params?.persistent_options?.Apply(project);

			moveImportArgs.import_local = new vim.ImportLocalLocation()
			{
				cad_host_app_id   = (int)model.CadId,
				cad_id            = model.CadFullId,
				cad_file_path     = model.FilePath,
				model_name        = model.ModelName,
				commit            = true,
				export_params     = export_params?.Clone(),

			};
			return moveImportArgs;
		}

        static vim.MoveImportToViewerArgs CreateNewImportBranch(Project project)
        {
            // Existing Import branches are deleted before creating the new one, so the branch is
            // rebuilt on every run.
            project.DeleteBranches(ProjectBranchType.Import);

            if (!project.CreateRevisionBranch(ProjectBranchType.Import, true, true))
            {
                return null;
            }
            return new vim.MoveImportToViewerArgs()
            {
	            import_revision_id = project.currentProjectRev.id
            };
        }
	}
}
