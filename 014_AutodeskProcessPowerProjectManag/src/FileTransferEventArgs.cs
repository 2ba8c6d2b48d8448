/*
 * Event data giving a transfer's direction, with Upload true for uploads, and its file size.
 */
using System;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class FileTransferEventArgs : EventArgs
    {
        public bool Upload { get; set; }

        public long FileSize { get; set; }

        public FileTransferEventArgs(bool bUpload, long fileSize)
        {
            Upload = bUpload;
            FileSize = fileSize;
        }
    }
}
