/*
 * Keeps a boolean property that is true while the loaded project's external links contain a
 * SharePoint entry. Awake subscribes to link and project changes and refreshes once; before Awake
 * the value stays false.
 */
using vim;
using ralveto;
using aux;

namespace integration.sharepoint
{
    /** Observes the Sharepoint integration active state. */
    public class SharepointIntegrationActiveObserver : EventedPropertyGet<bool>
    {
        public SharepointIntegrationActiveObserver() : base(false, null)
        {
        }

        public void Awake()
        {
            Project.OnExternalLinksChanged += OnExternalLinksChanged;
            LoadedProject.OnProjectWasChanged += OnProjectChanged;
            Refresh();
        }

        private void OnExternalLinksChanged(ProjectExternalLinks obj)
        {
            Refresh();
        }

        private void OnProjectChanged(Project oldProj, Project newProj)
        {
            Refresh();
        }

        /// <summary>
        /// No loaded project or no external links gives false.
        /// </summary>
        private void Refresh()
        {
            if (LoadedProject.Instance == null)
            {
                Value = false;
                return;
            }

            ProjectExternalLinks links = LoadedProject.Instance.Params.ExternalLinks;
            if (links == null)
            {
                Value = false;
                return;
            }

            Value = links.sharepoint != null;
        }
    }
}
