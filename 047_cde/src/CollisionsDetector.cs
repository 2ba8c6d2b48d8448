/*
 * Toggles whether physics ignores collisions between layers 9 and 8; setting the current value
 * again does nothing.
 */
using UnityEngine;

internal class CollisionsDetector
{
    private bool enabled = true;

    public bool Enabled
    {
        get => enabled;
        set
        {
            if (enabled == value)
                return;

            enabled = value;
            Physics.IgnoreLayerCollision(9, 8, !enabled);
        }
    }
}
