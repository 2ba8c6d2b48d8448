/*
 * Tracks two connection flags, the network client's connection and the web layer's last known
 * reachability, and raises OnConnectionChanged only when either flag changes. Awake subscribes to
 * the web and client events and takes the first reading without raising the event. The client
 * events are hooked only if the client already exists at that point.
 */
using amazon.lib;

using aux;
using System;
using UnityEngine;

public class ConnectionStatusMonitor : MonoBehaviour
{
    public static ConnectionStatusMonitor Instance => Singleton<ConnectionStatusMonitor>.Instance;
    /// <summary>
    /// True only when both flags are set; all static accessors read through the singleton instance.
    /// </summary>
    public static bool sAreAllServicesAvailable => sIsUserConnected && sIsInternetConnected;
    public static bool sIsUserConnected => Instance.IsUserConnected;
    public static bool sIsInternetConnected => Instance.IsInternetConnected;

    public event Action OnConnectionChanged;
    public bool IsUserConnected { get; private set; }
    public bool IsInternetConnected { get; private set; }

    NetworkControl net => Singleton<NetworkControl>.Instance;

    void Awake()
    {
        Web.OnConnectionChanged += (isConntected) =>
        {
            Refresh();
        };

        if (net != null && net.Client != null)
        {
            net.Client.OnConnectEstablished += Refresh;
            net.Client.OnConnectLost += Refresh;
        }

        RefreshValues();
    }

    void Refresh()
    {
        var wasUserConnectedPreviously = IsUserConnected;
        var wasInternetConnectedPreviously = IsInternetConnected;

        RefreshValues();

        if (wasUserConnectedPreviously != IsUserConnected || !(wasInternetConnectedPreviously == IsInternetConnected))
        {
            OnConnectionChanged?.Invoke();
        }
    }

    void RefreshValues()
    {
        IsUserConnected = net?.Client?.IsConnected == true;
        IsInternetConnected = amazon.lib.Web.LastConnected;
    }
}
