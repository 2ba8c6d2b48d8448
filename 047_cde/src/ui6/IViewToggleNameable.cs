// Written from its callers (ToggleNamePresenter, SelectDocumentElementView6): a list row view that
// shows a name, can be toggled (highlighted) and reports clicks and double clicks.
namespace ui6
{
	public interface IViewToggleNameable : IViewPrefab, IClickable, IDoubleClickable, ITogglable
	{
		void SetName(string name);
	}
}
