/*
 * Keeps a boolean property that is true while the loaded project has Box external links with at
 * least one shortcut. Awake subscribes to link and project changes and refreshes once.
 */
using vim;
using ralveto;
using aux;

namespace integration.box
{
    /** Observes the Box integration active state. */
    public class BoxIntegrationActiveObserver : EventedPropertyGet<bool>
    {
        public BoxIntegrationActiveObserver() : base(false, null)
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

            // A null shortcuts list makes the comparison null > 0, which is false, so the value is
            // false.
            Value = links.box != null && links.box.shortcuts?.Count > 0;
        }
    }
}
