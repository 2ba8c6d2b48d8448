// Written from its callers: text filter request that follows a SimpleFilterViewImpl5 field.
using System;
using System.Text.RegularExpressions;

public abstract class SearchRequest5<T> : FilterRequest<T>, IDisposable
{
    protected SimpleFilterViewImpl5 view;
    private readonly bool castStringToLower;

    public abstract bool MatchFilter(T item);
    public int OrderID { get; set; }

    public event Action OnFilterValueChanged;

    protected Regex wildcardRegex { get; private set; } = aux.TypeHelperShared.WildcardToRegex(string.Empty, RegexOptions.IgnoreCase);

    private string _stringRequest = string.Empty;
    public string StringRequest
    {
        get => _stringRequest;
        protected set
        {
            if (_stringRequest == value)
            {
                return;
            }
            _stringRequest = value;
            wildcardRegex = aux.TypeHelperShared.WildcardToRegex(_stringRequest, RegexOptions.IgnoreCase);
            OnFilterValueChanged?.Invoke();
        }
    }

    public virtual bool IsActive => !string.IsNullOrEmpty(StringRequest);

    protected SearchRequest5(SimpleFilterViewImpl5 view, int orderId = 0, bool castStringToLower = false)
    {
        this.view = view;
        this.castStringToLower = castStringToLower;
        OrderID = orderId;
        if (this.view != null)
        {
            this.view.OnFilterValueChanged += RefreshValue;
            RefreshValue();
        }
    }

    public void RefreshValue()
    {
        if (view != null && view.Value != null)
        {
            StringRequest = castStringToLower ? view.Value.ToLower() : view.Value;
        }
    }

    public void ResetRequest()
    {
        StringRequest = string.Empty;
    }

    public void Dispose()
    {
        if (view != null)
        {
            view.OnFilterValueChanged -= RefreshValue;
        }
    }
}
