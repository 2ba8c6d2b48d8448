/*
 * Holds one named data item and its selected flag, and pushes both into a bound SelectableView.
 * The view's button clicks are forwarded through the Click event.
 */
using System;
using static ralveto.Project;

public class UniqueSelectableModel : SelectableModel<SelectableView, IUniqueData>
{
    public UniqueSelectableModel(IUniqueData data) : base(data)
    {
    }
}

public class SelectableModel<V, D> : ViewModelBase<V> where V : SelectableView where D : IGotName
{
    public D data;

    public bool selected { get; private set; }

    /// <summary>
    /// Starts with an empty handler, so Invoke never meets a null delegate.
    /// </summary>
    public event Action Click = () => { };

    public SelectableModel(D data)
    {
        Refresh(data);
    }

    public void Refresh(D data)
    {
        this.data = data;
        RefreshView();
    }

    public void ToggleSelected(bool select)
    {
        selected = select;
        RefreshView();
    }

    public void Toggle()
    {
        ToggleSelected(!selected);
    }

    protected override void RefreshView()
    {
        if (View != null)
        {
            // Old listeners are removed first, so a recycled view never fires clicks for the item
            // it showed before.
            View.ResetEvents();
            View.Refresh(data, selected);
            View.btn.onClick.AddListener(() => Click.Invoke());
        }
    }
}
