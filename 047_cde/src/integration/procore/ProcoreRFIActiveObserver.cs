/*
 * Keeps a boolean property mirroring only the Procore RFI integration flag, refreshed after Awake
 * and on each external-link or project change; the CDE integration flag does not affect it.
 */
using vim;
using ralveto;
using aux;

namespace integration.procore
{
    /** Observes the Procore RFI active state. */
    public class ProcoreRFIActiveObserver : EventedPropertyGet<bool>
    {
        public ProcoreRFIActiveObserver() : base(false, null)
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
            Value = ProcoreHelper.IsRFIIntegrationActive;
        }
    }
}
