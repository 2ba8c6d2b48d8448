/*
 * A proxy whose weight is set in the inspector and whose online state is its enabled flag;
 * enabling or disabling it raises the start or stop event.
 */
using UnityEngine;
using System;

public sealed class VRPointerProxy : VRPointerProxyBase
{
    [SerializeField, Range(0, MaxWeight)]
    private uint _weight;

    /// <summary>
    /// Empty default handlers mean raising never finds a null delegate.
    /// </summary>
    public override event Action<VRPointerProxyBase> ProxyStartEvent = _ => { };
    public override event Action<VRPointerProxyBase> ProxyStopEvent = _ => { };

    public override uint Weight => _weight;
    public override bool Online => enabled;

    private void OnEnable() => ProxyStartEvent(this);
    private void OnDisable() => ProxyStopEvent(this);
}
