/*
 * Test listener that raises a PushNotification with NotificationID "0" and an alert text.
 */
using UnityEngine;
using System.Collections.Generic;
using Newtonsoft.Json;

public class TestPushNotificationListener : PushNotificationListener
{
    public void CreateMarkerChangedNotification(string projectID, string markerID)
    {
        PushNotification notification = new PushNotification();
        // All values are strings. The manager drops this notification, because
        // SelectMarkerNotificationHandler accepts only ID 1.
        var result = new Dictionary<string, string> { 
            { "NotificationID", "0" }, 
            { "alert", "Marker changed by Test" }
        };
        notification.SetInfo(result);

        OnNotificationReceived(notification);
    }
}
