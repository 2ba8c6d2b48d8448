/*
 * Filters clash models by whether their id is in a set of clash pairs that callers replace through
 * Refresh. Subscribers to OnFilterValueChanged are notified only when ReplaceHashSetInPlace
 * reports that the set changed, and Refresh returns that same flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui6;
using ui.clashgroup;

public class CustomClashFilterRequest : FilterRequest<ClashModel6>, ICustomClashFilterRequest
{
    public event Action OnFilterValueChanged;

    /// <summary>
    /// An empty id set switches the filter off, so MatchFilter then accepts every item.
    /// </summary>
    public bool IsActive => customIds.Any();
    public int OrderID { get; set; }

    HashSet<ClashPair> customIds = new HashSet<ClashPair>();


    public CustomClashFilterRequest(int orderId = 0)
    {
        OrderID = orderId;
    }

    public bool Refresh(HashSet<ClashPair> refreshClashIds)
    {
        var needInvokeAction = TypeHelperShared.ReplaceHashSetInPlace(customIds, refreshClashIds);

        if (needInvokeAction)
        {
            OnFilterValueChanged?.Invoke();
        }
        
        return needInvokeAction;
    }

    public bool MatchFilter(ClashModel6 item)
    {
        if (!IsActive)
            return true;

        return customIds.Contains(item.id);
    }
}
