/*
 * Holds a two-argument format string, filled through {0} and {1}.
 */
using UnityEngine;

public class PushNotificationMessages
{
    //Test
    public static string TestMessageWith2Params = "Test message with 2 params. First param is {0}. Second param is {1}";
}
