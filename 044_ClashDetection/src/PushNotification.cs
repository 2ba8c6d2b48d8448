/*
 * Push notification plumbing. A PushNotification carries an untyped info dictionary, and listeners
 * raise OnNotificationReceived. Handlers decide whether they accept a notification and then handle
 * it. On Start, PushNotificationManager registers a SelectMarkerNotificationHandler and subscribes
 * to every listener component on its own GameObject. It then passes each received notification to
 * the first handler that accepts it.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

    public class PushNotification
    {
        public System.Collections.IDictionary NotificationInfo { get; private set; }

        public void SetInfo(System.Collections.IDictionary info){
            NotificationInfo = info;
        }
    }

    public abstract class PushNotificationHandler
    {
        public abstract bool AcceptNotification(PushNotification notification);

        public abstract void HandleNotification(PushNotification notification);
    }

    public abstract class PushNotificationListener : MonoBehaviour
    {
        /// <summary>
        /// Starts with an empty delegate, so a listener can raise it with no subscribers and no
        /// null check.
        /// </summary>
        public Action<PushNotification> OnNotificationReceived = delegate { };
    }

    public class PushNotificationManager : MonoBehaviour
    {
        /// <summary>
        /// Handlers are tried in list order.
        /// </summary>
        readonly List<PushNotificationHandler> notificationHandlers = new List<PushNotificationHandler>();
        private PushNotificationListener[] notificationListeners;
        private void Start()
        {
            Debug.Log(" IosNotificationListener Start");
            notificationHandlers.Add(new SelectMarkerNotificationHandler());

            // Only listeners on this same GameObject at Start are subscribed. Notifications raised
            // before Start are not routed.
            notificationListeners = GetComponents<PushNotificationListener>();
            if (notificationListeners == null || notificationListeners.Length == 0)
            {
                return;
            }
            Debug.Log(" notificationListeners init");

            foreach (var notificationListener in notificationListeners)
            {
                if (notificationListener != null)
                {
                    notificationListener.OnNotificationReceived += HandleNotification;
                }
            }
        }

        private void HandleNotification(PushNotification notification)
        {
            Debug.Log("Notification Received");
            foreach (var notificationHandler in notificationHandlers)
            {
                if (notificationHandler != null && notificationHandler.AcceptNotification(notification))
                {
                    notificationHandler.HandleNotification(notification);
                    // Stops after the first accepting handler. A notification no handler accepts
                    // is only logged and dropped.
                    return;
                }
            }
        }
    }
