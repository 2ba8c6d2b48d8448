/*
 * Collects the elements and hotkeys for a plain dynamic dropdown and assembles them into a
 * DynamicDropdownModel. The builder creates one CloseEventProvider and shares it with both the
 * hotkey builder and the built model, so the Esc trigger fires the same event that
 * LocalDynamicDropdown subscribes Hide to.
 */
using aux;

namespace DynamicDropdown
{
    public class DynamicDropdownModelBuilder
    {
        public HotkeyBuilder HotkeyBuilder { get; }
        public DynamicLayoutElementCollectionBuilder ElementBuilder { get; } = new DynamicLayoutElementCollectionBuilder();
        public CloseEventProvider CloseEventProvider { get; } = new CloseEventProvider();
        private readonly float maxAllowedHeight;
        
        private static DynamicElementPresenterFactory Factory => Singleton<DynamicElementPresenterFactory>.Instance;

        public DynamicDropdownModelBuilder(float maxAllowedHeight, string consumerPrefix)
        {
            this.maxAllowedHeight = maxAllowedHeight;
            HotkeyBuilder = new HotkeyBuilder(consumerPrefix, CloseEventProvider);
        }

        public DynamicDropdownModel Build()
        {
            // This must run before HotkeyBuilder.Build, because Build creates the Esc trigger from
            // whatever escape logic is set at that moment.
            TryAddDefaultEscLogic();
            var model = new DynamicDropdownModel
            {
                ElementCollection = ElementBuilder.Build(),
                MaxAllowedHeight = maxAllowedHeight,
                HotkeyModel = HotkeyBuilder.Build(),
                CloseEventProvider = CloseEventProvider
            };
            
            return model;
        }
        
        private void TryAddDefaultEscLogic()
        {
            // A caller's custom Esc logic is kept. Otherwise Esc is set to fire the shared close
            // event, which is the same fallback HotkeyBuilder.Build would apply.
            if (HotkeyBuilder.hasEscLogic == false)
            {
                HotkeyBuilder.AddCustomEscLogic(CloseEventProvider.FireCloseFromHotKeysEvent);
            }
        }
    }
}
