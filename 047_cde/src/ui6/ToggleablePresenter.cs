/*
 * Adds a toggled flag to the clickable presenter; Toggle stores it and redraws the view through
 * RefreshView, even when the state is unchanged.
 */
namespace ui6
{
    public abstract class ToggleablePresenter<VIEW, DATA>: ClickablePresenter<VIEW, DATA>, ITogglable 
        where VIEW: class, IClickable, IViewPrefab
    {
        public bool IsToggled { get; private set; }

        public ToggleablePresenter(DATA data, VIEW prefab, float height): base(data, prefab, height) { }

        public void Toggle(bool state)
        {
            IsToggled = state;

            RefreshView();
        }
    }
}
