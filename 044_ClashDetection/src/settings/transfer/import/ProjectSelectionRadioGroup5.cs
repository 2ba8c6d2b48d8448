/*
 * Radio group specialised for project rows; adds no behaviour of its own.
 */
using ui5;

namespace settings.transfer.import
{
    public sealed class ProjectSelectionRadioGroup5 : DynamicRadioGroupBase5<
        ProjectWrapper, ProjectSelectionItemView>
    {
        
    }
}
