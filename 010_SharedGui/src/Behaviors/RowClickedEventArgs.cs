/*
 * Carries the item of a clicked row to event handlers.
 */
using System;
using Microsoft.Xaml.Behaviors;

namespace SharedGui.Behaviors
{
    public sealed class RowClickedEventArgs : EventArgs
    {
        public object Item { get; set; }
    }
}
