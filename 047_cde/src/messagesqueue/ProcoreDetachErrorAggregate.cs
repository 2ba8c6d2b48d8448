/*
 * Collects several marker errors under one queue message. The Guid comes from the first error, and
 * Created follows the most recently added error. OnErrorAdded fires for each error added, the
 * first one included. IsRead is true only when the list is not empty and every error is read, and
 * setting it writes to each error. GetAffectedIssues returns the loaded issues behind the errors,
 * once per issue GUID. GetAffectedIssueIds gives their ids sorted.
 */
using System;
using System.Collections.Generic;
using aux;
using vim;

namespace messagesqueue
{
    public class ProcoreDetachErrorAggregate : IMessage
    {
        private List<MarkerError> errors;

        public event Action OnDismissCommand;
        public event Action OnErrorAdded;

        public Severity Severity => Severity.Error;
        public Guid Guid { get; private set; }
        public DateTime Created { get; private set; }
        public bool IsRead
        {
            get
            {
                // An empty list counts as unread.
                return errors.Count != 0 && errors.TrueForAll(x => x.readed);
            }
            set
            {
                foreach (MarkerError error in errors)
                {
                    error.readed = value;
                }
            }
        }


        public ProcoreDetachErrorAggregate(MarkerError sourceError)
        {
            errors = new List<MarkerError>();

            Guid = sourceError.GUID;

            // Adding the first error from the constructor raises OnErrorAdded before anyone can
            // have subscribed.
            AddError(sourceError);
        }


        public void AddError(MarkerError error)
        {
            errors.Add(error);

            // Created is overwritten on each add, so it shows the time of the latest error and not
            // the earliest.
            Created = error.created;

            OnErrorAdded?.Invoke();
        }
        public void TriggerDismissCommand()
        {
            OnDismissCommand?.Invoke();
        }
        public void RemoveErrorsFromQueue()
        {
            foreach (MarkerError error in errors)
            {
                error.Remove();
            }
        }
        public List<MarkerComponent> GetAffectedIssues()
        {
            var markerMap = new Dictionary<Guid, MarkerComponent>();

            foreach (MarkerError error in errors)
            {
                Guid id = error.operation.in_marker.GUID;

                // Each GUID is added to the map at most once, so several errors on one issue yield
                // a single entry.
                if (!markerMap.TryGetValue(id, out _))
                {
                    // Find can return null when the issue is no longer loaded, and such an issue
                    // is left out of the map.
                    MarkerComponent marker = Singleton<Markers2>.Instance.issues.Find(x => x.data.GUID == id);
                    if (marker != null)
                    {
                        markerMap.Add(id, marker);
                    }
                }
            }

            return new List<MarkerComponent>(markerMap.Values);
        }
        public List<int> GetAffectedIssueIds()
        {
            List<int> ids = GetAffectedIssues().ConvertAll(x => x.data.Id);
            // Sorted ascending. Example: issues with ids 12, 3 and 7 give [3, 7, 12].
            ids.Sort();

            return ids;
        }
        public IMessagePresenter CreateQueueViewPresenter(IFacotry prefabs)
        {
            return prefabs.CreateProcoreDetachErrorMessage(this);
        }
    }
}
