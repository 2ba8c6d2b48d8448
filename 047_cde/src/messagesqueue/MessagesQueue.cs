using static SceneBuilder;
using System;
using System.Collections.Generic;
using amazon.lib;
using UnityEngine;
using vim;
using aux;

namespace messagesqueue
{
    /// <summary>
    /// Holds runtime messages and the highest severity among unread ones; marker errors are
    /// reloaded whenever the loaded project changes.
    /// </summary>
    public class MessagesQueue
    {
        public event Action<IMessage> OnMessageAdded;
        public event Action<IMessage> OnMessageRemoved;
        public event Action<MarkerError> OnProcoreErrorAdded;
        public event Action OnCloseViewRequired;

        private EventedProperty<Severity> highestUnreadSeverity = new();

        public EventedPropertyGet<Severity> HighestUnreadSeverity => highestUnreadSeverity;

        private ProcoreDetachErrorAggregate procoreDetachErrors;
        private List<IMessage> messages = new();

        public MessagesQueue()
        {
            // The handler is never unsubscribed, so the queue lives as long as the static event
            // source.
            LoadedProject.OnProjectWasChanged +=
                (from, to) => HandleLoadedProjectChanged(from, to);
        }

        public IEnumerable<IMessage> GetMessagesForDisplay()
        {
            // Sorts the stored list in place, newest first, and returns the list itself rather
            // than a copy.
            messages.Sort((x, y) => y.Created.CompareTo(x.Created));
            return messages;
        }

        public void MarkAllMessagesAsRead()
        {
            foreach (var message in messages)
            {
                message.IsRead = true;
            }
            // Everything is now read, so the highest unread level drops straight to NONE with no
            // rescan.
            highestUnreadSeverity.Value = Severity.NONE;
        }

        public void AddFarScenesMessage(FarScenesReport farScenesReport)
        {
            var message = new ScenesFarFromEachOtherMessage(farScenesReport);
            message.OnDismissCommand += () => RemoveMessage(message);
            AddMessage(message);
        }

        public void AddSceneTextureLoadSkipMessage(float sizeMb, Storage3Def.Format format)
        {
            var message = new SceneTextureLoadSkipMessage(sizeMb, format);
            message.OnDismissCommand += () => RemoveMessage(message);
            AddMessage(message);
        }

        public void AddPointCloudUnknownVersionMessage(string version)
        {
            var message = new PointCloudUnknownVersionWarningMessage(version);
            message.OnDismissCommand += () => RemoveMessage(message);
            AddMessage(message);
        }
        
        public void AddPointCloudOldFormatMessage()
        {
            var message = new PointCloudOldFormatMessage();
            message.OnDismissCommand += () => RemoveMessage(message);
            AddMessage(message);
        }


        public void AddIssueBCFImportErrorMessage(int rejectedIssueCount)
        {
            var message = new IssueBCFImportErrorMessage(rejectedIssueCount);
            message.OnDismissCommand += () => RemoveMessage(message);
            AddMessage(message);
        }

        public void AddCDESearchInSubfoldersErrorMessage(string searchStr, string folderName, ResultInfo result, NN<ICde> cde)
        {
            var message = new CDESearchInSubfoldersErrorMessage(searchStr, folderName, result, cde);
            message.OnDismissCommand += () => RemoveMessage(message);
            AddMessage(message);
        }

        public void AddBoxFolderConnectErrorMessage(string folderName, ResultInfo resultInfo)
        {
            var message = new BoxFolderConnectErrorMessage(folderName, resultInfo);
            message.OnDismissCommand += () => RemoveMessage(message);
            AddMessage(message);
        }

        private void HandleMarkerErrorAdded(MarkerError rawData)
        {
            // Attach failures on Procore fields are dropped and never shown.
            if (IsProcoreAttachOperationError(rawData))
            {
                return;
            }

            // Detach failures are merged into one aggregate message instead of one message each.
            if (IsProcoreDetachOperationError(rawData))
            {
                AddProcoreDetachError(rawData);
                return;
            }

            AddMarkerError(rawData);
        }

        private void AddMarkerError(MarkerError rawData)
        {
            var message = CreateMarkerErrorMessage(rawData);
            // A full rescan is used here because CreateMarkerErrorMessage adds to the list
            // directly, bypassing AddMessage's max check.
            UpdateHighestUnreadSeverity();
            OnMessageAdded?.Invoke(message);
        }

        private MarkerErrorMessage CreateMarkerErrorMessage(MarkerError rawData)
        {
            var message = new MarkerErrorMessage(rawData);
            messages.Add(message);
            message.OnDismissCommand += () => HandleMarkerErrorDismiss(message);
            return message;
        }

