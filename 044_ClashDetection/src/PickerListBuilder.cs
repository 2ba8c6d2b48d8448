/// <summary>
/// Binds UniqueSelectableModel items to SelectableView rows, with all behaviour inherited from the
/// reusable list controller.
/// </summary>
public class PickerListBuilder : ReusableItemController5<UniqueSelectableModel, SelectableView>
{
}
