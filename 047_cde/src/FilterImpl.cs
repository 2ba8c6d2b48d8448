// Written from its callers: the plain Filter<T> that joins its connected requests (all active ones must match).
using System;
using System.Collections.Generic;
using System.Linq;

public class FilterImpl<T> : Filter<T>
{
    private readonly List<FilterRequest<T>> requests = new List<FilterRequest<T>>();

    public event Action? OnFilterChanged;

    public bool IsActive => requests.Any(r => r.IsActive);

    public virtual string NoMatchesFoundMessage => string.Empty;

    public void ConnectRequest(FilterRequest<T> request)
    {
        if (request == null || requests.Contains(request))
        {
            return;
        }
        requests.Add(request);
        requests.Sort((a, b) => a.OrderID.CompareTo(b.OrderID));
        request.OnFilterValueChanged += FireOnFilterChanged;
    }

    public void DisconnectRequest(FilterRequest<T> request)
    {
        if (requests.Remove(request))
        {
            request.OnFilterValueChanged -= FireOnFilterChanged;
        }
    }

    public bool PassFilter(T item)
    {
        foreach (var request in requests)
        {
            if (request.IsActive && !request.MatchFilter(item))
            {
                return false;
            }
        }
        return true;
    }

    public void FireOnFilterChanged()
    {
        OnFilterChanged?.Invoke();
    }
}
