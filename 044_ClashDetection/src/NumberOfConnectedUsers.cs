/*
 * Keeps the follower count on the collaboration admin panel current. Awake subscribes to the user
 * sync, join and leave events and to the camera-share swap request, answer and local-state events,
 * and each of them recomputes the count. Nothing is pushed to the panel unless the local user is
 * an admin.
 */
using amazon.lib.Notifier;
using collaboration;
using UnityEngine;

public class NumberOfConnectedUsers : MonoBehaviour
{
    private void Awake()
    {
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UpdateFollowersCount;
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += (NetworkUser a) => { UpdateFollowersCount(); };
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += (NetworkUser a) => { UpdateFollowersCount(); };
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += (NetworkUser a) => { UpdateFollowersCount(); };
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel += (NetworkUser a) => { UpdateFollowersCount(); };
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerSwap_Ok += (NetworkUser a) => { UpdateFollowersCount(); };
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerSwap_Cancel += (NetworkUser a) => { UpdateFollowersCount(); };
        aux.Singleton<NetworkControl>.Instance.Client.CameraShare_LocalUser_State += (NetworkUser.CameraShareState a) => { UpdateFollowersCount(); };
    }

    private void UpdateFollowersCount()
    {
        if (CollaborationManager.LocalUserIsAdmin)
        {
            // Pending swap requests take priority over followers: with 2 requests and 5 slaves the
            // panel shows 2, and only when requests drop to 0 does it show the 5 slaves.
            var count = (CollaborationManager.LocalUserIsAdmin && aux.Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SwapRequests > 0) ? aux.Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_SwapRequests : aux.Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_Slaves;
            aux.Singleton<iGUICollaborationAdminPanelWindow>.Instance.UpdateFollowersCount(count);
        }        
    }
}
