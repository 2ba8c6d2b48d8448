/*
 * Places each incoming chat message into an ordered list of groups and records in the shared GUID
 * dictionary which group now holds it. A message either joins an existing group or starts a new
 * one built by the supplied factory. Merge tries four routes in a fixed order: join the last
 * group; append a new group when the message is newer than the last group's last child; scan
 * earlier groups to join one or insert before it; and finally log an error and append.
 * CanMergeAttachWithMessage decides whether a message may join a group.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Chat
{
    public class ChatMessageMergeStrategy<TGroup, TMessage> where TGroup : IChatMessageGroupPresenter<TMessage> where TMessage : IChatMessageBasePresenter
    {
        private Func<TMessage, TGroup> createGroupFunc;
        /// <summary>
        /// This dictionary comes from the caller, and every placement path in Merge writes the
        /// message GUID here, so the entry points at the group that ended up holding the message.
        /// </summary>
        private Dictionary<Guid, TGroup> mapOfMessages;

        public ChatMessageMergeStrategy (Func<TMessage, TGroup> createGroupFunc, Dictionary<Guid , TGroup> mapOfMessages)
        {
            this.createGroupFunc = createGroupFunc;
            this.mapOfMessages = mapOfMessages;
        }

        public void Merge (List<TGroup> messageGroups, TMessage message)
        {
            bool TryToMergeWithLast ()
            {
                if (!CanAddToLastMessage(messageGroups , message))
                    return false;

                var lastMessage = messageGroups[messageGroups.Count - 1];
                lastMessage.AddAttach(message);
                mapOfMessages[message.GUID] = lastMessage;
                return true;
            }

            bool TryToAddAsNew()
            {
                if (messageGroups.Count == 0)
                {
                    AddAsNewMessage();
                    return true;
                }

                var lastMessage = messageGroups[messageGroups.Count - 1];
                var firstAttach = lastMessage.Children[lastMessage.Children.Count - 1];

                // Only a message strictly newer than the last group's last child is appended. An
                // equal or older timestamp goes on to the ordered scan, so the list stays in time
                // order.
                if (firstAttach.CreatedAt >= message.CreatedAt)
                    return false;

                AddAsNewMessage();
                return true;
            }

            void AddAsNewMessage ()
            {
                var newGroup = createGroupFunc.Invoke(message);
                messageGroups.Add(newGroup);
                mapOfMessages[message.GUID] = newGroup;
            }

            bool TryToMergeOrInsertWithPrevMessages ()
            {
                for (int i = 0 ; i < messageGroups.Count ; i++)
                {
                    if (CanMergeAttachWithMessage(messageGroups[i] , message))
                    {
                        messageGroups[i].AddAttach(message);
                        mapOfMessages[message.GUID] = messageGroups[i];
                        return true;
                    }

                    // Groups are scanned from index 0 upward. Example: groups with CreatedAt 10:00
                    // and 10:05 and a message at 10:02 that cannot join the first group: the new
                    // group is inserted at index 1.
                    if (messageGroups[i].CreatedAt > message.CreatedAt)
                    {
                        var newGroup = createGroupFunc.Invoke(message);
                        messageGroups.Insert(i , newGroup);
                        mapOfMessages[message.GUID] = newGroup;
                        return true;
                    }
                }

                return false;
            }

            var hasMerged = TryToMergeWithLast();
            if (!hasMerged)
                hasMerged = TryToAddAsNew();
            
            if (!hasMerged)
                hasMerged = TryToMergeOrInsertWithPrevMessages();

            if (!hasMerged)
            {
                Debug.LogError("Unhandled way");
                AddAsNewMessage();
            }
        }

        private bool CanAddToLastMessage (List<TGroup> messageGroups , TMessage message)
        {
            if (messageGroups == null || messageGroups.Count == 0)
                return false;

            var lastMessage = messageGroups[messageGroups.Count - 1];
            return CanMergeAttachWithMessage(lastMessage , message);
        }

        private bool CanMergeAttachWithMessage (TGroup message , TMessage attach)
        {
            if (message.Reporter != attach.Reporter)
                return false;

            // Once a group ends in a DiffText child, only another DiffText message may be attached
            // to it.
            if (attach.MessageType != eChatMessageType.DiffText && message.Children[message.Children.Count - 1].MessageType == eChatMessageType.DiffText)
                return false;

            if (message.Children[0].CreatedAt > attach.CreatedAt)
                return false;

            // Example: a last child at 12:00:00 gives a deadline of 12:00:30, so a message at
            // 12:00:25 joins the group and one at 12:00:31 does not.
            var deadline = message.Children[message.Children.Count - 1].CreatedAt.AddSeconds(30);
            return attach.CreatedAt <= deadline;
        }
    }
}
