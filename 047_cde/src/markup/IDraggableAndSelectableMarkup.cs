// Written from its callers: a markup that is both selectable and draggable (the base of IEditableMarkup).
namespace markup {
	public interface IDraggableAndSelectableMarkup : ISelectableMarkup, IDraggableMarkup {
	}
}
