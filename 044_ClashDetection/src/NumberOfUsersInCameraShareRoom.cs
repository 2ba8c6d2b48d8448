/*
 * Reports how many other users in the current room can take part in camera sharing. Join, leave
 * and sync events recompute UserCount and raise UserCountChanged with it, while a lost web
 * connection raises it with 0.
 */
using amazon.lib.Notifier;
using collaboration;
using System;
using UnityEngine;

public class NumberOfUsersInCameraShareRoom : MonoBehaviour
{
    /// <summary>
    /// Starts as an empty handler so it can be invoked without a null check.
    /// </summary>
    public Action<int> UserCountChanged = (a) => { };

    public int UserCount
    {
        get
        {
            // Counts room users that are non-null, not the local user and not disabled for camera
            // share; with no current room the count is 0.
            var result = 0;
            var room = aux.Singleton<NetworkControl>.Instance.Client.CurrentEvvirelRoom;
            if (room == null)
            {
                return result;
            }
            foreach (var item in room.Users)
            {
                if (item.Value == null)
                {
                    continue;
                }
                if (item.Value.IsLocal)
                {
                    continue;
                }
                if (aux.Singleton<CollaborationManager>.Instance.IsDisableCameraShareUser(item.Value))
                {                    
                    continue;
                }
                result += 1;
            }
            return result;
        }
    }

    private void Awake()
    {
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += OnUserCountChanged;
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += OnUserCountChanged;
        aux.Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += OnUserCountChanged;

        amazon.lib.Web.OnConnectionLost += ConnectionLost;
    }

    private void Start()
    {        
    }

    private void OnUserCountChanged()
    {
        UserCountChanged(UserCount);
    }
    private void OnUserCountChanged(NetworkUser user)
    {
        UserCountChanged(UserCount);
    }

    /// <summary>
    /// Reports zero directly rather than counting the room.
    /// </summary>
    private void ConnectionLost()
    {
        UserCountChanged(0);
    }
}
