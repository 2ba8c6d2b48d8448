/*
 * Counts SpaceWare input or any non-zero gamepad axis as user activity.
 */
using UnityEngine;

public class UserActivityMonitor : UserActivityMonitorBase
{
    protected override bool OtherUserActivity()
    {
        if (InputSpaceWare.DoesEventPresent)
            return true;

        //Logitech 3DConnexion controller & Haptic Rumble Thumbstick Xbox Controller Combination
        if (!Mathf.Approximately(InputSystem.Instance.InputGetAxisHorizontalGamepad(), 0.0f))
            return true;
        
        if (!Mathf.Approximately(InputSystem.Instance.InputGetAxisVerticalGamepad(), 0.0f)) 
            return true;
        
        return false;
    }
}
