/*
 * Read-only event data pairing a DocumentActivityType with a file name. The parameterless
 * constructor leaves the type at its enum default and the name empty.
 */
using System;

using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class NotifyDocumentActivityProgressEventArgs : EventArgs
    {
        private DocumentActivityType m_type;
        private string m_fileName = string.Empty;

        public NotifyDocumentActivityProgressEventArgs()
        {
        }

        public NotifyDocumentActivityProgressEventArgs(DocumentActivityType type, string fileName)
        {
            m_type = type;
            m_fileName = fileName;
        }

        /// <summary>
        /// Returns whatever the constructor received, which may be null if null was passed in.
        /// </summary>
        public string DocumentName { get { return m_fileName; } }
        public DocumentActivityType ActivityType { get { return m_type; } }
    }
}
