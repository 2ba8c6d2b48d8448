/*
 * Presents tumbler options and keeps a selected value that outlives any one view. When a view
 * attaches, the options load with the index of the stored value and the returned accessor is
 * subscribed. A change coming from the view updates the value and raises OnSelectedValueChanged
 * only when the comparer sees a difference. SetSelectedValue and RefreshView push the stored value
 * to the view when one exists.
 */
using System.Collections.Generic;
using System;
using ui6;

public class TumblerPresenter<T> : CustomHeightPresenter<ITumblerPrefab>
{
    public event Action<T> OnSelectedValueChanged;
    public T CurrentSelectedValue { get; private set; }

    private List<TumblerRefreshData<T>> options;
    private ITumblerValueAccessor<T> valueAccessor;
    private IEqualityComparer<T> equalityComparer;

    /// <summary>
    /// The row height is fixed from the prefab's tumbler. Without a comparer, T's default equality
    /// is used.
    /// </summary>
    public TumblerPresenter(ITumblerPrefab prefab, List<TumblerRefreshData<T>> options, IEqualityComparer<T> equalityComparer = null) : base(prefab, prefab.Tumbler.Height)
    {
        this.equalityComparer = equalityComparer ?? EqualityComparer<T>.Default;
        this.options = options;
    }

    public void SetSelectedValue(T value)
    {
        CurrentSelectedValue = value;
        if (IsViewExist) valueAccessor.SetSelectedValue(value);
    }

    public void RefreshLocale()
    {
        if (IsViewExist)
        {
            // Clears and reloads the options while keeping the stored selection.
            View.Tumbler.Clear();
            LoadTumblerOptions();
        }
    }

    protected override void RefreshView()
    {
        if (IsViewExist) valueAccessor.SetSelectedValue(CurrentSelectedValue);
    }

    protected override void SubscribeForView()
    {
        LoadTumblerOptions();
        valueAccessor.SelectedValueChanged += OnValueChanged;
    }

    protected override void UnsubscribeFromView()
    {
        valueAccessor.SelectedValueChanged -= OnValueChanged;
        valueAccessor = null;
        View.Tumbler.Clear();
    }

    private void LoadTumblerOptions()
    {
        // FindIndex gives -1 when the stored value is not among the options, and the tumbler
        // receives that -1 as its starting index.
        var currentIndex = options.FindIndex(x => equalityComparer.Equals(x.value, CurrentSelectedValue));
        valueAccessor = View.Tumbler.Load(options, currentIndex);
    }

    private void OnValueChanged(T value)
    {
        // A value equal to the stored one is ignored, so an echo of a value set here raises
        // nothing.
        if (!equalityComparer.Equals(value, CurrentSelectedValue))
        {
            CurrentSelectedValue = value;
            OnSelectedValueChanged?.Invoke(value);
        }
    }
}
