/*
 * Event data for a failed sign-in, carrying a reason code, the URL, the exception and a name.
 * Everything except the exception can be changed by a handler. Fixed starts false.
 */
using System;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class UnableToSignInEventArgs : EventArgs
    {
        /// <summary>
        /// The only reason value defined here.
        /// </summary>
        public const int DOCSERVER = 1;
        private string m_url;
        private int m_reason;
        private bool m_fixed;
        private Exception m_ex;
        /// <summary>
        /// Name starts empty rather than null, since no constructor sets it.
        /// </summary>
        private string m_pname = string.Empty;

        public UnableToSignInEventArgs(int reason, string url, Exception ex)
        {
            m_reason = reason;
            m_url = url;
            m_ex = ex;
        }

        public string Url { get { return m_url; } set { m_url = value; } }
        public int Reason { get { return m_reason; } set { m_reason = value; } }
        public bool Fixed { get { return m_fixed; } set { m_fixed = value; } }
        public Exception Exception { get { return m_ex; } }
        public string Name { get { return m_pname; } set { m_pname = value; } }
    }
}
