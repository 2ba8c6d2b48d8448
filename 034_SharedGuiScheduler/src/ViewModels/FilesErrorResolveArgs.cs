/*
 * Carries, with ErrorResolved, the full paths a chosen folder still lacked.
 */
using System;
using System.Collections.Generic;

namespace SharedGui.Scheduler.ViewModels
{
    public class FilesErrorResolveArgs : EventArgs
    {
        public ICollection<string> UnresolvedFiles { get; init; }
    }
}
