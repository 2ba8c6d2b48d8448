/*
 * Keeps a boolean property that is true while the loaded project's external links contain a Forge
 * entry. Awake subscribes to link and project changes and refreshes once; before Awake the value
 * stays false.
 */
using ralveto;
using vim;
using aux;

namespace integration.forge
{
    /** Observes the Forge integration active state. */
    public class ForgeIntegrationActiveObserver : EventedPropertyGet<bool>
    {
        public ForgeIntegrationActiveObserver() : base(false, null)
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

            Value = links.forge != null;
        }
    }
}
