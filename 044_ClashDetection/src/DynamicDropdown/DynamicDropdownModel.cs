/*
 * Plain dropdown model made of a single collection of drawables plus the hotkey model that
 * receives input. Consume feeds input to the registered consumers first and then to Strategy
 * together with the hotkey triggers. Fill only forwards logging to the consumers.
 */
using System.Collections.Generic;
using input2;
using ui6;

namespace DynamicDropdown
{
    public class DynamicDropdownModel : IDynamicDropdownModel
    {
        public DynamicLayoutElementCollection ElementCollection { get; set; }

        public IEnumerable<IDrawableCustomHeight> DrawablesEnumerator => ElementCollection.DrawablesEnumerator;
        public bool IsActive { get; set; }
        public float MaxAllowedHeight { get; set; }
        public CloseEventProvider CloseEventProvider { get; set; }
        public HotkeyModel HotkeyModel { get; set; }
        
        public void Consume(IReusableData inputData)
        {
            HotkeyModel.Consumers.Consume(inputData);
            Strategy.Consume(inputData, HotkeyModel.Triggers);
        }
        
        public void Fill(Input2Log log)
        {
            HotkeyModel.Consumers.Fill(log);
        }
    }
}
