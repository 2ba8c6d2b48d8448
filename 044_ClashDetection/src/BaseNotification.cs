/*
 * Base for notification components. Two notifications are equal only when their runtime type,
 * NotificationType and Value string all match.
 */
using UnityEngine;

public class BaseNotification : MonoBehaviour, System.IEquatable<BaseNotification>
{
    protected enum NotificationType
    {
        CameraShare,
        ViewPoints
    }

    protected NotificationType Type;
    protected string Value;

    public bool Equals(BaseNotification obj)
    {
        if (obj == null || GetType() != obj.GetType())
        {
            return false;
        }


        return Type == obj.Type && Value == obj.Value;
    }

}
