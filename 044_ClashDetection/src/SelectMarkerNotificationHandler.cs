/*
 * Accepts push notifications whose NotificationID converts to 1. Their ProjectID and MarkerID
 * become a routing slip of two work items, which is queued on the ActivityHost singleton.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using aux;
using LightWeightSaga;

public class SelectMarkerNotificationHandler : PushNotificationHandler
{
    private const int notificationID = 1;
    public override bool AcceptNotification(PushNotification notification)
    {
        Debug.Log(" AcceptNotification");
        if (notification == null || notification.NotificationInfo == null)
            return false;
        System.Collections.IDictionary info = notification.NotificationInfo;
        if (info.Contains("NotificationID"))
        {
            // Convert.ToInt32 parses a string such as "1" and turns null into 0. A non-numeric
            // string throws. The "0" sent by the test listener is rejected.
            if (System.Convert.ToInt32(info["NotificationID"]) == notificationID)
            {
                return true;
            }
        }
        return false;
    }

    public override void HandleNotification(PushNotification notification)
    {
        Debug.Log(" HandleNotification");
        if (notification == null || notification.NotificationInfo == null)
            return;
        System.Collections.IDictionary info = notification.NotificationInfo;

        if (!info.Contains("MarkerID"))
            return;
        object strMarkerID = info["MarkerID"];

        if (!info.Contains("ProjectID"))
            return;

        // Convert.ToString turns a null value into an empty string, so null IDs stop at the
        // emptiness check below.
        string strProjectID = System.Convert.ToString(info["ProjectID"]);
        string guid = System.Convert.ToString(strMarkerID);

        if (string.IsNullOrEmpty(strProjectID) || string.IsNullOrEmpty(guid))
            return;

        // The project item comes before the marker item. The arguments use lowercase keys, unlike
        // the incoming info keys.
        WorkItem[] itemList = new WorkItem[]
        {
            new WorkItem(new WorkItemArguments() { { "projectid", strProjectID } }, new OpenProjectActivity()),
            new WorkItem(new WorkItemArguments() { { "markerid", guid } }, new OpenMarkerActivity())
        };
        RoutingSlip slip = new RoutingSlip(itemList);
        Singleton<ActivityHost>.Instance.AddRoutingSlip(slip);
    }
}
