/*
 * Holds the title, UUID and project reference used to list a project in the settings-transfer UI.
 * It can be built from a cloud project list item, which leaves Rights null, or from a loaded
 * project together with its rights response. nameStr, which ToString also returns, falls back to
 * "Unnamed Project" when the title is null or empty.
 */
using amazon.lib;
using ralveto;

namespace settings.transfer
{
    public class ProjectWrapper : IGotName
    {
        public ProjectWrapper(amazon.lib.RevisionControl.ProjectItem projectListItem)
        {
            Title = projectListItem.Title;
            Uuid = projectListItem.CloudUUID;
            Reference = projectListItem.Reference;
        }

        public ProjectWrapper(Project vibProject, TransferSettings.Responce rights)
        {
            Title = vibProject.Title;
            Uuid = vibProject.Params.uuid;
            Reference = vibProject.GetProjectReference();
            Rights = rights;
        }
        
        /// <summary>
        /// Rights stays settable after construction. While it is null, GetTransferAct turns every
        /// option for this project into NONE.
        /// </summary>
        public TransferSettings.Responce Rights { get; set; }

        public ProjectReference Reference { get; private set; }

        public string Title { get; private set; }

        public string Uuid { get; private set; }

        public string nameStr => string.IsNullOrEmpty(Title) ? "Unnamed Project" : Title;

        public override string ToString() => nameStr;
    }
}
