/*
 * Event arguments whose Handled flag starts false and can be set by a handler.
 */
using System;

namespace SharedGui.Data
{
    public class HandlerEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }
}
