/*
 * Keeps a boolean property that is true when either the Procore RFI or the Procore CDE integration
 * flag is set, recomputed after Awake and on every external-link or project change.
 */
using vim;
using ralveto;
using aux;

namespace integration.procore
{
    /** Observes the Procore integration active state. */
    public class ProcoreIntegrationActiveObserver : EventedPropertyGet<bool>
    {
        public ProcoreIntegrationActiveObserver() : base(false, null)
        {
        }

        public void Awake()
        {
            Project.OnExternalLinksChanged += _ => Refresh();
            LoadedProject.OnProjectWasChanged += (_, _) => Refresh();
            Refresh();
        }

        void Refresh()
        {
            Value = ProcoreHelper.IsRFIIntegrationActive || ProcoreHelper.IsCDEIntegrationActive;
        }
    }
}