        public void AddSyncMessage(SyncMessage message)
        {
            if (message == null)
                return;

            // Both dismissing and syncing remove the message; only syncing also asks for the view
            // to close.
            message.OnDismissCommand += () => RemoveMessage(message);
            
            message.OnSyncCommand += () =>
            {
                RemoveMessage(message);
                OnCloseViewRequired?.Invoke();
            };
            AddMessage(message);
        }

        private void AddMessage(IMessage message)
        {
            if (message == null)
                return;
            
            messages.Add(message);
            var severity = message.Severity;
            // Only raises the level, because adding a message can never lower the highest unread
            // severity.
            if (highestUnreadSeverity.Value < severity)
            {
                highestUnreadSeverity.Value = severity;
            }

            OnMessageAdded?.Invoke(message);
        }

        private void HandleMarkerErrorDismiss(MarkerErrorMessage message)
        {
            RemoveMessage(message);
            message.Data.Remove();
        }

        private void AddProcoreDetachError(MarkerError rawData)
        {
            // The first detach error creates the aggregate and announces it once; later errors
            // only extend it. The aggregate is not stored in messages.
            if (procoreDetachErrors == null)
            {
                procoreDetachErrors = new ProcoreDetachErrorAggregate(rawData);
                procoreDetachErrors.OnDismissCommand += HandleProcoreDetachErrorDismiss;
                OnMessageAdded?.Invoke(procoreDetachErrors);
            }
            else
            {
                procoreDetachErrors.AddError(rawData);
            }

            UpdateHighestUnreadSeverity();
            OnProcoreErrorAdded?.Invoke(rawData);
        }

        private void HandleProcoreDetachErrorDismiss()
        {
            // Order matters: the field is still used here and is cleared only after its errors
            // have been removed.
            RemoveMessage(procoreDetachErrors);
            procoreDetachErrors.RemoveErrorsFromQueue();
            procoreDetachErrors = null;
        }

        private bool IsProcoreAttachOperationError(MarkerError rawData)
        {
            // Attach and detach are told apart by whether the marker already had Procore data
            // before the change.
            return IsProcoreOperationError(rawData)
                && rawData.operation.in_marker.procore == null;
        }

        private bool IsProcoreDetachOperationError(MarkerError rawData)
        {
            return IsProcoreOperationError(rawData)
                && rawData.operation.in_marker.procore != null;
        }

        private bool IsProcoreOperationError(MarkerError rawData)
        {
            var operation = rawData.operation;

            if (operation == null || operation.code != SMarkerOperation.Code.Change || operation.in_marker == null)
                return false;

            // The operation counts as Procore only when bit 26 of the uploaded-field mask is set;
            // only CHANGE operations on an existing marker qualify.
            return (operation.uploading_fields & (1UL << 26)) != 0;
        }

        private void HandleLoadedProjectChanged(ralveto.Project from, ralveto.Project to)
        {
            // A null target project means the project was closed, so the queue is cleared.
            if (to == null)
            {
                Unload();
                return;
            }
            Load();
        }

        private void Load()
        {
            // Errors raised before subscribing are replayed first, and the subscription follows,
            // so none is missed.
            foreach (var markerError in Marker.api.Errors)
            {
                HandleMarkerErrorAdded(markerError);
            }
            UpdateHighestUnreadSeverity();
            Marker.api.OnMarkersAddedError += HandleMarkerErrorAdded;
        }

        private void Unload()
        {
            // The highest unread severity is left as it was and no removal events are raised for
            // the cleared messages.
            messages.Clear();
            Marker.api.OnMarkersAddedError -= HandleMarkerErrorAdded;
        }

        private void RemoveMessage(IMessage message)
        {
            messages.Remove(message);
            // Only removing a message at the current top level can lower it; any other removal
            // leaves the level unchanged.
            if (message.Severity == highestUnreadSeverity.Value)
            {
                UpdateHighestUnreadSeverity();
            }
            OnMessageRemoved?.Invoke(message);
        }

        private void UpdateHighestUnreadSeverity()
        {
            var severity = Severity.NONE;
            foreach (var message in messages)
            {
                if (message.IsRead)
                    continue;

                if (severity < message.Severity)
                {
                    severity = message.Severity;
                }

                // Error is the top level, so scanning further cannot raise it.
                if (severity == Severity.Error)
                    break;
            }

            highestUnreadSeverity.Value = severity;
        }
    }
}
