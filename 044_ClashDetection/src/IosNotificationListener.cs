/*
 * Adds no members to PushNotificationListener and only inherits its OnNotificationReceived
 * delegate.
 */
using UnityEngine;

public class IosNotificationListener : PushNotificationListener
{
    	
}
