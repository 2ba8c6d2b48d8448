/*
 * Shows timed notifications inside a container whose total height is capped at maxHeight. Update
 * counts down each notification's fade timer and removes the ones that have expired. Removed
 * notifications are moved to the garbage container and destroyed after one second, and each add or
 * remove updates the tracked height, which is pushed to NotificationHolder to animate it. While
 * either pause flag is set, new notifications are queued and then shown in arrival order once both
 * flags clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iGUI;
using UnityEngine;
using aux;

namespace notifications
{
    [RequireComponent(typeof(iGUIContainer))]
    public class NotificationViewer : MonoBehaviour
    {
        public static NotificationViewer Instance => Singleton<NotificationViewer>.Instance;

        public NotificationHolder holder;
        public iGUIContainer garbage;

        /// <summary>
        /// Seconds each notification stays before fading, counted down with Time.deltaTime.
        /// </summary>
        public float fadeTimeout = 20;

        private iGUIContainer notificationHolder;
        public float maxHeight = 200;
        private float height;

        private List<NotificationModel> notifications;
        private List<NotificationModel> delayedNotifications = new List<NotificationModel>();
        private int notificationCounter;
        private bool delayNotifications;

        private EventedProperty<bool> pauseForMarkups = new EventedProperty<bool>(false);
        private EventedProperty<bool> pauseForLinks = new EventedProperty<bool>(false);

        /// <summary>
        /// Combines the two pause properties. Its change event drives Pause and Continue.
        /// </summary>
        private AnyTrueProps pauseFlags;


        void Awake()
        {
            notificationHolder = GetComponent<iGUIContainer>();
            notifications = new List<NotificationModel>();
            height = 0;
            pauseFlags = new AnyTrueProps(pauseForMarkups, pauseForLinks);
            pauseFlags.OnChanged += PauseFlags_OnChanged;
        }

        private void PauseFlags_OnChanged(bool pause)
        {
            if (pause)
            {
                Pause();
            }
            else
            {
                Continue();
            }
        }

        void Update()
        {
            CheckToRemove();
        }

        void CheckToRemove()
        {
            if (this.notifications == null)
            {
                return;
            }

            if (this.notifications.Count == 0)
            {
                return;
            }

            float dt = Time.deltaTime;

            // Expired items are collected first and removed afterwards, because RemoveNotification
            // changes the list being looped over.
            List<NotificationModel> ToBeRemoved = new List<NotificationModel>();
            foreach (NotificationModel notification in notifications)
            {
                notification.FadeTimer -= dt;
                if (notification.FadeTimer <= 0)
                {
                    ToBeRemoved.Add(notification);
                }
            }

            ToBeRemoved.ForEach(RemoveNotification);
        }

        public void RemoveAllNotifications()
        {
            for (int i = notifications.Count - 1; i >= 0; i--)
            {
                RemoveNotification(notifications[i]);
            }
        }

        /// <summary>
        /// While paused, notifications are queued and not counted yet.
        /// </summary>
        public void AddNotification(NotificationModel notification)
        {
            if (delayNotifications)
            {
                delayedNotifications.Add(notification);
                return;
            }

            ShowNotification(notification);
        }

        public void TogglePauseForMarkups(bool pause)
        {
            pauseForMarkups.Value = pause;
        }

        public void TogglePauseForLinks(bool pause)
        {
            pauseForLinks.Value = pause;
        }

        private void Pause()
        {
            delayNotifications = true;
        }

        private void Continue()
        {
            delayNotifications = false;

            // Works on a copy and clears the queue first, so the loop never enumerates a list that
            // AddNotification could change. The flag is cleared first, so each item is shown
            // rather than queued again.
            var newDelayedNotifications = new List<NotificationModel>(delayedNotifications);
            delayedNotifications.Clear();
            foreach (NotificationModel notification in newDelayedNotifications)
            {
                AddNotification(notification);
            }
        }

        void ShowNotification(NotificationModel notification)
        {
            // An instance that is already in the list is sent to garbage and not added a second
            // time.
            if (notifications.Contains(notification))
            {
                notification.SetParent(garbage.transform);
                Destroy(notification.contentHolder.gameObject, 1);
                return;
            }
            notificationCounter++;

            // At most one notification is removed, the lowest by the model's own ordering. For
            // example, with maxHeight 200 and height 150, adding an 80-pixel item gives 230, so
            // one item is removed; if it was 60 pixels tall, height falls to 90 and then rises to
            // 170. If the item removed is too small, ResizeHolder clamps the total.
            if (!CanAddNotification(notification))
            {
                NotificationModel oldestNotification = notifications.Min();
                RemoveNotification(oldestNotification);
            }

            // Closing a notification removes it through the same path as expiry.
            notification.OnClose += RemoveNotification;
            notification.FadeTimer = fadeTimeout;

            notification.SetParent(notificationHolder.transform);
            notification.SetOrder(notificationCounter);
            notifications.Add(notification);

            ResizeHolder(notification.contentHolder.rect.height);
        }

        public void RemoveNotification(NotificationModel notification)
        {
            if (!notifications.Contains(notification))
            {
                return;
            }

            notifications.Remove(notification);

            notification.SetParent(garbage.transform);
            Destroy(notification.contentHolder.gameObject, 1);

            // Reads the height after reparenting, so the value is whatever the rect reports at
            // that point.
            ResizeHolder(-notification.contentHolder.rect.height);
        }

        public int ItemCount => this.notifications.Count;

        bool CanAddNotification(NotificationModel notification)
        {
            float notificationHeight = notification.contentHolder.rect.height;

            if (height + notificationHeight > maxHeight)
                return false;

            return true;
        }

        private void ResizeHolder(float valueForResize)
        {
            // Keeps the tracked height between 0 and maxHeight, then hands it to the holder, which
            // animates only when the value really changes.
            height = Mathf.Clamp(height + valueForResize, 0, maxHeight);
            if (holder != null)
            {
                holder.Height = height;
            }
        }
    }
}
