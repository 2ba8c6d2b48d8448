using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    /// <summary>
    /// A collection of reference-counted DataLinksManagers, keyed by case-insensitive names.
    /// Dispose of this object if you want to close all DataLinksManagers.
    /// </summary>
    public class DataLinksManagerCollection : IEnumerable<DataLinksManager>
    {
        /// <summary>
        /// Both maps share the same case-insensitive keys, and each key's reference count is kept
        /// in m_refs.
        /// </summary>
        private Dictionary<string, DataLinksManager> m_dlms;
        private Dictionary<string, int> m_refs;

        #region Constructors

        public DataLinksManagerCollection()
        {
            m_dlms = new Dictionary<string, DataLinksManager>(StringComparer.InvariantCultureIgnoreCase);
            m_refs = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        }

        #endregion


        #region Properties

        public int Count
        {
            get
            {
                return m_dlms.Count;
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }
        public DataLinksManager this[string strName]
        {
            get
            {
                DataLinksManager theDLM = null;
                if (!string.IsNullOrEmpty(strName))
                    m_dlms.TryGetValue(strName, out theDLM);
                return theDLM;
            }
        }

        #endregion


        #region Methods

        /// <summary>
        /// The first manager added under a name is kept. Later adds under the same name only raise
        /// the count, and the new item passed in is ignored and never disposed.
        /// </summary>
        public void Add(string strName, DataLinksManager item)
        {
            if (string.IsNullOrEmpty(strName) || item == null)
                return;

            if (!m_dlms.ContainsKey(strName))
            { // the name identifies for the first "owner" of the database...
                m_dlms.Add(strName, item); // ...and that dlm is used unless someone else asks for it
                m_refs.Add(strName, 0);
            }
            // ...in all cases, keep track of another owner for it
            m_refs[strName] = m_refs[strName] + 1;
        }

        // closes and disposes all established data links managers
        public void Clear()
        {
            foreach (KeyValuePair<string, DataLinksManager> p in m_dlms)
            {
                DataLinksManager item = p.Value;
                if (item != null)
                {
                    item.Close();
                    item.Dispose();
                }
            }

            m_dlms.Clear();
            m_refs.Clear();
        }

        public bool Contains(string strName)
        {
            if (string.IsNullOrEmpty(strName))
                return false;

            var val = m_dlms.ContainsKey(strName);

            return val;
        }

        /// <summary>
        /// Returns true when a reference was released. The manager is closed and disposed only when
        /// its count reaches zero.
        /// </summary>
        public bool Remove(string strName)
        {
            if (string.IsNullOrEmpty(strName))
                return false;

            DataLinksManager theDLM = null;
            if (m_dlms.TryGetValue(strName, out theDLM) && theDLM != null)
            {
                int refs = m_refs[strName] - 1;
                if (refs <= 0)
                { // there's no one using this dlm
                    m_dlms.Remove(strName);
                    m_refs.Remove(strName);
                    theDLM.Close();
                    theDLM.Dispose();
                }
                else
                { // if there's more people using it keep it open and update the refcount
                    m_refs[strName] = refs;
                }

                return true;
            }

            return false;
        }

        #endregion


        #region IEnumerable<DataLinksManager> Members

        public IEnumerator<DataLinksManager> GetEnumerator()
        {
            return m_dlms.Values.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator
            System.Collections.IEnumerable.GetEnumerator()
        {
            return m_dlms.Values.GetEnumerator();
        }

        #endregion
    }
}
