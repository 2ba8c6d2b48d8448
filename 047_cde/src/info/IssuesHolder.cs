/*
 * Holds the current issue selection shared by info fields and access checkers. The list is never
 * null, because a null input becomes a new empty list, and a given list is stored by reference.
 */
using System;
using System.Collections.Generic;

namespace info
{
    public sealed class IssuesHolder 
    {
        public List<MarkerComponent> list;

        public event Action OnListUpdated;
        
        public IssuesHolder(List<MarkerComponent> issuesList = null) 
        {
            InnerRefresh(issuesList);
        }

        public void Refresh(List<MarkerComponent> issuesList = null)
        {
            InnerRefresh(issuesList);
            // Only Refresh raises OnListUpdated; the constructor does not, since nothing can be
            // subscribed before construction.
            OnListUpdated?.Invoke();
        }

        private void InnerRefresh(List<MarkerComponent> issuesList = null)
        {
            list = issuesList ?? new List<MarkerComponent>();
        }
    }
}
