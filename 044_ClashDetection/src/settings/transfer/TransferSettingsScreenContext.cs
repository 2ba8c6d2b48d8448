/*
 * Holds the boolean state shared by the settings-transfer screen. IN holds five flags that screen
 * parts set, such as whether the transfer or rights loading message is visible and whether
 * projects are selected. OUT holds visibility and interactability properties wired from those
 * flags through PropertyNot and AllTrueProps when the context is constructed. Screen parts read
 * OUT and write IN.
 */
using aux;
namespace settings.transfer
{
    public class TransferSettingsScreenContext
    {
        public Input IN { get; private set; }
        
        public Output OUT { get; private set; }
        
        public TransferSettingsScreenContext()
        {
            IN = new Input();
            // IN must be created first, because Output wires itself to IN's properties in its
            // constructor.
            OUT = new Output(IN);
        }

        public class Input
        {
            public EventedProperty<bool> isRightsLoadMessageVisible { get; private set; }
            public EventedProperty<bool> isTransferLoadMessageVisible { get; private set; }
            public EventedProperty<bool> areProjectsSelected { get; private set; }
            public EventedProperty<bool> isReadyForTransfer { get; private set; }
            public EventedProperty<bool> isProjectsPickerCoveringOptions { get; private set; }

            public Input()
            {
                isRightsLoadMessageVisible = new EventedProperty<bool>();
                isTransferLoadMessageVisible = new EventedProperty<bool>();
                areProjectsSelected = new EventedProperty<bool>();
                isReadyForTransfer = new EventedProperty<bool>();
                isProjectsPickerCoveringOptions = new EventedProperty<bool>();
            }
        }
        
        public class Output
        {
            public AllTrueProps optionsVisible { get; private set; }
            public AllTrueProps actionButtonVisible { get; private set; }
            public AllTrueProps projectsInteractable { get; private set; }
            public AllTrueProps optionsInteractable { get; private set; }
            public AllTrueProps actionButtonInteractable { get; private set; }
            public AllTrueProps closeButtonInteractable { get; private set; }

            public Output(Input IN)
            {
                // This single negated transfer-load property is shared by the rights-load
                // combination, projectsInteractable and closeButtonInteractable.
                var notTransferLoadMessageVisible = new PropertyNot(IN.isTransferLoadMessageVisible);
                // The rights-load property also takes in the transfer-load flag. Options and the
                // action button therefore depend on both loading messages.
                var notRightsLoadMessageVisible = new AllTrueProps(
                    new PropertyNot(IN.isRightsLoadMessageVisible),
                    notTransferLoadMessageVisible);
                // Options visibility and action button visibility depend only on whether the
                // project picker covers the options.
                var notProjectListOpen = new PropertyNot(IN.isProjectsPickerCoveringOptions);
                optionsVisible = new AllTrueProps(notProjectListOpen);
                actionButtonVisible = new AllTrueProps(notProjectListOpen);
                projectsInteractable = new AllTrueProps(notTransferLoadMessageVisible);
                optionsInteractable = new AllTrueProps(
                    notRightsLoadMessageVisible, IN.areProjectsSelected);
                // The action button adds isReadyForTransfer to the inputs that optionsInteractable
                // already uses.
                actionButtonInteractable = new AllTrueProps(
                    notRightsLoadMessageVisible, IN.areProjectsSelected, IN.isReadyForTransfer);
                closeButtonInteractable = new AllTrueProps(notTransferLoadMessageVisible);

            }
        }
    }
}
