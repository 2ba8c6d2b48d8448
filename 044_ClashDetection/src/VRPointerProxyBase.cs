/*
 * Contract for pointer proxies: a weight up to MaxWeight, an online state, and start and stop
 * events that pass the proxy.
 */
using System;
using UnityEngine;

public abstract class VRPointerProxyBase : MonoBehaviour
{
    public const uint MaxWeight = 255;

    public abstract event Action<VRPointerProxyBase> ProxyStartEvent;
    public abstract event Action<VRPointerProxyBase> ProxyStopEvent;

    public abstract uint Weight { get; }

    public abstract bool Online { get; }
}
