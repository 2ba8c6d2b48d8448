/*
 * An evented boolean for internet connectivity. It stays false until Awake subscribes to
 * ConnectionStatusMonitor and reads the current state, and Dispose removes that subscription after
 * the base cleanup.
 */
using JetBrains.Annotations;
using UnityEngine;
using aux;

public sealed class InternetStatusObserver : EventedPropertyGet<bool>
{
    public InternetStatusObserver() : base(false) { }

    public void Awake()
    {
        ConnectionStatusMonitor.Instance.OnConnectionChanged += this.UpdateValue;
        UpdateValue();
    }

    public override void Dispose() {
        base.Dispose();
        ConnectionStatusMonitor.Instance.OnConnectionChanged -= this.UpdateValue;
    }

    private void UpdateValue()
    {
        Value = ConnectionStatusMonitor.Instance.IsInternetConnected;
    }
}
