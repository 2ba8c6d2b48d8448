/*
 * Loads a new project's transfer rights by callback. Load calls TransferSettings.RequestNewProject
 * with the stored project reference and license uuid, and passes only the response on. The
 * ResultInfo is not forwarded.
 */
using System;

using amazon.lib;

namespace settings.transfer.import
{
	public class ImportSettingsForNewProjectRightsLoader : loader.ILoader<TransferSettings.Responce>
	{
		private ralveto.ProjectReference projectReference;
		private string licenseUuid;
		public ImportSettingsForNewProjectRightsLoader(ralveto.ProjectReference projectReference, string licenseUuid)
		{
			this.projectReference = projectReference;
			this.licenseUuid = licenseUuid;
		}

		public void Load(Action<TransferSettings.Responce> loadHandler)
		{
			amazon.lib.TransferSettings.RequestNewProject(projectReference, licenseUuid, (amazon.lib.ResultInfo result, TransferSettings.Responce responce) => {
				loadHandler(responce);
			});
		}
	}
}
